namespace SyveTor.App.Core;

/// <summary>
/// Labels and enabled flags of the tray menu for one app state. Compared by value, so the tray
/// raises MenuStateChanged only when something shown changes.
/// </summary>
public sealed record TrayMenuState
{
    public TrayMenuState(
        string tooltip,
        string playPauseLabel,
        bool isPlayPauseEnabled,
        string startScreensaverLabel,
        bool isStartScreensaverEnabled,
        string toggleVisibilityLabel,
        string openSettingsLabel,
        string exportDiagnosticsLabel,
        string exitLabel,
        AppPlaybackMode mode,
        bool areWindowsHidden)
    {
        Tooltip = tooltip;
        PlayPauseLabel = playPauseLabel;
        IsPlayPauseEnabled = isPlayPauseEnabled;
        StartScreensaverLabel = startScreensaverLabel;
        IsStartScreensaverEnabled = isStartScreensaverEnabled;
        ToggleVisibilityLabel = toggleVisibilityLabel;
        OpenSettingsLabel = openSettingsLabel;
        ExportDiagnosticsLabel = exportDiagnosticsLabel;
        ExitLabel = exitLabel;
        Mode = mode;
        AreWindowsHidden = areWindowsHidden;
    }

    public string Tooltip { get; }

    public string PlayPauseLabel { get; }

    public bool IsPlayPauseEnabled { get; }

    public string StartScreensaverLabel { get; }

    public bool IsStartScreensaverEnabled { get; }

    public string ToggleVisibilityLabel { get; }

    public string OpenSettingsLabel { get; }

    public string ExportDiagnosticsLabel { get; }

    public string ExitLabel { get; }

    public AppPlaybackMode Mode { get; }

    public bool AreWindowsHidden { get; }
}
