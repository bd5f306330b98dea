/*
 * Evaluates a color style recipe's grading on the CPU and turns it into a 3D lookup table, a .cube
 * text export, or three hex preview swatches. BakeRgbaBytes, ExportToCubeText and
 * ComputeMoodSwatches each sanitize a clone of the recipe and then call EvaluatePixel.
 * EvaluatePixel runs a fixed chain: exposure, white balance, shadows and highlights, contrast, HSL
 * mixer, vibrance and saturation, split toning, then fade and white clip. Each stage sees the
 * previous stage's clamped output and is skipped when its controls are near zero. The private
 * helpers hold the HSL conversions, band windowing and byte and hex formatting.
 */
using System.Globalization;
using System.Text;

namespace SyveTor.Core.Styles;

/// <summary>
/// Pure-CPU 3D LUT baker. Evaluates a style's grading math so it can be applied in code or exported
/// for external tools, and generates quick preview swatches per style.
/// </summary>
public static class StyleLutBaker
{
    public const int DefaultSize = 33;
    public const int PreviewSize = 17;
    /// <summary>
    /// Both bakers check these bounds; a minimum of 2 keeps size - 1 non-zero when the grid step is
    /// computed.
    /// </summary>
    public const int MinSize = 2;
    public const int MaxSize = 65;

    // HSL mixer band centers and half-widths in degrees.
    private static readonly float[] HslBandCenters = [0f, 30f, 60f, 120f, 185f, 235f, 305f];
    /// <summary>
    /// Index-aligned with HslBandCenters and with the Red, Orange, Yellow, Green, Cyan, Blue,
    /// Magenta order of the spans in ApplyHslMixer; neighbouring windows overlap, e.g. Red (0 ± 32)
    /// and Orange (30 ± 30) both cover hue 15.
    /// </summary>
    private static readonly float[] HslBandHalfWidths = [32f, 30f, 34f, 52f, 48f, 52f, 55f];

    /// <summary>Bakes the recipe into an RGBA8 byte buffer of <paramref name="size" />³ interleaved samples.</summary>
    public static byte[] BakeRgbaBytes(ColorStyleRecipe recipe, int size = DefaultSize)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        if (size is < MinSize or > MaxSize)
        {
            throw new ArgumentOutOfRangeException(nameof(size), size, $"LUT size must be between {MinSize} and {MaxSize}.");
        }

        // EvaluatePixel does no sanitizing of its own, so Sanitize runs once on the clone, which
        // is then sampled size³ times.
        var clone = recipe.Clone();
        clone.Sanitize();

        // Four bytes per sample; at the default size 33 that is 35,937 × 4 = 143,748 bytes.
        var bytes = new byte[size * size * size * 4];
        // Grid step: for size 33 it is 1/32, so index 16 maps to 0.5 and index 32 to exactly 1.0.
        float scale = 1f / (size - 1);
        int idx = 0;

        // Blue is the outer loop and red the inner, so red varies fastest; the sample for (r, g,
        // b) starts at byte ((b × size + g) × size + r) × 4.
        for (int b = 0; b < size; b++)
        {
            float bb = b * scale;
            for (int g = 0; g < size; g++)
            {
                float gg = g * scale;
                for (int r = 0; r < size; r++)
                {
                    float rr = r * scale;
                    var (out_r, out_g, out_b) = EvaluatePixel(clone, rr, gg, bb);
                    bytes[idx++] = FloatToByte(out_r);
                    bytes[idx++] = FloatToByte(out_g);
                    bytes[idx++] = FloatToByte(out_b);
                    // Alpha is always 255; only RGB carries the grading.
                    bytes[idx++] = 255;
                }
            }
        }

