// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

using System.Numerics;

namespace Vortice.Direct2D1.Effects;

/// <summary>The built-in scale effect; its settings are kept and not applied.</summary>
public sealed class Scale : ID2D1Effect
{
    public Scale(ID2D1DeviceContext context)
    {
    }

    public Vector2 Value { get; set; }

    public Vector2 CenterPoint { get; set; }

    public BorderMode BorderMode { get; set; }

    public ScaleInterpolationMode InterpolationMode { get; set; }
}
