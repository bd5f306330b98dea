// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Interpolation of the scale effect.</summary>
public enum ScaleInterpolationMode
{
    Linear = 1,
}
