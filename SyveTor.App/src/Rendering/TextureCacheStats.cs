namespace SyveTor.App.Rendering;

/// <summary>
/// テクスチャキャッシュの診断用スナップショット。
/// </summary>
public sealed record TextureCacheStats(
    int EntryCount,
    int PinnedEntryCount,
    long CurrentVramBytes,
    long BudgetBytes,
    long HitCount,
    long MissCount,
    long EvictionCount);
