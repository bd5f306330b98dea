/*
 * Holds the post-effect values for one frame as an immutable value, with defaults drawn from
 * PostEffectConfig. FromConfig copies a config into it, clamping each numeric setting into its
 * allowed range, and stamps in the caller's grain seed and particle time, which never come from
 * the config.
 */
using SyveTor.Core.Config.Models;

namespace SyveTor.App.Rendering;

/// <summary>
/// Immutable per-frame post-effect settings.
/// </summary>
public readonly record struct PostEffectFrameSettings
{
    /// <summary>
    /// Declared so new() runs the property initialisers below; default(PostEffectFrameSettings)
    /// skips them and leaves every field zero or null.
    /// </summary>
    public PostEffectFrameSettings()
    {
    }

    public ColorLutPreset LutPreset { get; init; } = ColorLutPreset.None;
    public string? StylePresetId { get; init; }
    public string? CustomLutPath { get; init; }
    public float LutIntensity { get; init; } = PostEffectConfig.DefaultLutIntensity;
    public float BlurStrength { get; init; } = PostEffectConfig.DefaultBlurStrength;
    public float BlurBrightness { get; init; } = PostEffectConfig.DefaultBlurBrightness;
    /// <summary>
    /// Vignette, grain, particle time and seed have no initialiser and start at zero.
    /// </summary>
    public float VignetteStrength { get; init; }
    public float FilmGrainStrength { get; init; }
    public ParticleEffectMode ParticleMode { get; init; } = ParticleEffectMode.None;
    public float ParticleDensity { get; init; } = PostEffectConfig.DefaultParticleDensity;
    /// <summary>
    /// Null means no count was configured; a configured value is clamped in FromConfig.
    /// </summary>
    public int? ParticleCount { get; init; }
    public float ParticleSizeScale { get; init; } = PostEffectConfig.DefaultParticleSizeScale;
    public float ParticleOpacity { get; init; } = PostEffectConfig.DefaultParticleOpacity;
    public float ParticleTimeSeconds { get; init; }
    public float GrainSeed { get; init; }

    public static PostEffectFrameSettings Default { get; } = new();

    public static PostEffectFrameSettings FromConfig(
        PostEffectConfig? config,
        float grainSeed = 0f,
        float particleTimeSeconds = 0f)
    {
        if (config is null)
        {
            // Without a config the defaults are used, but the seed and time still come from the
            // caller.
            return Default with { GrainSeed = grainSeed, ParticleTimeSeconds = particleTimeSeconds };
        }

        // For example a LutIntensity of 1.5 becomes 1 and -0.2 becomes 0; strings and mode enums
        // pass through unchanged, and ParticleCount is clamped only when present.
        return new PostEffectFrameSettings
        {
            LutPreset = config.LutPreset,
            StylePresetId = config.StylePresetId,
            CustomLutPath = config.CustomLutPath,
            LutIntensity = Math.Clamp(config.LutIntensity, 0f, 1f),
            BlurStrength = Math.Clamp(config.BlurStrength, PostEffectConfig.MinBlurStrength, PostEffectConfig.MaxBlurStrength),
            BlurBrightness = Math.Clamp(config.BlurBrightness, PostEffectConfig.MinBlurBrightness, PostEffectConfig.MaxBlurBrightness),
            VignetteStrength = Math.Clamp(config.VignetteStrength, 0f, 1f),
            FilmGrainStrength = Math.Clamp(config.FilmGrainStrength, 0f, 1f),
            ParticleMode = config.ParticleMode,
            ParticleDensity = Math.Clamp(config.ParticleDensity, PostEffectConfig.MinParticleDensity, PostEffectConfig.MaxParticleDensity),
            ParticleCount = config.ParticleCount is { } count ? Math.Clamp(count, PostEffectConfig.MinParticleCount, PostEffectConfig.MaxParticleCount) : null,
            ParticleSizeScale = Math.Clamp(config.ParticleSizeScale, PostEffectConfig.MinParticleSizeScale, PostEffectConfig.MaxParticleSizeScale),
            ParticleOpacity = Math.Clamp(config.ParticleOpacity, PostEffectConfig.MinParticleOpacity, PostEffectConfig.MaxParticleOpacity),
            ParticleTimeSeconds = particleTimeSeconds,
            GrainSeed = grainSeed,
        };
    }
}
