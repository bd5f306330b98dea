namespace SyveTor.Core.Media.Online;

/// <summary>
/// Lightweight snapshot of disk-backed online cache occupancy.
/// </summary>
public readonly record struct OnlineCacheStats(int EntryCount, long TotalBytes);
