using System.Text.Json.Serialization;

namespace SyveTor.Core.Styles;

/// <summary>
/// Selective Hue / Saturation / Luminance adjustment for a single color band, used by the HSL mixer.
/// </summary>
public sealed class HslBandAdjustment
{
    /// <summary>Hue rotation in degrees, constrained to ±45 by <see cref="Sanitize" />.</summary>
    public float HueShift { get; set; }

    /// <summary>Saturation multiplier shift in the range -1.0 to 1.0.</summary>
    public float Saturation { get; set; }

    /// <summary>Luminance offset in the range -0.5 to 0.5.</summary>
    public float Luminance { get; set; }

    /// <summary>True when any channel deviates from neutral enough to warrant evaluation.</summary>
    [JsonIgnore]
    public bool IsActive =>
        MathF.Abs(HueShift) > 0.01f || MathF.Abs(Saturation) > 0.001f || MathF.Abs(Luminance) > 0.001f;

    /// <summary>
    /// This is a value copy, so editing the clone never touches the source band.
    /// </summary>
    public HslBandAdjustment Clone()
    {
        return new HslBandAdjustment
        {
            HueShift = HueShift,
            Saturation = Saturation,
            Luminance = Luminance
        };
    }

    /// <summary>
    /// The bounds match the ranges documented on each property, and 0 is passed as the neutral
    /// fallback.
    /// </summary>
    public void Sanitize()
    {
        HueShift = ColorStyleRecipe.ClampFinite(HueShift, -45f, 45f, 0f);
        Saturation = ColorStyleRecipe.ClampFinite(Saturation, -1f, 1f, 0f);
        Luminance = ColorStyleRecipe.ClampFinite(Luminance, -0.5f, 0.5f, 0f);
    }
}
