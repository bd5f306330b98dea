using SyveTor.Core.Config.Models;

namespace SyveTor.App.Rendering;

/// <summary>
/// Immutable per-frame post-effect settings.
/// </summary>
public readonly record struct PostEffectFrameSettings
{
    /// <summary>
    /// The explicit constructor lets the property initializers run for new().
    /// default(PostEffectFrameSettings) skips them, leaving LutIntensity and the other values at
    /// zero.
    /// </summary>
    public PostEffectFrameSettings()
    {
    }

    public ColorLutPreset LutPreset { get; init; } = ColorLutPreset.None;
    public string? StylePresetId { get; init; }
    public string? CustomLutPath { get; init; }
    public float LutIntensity { get; init; } = 0.85f;
    public float BlurStrength { get; init; } = 1.0f;
    public float BlurBrightness { get; init; } = 0.55f;
    public float VignetteStrength { get; init; }
    public float FilmGrainStrength { get; init; }
    public ParticleEffectMode ParticleMode { get; init; } = ParticleEffectMode.None;
    public float ParticleDensity { get; init; } = 0.55f;
    public int? ParticleCount { get; init; }
    public float ParticleSizeScale { get; init; } = 1.0f;
    public float ParticleOpacity { get; init; } = 0.65f;
    public float ParticleTimeSeconds { get; init; }
    public float GrainSeed { get; init; }

    /// <summary>
    /// Built with new(), so the non-zero defaults above apply.
    /// </summary>
    public static PostEffectFrameSettings Default { get; } = new();

    public static PostEffectFrameSettings FromConfig(
        PostEffectConfig? config,
        float grainSeed = 0f,
        float particleTimeSeconds = 0f)
    {
        if (config is null)
        {
            // A missing config still carries the caller's seed and time.
            return Default with { GrainSeed = grainSeed, ParticleTimeSeconds = particleTimeSeconds };
        }

        // Every saved value is clamped into its range, so BlurStrength 3.0 becomes 2.5 and
        // ParticleCount 0 becomes 6. A null ParticleCount stays null. Seed and time are passed
        // through unclamped.
        return new PostEffectFrameSettings
        {
            LutPreset = config.LutPreset,
            StylePresetId = config.StylePresetId,
            CustomLutPath = config.CustomLutPath,
            LutIntensity = Math.Clamp(config.LutIntensity, 0f, 1f),
            BlurStrength = Math.Clamp(config.BlurStrength, 0.25f, 2.5f),
            BlurBrightness = Math.Clamp(config.BlurBrightness, 0.15f, 1.0f),
            VignetteStrength = Math.Clamp(config.VignetteStrength, 0f, 1f),
            FilmGrainStrength = Math.Clamp(config.FilmGrainStrength, 0f, 1f),
            ParticleMode = config.ParticleMode,
            ParticleDensity = Math.Clamp(config.ParticleDensity, 0.1f, 1f),
            ParticleCount = config.ParticleCount is { } count ? Math.Clamp(count, 6, 1600) : null,
            ParticleSizeScale = Math.Clamp(config.ParticleSizeScale, 0.10f, 2.0f),
            ParticleOpacity = Math.Clamp(config.ParticleOpacity, 0.10f, 1f),
            ParticleTimeSeconds = particleTimeSeconds,
            GrainSeed = grainSeed,
        };
    }
}
