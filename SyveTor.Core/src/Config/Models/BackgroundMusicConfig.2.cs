namespace SyveTor.Core.Config.Models;

/// <summary>
/// Background music settings shared by every configured screen.
/// </summary>
public sealed class BackgroundMusicConfig
{
    public const float DefaultVolume = 0.5f;
    public const double DefaultCrossfadeSeconds = 1.5;
    public const double MaxCrossfadeSeconds = 5d;

    public List<FolderSource> Folders { get; set; } = [];

    /// <summary>
    /// Defaults to <see cref="MusicPlayOrder.Shuffle"/>.
    /// </summary>
    public MusicPlayOrder PlayOrder { get; set; } = MusicPlayOrder.Shuffle;

    /// <summary>
    /// Normalized 0.0–1.0 loudness; defaults to <see cref="DefaultVolume"/> (50%) so newly
    /// enabled music does not play at full blast without the user ever adjusting the slider.
    /// </summary>
    public float Volume { get; set; } = DefaultVolume;

    /// <summary>
    /// Shared crossfade window in seconds at a track boundary. Zero disables crossfading
    /// (an instant cut). Clamped to <see cref="MaxCrossfadeSeconds"/>.
    /// </summary>
    public double CrossfadeSeconds { get; set; } = DefaultCrossfadeSeconds;

    /// <summary>
    /// Whether the "Now playing" track-name overlay is drawn on render surfaces.
    /// </summary>
    public bool ShowTrackOverlay { get; set; } = true;

    /// <summary>
    /// Whether music playback is currently on.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// User pause toggle (play/pause), distinct from <see cref="Enabled"/>.
    /// </summary>
    public bool Muted { get; set; }

    public MusicScreensaverBehavior ScreensaverBehavior { get; set; }

    public void Sanitize(Func<string, (bool IsValid, string NormalizedPath)>? folderPathValidator = null)
    {
        if (!Enum.IsDefined(PlayOrder))
        {
            PlayOrder = MusicPlayOrder.Shuffle;
        }

        // An out-of-range value read from the file resets to Mute.
        if (!Enum.IsDefined(ScreensaverBehavior))
        {
            ScreensaverBehavior = MusicScreensaverBehavior.Mute;
        }

        // Math.Clamp passes NaN through unchanged, so non-finite values reset to the default.
        // Finite values are clamped, e.g. 1.3 becomes 1.0 and -0.2 becomes 0.
        if (float.IsNaN(Volume) || float.IsInfinity(Volume))
        {
            Volume = DefaultVolume;
        }
        else
        {
            Volume = Math.Clamp(Volume, 0f, 1f);
        }

        if (double.IsNaN(CrossfadeSeconds) || double.IsInfinity(CrossfadeSeconds))
        {
            CrossfadeSeconds = DefaultCrossfadeSeconds;
        }
        else
        {
            // For example, 8 becomes 5, and -1 becomes 0, which gives an instant cut.
            CrossfadeSeconds = Math.Clamp(CrossfadeSeconds, 0d, MaxCrossfadeSeconds);
        }

        List<FolderSource> normalizedFolders = [];
        HashSet<string> seenFolderPaths = new(StringComparer.OrdinalIgnoreCase);

        if (Folders is not null)
        {
            foreach (FolderSource folder in Folders)
            {
                if (folder is null || string.IsNullOrWhiteSpace(folder.Path))
                {
                    continue;
                }

                // This trimmed form is what the validator sees, and it is what gets stored when no
                // validator is given.
                string normalizedPath = folder.Path.Trim();

                if (folderPathValidator is not null)
                {
                    (bool isValid, string validatedPath) =
                        folderPathValidator(normalizedPath);

                    // Both a rejected path and a reported success with a blank path drop the entry
                    // silently.
                    if (!isValid || string.IsNullOrWhiteSpace(validatedPath))
                    {
                        continue;
                    }

                    normalizedPath = validatedPath;
                }

                // Duplicates are detected on the validated form, ignoring case. Two spellings the
                // validator maps to one path keep only the first entry and its flags.
                if (seenFolderPaths.Add(normalizedPath))
                {
                    // New objects are built instead of editing the originals, so instances in the
                    // old list stay unchanged.
                    normalizedFolders.Add(new FolderSource
                    {
                        Path = normalizedPath,
                        IncludeSubdirectories = folder.IncludeSubdirectories,
                        IsEnabled = folder.IsEnabled,
                    });
                }
            }
        }

        Folders = normalizedFolders;
    }
}
