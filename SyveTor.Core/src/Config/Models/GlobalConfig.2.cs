/*
 * Holds application-wide settings. Its Sanitize pulls every numeric limit back into its Min/Max
 * range and falls back to defaults for a blank language or an undefined theme. It then repairs the
 * three nested sections. A null nested section is recreated with defaults before its own Sanitize
 * runs, so callers can rely on Music, OnlineGallery and Updates being non-null afterwards. Only
 * Music receives the folder path validator.
 */
namespace SyveTor.Core.Config.Models;

/// <summary>
/// Application-wide settings shared by every configured screen.
/// </summary>
public sealed class GlobalConfig
{
    public const int MinVramBudgetMb = 128;
    public const int MaxVramBudgetMb = 4096;
    public const int DefaultVramBudgetMb = 512;

    public const int MinAllowedDecodeDimension = 1024;
    public const int MaxAllowedDecodeDimension = 8192;
    public const int DefaultDecodeDimension = 3840;

    public const int MinIdleScreensaverMinutes = 1;
    public const int MaxIdleScreensaverMinutes = 240;
    public const int DefaultIdleScreensaverMinutes = 10;

    public const string DefaultLanguage = "en-US";

    public string Language { get; set; } = DefaultLanguage;

    public AppTheme Theme { get; set; }

    public int VramBudgetMb { get; set; } = DefaultVramBudgetMb;

    public int MaxDecodeDimension { get; set; } = DefaultDecodeDimension;

    public int IdleScreensaverMinutes { get; set; } = DefaultIdleScreensaverMinutes;

    public bool GlobalHotKeysEnabled { get; set; } = true;

    public bool LaunchAtStartup { get; set; }

    public bool MinimizeToTrayOnClose { get; set; } = true;

    public bool OnboardingCompleted { get; set; }

    public bool EnableIdleScreensaver { get; set; }

    public bool LockWorkstationOnScreensaverExit { get; set; }

    public BackgroundMusicConfig Music { get; set; } = new();

    public OnlineGalleryGlobalConfig OnlineGallery { get; set; } = new();

    public SyveTor.Core.Updates.UpdateSettings Updates { get; set; } = new();

    public void Sanitize(
        Func<string, (bool IsValid, string NormalizedPath)>? folderPathValidator = null)
    {
        if (string.IsNullOrWhiteSpace(Language))
        {
            Language = DefaultLanguage;
        }
        else
        {
            // The language is only trimmed and is not checked against any list of known cultures,
            // so any non-blank tag is kept.
            Language = Language.Trim();
        }

        if (!Enum.IsDefined(Theme))
        {
            Theme = AppTheme.System;
        }

        // Out-of-range values are clamped rather than reset to their defaults. A budget of 64
        // becomes 128 and 10000 becomes 4096. Likewise a decode dimension of 0 becomes 1024, and 0
        // idle minutes becomes 1.
        VramBudgetMb = Math.Clamp(VramBudgetMb, MinVramBudgetMb, MaxVramBudgetMb);

        MaxDecodeDimension = Math.Clamp(
            MaxDecodeDimension,
            MinAllowedDecodeDimension,
            MaxAllowedDecodeDimension);

        IdleScreensaverMinutes = Math.Clamp(
            IdleScreensaverMinutes,
            MinIdleScreensaverMinutes,
            MaxIdleScreensaverMinutes);

        Music ??= new BackgroundMusicConfig();
        Music.Sanitize(folderPathValidator);

        OnlineGallery ??= new OnlineGalleryGlobalConfig();
        OnlineGallery.Sanitize();

        Updates ??= new SyveTor.Core.Updates.UpdateSettings();
        Updates.Sanitize();
    }
}
