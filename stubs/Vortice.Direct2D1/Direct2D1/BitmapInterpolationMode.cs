// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Interpolation used when a bitmap is drawn.</summary>
public enum BitmapInterpolationMode
{
    Linear = 1,
}
