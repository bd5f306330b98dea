/*
 * Wraps user32 calls for locking the workstation, testing whether the input desktop is locked and
 * pushing screensaver settings to the system, and opens the Control Panel screensaver page. The
 * class holds no state, so the one Shared instance serves every caller.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SyveTor.App.Services;

/// <summary>
/// user32 calls for locking, the lock test and the screensaver settings, plus the Control Panel
/// screensaver page.
/// </summary>
public sealed partial class Win32SystemNative : IWindowsSystemNative
{
    public static Win32SystemNative Shared { get; } = new();

    /// <summary>
    /// The access right the opened desktop handle needs so SwitchDesktop can be called on it.
    /// </summary>
    private const uint DesktopSwitchDesktop = 0x0100;
    private const uint SpiSetScreenSaveTimeout = 0x000F;
    private const uint SpiSetScreenSaveActive = 0x0011;
    /// <summary>
    /// Together the two flags write the change to the user profile and broadcast it to running
    /// windows.
    /// </summary>
    private const uint SpifUpdateIniFile = 0x01;
    private const uint SpifSendChange = 0x02;

    public bool LockWorkStation() => NativeLockWorkStation();

    /// <summary>
    /// While the lock screen is up the input desktop is Winlogon's: it cannot be opened, or
    /// switching to it fails.
    /// </summary>
    public bool IsInputDesktopLocked()
    {
        var desktop = OpenInputDesktop(0, false, DesktopSwitchDesktop);
        if (desktop == IntPtr.Zero)
        {
            // A desktop that cannot be opened counts as locked.
            return true;
        }

        try
        {
            return !SwitchDesktop(desktop);
        }
        finally
        {
            // Runs whether or not the switch succeeded, so the handle is always released.
            CloseDesktop(desktop);
        }
    }

    public void NotifyScreensaverSettingsChanged(bool active, int timeoutSeconds)
    {
        const uint flags = SpifUpdateIniFile | SpifSendChange;
        // Activity is sent first; the timeout goes out only when the screensaver is turned on, so
        // turning it off leaves the stored timeout unchanged.
        SystemParametersInfo(SpiSetScreenSaveActive, active ? 1u : 0u, IntPtr.Zero, flags);
        if (active)
        {
            SystemParametersInfo(SpiSetScreenSaveTimeout, (uint)timeoutSeconds, IntPtr.Zero, flags);
        }
    }

    public bool LaunchControlPanelScreensaverSettings()
    {
        // UseShellExecute lets the shell resolve control.exe and the applet argument.
        using var process = Process.Start(new ProcessStartInfo("control.exe", "desk.cpl,,@screensaver")
        {
            UseShellExecute = true
        });
        // Disposing the Process object frees only the handle; the Control Panel keeps running.
        return process is not null;
    }

    [LibraryImport("user32.dll", EntryPoint = "LockWorkStation", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool NativeLockWorkStation();

    [LibraryImport("user32.dll", SetLastError = true)]
    private static partial IntPtr OpenInputDesktop(uint dwFlags, [MarshalAs(UnmanagedType.Bool)] bool fInherit, uint dwDesiredAccess);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SwitchDesktop(IntPtr hDesktop);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseDesktop(IntPtr hDesktop);

    /// <summary>
    /// LibraryImport does not add an A or W suffix on its own, so the wide entry point is named
    /// explicitly.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);
}
