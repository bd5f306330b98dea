namespace SyveTor.Core.Config.Models;

/// <summary>
/// A local folder that provides images and/or videos.
/// Scanned recursively at startup. Inactive folders are ignored entirely.
/// </summary>
public sealed class FolderSource
{
    /// <summary>
    /// Defaults to an empty string rather than null, so a folder entry written without this key
    /// still deserializes with a non-null path.
    /// </summary>
    public string Path { get; set; } = "";

    /// <summary>
    /// When <c>false</c> the folder is silently skipped during scanning
    /// without being removed from the config. Defaults to <c>true</c>.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Per-screen override container.
///
/// <para>Fields are initialised to the matching global defaults by
/// <see cref="AppConfig.DefaultForFirstRun"/> at seed time.
/// For hand-written settings templates, it is valid to omit a field: any
/// screen that omits a field inherits the corresponding global value.</para>
/// </summary>
public sealed class ScreenConfig
{
    /// <summary>
    /// Serialized as "id" under the camelCase naming policy, and reading accepts any casing.
    /// Defaults to an empty string, so a screen entry without it still yields a non-null value.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// Unlike the nullable override fields below, Id and Name have no global value to fall back on,
    /// so they default to empty strings instead of null. An omitted name stays empty.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Per-folder pinning. Leave <see cref="Folders"/> empty to
    /// draw from all local folders randomly.
    /// </summary>
    public List<FolderSource> Folders { get; set; } = [];

    // ── Per-screen transition overrides ───────────────────────────────────
    // Omit a field (or leave it null) to inherit the global default.

    /// <summary>Default: <c>"Crossfade"</c> (soft dissolve).</summary>
    public string?            TransitionMedia       { get; set; }
    /// <summary>Default: <c>"FilmDissolve"</c> (noir wipe).</summary>
    public string?            TransitionImage       { get; set; }
    /// <summary>Default: <c>"FilmDissolveVideo"</c> (video title card).</summary>
    public string?            TransitionVideo       { get; set; }
    /// <summary>Default: <c>"PanoramicReveal"</c> (panoramic curtain push).</summary>
    public string?            TransitionPanoramic   { get; set; }
    /// <summary>Default: <c>"ChannelSwitch"</c> (VHS channel switch).</summary>
    public string?            TransitionVhs         { get; set; }
    /// <summary>Default: <c>"LuminaRift"</c> (black/white arena rift).</summary>
    public string?            TransitionBlackWhiteMode { get; set; }
    /// <summary>Default: 100 (%).</summary>
    public int?                Brightness            { get; set; }
    // ── Portrait / AI-safety UX (per-screen) ─────────────────────────────────
    /// <summary>
    /// When <c>null</c> the flag is taken from the global <see cref="AppConfig.UserBlur"/> setting.
    /// When non-null, this value overrides the global for the active screen only.
    /// </summary>
    public bool? UserBlur { get; set; }

    /// <summary>
    /// Blur intensity in the range [0, 100], where 0 = fully sharp and 100 = maximum blur.
    /// When non-null, this value overrides the global <see cref="AppConfig.PortraitBlurAmount"/>
    /// for the active screen only. When null, the compositor uses the global value.
    /// </summary>
    public int? BlurIntensity { get; set; }

    // ── Per-screen clock overrides ────────────────────────────────────────────
    /// <summary>When non-null, overrides <see cref="AppConfig.ClockDisplay"/> for this screen.</summary>
    public bool?   ClockEnabled    { get; set; }
    /// <summary>When non-null, overrides <see cref="AppConfig.ClockDuration"/> for this screen (seconds).</summary>
    public int?    ClockDuration   { get; set; }
    /// <summary>When non-null, overrides <see cref="AppConfig.ClockStyle"/> for this screen.</summary>
    public string? ClockStyle      { get; set; }
    /// <summary>
    /// Background scrim opacity for LCD styles, in the range [0, 100].
    /// When non-null, overrides <see cref="AppConfig.ClockScrimOpacity"/> for this screen.
    /// </summary>
    public int? ClockScrimOpacity { get; set; }
}
