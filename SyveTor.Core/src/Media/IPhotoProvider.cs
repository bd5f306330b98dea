namespace SyveTor.Core.Media;

/// <summary>
/// A source of photos for one screen: local folders, online galleries or both.
/// </summary>
public interface IPhotoProvider
{
    IAsyncEnumerable<PhotoScanBatch> ScanBatchesAsync(
        PhotoScanOptions options,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PhotoItem>> ScanAllAsync(
        PhotoScanOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks a single file against the options; null when it does not qualify.
    /// </summary>
    PhotoItem? TryEvaluateFile(string filePath, PhotoScanOptions options);

    /// <summary>
    /// The watcher is returned stopped; the caller starts it.
    /// </summary>
    IPhotoFolderWatcher CreateWatcher(PhotoScanOptions options, TimeSpan? debounceDelay = null);
}
