/*
 * Headless implementation of the Windows integration interface, reached only through Instance
 * since the constructor is private. Each query returns false or null, the timeout sync does
 * nothing, and registration fails with a fixed message.
 */
using SyveTor.Core.Config.Models;

namespace SyveTor.App.Services;

/// <summary>
/// Windows integration for headless runs: touches neither registry nor system, and reports nothing
/// enabled, registered or locked.
/// </summary>
public sealed class NullWindowsIntegrationService : IWindowsIntegrationService
{
    public static NullWindowsIntegrationService Instance { get; } = new();

    private const string NotAvailableMessage = "Windows integration is not available.";

    private NullWindowsIntegrationService()
    {
    }

    public bool IsLaunchAtStartupEnabled() => false;

    public bool SetLaunchAtStartup(bool enabled) => false;

    public bool IsScreensaverRegistered() => false;

    public string? GetRegisteredScreensaverPath() => null;

    /// <summary>
    /// Fails with both flags false whatever timeout or lock setting is passed.
    /// </summary>
    public ScreensaverRegistrationResult RegisterScreensaver(int timeoutMinutes = GlobalConfig.DefaultIdleScreensaverMinutes, bool lockOnResume = false)
        => new(false, false, ErrorMessage: NotAvailableMessage);

    /// <summary>
    /// Unlike registration, returns its first flag true and no message.
    /// </summary>
    public ScreensaverRegistrationResult UnregisterScreensaver() => new(true, false);

    public void SyncScreensaverTimeoutAndSecurityIfRegistered(int timeoutMinutes, bool lockOnResume)
    {
    }

    public bool LockWorkStation() => false;

    public bool IsWorkstationLocked() => false;

    public bool OpenWindowsScreensaverSettings() => false;
}
