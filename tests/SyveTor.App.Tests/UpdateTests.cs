/*
 * Drives UpdateCheckerService against a local UpdateFeed that offers version 2.0.0, the installer
 * written in the constructor and the '/quiet' arguments. Settings are one shared instance read
 * through a delegate, and persistence is counted in _persistCount. FakeChannel and FakeLauncher
 * let tests switch the channel and the launch result. A check must run before InstallAsync has an
 * offer to install.
 */
using SyveTor.App.Services;
using SyveTor.Core.Updates;
using UpdateFeedStandIn;
using Xunit;

namespace SyveTor.App.Tests;

public sealed class UpdateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("syvetor-update-").FullName;
    private readonly HttpClient _http = new();
    private readonly FakeChannel _channel = new();
    private readonly FakeLauncher _launcher = new();
    private readonly UpdateSettings _settings = new();
    private readonly UpdateFeed _feed;
    private int _persistCount;

    public UpdateTests()
    {
        var installer = Path.Combine(_folder, "SyveTor-Setup.exe");
        File.WriteAllBytes(installer, [1, 2, 3, 4]);
        _feed = new UpdateFeed(installer, "2.0.0", "/quiet");
        _settings.ManifestUrl = _feed.ManifestUrl;
    }

    public void Dispose()
    {
        _feed.Dispose();
        _http.Dispose();
        // The launched installer path is chosen by the checker, so it is deleted explicitly before
        // the temp folder.
        if (_launcher.LaunchedPath is not null)
        {
            File.Delete(_launcher.LaunchedPath);
        }

        Directory.Delete(_folder, recursive: true);
    }

    private UpdateCheckerService NewChecker(string currentVersion = "1.0.0") =>
        new(_http, _channel, _launcher, () => _settings, () => _persistCount++, currentVersion);

    [Theory]
    [InlineData("1.0.0", "manifest.json", UpdateCheckStatus.UpdateAvailable)]
    [InlineData("2.0.0.0", "manifest.json", UpdateCheckStatus.UpToDate)]
    [InlineData("1.0.0", null, UpdateCheckStatus.Skipped)]
    [InlineData("1.0.0", "missing.json", UpdateCheckStatus.Failed)]
    public async Task Check_ComparesTheFeedVersion(string currentVersion, string? manifestPath, UpdateCheckStatus expected)
    {
        // Null selects an empty URL, which is expected to give Skipped; a path the feed does not
        // serve gives Failed.
        _settings.ManifestUrl = manifestPath is null ? string.Empty : _feed.BaseUrl + manifestPath;
        var checker = NewChecker(currentVersion);
        var raised = 0;
        checker.AvailabilityChanged += (_, _) => raised++;

        Assert.Equal(expected, await checker.CheckAsync(manual: false));
        Assert.Equal(expected == UpdateCheckStatus.UpdateAvailable ? "2.0.0" : null, checker.Available?.Version);
        Assert.Equal(expected == UpdateCheckStatus.UpdateAvailable ? 1 : 0, raised);
    }

    [Fact]
    public async Task Skip_HidesTheVersionFromAutomaticChecksOnly()
    {
        var checker = NewChecker();
        await checker.CheckAsync(manual: false);

        // Skipping stores the version and persists once; automatic checks then report UpToDate
        // while a manual check still offers it.
        checker.SkipAvailableVersion();

        Assert.Equal("2.0.0", _settings.SkippedVersion);
        Assert.Equal(1, _persistCount);
        Assert.Null(checker.Available);
        Assert.Equal(UpdateCheckStatus.UpToDate, await checker.CheckAsync(manual: false));
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, await checker.CheckAsync(manual: true));
    }

    [Theory]
    [InlineData(false, true, UpdateInstallStatus.Launched)]
    [InlineData(false, false, UpdateInstallStatus.LaunchFailed)]
    [InlineData(true, true, UpdateInstallStatus.HashMismatch)]
    public async Task Install_LaunchesOnlyAnInstallerMatchingTheManifestHash(bool tamper, bool launchSucceeds, UpdateInstallStatus expected)
    {
        var checker = NewChecker();
        await checker.CheckAsync(manual: false);
        if (tamper)
        {
            // Overwriting the file after the check makes its bytes differ from the hash obtained
            // during the check.
            File.WriteAllBytes(Path.Combine(_folder, "SyveTor-Setup.exe"), [9, 9, 9, 9]);
        }

        _launcher.Result = launchSucceeds;

        Assert.Equal(expected, await checker.InstallAsync());
        if (tamper)
        {
            Assert.Null(_launcher.LaunchedPath);
            return;
        }

        if (!launchSucceeds)
        {
            // When the launch fails, the downloaded copy is removed.
            Assert.False(File.Exists(_launcher.LaunchedPath));
            return;
        }

        // The launcher gets a copy holding the original four bytes, along with the feed's
        // arguments.
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(_launcher.LaunchedPath!));
        Assert.Equal("/quiet", _launcher.LaunchedArguments);
    }

    [Fact]
    public async Task StoreChannel_NeitherChecksNorInstalls()
    {
        var checker = NewChecker();
        await checker.CheckAsync(manual: true);
        // The channel is read on each call, so switching it after an offer was found still blocks
        // both check and install.
        _channel.Channel = UpdateChannel.Msix;

        Assert.Equal(UpdateCheckStatus.Skipped, await checker.CheckAsync(manual: true));
        Assert.Equal(UpdateInstallStatus.Disabled, await checker.InstallAsync());
        Assert.Null(_launcher.LaunchedPath);
    }

    [Fact]
    public async Task Install_WithoutAnOffer_ReportsNoUpdate() =>
        Assert.Equal(UpdateInstallStatus.NoUpdate, await NewChecker("3.0.0").InstallAsync());

    private sealed class FakeChannel : IUpdateChannelDetector
    {
        public UpdateChannel Channel { get; set; } = UpdateChannel.Direct;

        public UpdateChannel Detect() => Channel;
    }

    private sealed class FakeLauncher : IUpdateInstallerLauncher
    {
        public bool Result { get; set; } = true;
        public string? LaunchedPath { get; private set; }
        public string? LaunchedArguments { get; private set; }

        public bool Launch(string installerPath, string arguments)
        {
            LaunchedPath = installerPath;
            LaunchedArguments = arguments;
            return Result;
        }
    }
}
