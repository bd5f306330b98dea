// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Creates the device-independent resources.</summary>
public class ID2D1Factory : IDisposable
{
    internal ID2D1Factory()
    {
    }

    public ID2D1RoundedRectangleGeometry CreateRoundedRectangleGeometry(RoundedRectangle roundedRectangle) => new();

    public void Dispose()
    {
    }
}
