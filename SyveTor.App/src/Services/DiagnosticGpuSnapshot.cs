/*
 * Adapter and texture-cache figures for gpu.json. HasActiveDevice and DeviceRecoveryCount always
 * hold a value, while the adapter and cache fields are nullable so a missing device or cache
 * appears as null rather than a zero that reads like a real measurement.
 */
namespace SyveTor.App.Services;

/// <summary>
/// Content of gpu.json. Adapter and cache fields are null when no device or cache exists.
/// </summary>
public sealed class DiagnosticGpuSnapshot
{
    public DateTimeOffset CollectedAtUtc { get; set; }
    public bool HasActiveDevice { get; set; }
    public string? AdapterDescription { get; set; }
    public long? AdapterLuid { get; set; }
    public uint? VendorId { get; set; }
    public uint? DeviceId { get; set; }
    public long? DedicatedVideoMemoryBytes { get; set; }
    /// <summary>
    /// Held as text, not as the Direct3D enum.
    /// </summary>
    public string? FeatureLevel { get; set; }
    public bool? IsSoftwareWarp { get; set; }
    public int DeviceRecoveryCount { get; set; }
    public int? CacheEntryCount { get; set; }
    public int? CachePinnedEntryCount { get; set; }
    public long? CacheCurrentVramBytes { get; set; }
    public long? CacheBudgetBytes { get; set; }
    public long? CacheHitCount { get; set; }
    public long? CacheMissCount { get; set; }
    public long? CacheEvictionCount { get; set; }
}
