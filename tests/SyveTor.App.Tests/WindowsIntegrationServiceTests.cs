/*
 * Tests WindowsIntegrationService through in-memory seams. FakeRegistry holds values by (key,
 * name) and FakeNative records settings notifications. Create supplies the process path, a
 * file-exists check over _files and a copy action that records each copy and marks its target as
 * present. Start-up tests use the Run value; screensaver tests use the Desktop values and expect
 * one notification per change.
 */
using Xunit;
using SyveTor.App.Services;

namespace SyveTor.App.Tests;

public class WindowsIntegrationServiceTests
{
    private const string Run = WindowsIntegrationService.RunRegistrySubKey;
    private const string Desktop = WindowsIntegrationService.DesktopRegistrySubKey;
    private const string AppDir = "/opt/syvetor";
    private static readonly string Exe = Path.Combine(AppDir, "SyveTor.App.exe");
    private static readonly string Scr = Path.Combine(AppDir, "SyveTor.scr");

    private readonly FakeRegistry _registry = new();
    private readonly FakeNative _native = new();
    private readonly HashSet<string> _files = new(StringComparer.Ordinal);
    private readonly List<(string From, string To)> _copies = [];

    /// <summary>
    /// The copy delegate adds its target to _files, so later existence checks see the copied file.
    /// </summary>
    private WindowsIntegrationService Create(string? processPath = null) => new(
        _registry,
        _native,
        () => processPath ?? Exe,
        _files.Contains,
        (from, to, _) => { _copies.Add((from, to)); _files.Add(to); });

    [Fact]
    public void LaunchAtStartup_WritesQuotedPathAndRemovesIt()
    {
        var service = Create();

        Assert.True(service.SetLaunchAtStartup(true));
        // The Run value is the quoted executable path with no arguments.
        Assert.Equal($"\"{Exe}\"", _registry.Get(Run, "SyveTor"));
        Assert.True(service.IsLaunchAtStartupEnabled());

        Assert.True(service.SetLaunchAtStartup(false));
        Assert.Null(_registry.Get(Run, "SyveTor"));
        Assert.False(service.IsLaunchAtStartupEnabled());
    }

    /// <summary>
    /// Only the executable part of the value is compared, ignoring quotes, arguments and letter
    /// case; a blank value is not enabled.
    /// </summary>
    [Theory]
    [InlineData("\"/opt/syvetor/SYVETOR.APP.EXE\" --minimized", true)]
    [InlineData("/opt/syvetor/SyveTor.App.exe /tray", true)]
    [InlineData("\"/other/SyveTor.App.exe\"", false)]
    [InlineData("   ", false)]
    public void IsLaunchAtStartupEnabled_ComparesOnlyTheExecutable(string runValue, bool expected)
    {
        _registry.Set(Run, "SyveTor", runValue);

        Assert.Equal(expected, Create().IsLaunchAtStartupEnabled());
    }

    [Fact]
    public void SetLaunchAtStartup_FromScr_PointsAtTheSiblingExe()
    {
        var siblingExe = Path.Combine(AppDir, "SyveTor.exe");
        // The sibling SyveTor.exe is marked as present so that a launch from the .scr can point
        // the Run value at it.
        _files.Add(siblingExe);

        Assert.True(Create(Scr).SetLaunchAtStartup(true));
        Assert.Equal($"\"{siblingExe}\"", _registry.Get(Run, "SyveTor"));
    }

    [Fact]
    public void RegisterScreensaver_CopiesExeAndWritesDesktopValues()
    {
        // Only the .exe exists, so registration copies it to SyveTor.scr beside it; 15 minutes is
        // written as 900 seconds.
        _files.Add(Exe);

        var result = Create().RegisterScreensaver(timeoutMinutes: 15, lockOnResume: true);

        Assert.Equal(new ScreensaverRegistrationResult(true, true, Scr), result);
        Assert.Equal([(Exe, Scr)], _copies);
        Assert.Equal(Scr, _registry.Get(Desktop, "SCRNSAVE.EXE"));
        Assert.Equal("1", _registry.Get(Desktop, "ScreenSaveActive"));
        Assert.Equal("900", _registry.Get(Desktop, "ScreenSaveTimeOut"));
        Assert.Equal("1", _registry.Get(Desktop, "ScreenSaverIsSecure"));
        Assert.Equal([(true, 900)], _native.Notifications);
    }

    [Theory]
    [InlineData(0, "60")]
    [InlineData(500, "14400")]
    public void RegisterScreensaver_ClampsTimeoutTo1To240Minutes(int minutes, string seconds)
    {
        // With the .scr already present nothing is copied; 0 minutes clamps to 1 (60 s) and 500 to
        // 240 (14400 s).
        _files.Add(Scr);

        Create().RegisterScreensaver(minutes);

        Assert.Equal(seconds, _registry.Get(Desktop, "ScreenSaveTimeOut"));
        Assert.Empty(_copies);
    }

