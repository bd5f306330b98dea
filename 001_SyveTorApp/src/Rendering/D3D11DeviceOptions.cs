namespace SyveTor.App.Rendering;

/// <summary>
/// How <see cref="D3D11Device.Create"/> builds the device.
/// </summary>
public sealed record D3D11DeviceOptions
{
    /// <summary>
    /// Asks for the D3D11 debug layer when it is installed.
    /// </summary>
    public bool EnableDebugLayer { get; init; }

    /// <summary>
    /// Falls back to the WARP software rasterizer when no hardware device can be created.
    /// </summary>
    public bool AllowWarpFallback { get; init; } = true;
}
