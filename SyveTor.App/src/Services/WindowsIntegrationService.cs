/*
 * Manages per-user Windows integration. It keeps a Run-key entry that launches the app at sign-in,
 * keeps the Control Panel\Desktop values that make a .scr copy of the app the active screensaver,
 * and locks the workstation through a native wrapper. Registry, native, executable-path and file
 * operations all go through injected interfaces or delegates, which default to Win32 and
 * file-system implementations. Startup and screensaver paths both start from the current process
 * path: ResolveStartupExecutablePath maps a .scr host back to a desktop executable, and
 * EnsureScreensaverExecutable finds or creates a .scr beside the executable. Every public method
 * except OpenWindowsScreensaverSettings catches exceptions and reports them as false, null or a
 * result carrying an error message.
 */
using System.Globalization;
using System.IO;
using SyveTor.Core.Config.Models;

namespace SyveTor.App.Services;

public sealed class WindowsIntegrationService : IWindowsIntegrationService
{
    public const string RunRegistrySubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string StartupValueName = "SyveTor";

    public const string DesktopRegistrySubKey = @"Control Panel\Desktop";
    public const string ScrnsaveExeValueName = "SCRNSAVE.EXE";
    public const string ScreenSaveActiveValueName = "ScreenSaveActive";
    public const string ScreenSaveTimeOutValueName = "ScreenSaveTimeOut";
    public const string ScreenSaverIsSecureValueName = "ScreenSaverIsSecure";
    public const string DefaultScreensaverFileName = "SyveTor.scr";

    /// <summary>
    /// Instance built with every default, so it uses the Win32 registry and native layers and the
    /// real file system.
    /// </summary>
    public static WindowsIntegrationService Shared { get; } = new();

    private readonly IWindowsRegistryStore _registry;
    private readonly IWindowsSystemNative _native;
    /// <summary>
    /// Supplies the path every other method derives from; by default Environment.ProcessPath, which
    /// may be null.
    /// </summary>
    private readonly Func<string?> _executablePathProvider;
    private readonly Func<string, bool> _fileExists;
    /// <summary>
    /// Arguments are source, destination and overwrite, in File.Copy order.
    /// </summary>
    private readonly Action<string, string, bool> _fileCopy;

    /// <summary>
    /// Any argument left null falls back to its Win32 or file-system default, so a caller passes
    /// only the pieces it replaces.
    /// </summary>
    public WindowsIntegrationService(
        IWindowsRegistryStore? registry = null,
        IWindowsSystemNative? native = null,
        Func<string?>? executablePathProvider = null,
        Func<string, bool>? fileExists = null,
        Action<string, string, bool>? fileCopy = null)
    {
        _registry = registry ?? Win32RegistryStore.Shared;
        _native = native ?? Win32SystemNative.Shared;
        _executablePathProvider = executablePathProvider ?? (() => Environment.ProcessPath);
        _fileExists = fileExists ?? File.Exists;
        _fileCopy = fileCopy ?? File.Copy;
    }

    /// <summary>
    /// Enabled only when the Run value is non-blank and its leading executable matches the resolved
    /// path, ignoring case. For example, the value "\"C:\App\SyveTor.App.exe\" /x" yields
    /// C:\App\SyveTor.App.exe for the comparison.
    /// </summary>
    public bool IsLaunchAtStartupEnabled()
    {
        try
        {
            var value = _registry.GetCurrentUserString(RunRegistrySubKey, StartupValueName);
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var executablePath = ResolveStartupExecutablePath();
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                // With no current path to compare against, a non-blank value alone counts as
                // enabled.
                return true;
            }

            return string.Equals(
                ExtractExecutablePathFromCommand(value),
                executablePath,
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A registry failure reads as disabled.
            return false;
        }
    }

