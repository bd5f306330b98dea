namespace SyveTor.Core.Media;

/// <summary>
/// One batch of a streamed scan. Batch 0 is the first and is kept small so playback starts early.
/// </summary>
public sealed class PhotoScanBatch(int batchIndex, IReadOnlyList<PhotoItem> items, bool isFirstBatch)
{
    public int BatchIndex { get; } = batchIndex;

    public IReadOnlyList<PhotoItem> Items { get; } = items;

    public bool IsFirstBatch { get; } = isFirstBatch;
}
