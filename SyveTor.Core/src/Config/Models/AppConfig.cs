/*
 * Repairs the root settings object after loading. Sanitize resets a non-positive version to 1 and
 * replaces a missing Global section, then passes the folder validator to Global and all three
 * validators to each screen's own Sanitize. The screen map is rebuilt rather than edited in place,
 * so the result always compares keys case-insensitively whatever dictionary the loader produced.
 * Entries with a blank key or a null config are dropped.
 */
namespace SyveTor.Core.Config.Models;

/// <summary>
/// Root object for the application JSON configuration file.
/// </summary>
public sealed class AppConfig
{
    /// <summary>
    /// Current in-memory settings schema version.
    /// </summary>
    public const int CurrentVersion = 1;

    public int ConfigVersion { get; set; } = CurrentVersion;

    public GlobalConfig Global { get; set; } = new();

    public Dictionary<string, ScreenConfig> Screens { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public static AppConfig CreateDefault() => new()
    {
        ConfigVersion = CurrentVersion,
        Global = new GlobalConfig(),
        Screens = new Dictionary<string, ScreenConfig>(StringComparer.OrdinalIgnoreCase),
    };

    public void Sanitize(
        Func<string, (bool IsValid, string NormalizedPath)>? folderPathValidator = null,
        Func<string, bool>? watermarkFileValidator = null,
        Func<string, bool>? lutFileValidator = null)
    {
        if (ConfigVersion <= 0)
        {
            ConfigVersion = 1;
        }

        Global ??= new GlobalConfig();
        Global.Sanitize(folderPathValidator);

        // Keys that differ only by case or surrounding whitespace collapse into one entry. For
        // example, "Main" and " main " both end up under the same key, and the config reached
        // later replaces the earlier one. Each kept config also gets its trimmed key written into
        // ScreenKey.
        Dictionary<string, ScreenConfig> normalizedScreens = new(StringComparer.OrdinalIgnoreCase);

        if (Screens is not null)
        {
            foreach ((string screenKey, ScreenConfig screenConfig) in Screens)
            {
                if (string.IsNullOrWhiteSpace(screenKey) || screenConfig is null)
                {
                    continue;
                }

                string normalizedScreenKey = screenKey.Trim();
                screenConfig.ScreenKey = normalizedScreenKey;
                screenConfig.Sanitize(
                    folderPathValidator,
                    watermarkFileValidator,
                    lutFileValidator);

                normalizedScreens[normalizedScreenKey] = screenConfig;
            }
        }

        Screens = normalizedScreens;
    }
}