    public bool SetLaunchAtStartup(bool enabled)
    {
        try
        {
            if (!enabled)
            {
                _registry.DeleteCurrentUserValue(RunRegistrySubKey, StartupValueName);
                return true;
            }

            // The .scr-to-.exe mapping keeps a screensaver host from registering itself as the
            // startup program.
            var executablePath = ResolveStartupExecutablePath();
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return false;
            }

            // The path is quoted so a space in it survives, and the result is the form
            // ExtractExecutablePathFromCommand parses back.
            var command = $"\"{executablePath}\"";
            _registry.SetCurrentUserString(RunRegistrySubKey, StartupValueName, command);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public string? GetRegisteredScreensaverPath()
    {
        try
        {
            var value = _registry.GetCurrentUserString(DesktopRegistrySubKey, ScrnsaveExeValueName);
            // Surrounding whitespace and quotes are stripped; a blank value becomes null.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim().Trim('"');
        }
        catch
        {
            return null;
        }
    }

    public bool IsScreensaverRegistered()
    {
        try
        {
            var activeValue = _registry.GetCurrentUserString(DesktopRegistrySubKey, ScreenSaveActiveValueName);
            // Only an explicit "0" disables; a missing or other value falls through to the path
            // check.
            if (string.Equals(activeValue?.Trim(), "0", StringComparison.Ordinal))
            {
                return false;
            }

            var registeredPath = GetRegisteredScreensaverPath();
            return IsLuminaScreensaverPath(registeredPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Steps run in order: get a .scr, write its path, the active flag, the timeout and the secure
    /// flag, then notify the native layer. On failure the second result field is read back from the
    /// registry, so it shows whether a screensaver of this app is still registered.
    /// </summary>
    public ScreensaverRegistrationResult RegisterScreensaver(int timeoutMinutes = GlobalConfig.DefaultIdleScreensaverMinutes, bool lockOnResume = false)
    {
        try
        {
            var (screensaverPath, error) = EnsureScreensaverExecutable();
            if (string.IsNullOrWhiteSpace(screensaverPath))
            {
                return new ScreensaverRegistrationResult(
                    false,
                    IsScreensaverRegistered(),
                    ErrorMessage: error ?? "Unable to locate or create SyveTor.scr.");
            }

            // Minutes are clamped to the configured range before conversion, so 10 minutes inside
            // the range becomes "600" and a value outside it is pulled to the nearest bound first.
            var timeoutSeconds = Math.Clamp(timeoutMinutes, GlobalConfig.MinIdleScreensaverMinutes, GlobalConfig.MaxIdleScreensaverMinutes) * 60;

            _registry.SetCurrentUserString(DesktopRegistrySubKey, ScrnsaveExeValueName, screensaverPath);
            _registry.SetCurrentUserString(DesktopRegistrySubKey, ScreenSaveActiveValueName, "1");
            _registry.SetCurrentUserString(
                DesktopRegistrySubKey,
                ScreenSaveTimeOutValueName,
                timeoutSeconds.ToString(CultureInfo.InvariantCulture));
            _registry.SetCurrentUserString(
                DesktopRegistrySubKey,
                ScreenSaverIsSecureValueName,
                lockOnResume ? "1" : "0");

            // Called only after all four registry writes have succeeded.
            _native.NotifyScreensaverSettingsChanged(active: true, timeoutSeconds: timeoutSeconds);
            return new ScreensaverRegistrationResult(true, true, ScreensaverPath: screensaverPath);
        }
        catch (Exception ex)
        {
            return new ScreensaverRegistrationResult(false, IsScreensaverRegistered(), ErrorMessage: ex.Message);
        }
    }

    /// <summary>
    /// Values are cleared only when the registered screensaver is one of this app's files. A
    /// screensaver of another program is left as it is, and the call still reports success with
    /// registered set to false.
    /// </summary>
    public ScreensaverRegistrationResult UnregisterScreensaver()
    {
        try
        {
            var registeredPath = GetRegisteredScreensaverPath();
            if (IsLuminaScreensaverPath(registeredPath))
            {
                _registry.DeleteCurrentUserValue(DesktopRegistrySubKey, ScrnsaveExeValueName);
                _registry.SetCurrentUserString(DesktopRegistrySubKey, ScreenSaveActiveValueName, "0");
                _native.NotifyScreensaverSettingsChanged(active: false, timeoutSeconds: 0);
            }

            return new ScreensaverRegistrationResult(true, false);
        }
        catch (Exception ex)
        {
            return new ScreensaverRegistrationResult(false, IsScreensaverRegistered(), ErrorMessage: ex.Message);
        }
    }

    /// <summary>
    /// Returns at once unless this app's screensaver is registered. It rewrites only the timeout
    /// and the secure flag, never SCRNSAVE.EXE or ScreenSaveActive.
    /// </summary>
    public void SyncScreensaverTimeoutAndSecurityIfRegistered(int timeoutMinutes, bool lockOnResume)
    {
        if (!IsScreensaverRegistered())
        {
            return;
        }

        try
        {
            var timeoutSeconds = Math.Clamp(timeoutMinutes, GlobalConfig.MinIdleScreensaverMinutes, GlobalConfig.MaxIdleScreensaverMinutes) * 60;
            _registry.SetCurrentUserString(
                DesktopRegistrySubKey,
                ScreenSaveTimeOutValueName,
                timeoutSeconds.ToString(CultureInfo.InvariantCulture));
            _registry.SetCurrentUserString(
                DesktopRegistrySubKey,
                ScreenSaverIsSecureValueName,
                lockOnResume ? "1" : "0");
            _native.NotifyScreensaverSettingsChanged(active: true, timeoutSeconds: timeoutSeconds);
        }
        catch
        {
            // Best-effort only.
        }
    }

    public bool LockWorkStation()
    {
        try
        {
            return _native.LockWorkStation();
        }
        catch
        {
            // A native failure reads as not locked.
            return false;
        }
    }

    public bool IsWorkstationLocked()
    {
        try
        {
            return _native.IsInputDesktopLocked();
        }
        catch
        {
            // A failure reads as unlocked.
            return false;
        }
    }

    public bool OpenWindowsScreensaverSettings()
    {
        // No try block here, so exceptions from the native call reach the caller.
        return _native.LaunchControlPanelScreensaverSettings();
    }

    /// <summary>
    /// Returns the full path of the current process. When the process is a .scr, the same directory
    /// is searched in turn for &lt;name&gt;.exe, SyveTor.App.exe and SyveTor.exe. For example,
    /// C:\App\SyveTor.scr becomes C:\App\SyveTor.exe when that file exists. If none of the three
    /// exists, the .scr path itself is returned.
    /// </summary>
    internal string? ResolveStartupExecutablePath()
    {
        var processPath = _executablePathProvider();
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return null;
        }

        string normalized;
        try
        {
            // Quotes are trimmed before normalizing; a path that GetFullPath rejects yields null.
            normalized = Path.GetFullPath(processPath.Trim().Trim('"'));
        }
        catch
        {
            return null;
        }

        // `.scr` screensavers are invoked with /s as a host argument; startup should launch the desktop executable.
        if (string.Equals(Path.GetExtension(normalized), ".scr", StringComparison.OrdinalIgnoreCase))
        {
            var directory = Path.GetDirectoryName(normalized);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                var sibling = Path.Combine(
                    directory,
                    Path.GetFileNameWithoutExtension(normalized) + ".exe");
                if (_fileExists(sibling))
                {
                    return sibling;
                }

                var appExe = Path.Combine(directory, "SyveTor.App.exe");
                if (_fileExists(appExe))
                {
                    return appExe;
                }

                var legacyExe = Path.Combine(directory, "SyveTor.exe");
                if (_fileExists(legacyExe))
                {
                    return legacyExe;
                }
            }
        }

        return normalized;
    }

    /// <summary>
    /// Returns either a path or an error, never both. When running as a .scr, the process file
    /// itself is used. Otherwise the method looks for SyveTor.scr, then &lt;exe name&gt;.scr, and
    /// as a last resort copies the executable to SyveTor.scr. For example, C:\App\SyveTor.App.exe
    /// with neither file present is copied to C:\App\SyveTor.scr.
    /// </summary>
    internal (string? Path, string? Error) EnsureScreensaverExecutable()
    {
        var processPath = _executablePathProvider();
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return (null, "Current executable path is unavailable.");
        }

        string normalized;
        try
        {
            normalized = Path.GetFullPath(processPath.Trim().Trim('"'));
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }

        if (string.Equals(Path.GetExtension(normalized), ".scr", StringComparison.OrdinalIgnoreCase))
        {
            // The existence check uses the injected delegate, which may not agree with the real
            // file system.
            if (!_fileExists(normalized))
            {
                return (null, $"Screensaver binary not found at '{normalized}'.");
            }

            return (normalized, null);
        }

        var directory = Path.GetDirectoryName(normalized);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return (null, "Unable to determine application directory.");
        }

        // An existing SyveTor.scr is preferred over a .scr named after the current executable.
        var targetScr = Path.Combine(directory, DefaultScreensaverFileName);
        if (_fileExists(targetScr))
        {
            return (targetScr, null);
        }

        var siblingScr = Path.Combine(
            directory,
            Path.GetFileNameWithoutExtension(normalized) + ".scr");
        if (_fileExists(siblingScr))
        {
            return (siblingScr, null);
        }

        // The copy below needs the source executable to exist.
        if (!_fileExists(normalized))
        {
            return (null, $"Application executable not found at '{normalized}'.");
        }

        try
        {
            // Overwrite is requested even though targetScr was just found missing.
            _fileCopy(normalized, targetScr, true);
            return (targetScr, null);
        }
        catch (Exception ex)
        {
            return (null, $"Could not create '{targetScr}': {ex.Message}");
        }
    }

