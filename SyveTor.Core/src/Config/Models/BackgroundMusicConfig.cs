namespace SyveTor.Core.Config.Models;

/// <summary>
/// Background-music settings. The folder picker is displayed immediately
/// below the BGM on/off toggle in the UI so the two are visually grouped —
/// the picker only takes effect when <see cref="Enabled"/> is true.
/// </summary>
public sealed class BackgroundMusicConfig
{
    /// <summary>
    /// Defaults to false, so no music plays until enabled; folder and track choices apply only
    /// while this is true.
    /// </summary>
    public bool Enabled { get; set; } = false;

    /// <summary>
    /// Track selection:
    ///   <c>"all"</c>                        — shuffle every valid audio file in FolderPath + subfolders
    ///   <c>"file://&lt;absolute path&gt;"</c> — play a single file on repeat
    /// Default is <c>"all"</c>.
    /// </summary>
    public string TrackPath { get; set; } = "all";
}
