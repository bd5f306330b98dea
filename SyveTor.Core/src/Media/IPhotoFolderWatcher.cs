namespace SyveTor.Core.Media;

/// <summary>
/// Watches the photo folders of one scan and reports debounced change batches.
/// </summary>
public interface IPhotoFolderWatcher : IDisposable
{
    bool IsRunning { get; }

    int ActiveWatcherCount { get; }

    IReadOnlyList<string> WatchedRootPaths { get; }

    event EventHandler<PhotoLibraryChangeBatch>? ChangesDetected;

    /// <summary>
    /// Raised when changes may have been missed, with the cause when one is known.
    /// </summary>
    event EventHandler<Exception?>? RescanRequested;

    void Start();

    void Stop();
}
