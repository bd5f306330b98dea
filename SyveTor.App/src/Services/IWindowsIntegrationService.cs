/*
 * Declares the Windows-side operations the app relies on: launch at startup, screensaver
 * registration with timeout and lock-on-resume settings, workstation locking and opening the
 * system screensaver settings.
 */
using System.Security.AccessControl;
using SyveTor.Core.Config.Models;

namespace SyveTor.App.Services;

public interface IWindowsIntegrationService
{
    bool IsLaunchAtStartupEnabled();
    bool SetLaunchAtStartup(bool enabled);

    bool IsScreensaverRegistered();
    string? GetRegisteredScreensaverPath();
    /// <summary>
    /// The timeout is in minutes and defaults to 10.
    /// </summary>
    ScreensaverRegistrationResult RegisterScreensaver(int timeoutMinutes = GlobalConfig.DefaultIdleScreensaverMinutes, bool lockOnResume = false);
    ScreensaverRegistrationResult UnregisterScreensaver();
    /// <summary>
    /// Unlike RegisterScreensaver, this takes no defaults and returns nothing, so callers get no
    /// result to check.
    /// </summary>
    void SyncScreensaverTimeoutAndSecurityIfRegistered(int timeoutMinutes, bool lockOnResume);

    bool LockWorkStation();
    bool IsWorkstationLocked();
    bool OpenWindowsScreensaverSettings();
}
