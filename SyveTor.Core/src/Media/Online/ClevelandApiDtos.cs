/*
 * JSON shapes read from the Cleveland artworks API: a search response holds a list of artworks,
 * each with its creators and a print and a web image rendition.
 */
using System.Text.Json.Serialization;

namespace SyveTor.Core.Media.Online;

/// <summary>
/// Body of /api/artworks/.
/// </summary>
public sealed class ClevelandSearchResponse
{
    /// <summary>
    /// Null when the body has no data array, so callers check before iterating.
    /// </summary>
    public List<ClevelandArtworkDto>? Data { get; set; }
}

public sealed class ClevelandArtworkDto
{
    public long Id { get; set; }
    public string? Title { get; set; }
    public string? Url { get; set; }

    /// <summary>
    /// "CC0" for open-access works.
    /// </summary>
    [JsonPropertyName("share_license_status")]
    public string? ShareLicenseStatus { get; set; }

    public List<ClevelandCreatorDto>? Creators { get; set; }
    /// <summary>
    /// Either rendition, or the whole object, may be absent and then stays null.
    /// </summary>
    public ClevelandImagesDto? Images { get; set; }
}

public sealed class ClevelandImagesDto
{
    public ClevelandImageDto? Print { get; set; }
    public ClevelandImageDto? Web { get; set; }
}

/// <summary>
/// Width and Height are sent as JSON strings.
/// </summary>
public sealed class ClevelandImageDto
{
    /// <summary>
    /// Starts empty, so a rendition that lacks a url field yields an empty string rather than null.
    /// </summary>
    public string Url { get; set; } = string.Empty;
    public string? Width { get; set; }
    public string? Height { get; set; }
}

public sealed class ClevelandCreatorDto
{
    public string? Role { get; set; }
    public string? Description { get; set; }
    public string? Name { get; set; }
}
