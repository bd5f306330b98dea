// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Whether drawing coordinates are DIPs or pixels.</summary>
public enum UnitMode
{
    Dips = 0,
    Pixels = 1,
}
