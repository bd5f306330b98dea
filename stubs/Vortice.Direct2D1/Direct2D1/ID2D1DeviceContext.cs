// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

using System.Numerics;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

/// <summary>
/// The Direct2D 1.1 context. Bitmaps it makes keep their format and DPI but no pixels; the target
/// and unit mode are kept so callers read back what they set.
/// </summary>
public class ID2D1DeviceContext : ID2D1RenderTarget
{
    internal ID2D1DeviceContext()
    {
    }

    public ID2D1Image? Target { get; set; }

    public UnitMode UnitMode { get; set; }

    public ID2D1Bitmap1 CreateBitmap(SizeI size, BitmapProperties1 bitmapProperties) => new(bitmapProperties);

    /// <summary>The source pixels are not read.</summary>
    public ID2D1Bitmap1 CreateBitmap(SizeI size, IntPtr sourceData, uint pitch, BitmapProperties1 bitmapProperties)
        => new(bitmapProperties);

    public ID2D1Bitmap1 CreateBitmapFromDxgiSurface(IDXGISurface surface, BitmapProperties1 bitmapProperties)
        => new(bitmapProperties);

    public void PushLayer(ref LayerParameters1 layerParameters, ID2D1Layer? layer)
    {
    }

    public void DrawImage(ID2D1Effect effect, in Vector2 targetOffset, InterpolationMode interpolationMode, CompositeMode compositeMode)
    {
    }
}
