using System.Text.Json.Serialization;

namespace SyveTor.Core.Media.Online;

/// <summary>
/// Body of /search/photos. The /photos/random endpoint returns a bare array of
/// <see cref="UnsplashPhotoDto"/> instead.
/// </summary>
public sealed class UnsplashSearchResponse
{
    public List<UnsplashPhotoDto>? Results { get; set; }
}

public sealed class UnsplashPhotoDto
{
    public string? Id { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string? Description { get; set; }

    [JsonPropertyName("alt_description")]
    public string? AltDescription { get; set; }

    public UnsplashUrlsDto? Urls { get; set; }
    public UnsplashUserDto? User { get; set; }
    public UnsplashLinksDto? Links { get; set; }
}

public sealed class UnsplashUrlsDto
{
    public string? Regular { get; set; }
    public string? Full { get; set; }
}

public sealed class UnsplashUserDto
{
    public string? Name { get; set; }
    public string? Username { get; set; }
}

public sealed class UnsplashLinksDto
{
    public string? Html { get; set; }

    /// <summary>
    /// The URL Unsplash asks to be called once a photo is downloaded.
    /// </summary>
    [JsonPropertyName("download_location")]
    public string? DownloadLocation { get; set; }
}
