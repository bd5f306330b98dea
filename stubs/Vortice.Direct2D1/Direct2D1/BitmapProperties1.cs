// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

using Vortice.DCommon;

namespace Vortice.Direct2D1;

/// <summary>Pixel format, DPI and use of a bitmap made by a device context.</summary>
public class BitmapProperties1
{
    public PixelFormat PixelFormat;
    public float DpiX;
    public float DpiY;
    public BitmapOptions BitmapOptions;

    public BitmapProperties1(PixelFormat pixelFormat, float dpiX, float dpiY, BitmapOptions bitmapOptions)
    {
        PixelFormat = pixelFormat;
        DpiX = dpiX;
        DpiY = dpiY;
        BitmapOptions = bitmapOptions;
    }
}