    [Fact]
    public void RegisterScreensaver_WithoutExecutable_FailsAndWritesNothing()
    {
        // Neither the .exe nor the .scr is in _files.
        var result = Create().RegisterScreensaver();

        Assert.False(result.Succeeded);
        Assert.False(result.IsRegistered);
        Assert.Contains("not found", result.ErrorMessage);
        Assert.Empty(_registry.Values);
        Assert.Empty(_native.Notifications);
    }

    [Fact]
    public void RegisterScreensaver_RegistryFailure_ReportsErrorMessage()
    {
        _files.Add(Scr);
        // FailWrites makes SetCurrentUserString throw UnauthorizedAccessException, and that
        // exception's message is what ErrorMessage carries.
        _registry.FailWrites = true;

        var result = Create().RegisterScreensaver();

        Assert.False(result.Succeeded);
        Assert.Equal("registry denied", result.ErrorMessage);
    }

    [Theory]
    [InlineData("/anywhere/SyveTor.App.scr", true)]
    [InlineData("\"/opt/syvetor/SyveTor.scr\"", true)]
    [InlineData("/windows/system32/Bubbles.scr", false)]
    [InlineData("/opt/syvetor/SyveTor.App.exe", false)]
    public void UnregisterScreensaver_ClearsOnlyOwnRegistration(string registered, bool ours)
    {
        // Ownership goes by the registered file: SyveTor.scr or SyveTor.App.scr in any folder,
        // quoted or not, is ours; another screensaver or the SyveTor .exe is not.
        _registry.Set(Desktop, "SCRNSAVE.EXE", registered);
        _registry.Set(Desktop, "ScreenSaveActive", "1");
        var service = Create();
        Assert.Equal(ours, service.IsScreensaverRegistered());

        var result = service.UnregisterScreensaver();

        // Unregistering succeeds either way, but only our own entry is deleted, ScreenSaveActive
        // set to '0' and a (false, 0) notification sent.
        Assert.Equal(new ScreensaverRegistrationResult(true, false), result);
        Assert.Equal(ours ? null : registered, _registry.Get(Desktop, "SCRNSAVE.EXE"));
        Assert.Equal(ours ? "0" : "1", _registry.Get(Desktop, "ScreenSaveActive"));
        Assert.Equal(ours ? [(false, 0)] : [], _native.Notifications);
    }

    [Theory]
    [InlineData("1", true)]
    [InlineData(null, true)]
    [InlineData("0", false)]
    public void SyncScreensaverTimeout_WritesOnlyWhenRegistered(string? active, bool writes)
    {
        _registry.Set(Desktop, "SCRNSAVE.EXE", Scr);
        // A missing ScreenSaveActive counts as active; only an explicit '0' stops the sync.
        if (active is not null)
        {
            _registry.Set(Desktop, "ScreenSaveActive", active);
        }

        // 5 minutes becomes '300' and lockOnResume false becomes '0'.
        Create().SyncScreensaverTimeoutAndSecurityIfRegistered(timeoutMinutes: 5, lockOnResume: false);

        Assert.Equal(writes ? "300" : null, _registry.Get(Desktop, "ScreenSaveTimeOut"));
        Assert.Equal(writes ? "0" : null, _registry.Get(Desktop, "ScreenSaverIsSecure"));
        Assert.Equal(writes ? [(true, 300)] : [], _native.Notifications);
    }

    /// <summary>
    /// Get and Set touch the dictionary directly, so test setup bypasses FailWrites; only
    /// SetCurrentUserString can throw.
    /// </summary>
    private sealed class FakeRegistry : IWindowsRegistryStore
    {
        public Dictionary<(string Key, string Name), string> Values { get; } = [];

        public bool FailWrites { get; set; }

        public string? Get(string key, string name) => Values.GetValueOrDefault((key, name));

        public void Set(string key, string name, string value) => Values[(key, name)] = value;

        public string? GetCurrentUserString(string subKeyPath, string valueName) => Get(subKeyPath, valueName);

        public void SetCurrentUserString(string subKeyPath, string valueName, string value)
        {
            if (FailWrites)
            {
                throw new UnauthorizedAccessException("registry denied");
            }

            Set(subKeyPath, valueName, value);
        }

        /// <summary>
        /// Returns whether a value was present.
        /// </summary>
        public bool DeleteCurrentUserValue(string subKeyPath, string valueName) => Values.Remove((subKeyPath, valueName));
    }

    private sealed class FakeNative : IWindowsSystemNative
    {
        public List<(bool Active, int Seconds)> Notifications { get; } = [];

        public bool LockWorkStation() => true;

        public bool IsInputDesktopLocked() => false;

        public void NotifyScreensaverSettingsChanged(bool active, int timeoutSeconds) => Notifications.Add((active, timeoutSeconds));

        public bool LaunchControlPanelScreensaverSettings() => true;
    }
}
