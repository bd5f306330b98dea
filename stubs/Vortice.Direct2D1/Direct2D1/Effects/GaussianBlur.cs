// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1.Effects;

/// <summary>The built-in Gaussian blur effect; its settings are kept and not applied.</summary>
public sealed class GaussianBlur : ID2D1Effect
{
    public GaussianBlur(ID2D1DeviceContext context)
    {
    }

    public float StandardDeviation { get; set; }

    public GaussianBlurOptimization Optimization { get; set; }

    public BorderMode BorderMode { get; set; }
}
