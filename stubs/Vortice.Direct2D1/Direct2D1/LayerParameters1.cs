// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

using System.Numerics;

namespace Vortice.Direct2D1;

/// <summary>How a pushed layer clips and blends its content.</summary>
public struct LayerParameters1
{
    public RawRectF ContentBounds;
    public ID2D1Geometry? GeometricMask;
    public AntialiasMode MaskAntialiasMode;
    public Matrix3x2 MaskTransform;
    public float Opacity;
    public ID2D1Brush? OpacityBrush;
    public LayerOptions1 LayerOptions;
}
