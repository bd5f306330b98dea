using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

/// <summary>
/// Stored by member name, so renaming a provider makes saved values fail to deserialize. The
/// numbers stay fixed when entries are added.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OnlineGalleryProviderKind>))]
public enum OnlineGalleryProviderKind
{
    ArtInstituteChicago = 0,
    Wallhaven = 1,
    Civitai = 2,

    /// <summary>Community Safebooru anime booru.</summary>
    Safebooru = 3,

    /// <summary>Global realistic stock photos (needs API key).</summary>
    Unsplash = 4,

    /// <summary>Global realistic + anime stock photos / illustrations (needs API key).</summary>
    Pexels = 5,

    /// <summary>Metropolitan Museum of Art open-access oil paintings (no auth).</summary>
    MetropolitanMuseum = 6,

    /// <summary>Cleveland Museum of Art open-access paintings (no auth).</summary>
    ClevelandMuseumOfArt = 7,

    /// <summary>Retired providers, kept so saved names still load; Sanitize maps them to MetropolitanMuseum.</summary>
    Legacy = 8,
    RijksmuseumV2 = 9,
    Europeana = 10,
}
