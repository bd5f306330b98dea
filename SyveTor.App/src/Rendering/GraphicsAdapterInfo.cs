using Vortice.Direct3D;

namespace SyveTor.App.Rendering;

/// <summary>
/// The adapter a graphics device was created on, as reported in diagnostics.
/// </summary>
public sealed class GraphicsAdapterInfo
{
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// The adapter LUID packed as a 64-bit value (high part in the upper 32 bits).
    /// </summary>
    public long Luid { get; init; }

    public uint VendorId { get; init; }

    public uint DeviceId { get; init; }

    public long DedicatedVideoMemoryBytes { get; init; }

    public FeatureLevel FeatureLevel { get; init; }

    /// <summary>
    /// True for the WARP software rasterizer.
    /// </summary>
    public bool IsSoftwareWarp { get; init; }
}
