/*
 * Holds the colour-lookup (LUT), blur, vignette, film-grain and particle settings that a
 * ScreenConfig keeps in its PostEffects property, together with the minimum, maximum and default
 * constants for each tunable value. Sanitize repairs an instance in place. Undefined enum values
 * fall back to None, numbers are clamped into range with NaN or infinity replaced by defaults, and
 * strings are trimmed or set to null. It then reconciles LutPreset with CustomLutPath and
 * StylePresetId, so that CustomCube needs a path and StyleRecipe needs a style id.
 * ScreenConfig.Clone and ScreenConfig.Sanitize call Clone and Sanitize here.
 */
using SyveTor.Core.Styles;

namespace SyveTor.Core.Config.Models;

public sealed class PostEffectConfig
{
    /// <summary>
    /// LutIntensity has no Min/Max constants; Sanitize clamps it to the literal range 0..1, and
    /// this value is its fallback.
    /// </summary>
    public const float DefaultLutIntensity = 0.85f;
    public const float MinBlurStrength = 0.25f;
    public const float MaxBlurStrength = 2.5f;
    public const float DefaultBlurStrength = 1f;
    public const float MinBlurBrightness = 0.15f;
    public const float MaxBlurBrightness = 1f;
    public const float DefaultBlurBrightness = 0.55f;
    public const float MinParticleDensity = 0.1f;
    public const float MaxParticleDensity = 1f;
    public const float DefaultParticleDensity = 0.55f;
    /// <summary>
    /// ParticleCount has no default constant because null is allowed: Sanitize leaves null alone
    /// and only clamps an explicit count into 6..1600.
    /// </summary>
    public const int MinParticleCount = 6;
    public const int MaxParticleCount = 1600;
    public const float MinParticleSizeScale = 0.1f;
    public const float MaxParticleSizeScale = 2f;
    public const float DefaultParticleSizeScale = 1f;
    public const float MinParticleOpacity = 0.1f;
    public const float MaxParticleOpacity = 1f;
    public const float DefaultParticleOpacity = 0.65f;

    public ColorLutPreset LutPreset { get; set; }
    public string? StylePresetId { get; set; }
    public bool ApplyStyleRecommendedEffects { get; set; } = true;
    public string? CustomLutPath { get; set; }
    public float LutIntensity { get; set; } = DefaultLutIntensity;
    public float BlurStrength { get; set; } = DefaultBlurStrength;
    public float BlurBrightness { get; set; } = DefaultBlurBrightness;
    /// <summary>
    /// Vignette and film grain default to 0, and Sanitize clamps them to 0..1 with 0 as the
    /// fallback for non-finite values.
    /// </summary>
    public float VignetteStrength { get; set; }
    public float FilmGrainStrength { get; set; }
    public ParticleEffectMode ParticleMode { get; set; }
    public float ParticleDensity { get; set; } = DefaultParticleDensity;
    public int? ParticleCount { get; set; }
    public float ParticleSizeScale { get; set; } = DefaultParticleSizeScale;
    public float ParticleOpacity { get; set; } = DefaultParticleOpacity;

    /// <summary>
    /// Every property is an enum, float, bool, nullable int or immutable string, so copying members
    /// one by one yields a fully independent object.
    /// </summary>
    public PostEffectConfig Clone() => new()
    {
        LutPreset = LutPreset,
        StylePresetId = StylePresetId,
        ApplyStyleRecommendedEffects = ApplyStyleRecommendedEffects,
        CustomLutPath = CustomLutPath,
        LutIntensity = LutIntensity,
        BlurStrength = BlurStrength,
        BlurBrightness = BlurBrightness,
        VignetteStrength = VignetteStrength,
        FilmGrainStrength = FilmGrainStrength,
        ParticleMode = ParticleMode,
        ParticleDensity = ParticleDensity,
        ParticleCount = ParticleCount,
        ParticleSizeScale = ParticleSizeScale,
        ParticleOpacity = ParticleOpacity
    };

