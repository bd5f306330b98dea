// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>How drawn content blends with the target.</summary>
public enum CompositeMode
{
    SourceOver = 0,
}
