using System.Text.Json.Serialization;

namespace SyveTor.Core.Styles;

/// <summary>
/// Values are stored by name, so renaming a member changes saved JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ColorStyleCategory>))]
public enum ColorStyleCategory
{
    Film = 0,
    Cinematic,
    Editorial,
    Monochrome,
    Moody,
    Custom,

    /// <summary>The "no style" card.</summary>
    Disabled,
}