    /// <summary>
    /// isLutFileAllowed is optional; when it is null, any non-blank CustomLutPath is kept after
    /// trimming. Path cleanup must run before the preset reconciliation at the end, because a
    /// rejected path is what demotes CustomCube to None.
    /// </summary>
    public void Sanitize(Func<string, bool>? isLutFileAllowed = null)
    {
        // An out-of-range numeric enum value would otherwise flow into the preset branches below;
        // resetting it to None also clears StylePresetId there.
        if (!Enum.IsDefined(LutPreset))
        {
            LutPreset = ColorLutPreset.None;
        }

        if (!Enum.IsDefined(ParticleMode))
        {
            ParticleMode = ParticleEffectMode.None;
        }

        // Example: LutIntensity 1.4 becomes 1, -0.2 becomes 0, and NaN becomes 0.85 rather than a
        // bound.
        LutIntensity = ClampFiniteFloat(LutIntensity, 0f, 1f, DefaultLutIntensity);
        BlurStrength = ClampFiniteFloat(BlurStrength, MinBlurStrength, MaxBlurStrength, DefaultBlurStrength);
        BlurBrightness = ClampFiniteFloat(BlurBrightness, MinBlurBrightness, MaxBlurBrightness, DefaultBlurBrightness);
        VignetteStrength = ClampFiniteFloat(VignetteStrength, 0f, 1f, 0f);
        FilmGrainStrength = ClampFiniteFloat(FilmGrainStrength, 0f, 1f, 0f);
        ParticleDensity = ClampFiniteFloat(ParticleDensity, MinParticleDensity, MaxParticleDensity, DefaultParticleDensity);
        // Example: an explicit count of 0 becomes 6 and 5000 becomes 1600.
        if (ParticleCount is int explicitParticleCount)
        {
            ParticleCount = Math.Clamp(explicitParticleCount, MinParticleCount, MaxParticleCount);
        }
        ParticleSizeScale = ClampFiniteFloat(ParticleSizeScale, MinParticleSizeScale, MaxParticleSizeScale, DefaultParticleSizeScale);
        ParticleOpacity = ClampFiniteFloat(ParticleOpacity, MinParticleOpacity, MaxParticleOpacity, DefaultParticleOpacity);
        // A whitespace-only id becomes null, so the IsNullOrWhiteSpace checks below treat it the
        // same as a missing id.
        StylePresetId = string.IsNullOrWhiteSpace(StylePresetId) ? null : StylePresetId.Trim();

        if (string.IsNullOrWhiteSpace(CustomLutPath))
        {
            CustomLutPath = null;
        }
        else
        {
            CustomLutPath = CustomLutPath.Trim();
            // The validator sees the trimmed path, and a refusal clears the path entirely.
            if (isLutFileAllowed is not null && !isLutFileAllowed(CustomLutPath))
            {
                CustomLutPath = null;
            }
        }

        // CustomCube reads only the file path, so any style id is dropped. If the path was blank
        // or rejected above, the preset falls back to None.
        if (LutPreset == ColorLutPreset.CustomCube)
        {
            StylePresetId = null;
            if (string.IsNullOrWhiteSpace(CustomLutPath))
            {
                LutPreset = ColorLutPreset.None;
            }
        }
        else if (LutPreset == ColorLutPreset.None)
        {
            StylePresetId = null;
        }
        else if (LutPreset == ColorLutPreset.StyleRecipe)
        {
            // StyleRecipe depends entirely on StylePresetId; without one the preset is downgraded
            // to None.
            if (string.IsNullOrWhiteSpace(StylePresetId))
            {
                LutPreset = ColorLutPreset.None;
            }
        }
        else if (string.IsNullOrWhiteSpace(StylePresetId))
        {
            // Any other built-in preset with no explicit style id takes the id that
            // BuiltInStyleCatalog.ResolveLegacyPresetId returns for that preset.
            StylePresetId = BuiltInStyleCatalog.ResolveLegacyPresetId(LutPreset);
        }
    }

    /// <summary>
    /// A non-finite value returns the fallback instead of the nearest bound. For example, +Infinity
    /// for BlurStrength yields 1, not 2.5.
    /// </summary>
    private static float ClampFiniteFloat(float value, float min, float max, float fallback)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return fallback;
        }

        return Math.Clamp(value, min, max);
    }
}
