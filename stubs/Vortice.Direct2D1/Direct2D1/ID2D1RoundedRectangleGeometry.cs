// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>A rounded-rectangle geometry, made by the factory.</summary>
public class ID2D1RoundedRectangleGeometry : ID2D1Geometry
{
    internal ID2D1RoundedRectangleGeometry()
    {
    }
}
