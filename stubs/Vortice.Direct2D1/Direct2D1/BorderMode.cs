// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>How an effect treats the edges of its input.</summary>
public enum BorderMode
{
    Soft = 0,
}
