// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>A bitmap made by a device context; it can be the context target.</summary>
public class ID2D1Bitmap1 : ID2D1Bitmap
{
    internal ID2D1Bitmap1(BitmapProperties1 bitmapProperties)
        : base(bitmapProperties.PixelFormat, bitmapProperties.DpiX, bitmapProperties.DpiY)
    {
    }
}
