// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>A Direct2D device over a DXGI device.</summary>
public class ID2D1Device : ID2D1Resource
{
    internal ID2D1Device()
    {
    }

    public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options) => new();
}
