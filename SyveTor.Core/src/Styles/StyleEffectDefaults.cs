using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Styles;

/// <summary>
/// Render-time effect hints an editor should adopt automatically when a color style is selected.
/// </summary>
public sealed class StyleEffectDefaults
{
    public float RecommendedVignette { get; set; }

    public float RecommendedFilmGrain { get; set; }

    /// <summary>Suggested initial intensity slider value (0.0 - 1.0).</summary>
    public float DefaultIntensity { get; set; } = PostEffectConfig.DefaultLutIntensity;

    public StyleEffectDefaults Clone()
    {
        return new StyleEffectDefaults
        {
            DefaultIntensity = DefaultIntensity,
            RecommendedVignette = RecommendedVignette,
            RecommendedFilmGrain = RecommendedFilmGrain
        };
    }

    /// <summary>
    /// The intensity fallback of 0.85 matches its initializer, while vignette and grain fall back
    /// to 0, meaning no effect.
    /// </summary>
    public void Sanitize()
    {
        DefaultIntensity = ColorStyleRecipe.ClampFinite(DefaultIntensity, 0f, 1f, PostEffectConfig.DefaultLutIntensity);
        RecommendedVignette = ColorStyleRecipe.ClampFinite(RecommendedVignette, 0f, 1f, 0f);
        RecommendedFilmGrain = ColorStyleRecipe.ClampFinite(RecommendedFilmGrain, 0f, 1f, 0f);
    }
}
