// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

using System.Numerics;

namespace Vortice.Direct2D1.Effects;

/// <summary>The built-in shadow effect; its settings are kept and not applied.</summary>
public sealed class Shadow : ID2D1Effect
{
    public Shadow(ID2D1DeviceContext context)
    {
    }

    public float BlurStandardDeviation { get; set; }

    public Vector4 Color { get; set; }

    public ShadowOptimization Optimization { get; set; }
}
