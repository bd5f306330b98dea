// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

using System.Drawing;
using Vortice.DCommon;

namespace Vortice.Direct2D1;

/// <summary>A bitmap that keeps only its pixel format and DPI; it holds no pixels.</summary>
public class ID2D1Bitmap : ID2D1Image
{
    private readonly float _dpiX;
    private readonly float _dpiY;

    internal ID2D1Bitmap(PixelFormat pixelFormat, float dpiX, float dpiY)
    {
        PixelFormat = pixelFormat;
        _dpiX = dpiX;
        _dpiY = dpiY;
    }

    public PixelFormat PixelFormat { get; }

    public void GetDpi(out float dpiX, out float dpiY)
    {
        dpiX = _dpiX;
        dpiY = _dpiY;
    }

    /// <summary>Copies nothing: the stand-in bitmaps hold no pixels.</summary>
    public void CopyFromBitmap(Point destinationPoint, ID2D1Bitmap bitmap, Rectangle sourceRectangle)
    {
    }
}
