using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using SyveTor.Core.Media.Online;

namespace SyveTor.Core.Media;

/// <summary>
/// What one scan looks at and how photos are filtered for the target screen.
/// </summary>
public sealed record PhotoScanOptions
{
    public IReadOnlyList<FolderSource> Folders { get; init; } = [];

    public IReadOnlyList<string> ExcludedFolders { get; init; } = [];

    public ScreenPhotoSourceMode SourceMode { get; init; } = ScreenPhotoSourceMode.LocalOnly;

    public IReadOnlyList<OnlineGallerySourceConfig> OnlineSources { get; init; } = [];

    public OrientationMatchMode OrientationMatch { get; init; } = OrientationMatchMode.AutoMatch;

    public DisplayOrientation MonitorOrientation { get; init; } = DisplayOrientation.Landscape;

    public double SquareAspectTolerance { get; init; } = ScreenConfig.DefaultSquareAspectTolerance;

    public int TargetWidth { get; init; } = 1920;

    public int TargetHeight { get; init; } = 1080;

    /// <summary>
    /// Small, so the first photos reach the screen quickly.
    /// </summary>
    public int FirstBatchSize { get; init; } = 20;

    public int SubsequentBatchSize { get; init; } = 200;

    /// <summary>
    /// Optional; when set, online fetches record what they attempted and what answered.
    /// </summary>
    public OnlinePhotoFetchObservation? OnlineFetchObservation { get; init; }

    public static PhotoScanOptions FromScreenConfig(
        ScreenConfig config,
        DisplayOrientation monitorOrientation,
        int viewportWidthPixels,
        int viewportHeightPixels)
    {
        ArgumentNullException.ThrowIfNull(config);

        return new PhotoScanOptions
        {
            Folders = [.. config.Folders],
            ExcludedFolders = [.. config.ExcludedFolders],
            SourceMode = config.SourceMode,
            OnlineSources = config.OnlineSources.Where(s => s is not null).Select(s => s.Clone()).ToArray(),
            OrientationMatch = config.OrientationMatch,
            MonitorOrientation = monitorOrientation,
            SquareAspectTolerance = config.SquareAspectTolerance,
            TargetWidth = viewportWidthPixels,
            TargetHeight = viewportHeightPixels,
        };
    }
}
