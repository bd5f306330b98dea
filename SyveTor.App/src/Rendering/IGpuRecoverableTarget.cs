using Vortice.Direct3D11;

namespace SyveTor.App.Rendering;

/// <summary>
/// Coordinates destroying/recreating GPU resources when D3D11 loses its device.
/// </summary>
public interface IGpuRecoverableTarget
{
    /// <summary>
    /// A reset runs in three phases. Every target must finish each phase before any target starts
    /// the next one.
    /// </summary>
    string ScreenKey { get; }

    /// <summary>Called after the device reset gate has started shutdown, before disposing swap chains.</summary>
    void DetachForDeviceReset();

    /// <summary>Called with the new device after all targets have detached, before any reinitialize.</summary>
    void ResetForNewDevice(D3D11Device newDevice);

    /// <summary>Called after all targets have adopted the new device and released per-device resources.</summary>
    void ReattachAfterDeviceReset();
}
