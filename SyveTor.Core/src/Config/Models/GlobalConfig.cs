namespace SyveTor.Core.Config.Models;

/// <summary>
/// Configuration for the transition rendering pipeline.
/// Lives under the <c>"Transitions"</c> key in config.json.
/// </summary>
public sealed class TransitionTuningProfile
{
    /// <summary>
    /// When true, skip rebound speed transformation injection.
    /// </summary>
    public bool Performative { get; set; } = false;

    /// <summary>
    /// Growth-spiral temporal variance window in seconds.
    /// Recommended: [0.8, 4.0].
    /// </summary>
    public float VarianceWindow { get; set; } = 1.8f;
}

/// <summary>
/// Shared, cross-cutting settings that apply to every active display.
/// Lives under the <c>"Global"</c> key in config.json.
/// This type is expected to grow; add new global settings as nullable
/// or default-valued properties here rather than promoting keys.
/// </summary>
public sealed class GlobalConfig
{
    /// <summary>
    /// Background-music configuration shared across all screens.
    /// Replaces the root-level <c>"audio"</c> key.
    /// </summary>
    public BackgroundMusicConfig BackgroundMusic { get; set; } = new();
}
