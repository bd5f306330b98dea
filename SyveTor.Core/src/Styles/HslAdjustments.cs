/*
 * Groups seven per-band hue, saturation and luminance adjustments for the HSL mixer.
 * HasAnyAdjustment reports whether any band is active and is left out of JSON. Clone and Sanitize
 * both put a fresh neutral band in place of any null one, so the object they leave has all seven
 * bands non-null.
 */
using System.Text.Json.Serialization;

namespace SyveTor.Core.Styles;

/// <summary>Aggregate of the seven <see cref="HslBandAdjustment" /> bands used by the HSL mixer.</summary>
public sealed class HslAdjustments
{
    public HslBandAdjustment Red { get; set; } = new();

    public HslBandAdjustment Orange { get; set; } = new();

    public HslBandAdjustment Yellow { get; set; } = new();

    public HslBandAdjustment Green { get; set; } = new();

    public HslBandAdjustment Cyan { get; set; } = new();

    public HslBandAdjustment Blue { get; set; } = new();

    public HslBandAdjustment Magenta { get; set; } = new();

    /// <summary>
    /// Reads each band without null checks, so it relies on the initializers or Sanitize having
    /// left no band null; StyleLutBaker checks it to skip the mixer stage.
    /// </summary>
    [JsonIgnore]
    public bool HasAnyAdjustment =>
        Red.IsActive || Orange.IsActive || Yellow.IsActive || Green.IsActive ||
        Cyan.IsActive || Blue.IsActive || Magenta.IsActive;

    public HslAdjustments Clone()
    {
        // Clones every band rather than sharing it, so slider edits on the copy do not reach this
        // instance's bands.
        return new HslAdjustments
        {
            Red = Red?.Clone() ?? new HslBandAdjustment(),
            Orange = Orange?.Clone() ?? new HslBandAdjustment(),
            Yellow = Yellow?.Clone() ?? new HslBandAdjustment(),
            Green = Green?.Clone() ?? new HslBandAdjustment(),
            Cyan = Cyan?.Clone() ?? new HslBandAdjustment(),
            Blue = Blue?.Clone() ?? new HslBandAdjustment(),
            Magenta = Magenta?.Clone() ?? new HslBandAdjustment()
        };
    }

    public void Sanitize()
    {
        Red ??= new HslBandAdjustment();
        Orange ??= new HslBandAdjustment();
        Yellow ??= new HslBandAdjustment();
        Green ??= new HslBandAdjustment();
        Cyan ??= new HslBandAdjustment();
        Blue ??= new HslBandAdjustment();
        Magenta ??= new HslBandAdjustment();

        // These calls run after the null fills above so each has a target; they clamp hue to ±45,
        // saturation to ±1 and luminance to ±0.5, with non-finite values reset to 0.
        Red.Sanitize();
        Orange.Sanitize();
        Yellow.Sanitize();
        Green.Sanitize();
        Cyan.Sanitize();
        Blue.Sanitize();
        Magenta.Sanitize();
    }
}
