/*
 * Carries the screen size, orientation rule, search text, category, item limit and key passed to
 * online catalogues, with a 1920×1080 target by default.
 */
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;

namespace SyveTor.Core.Media.Online;

/// <summary>
/// Geometry and matching hints forwarded to remote catalogues when building slideshow candidates.
/// </summary>
public sealed record OnlinePhotoQuery
{
    public DisplayOrientation MonitorOrientation { get; init; }
    public OrientationMatchMode OrientationMatch { get; init; }
    public int TargetWidth { get; init; } = 1920;
    public int TargetHeight { get; init; } = 1080;
    public string? Query { get; init; }
    public string? Category { get; init; }
    public int MaxItems { get; init; } = OnlineGallerySourceConfig.DefaultMaxItemsPerRefresh;
    public string? ApiKey { get; init; }

    /// <summary>
    /// Internal, so code outside this assembly can neither set nor read it.
    /// </summary>
    internal OnlinePhotoFetchObservation? FetchObservation { get; init; }
}
