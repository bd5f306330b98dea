/*
 * Defines a colour style recipe as identifying text, a category, a licence tier and five groups of
 * numeric adjustments, along with a deep copy and range repair. Clone copies each group through
 * that group's own Clone. Sanitize normalizes the text and enum fields, replaces null groups, then
 * calls each group's Sanitize, and those rely on the shared ClampFinite and NormalizeHue helpers.
 */
using System;
using System.Text.Json.Serialization;
using SyveTor.Core.Licensing;

namespace SyveTor.Core.Styles;

/// <summary>Complete description of a Color Style recipe.</summary>
public sealed class ColorStyleRecipe
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>Optional localization key.</summary>
    public string? LocalizationKey { get; set; }

    public ColorStyleCategory Category { get; set; } = ColorStyleCategory.Custom;

    /// <summary>Minimum tier required to apply this style.</summary>
    public LicenseTier RequiredTier { get; set; } = LicenseTier.Free;

    public bool IsBuiltIn { get; set; }

    public ToneAdjustments Tone { get; set; } = new();
    public ColorAdjustments Color { get; set; } = new();
    public SplitToningAdjustments SplitToning { get; set; } = new();
    public HslAdjustments Hsl { get; set; } = new();
    public StyleEffectDefaults Effects { get; set; } = new();

    /// <summary>
    /// Null groups, which the public setters allow, become fresh defaults in the copy instead of
    /// being copied as null, so a clone never has a null group even when its source does.
    /// </summary>
    public ColorStyleRecipe Clone() => new()
    {
        SchemaVersion = SchemaVersion,
        Id = Id,
        Name = Name,
        Description = Description,
        LocalizationKey = LocalizationKey,
        Category = Category,
        RequiredTier = RequiredTier,
        IsBuiltIn = IsBuiltIn,
        Tone = Tone?.Clone() ?? new ToneAdjustments(),
        Color = Color?.Clone() ?? new ColorAdjustments(),
        SplitToning = SplitToning?.Clone() ?? new SplitToningAdjustments(),
        Hsl = Hsl?.Clone() ?? new HslAdjustments(),
        Effects = Effects?.Clone() ?? new StyleEffectDefaults(),
    };

    /// <summary>Clamps every adjustable parameter to its safe range.</summary>
    public void Sanitize()
    {
        // SchemaVersion is overwritten whatever was stored, so a recipe read with version 0 leaves
        // Sanitize at version 1.
        SchemaVersion = CurrentSchemaVersion;
        Id = (Id ?? string.Empty).Trim();
        Name = (Name ?? string.Empty).Trim();
        Description = (Description ?? string.Empty).Trim();
        // Blank keys become null rather than an empty string, so callers only need to test
        // LocalizationKey for null.
        LocalizationKey = string.IsNullOrWhiteSpace(LocalizationKey) ? null : LocalizationKey.Trim();
        // IsDefined catches integers cast to the enum that name no member, such as
        // (ColorStyleCategory)99, which fall back to Custom; an undefined tier falls back to Free.
        if (!Enum.IsDefined(typeof(ColorStyleCategory), Category))
            Category = ColorStyleCategory.Custom;
        if (!Enum.IsDefined(typeof(LicenseTier), RequiredTier))
            RequiredTier = LicenseTier.Free;

        // Null groups are replaced first so the Sanitize calls below never run on null.
        Tone ??= new ToneAdjustments();
        Color ??= new ColorAdjustments();
        SplitToning ??= new SplitToningAdjustments();
        Hsl ??= new HslAdjustments();
        Effects ??= new StyleEffectDefaults();

        Tone.Sanitize();
        Color.Sanitize();
        SplitToning.Sanitize();
        Hsl.Sanitize();
        Effects.Sanitize();
    }

    /// <summary>
    /// NaN and either infinity return the fallback rather than a bound, so +Infinity yields 0 by
    /// default, not max. Finite values are clamped, so 1.7 with [-1, 1] becomes 1. Math.Clamp
    /// throws if min exceeds max.
    /// </summary>
    internal static float ClampFinite(float value, float min, float max, float fallback = 0f)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
            return fallback;
        return Math.Clamp(value, min, max);
    }

    /// <summary>
    /// C#'s % keeps the sign of the dividend, so negative results need the +360: -30 stays -30
    /// after % and becomes 330, 725 becomes 5, and 360 becomes 0. Non-finite input yields 0.
    /// </summary>
    internal static float NormalizeHue(float degrees)
    {
        if (float.IsNaN(degrees) || float.IsInfinity(degrees))
            return 0f;
        var normalized = degrees % 360f;
        return normalized < 0f ? normalized + 360f : normalized;
    }
}

