// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

using Vortice.DXGI;

namespace Vortice.Direct2D1;

/// <summary>The Direct2D 1.1 factory, which makes devices over DXGI devices.</summary>
public class ID2D1Factory1 : ID2D1Factory
{
    internal ID2D1Factory1()
    {
    }

    public ID2D1Device CreateDevice(IDXGIDevice dxgiDevice) => new();
}
