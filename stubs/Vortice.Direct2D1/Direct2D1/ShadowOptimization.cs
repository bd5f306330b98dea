// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Speed/quality trade-off of the shadow effect.</summary>
public enum ShadowOptimization
{
    Balanced = 1,
}
