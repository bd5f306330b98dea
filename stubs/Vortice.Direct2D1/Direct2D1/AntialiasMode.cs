// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>How primitive edges are antialiased.</summary>
public enum AntialiasMode
{
    PerPrimitive = 0,
    Aliased = 1,
}
