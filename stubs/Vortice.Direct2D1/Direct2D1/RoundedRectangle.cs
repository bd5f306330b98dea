// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

using System.Drawing;

namespace Vortice.Direct2D1;

/// <summary>A rectangle with rounded corners.</summary>
public struct RoundedRectangle
{
    public RawRectF Rect;
    public float RadiusX;
    public float RadiusY;

    public RoundedRectangle(RectangleF rect, float radiusX, float radiusY)
    {
        Rect = rect;
        RadiusX = radiusX;
        RadiusY = radiusY;
    }
}
