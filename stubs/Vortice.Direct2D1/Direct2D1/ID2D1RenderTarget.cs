// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

using System.Numerics;
using SharpGen.Runtime;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

/// <summary>
/// The drawing surface. Every draw call returns at once; only the transform is kept, so a caller
/// that saves and restores it gets its own value back.
/// </summary>
public class ID2D1RenderTarget : ID2D1Resource
{
    internal ID2D1RenderTarget()
    {
    }

    public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;

    public void BeginDraw()
    {
    }

    public Result EndDraw() => Result.Ok;

    public ID2D1SolidColorBrush CreateSolidColorBrush(in Color4 color) => new();

    public void FillRectangle(in Rect rect, ID2D1Brush brush)
    {
    }

    public void FillRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush)
    {
    }

    public void DrawRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush, float strokeWidth)
    {
    }

    public void DrawTextLayout(Vector2 origin, IDWriteTextLayout textLayout, ID2D1Brush defaultFillBrush, DrawTextOptions options)
    {
    }

    public void DrawBitmap(
        ID2D1Bitmap bitmap,
        RawRectF? destinationRectangle,
        float opacity,
        BitmapInterpolationMode interpolationMode,
        RawRectF? sourceRectangle)
    {
    }

    public void PushAxisAlignedClip(RawRectF clipRect, AntialiasMode antialiasMode)
    {
    }

    public void PopAxisAlignedClip()
    {
    }

    public void PopLayer()
    {
    }
}
