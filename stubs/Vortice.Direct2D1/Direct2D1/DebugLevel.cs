// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Debug-layer messages a Direct2D factory reports.</summary>
public enum DebugLevel
{
    None = 0,
}