        return bytes;
    }

    /// <summary>
    /// Evaluates a single input color through the recipe's grading pipeline.
    /// Public so tests (or editors) can sample a style without baking a whole 3D LUT.
    /// </summary>
    public static (float R, float G, float B) EvaluatePixel(ColorStyleRecipe recipe, float r, float g, float b)
    {
        ArgumentNullException.ThrowIfNull(recipe);

        var tone = recipe.Tone;
        var color = recipe.Color;
        var split = recipe.SplitToning;
        var hsl = recipe.Hsl;

        // Inputs are clamped first, so every stage below starts from values in 0 to 1.
        r = Clamp01(r);
        g = Clamp01(g);
        b = Clamp01(b);

        // EV stop exposure
        if (MathF.Abs(tone.Exposure) > 0.0001f)
        {
            // The 0.65 factor softens each EV step: Exposure 1 gives 2^0.65 ≈ 1.569 rather than 2.
            float exposureMult = MathF.Pow(2f, tone.Exposure * 0.65f);
            r = SoftHighlightScale(r, exposureMult);
            g = SoftHighlightScale(g, exposureMult);
            b = SoftHighlightScale(b, exposureMult);
        }

        // Cool-Warm / Magenta-Green white balance
        if (MathF.Abs(color.Temperature) > 0.0001f || MathF.Abs(color.Tint) > 0.0001f)
        {
            float temp = color.Temperature;
            float tint = color.Tint;
            // Positive Temperature raises red and lowers blue: Temperature 1 with Tint 0
            // multiplies by 1.14, 1.02 and 0.84; positive Tint lowers green against red and blue.
            r = Clamp01(r * (1f + (temp * 0.14f) + (tint * 0.04f)));
            g = Clamp01(g * (1f + (temp * 0.02f) - (tint * 0.10f)));
            b = Clamp01(b * (1f - (temp * 0.16f) + (tint * 0.04f)));
        }

        // Luma-weighted Shadows / Highlights lift
        if (MathF.Abs(tone.Shadows) > 0.0001f || MathF.Abs(tone.Highlights) > 0.0001f)
        {
            float luma = ComputeLuma(r, g, b);
            // Luma is measured after white balance; the squared weights favour the ends, e.g. luma
            // 0.2 gives shadow weight 0.64 and highlight weight 0.04.
            float shadowWeight = MathF.Pow(1f - luma, 2f);
            float highlightWeight = MathF.Pow(luma, 2f);
            float localLift = (tone.Shadows * 0.24f * shadowWeight) + (tone.Highlights * 0.24f * highlightWeight);
            // The 0.35 + 0.65 × channel factor gives each channel at least 35% of the lift and
            // brighter channels more, so the three channels do not move by equal amounts.
            r = Clamp01(r + localLift * (0.35f + (0.65f * r)));
            g = Clamp01(g + localLift * (0.35f + (0.65f * g)));
            b = Clamp01(b + localLift * (0.35f + (0.65f * b)));
        }

        // Hermite contrast
        if (MathF.Abs(tone.Contrast) > 0.0001f)
        {
            r = ApplyContrast(r, tone.Contrast);
            g = ApplyContrast(g, tone.Contrast);
            b = ApplyContrast(b, tone.Contrast);
        }

        // HSL color mixer
        if (hsl.HasAnyAdjustment)
        {
            (r, g, b) = ApplyHslMixer(hsl, r, g, b);
        }

        // Vibrance + Saturation
        if (MathF.Abs(color.Vibrance) > 0.0001f || MathF.Abs(color.Saturation) > 0.0001f)
        {
            float luma = ComputeLuma(r, g, b);
            float mx = MathF.Max(r, MathF.Max(g, b));
            float mn = MathF.Min(r, MathF.Min(g, b));
            float chroma = mx - mn;
            // Positive vibrance is damped to 65% when the channels are ordered red > green > blue.
            float skin = color.Vibrance > 0f && r > g && g > b ? 0.65f : 1f;
            // Low-chroma colors get the most boost: chroma 0 receives the full 0.75 × Vibrance,
            // chroma 1 none.
            float vibranceBoost = color.Vibrance * (1f - chroma) * 0.75f * skin;
            // The multiplier scales each channel's distance from luma; Saturation -1 with no
            // vibrance gives 0, collapsing the pixel to its luma grey, and 2.2 caps boosts.
            float satMult = Math.Clamp(1f + color.Saturation + vibranceBoost, 0f, 2.2f);
            r = Clamp01(Lerp(luma, r, satMult));
            g = Clamp01(Lerp(luma, g, satMult));
            b = Clamp01(Lerp(luma, b, satMult));
        }

        // Split toning (shadow / midtone / highlight)
        if (split.ShadowStrength > 0.0001f || split.MidtoneStrength > 0.0001f || split.HighlightStrength > 0.0001f)
        {
            // One luma, taken before any tint is added, drives all three weights, so one tint does
            // not change another's weighting.
            float luma = ComputeLuma(r, g, b);
            if (split.ShadowStrength > 0.0001f)
            {
                float weight = MathF.Pow(1f - luma, 1.75f) * split.ShadowStrength * 0.28f;
                var (tr, tg, tb) = HueToBalancedTint(split.ShadowHue);
                r += tr * weight;
                g += tg * weight;
                b += tb * weight;
            }

            if (split.MidtoneStrength > 0.0001f)
            {
                // sin(luma × π) is 0 at black and white and peaks at luma 0.5.
                float midWeight = MathF.Sin(Clamp01(luma) * MathF.PI) * split.MidtoneStrength * 0.22f;
                var (tr, tg, tb) = HueToBalancedTint(split.MidtoneHue);
                r += tr * midWeight;
                g += tg * midWeight;
                b += tb * midWeight;
            }

            if (split.HighlightStrength > 0.0001f)
            {
                float weight = MathF.Pow(luma, 1.45f) * split.HighlightStrength * 0.28f;
                var (tr, tg, tb) = HueToBalancedTint(split.HighlightHue);
                r += tr * weight;
                g += tg * weight;
                b += tb * weight;
            }

            // Tints are summed unclamped and clamped once here.
            r = Clamp01(r);
            g = Clamp01(g);
            b = Clamp01(b);
        }

        // Cinematic fade / white clip output crush
        if (tone.Fade > 0.0001f || tone.WhiteClip < 0.9999f)
        {
            // Remaps 0..1 onto Fade..WhiteClip: Fade 0.1 and WhiteClip 0.9 give scale 0.8, so
            // black becomes 0.1 and white 0.9.
            float scale = tone.WhiteClip - tone.Fade;
            r = Clamp01(tone.Fade + (r * scale));
            g = Clamp01(tone.Fade + (g * scale));
            b = Clamp01(tone.Fade + (b * scale));
        }

        return (Clamp01(r), Clamp01(g), Clamp01(b));
    }

    /// <summary>Computes the three representative swatches that preview a recipe's grading at a glance.</summary>
    public static StyleMoodSwatches ComputeMoodSwatches(ColorStyleRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        var clone = recipe.Clone();
        clone.Sanitize();

        // Three fixed dark, middle and light inputs, each slightly off grey, are graded and
        // formatted as hex.
        var shadow = EvaluatePixel(clone, 0.19f, 0.23f, 0.27f);
        var midtone = EvaluatePixel(clone, 0.56f, 0.51f, 0.45f);
        var highlight = EvaluatePixel(clone, 0.87f, 0.84f, 0.78f);

        return new StyleMoodSwatches(
            ToHex(shadow.R, shadow.G, shadow.B),
            ToHex(midtone.R, midtone.G, midtone.B),
            ToHex(highlight.R, highlight.G, highlight.B));
    }

    /// <summary>
    /// Exports a recipe as a standard <c>.cube</c> 3D LUT text blob that third-party tools
    /// can import and apply directly.
    /// </summary>
    public static string ExportToCubeText(ColorStyleRecipe recipe, int size = DefaultSize)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        if (size is < MinSize or > MaxSize)
        {
            throw new ArgumentOutOfRangeException(nameof(size), size, $"LUT size must be between {MinSize} and {MaxSize}.");
        }

        var clone = recipe.Clone();
        clone.Sanitize();

        // Falls back from Name to Id to a fixed label when each is null or whitespace.
        string title = string.IsNullOrWhiteSpace(clone.Name)
            ? (string.IsNullOrWhiteSpace(clone.Id) ? "SyveTor Style" : clone.Id)
            : clone.Name;
        // The title is written inside double quotes on the TITLE line, so embedded double quotes
        // become single quotes to keep that line parseable.
        title = title.Replace("\"", "'", StringComparison.Ordinal);

        // Capacity estimate: about 28 characters per data line (three 8-character numbers, two
        // spaces, newline) plus 128 for the header.
        var sb = new StringBuilder(size * size * size * 28 + 128);
        sb.AppendLine("# Generated by SyveTor StyleLutBaker");
        sb.Append("TITLE \"").Append(title).AppendLine("\"");
        sb.Append("LUT_3D_SIZE ").AppendLine(size.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("DOMAIN_MIN 0.0 0.0 0.0");
        sb.AppendLine("DOMAIN_MAX 1.0 1.0 1.0");

        float scale = 1f / (size - 1);
        // Same blue-outer, red-fastest order as BakeRgbaBytes, matching the .cube convention that
        // red changes fastest.
        for (int b = 0; b < size; b++)
        {
            float bb = b * scale;
            for (int g = 0; g < size; g++)
            {
                float gg = g * scale;
                for (int r = 0; r < size; r++)
                {
                    float rr = r * scale;
                    var (outR, outG, outB) = EvaluatePixel(clone, rr, gg, bb);
                    // Invariant culture keeps the decimal separator a '.' whatever the machine's
                    // locale; six decimals per channel.
                    sb.Append(outR.ToString("0.000000", CultureInfo.InvariantCulture)).Append(' ')
                      .Append(outG.ToString("0.000000", CultureInfo.InvariantCulture)).Append(' ')
                      .AppendLine(outB.ToString("0.000000", CultureInfo.InvariantCulture));
                }
            }
        }

        return sb.ToString();
    }

    private static (float R, float G, float B) ApplyHslMixer(HslAdjustments hsl, float r, float g, float b)
    {
        var (hue, sat, lum) = RgbToHsl(r, g, b);
        // Near-grey pixels have no meaningful hue, so the mixer returns them unchanged rather than
        // treating them as hue 0 in the Red band.
        if (sat < 0.005f)
        {
            return (r, g, b);
        }

        // Hue and luminance shifts fade in with saturation: sat 0.1 gets 35%, sat 0.2857 and above
        // the full shift; saturation adjustments are not scaled by it.
        float saturationWeight = Math.Clamp(sat * 3.5f, 0f, 1f);

        Span<float> hueShifts = [hsl.Red.HueShift, hsl.Orange.HueShift, hsl.Yellow.HueShift, hsl.Green.HueShift, hsl.Cyan.HueShift, hsl.Blue.HueShift, hsl.Magenta.HueShift];
        Span<float> satAdj = [hsl.Red.Saturation, hsl.Orange.Saturation, hsl.Yellow.Saturation, hsl.Green.Saturation, hsl.Cyan.Saturation, hsl.Blue.Saturation, hsl.Magenta.Saturation];
        Span<float> lumAdj = [hsl.Red.Luminance, hsl.Orange.Luminance, hsl.Yellow.Luminance, hsl.Green.Luminance, hsl.Cyan.Luminance, hsl.Blue.Luminance, hsl.Magenta.Luminance];

        float accHue = 0f;
        float accSat = 0f;
        float accLum = 0f;

        // Band contributions are summed, not normalised: hue 15 lies 15° from Red (weight ≈ 0.55)
        // and 15° from Orange (weight 0.5), so it receives about 0.55 of Red's values plus 0.5 of
        // Orange's.
        for (int i = 0; i < 7; i++)
        {
            float dist = AngularDistance(hue, HslBandCenters[i]);
            float halfWidth = HslBandHalfWidths[i];
            if (dist >= halfWidth)
            {
                continue;
            }
            // Raised-cosine band window: weight 1 at center and 0 at edge.
            float weight = 0.5f * (1f + MathF.Cos(MathF.PI * (dist / halfWidth)));
            accHue += hueShifts[i] * weight;
            accSat += satAdj[i] * weight;
            accLum += lumAdj[i] * weight;
        }

        // C# % keeps the sign of the dividend, so a negative result is wrapped below: hue 10
        // shifted by -20 gives -10, then 350.
        float outHue = (hue + (accHue * saturationWeight)) % 360f;
        if (outHue < 0f)
        {
            outHue += 360f;
        }

        // Saturation is scaled multiplicatively: a summed adjustment of -1 fully desaturates, +1
        // doubles saturation before the clamp.
        float outSat = Clamp01(sat * (1f + accSat));
        float litShift = accLum * saturationWeight * 0.35f;
        // Luminance shifts have weight 1 at lum 0.5 and 0 at lum 0 and 1, and are further scaled
        // by 0.35.
        float midtoneWeight = 1f - MathF.Abs((2f * lum) - 1f);
        float outLum = Clamp01(lum + (litShift * midtoneWeight));

        return HslToRgb(outHue, outSat, outLum);
    }

    private static float ApplyContrast(float x, float contrast)
    {
        // Positive contrast blends toward the smoothstep curve 3x² - 2x³, which darkens below 0.5
        // and brightens above: x 0.25 with contrast 1 gives smooth 0.15625 and a result of about
        // 0.177.
        if (contrast >= 0f)
        {
            float smooth = x * x * (3f - 2f * x);
            return Clamp01(Lerp(x, smooth, contrast * 0.78f));
        }

        // Negative contrast pulls toward mid-grey: contrast -1 moves 0 to 0.38 and 1 to 0.62.
        return Clamp01(Lerp(x, 0.5f, -contrast * 0.38f));
    }

    private static float SoftHighlightScale(float x, float multiplier)
    {
        float value = x * multiplier;
        // Darkening multipliers and results up to 0.75 scale linearly; only the part above 0.75 is
        // compressed.
        if (multiplier <= 1f || value <= 0.75f)
        {
            return Clamp01(value);
        }

        float overshoot = value - 0.75f;
        // overshoot / (overshoot + 0.25) stays below 1, so output approaches 1 without reaching
        // it: 0.6 × 1.569 ≈ 0.941 becomes about 0.858.
        return Clamp01(0.75f + (0.25f * (overshoot / (overshoot + 0.25f))));
    }

    /// <summary>Converts a hue angle into a zero-mean tint offset for shadow/midtone/highlight tinting.</summary>
    private static (float R, float G, float B) HueToBalancedTint(float hueDegrees)
    {
        // A fully saturated mid-lightness color minus its channel mean gives offsets that sum to
        // zero: hue 0 gives (1, 0, 0), then about (0.667, -0.333, -0.333).
        var (r, g, b) = HslToRgb(hueDegrees, 1f, 0.5f);
        float mean = (r + g + b) / 3f;
        return (r - mean, g - mean, b - mean);
    }

    private static (float H, float S, float L) RgbToHsl(float r, float g, float b)
    {
        float mx = MathF.Max(r, MathF.Max(g, b));
        float mn = MathF.Min(r, MathF.Min(g, b));
        float l = 0.5f * (mx + mn);
        float chroma = mx - mn;

        // Greys return hue 0 and saturation 0, so there is no division by a near-zero chroma
        // below.
        if (chroma < 1e-5f)
        {
            return (0f, 0f, l);
        }

        // Chroma is divided by (mx + mn) at or below half lightness and by (2 - mx - mn) above it;
        // (1, 0.5, 0) has l 0.5 and s 1.
        float s = l > 0.5f ? chroma / (2f - mx - mn) : chroma / (mx + mn);

        float hPrime;
        if (mx == r)
        {
            // Adding 6 keeps red-dominant hues non-negative: (1, 0, 0.5) gives -0.5 + 6 = 5.5,
            // i.e. 330°, while (1, 0.5, 0) gives 0.5, i.e. 30°.
            hPrime = ((g - b) / chroma) + (g < b ? 6f : 0f);
        }
        else if (mx == g)
        {
            hPrime = ((b - r) / chroma) + 2f;
        }
        else
        {
            hPrime = ((r - g) / chroma) + 4f;
        }

        return (hPrime * 60f, Clamp01(s), Clamp01(l));
    }

    private static (float R, float G, float B) HslToRgb(float h, float s, float l)
    {
        if (s < 1e-5f)
        {
            return (l, l, l);
        }

        // q and p are the upper and lower channel levels for this lightness; each channel is then
        // read at the hue offset by +1/3, 0 and -1/3 of a turn.
        float q = l < 0.5f ? l * (1f + s) : l + s - (l * s);
        float p = (2f * l) - q;
        float hk = h / 360f;
        return (
            HueComponent(p, q, hk + (1f / 3f)),
            HueComponent(p, q, hk),
            HueComponent(p, q, hk - (1f / 3f)));
    }

    private static float HueComponent(float p, float q, float t)
    {
        // Wraps t by one turn each way so the ±1/3 offsets from HslToRgb land back in 0 to 1 for
        // hues in 0 to 360°.
        if (t < 0f)
        {
            t += 1f;
        }

        if (t > 1f)
        {
            t -= 1f;
        }

        // Piecewise ramp: rises from p to q over the first sixth, holds q up to one half, falls
        // back to p by two thirds, then stays at p.
        if (t < 1f / 6f)
        {
            return p + ((q - p) * 6f * t);
        }

        if (t < 0.5f)
        {
            return q;
        }

        if (t < 2f / 3f)
        {
            return p + ((q - p) * (2f / 3f - t) * 6f);
        }

        return p;
    }

    private static float AngularDistance(float a, float b)
    {
        // Takes the shorter way round the circle: 350° and 0° are 10° apart, not 350°.
        float d = MathF.Abs(a - b) % 360f;
        return d > 180f ? 360f - d : d;
    }

    /// <summary>
    /// Rec. 709 luma weights.
    /// </summary>
    private static float ComputeLuma(float r, float g, float b) => (0.2126f * r) + (0.7152f * g) + (0.0722f * b);

    private static float Lerp(float a, float b, float t) => a + ((b - a) * t);

    private static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);

    private static byte FloatToByte(float value)
    {
        // Scales by 255 and rounds to nearest: 1.0 gives 255, 0.2 gives 51.
        int i = (int)MathF.Round(Clamp01(value) * 255f);
        return (byte)Math.Clamp(i, 0, 255);
    }

    /// <summary>
    /// Uppercase two-digit hex per channel: (1, 0.5, 0) gives #FF8000, since 127.5 rounds to the
    /// even 128.
    /// </summary>
    private static string ToHex(float r, float g, float b) => $"#{FloatToByte(r):X2}{FloatToByte(g):X2}{FloatToByte(b):X2}";
}