public sealed class ToneAdjustments
{
    public float Exposure { get; set; }
    public float Contrast { get; set; }
    public float Highlights { get; set; }
    public float Shadows { get; set; }
    public float Fade { get; set; }
    /// <summary>
    /// WhiteClip defaults to 1, the top of its range, and Sanitize also uses 1 as its fallback for
    /// a non-finite value.
    /// </summary>
    public float WhiteClip { get; set; } = 1f;

    public ToneAdjustments Clone() => new()
    {
        Exposure = Exposure,
        Contrast = Contrast,
        Highlights = Highlights,
        Shadows = Shadows,
        Fade = Fade,
        WhiteClip = WhiteClip,
    };

    /// <summary>
    /// Exposure allows [-2, 2] while Contrast, Highlights and Shadows allow [-1, 1]. Fade is
    /// limited to [0, 0.35] and WhiteClip to [0.75, 1].
    /// </summary>
    public void Sanitize()
    {
        Exposure = ColorStyleRecipe.ClampFinite(Exposure, -2f, 2f);
        Contrast = ColorStyleRecipe.ClampFinite(Contrast, -1f, 1f);
        Highlights = ColorStyleRecipe.ClampFinite(Highlights, -1f, 1f);
        Shadows = ColorStyleRecipe.ClampFinite(Shadows, -1f, 1f);
        Fade = ColorStyleRecipe.ClampFinite(Fade, 0f, 0.35f);
        WhiteClip = ColorStyleRecipe.ClampFinite(WhiteClip, 0.75f, 1f, 1f);
        if (WhiteClip <= Fade + 0.15f)
            WhiteClip = Math.Clamp(Fade + 0.15f, 0.75f, 1f);
    }
}

public sealed class ColorAdjustments
{
    public float Temperature { get; set; }
    public float Tint { get; set; }
    public float Vibrance { get; set; }
    public float Saturation { get; set; }

    public ColorAdjustments Clone() => new()
    {
        Temperature = Temperature,
        Tint = Tint,
        Vibrance = Vibrance,
        Saturation = Saturation,
    };

    /// <summary>
    /// All four colour controls share the [-1, 1] range, and NaN or infinity resets a control to 0.
    /// </summary>
    public void Sanitize()
    {
        Temperature = ColorStyleRecipe.ClampFinite(Temperature, -1f, 1f);
        Tint = ColorStyleRecipe.ClampFinite(Tint, -1f, 1f);
        Vibrance = ColorStyleRecipe.ClampFinite(Vibrance, -1f, 1f);
        Saturation = ColorStyleRecipe.ClampFinite(Saturation, -1f, 1f);
    }
}

public sealed class SplitToningAdjustments
{
    public float ShadowHue { get; set; }
    public float ShadowStrength { get; set; }
    public float MidtoneHue { get; set; }
    public float MidtoneStrength { get; set; }
    public float HighlightHue { get; set; }
    public float HighlightStrength { get; set; }

    public SplitToningAdjustments Clone() => new()
    {
        ShadowHue = ShadowHue,
        ShadowStrength = ShadowStrength,
        MidtoneHue = MidtoneHue,
        MidtoneStrength = MidtoneStrength,
        HighlightHue = HighlightHue,
        HighlightStrength = HighlightStrength,
    };

    /// <summary>
    /// Hues are wrapped rather than clamped, so 400° becomes 40°, while strengths are clamped to
    /// [0, 1].
    /// </summary>
    public void Sanitize()
    {
        ShadowHue = ColorStyleRecipe.NormalizeHue(ShadowHue);
        ShadowStrength = ColorStyleRecipe.ClampFinite(ShadowStrength, 0f, 1f);
        MidtoneHue = ColorStyleRecipe.NormalizeHue(MidtoneHue);
        MidtoneStrength = ColorStyleRecipe.ClampFinite(MidtoneStrength, 0f, 1f);
        HighlightHue = ColorStyleRecipe.NormalizeHue(HighlightHue);
        HighlightStrength = ColorStyleRecipe.ClampFinite(HighlightStrength, 0f, 1f);
    }
}
