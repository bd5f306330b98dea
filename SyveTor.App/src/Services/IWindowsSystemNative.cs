/*
 * Wraps system calls for workstation locking, lock detection and screensaver settings.
 */
namespace SyveTor.App.Services;

public interface IWindowsSystemNative
{
    bool LockWorkStation();
    bool IsInputDesktopLocked();
    void NotifyScreensaverSettingsChanged(bool active, int timeoutSeconds);
    bool LaunchControlPanelScreensaverSettings();
}
