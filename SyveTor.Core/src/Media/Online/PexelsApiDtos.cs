/*
 * Pexels API JSON shapes: a response lists photos, each with its pixel size, credit text and image
 * URLs at several sizes.
 */
namespace SyveTor.Core.Media.Online;

/// <summary>
/// Body of /v1/search and /v1/curated.
/// </summary>
public sealed class PexelsSearchResponse
{
    public List<PexelsPhotoDto>? Photos { get; set; }
}

public sealed class PexelsPhotoDto
{
    public long Id { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string? Url { get; set; }
    public string? Photographer { get; set; }
    public string? Alt { get; set; }
    /// <summary>
    /// Null when the photo has no src object; each size URL inside it may be null too.
    /// </summary>
    public PexelsPhotoSourceDto? Src { get; set; }
}

public sealed class PexelsPhotoSourceDto
{
    public string? Original { get; set; }
    public string? Large2x { get; set; }
    public string? Large { get; set; }
}