    /// <summary>
    /// Accepts only .scr paths. These are any path whose file name is SyveTor.scr or
    /// SyveTor.App.scr, or a path equal, ignoring case, to &lt;process directory&gt;\&lt;process
    /// name&gt;.scr. For example, a process at C:\App\Foo.exe matches "C:\App\Foo.scr".
    /// </summary>
    private bool IsLuminaScreensaverPath(string? registeredPath)
    {
        if (string.IsNullOrWhiteSpace(registeredPath))
        {
            return false;
        }

        var normalized = registeredPath.Trim().Trim('"');
        if (!string.Equals(Path.GetExtension(normalized), ".scr", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var fileName = Path.GetFileName(normalized);
        if (string.Equals(fileName, DefaultScreensaverFileName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "SyveTor.App.scr", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var processPath = _executablePathProvider();
        if (!string.IsNullOrWhiteSpace(processPath))
        {
            // The process path is used as returned here, without the trimming and GetFullPath
            // applied elsewhere.
            var processDirectory = Path.GetDirectoryName(processPath);
            if (!string.IsNullOrWhiteSpace(processDirectory))
            {
                var expectedSibling = Path.Combine(
                    processDirectory,
                    Path.GetFileNameWithoutExtension(processPath) + ".scr");
                if (string.Equals(normalized, expectedSibling, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A quoted command yields the text between the first and second quotes, so "\"C:\A B\x.exe\"
    /// /s" gives C:\A B\x.exe. If there is no closing quote, or the quotes are empty, only the
    /// quote characters are stripped, so "\"\"" gives an empty string. An unquoted command is cut
    /// at the first space, so "C:\x.exe /s" gives C:\x.exe.
    /// </summary>
    internal static string ExtractExecutablePathFromCommand(string commandLine)
    {
        var trimmed = commandLine.Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        if (trimmed[0] == '"')
        {
            var closingQuote = trimmed.IndexOf('"', 1);
            if (closingQuote <= 1)
            {
                return trimmed.Trim('"');
            }

            return trimmed.Substring(1, closingQuote - 1);
        }

        var separatorIndex = trimmed.IndexOf(' ');
        // After Trim a space cannot come first, so this branch catches a missing space (-1) and
        // returns the whole string.
        if (separatorIndex <= 0)
        {
            return trimmed;
        }

        return trimmed.Substring(0, separatorIndex);
    }
}
