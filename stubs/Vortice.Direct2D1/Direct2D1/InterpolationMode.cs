// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Interpolation used when an image is drawn.</summary>
public enum InterpolationMode
{
    Linear = 1,
}
