/*
 * Commands available from the tray menu, from play/pause to exit.
 */
namespace SyveTor.App.Core;

public enum TrayAction
{
    PlayPause,
    StartScreensaver,
    ToggleHideAll,
    OpenSettings,
    ExportDiagnostics,
    Exit
}
