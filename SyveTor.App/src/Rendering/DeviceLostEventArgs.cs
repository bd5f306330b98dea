using SharpGen.Runtime;

namespace SyveTor.App.Rendering;

/// <summary>
/// Raised by <see cref="D3D11Device.DeviceLost"/>; the sender is the device that was lost.
/// </summary>
public sealed class DeviceLostEventArgs : EventArgs
{
    public DeviceLostEventArgs(Result reason)
    {
        Reason = reason;
    }

    /// <summary>
    /// The result that reported the loss, e.g. DXGI_ERROR_DEVICE_REMOVED.
    /// </summary>
    public Result Reason { get; }
}
