/*
 * Two immutable records describe a photo library sync: a batch of incoming changes, and the counts
 * from applying such changes to a queue.
 */
namespace SyveTor.Core.Media;

public sealed record PhotoLibraryChangeBatch(
    IReadOnlyList<PhotoItem> AddedOrUpdated,
    IReadOnlyList<string> RemovedPaths,
    IReadOnlyList<string> RemovedDirectoryPrefixes)
{
    public bool HasChanges =>
        AddedOrUpdated.Count > 0 ||
        RemovedPaths.Count > 0 ||
        RemovedDirectoryPrefixes.Count > 0;
}

public readonly record struct PhotoQueueSyncResult(
    int AddedCount,
    int UpdatedCount,
    int RemovedCount,
    bool CurrentPhotoRemoved)
{
    /// <summary>
    /// CurrentPhotoRemoved plays no part here; only the three counts decide, so any count above
    /// zero makes this true.
    /// </summary>
    public bool HasMutations => AddedCount > 0 || UpdatedCount > 0 || RemovedCount > 0;
}
