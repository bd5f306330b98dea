// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Options of a pushed layer.</summary>
[Flags]
public enum LayerOptions1
{
    None = 0,
}
