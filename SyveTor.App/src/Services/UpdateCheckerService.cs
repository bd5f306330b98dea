using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using SyveTor.Core.Config;
using SyveTor.Core.Updates;

namespace SyveTor.App.Services;

/// <summary>
/// Checks the update manifest named in <see cref="UpdateSettings.ManifestUrl"/>, downloads and
/// verifies the installer and starts it. Only the Direct channel updates itself: store installs
/// (MSIX, Steam) report Skipped for a check and Disabled for an install. An empty manifest URL
/// also reports Skipped.
/// </summary>
public sealed class UpdateCheckerService
{
    private readonly HttpClient _http;
    private readonly IUpdateChannelDetector _channelDetector;
    private readonly IUpdateInstallerLauncher _launcher;
    private readonly Func<UpdateSettings> _settingsAccessor;
    private readonly Action _persistSettings;
    private readonly string _currentVersion;
    private UpdateManifest? _available;

    public UpdateCheckerService(
        HttpClient httpClient,
        IUpdateChannelDetector channelDetector,
        IUpdateInstallerLauncher launcher,
        Func<UpdateSettings> settingsAccessor,
        Action persistSettings,
        string currentVersion)
    {
        _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _channelDetector = channelDetector ?? throw new ArgumentNullException(nameof(channelDetector));
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _settingsAccessor = settingsAccessor ?? throw new ArgumentNullException(nameof(settingsAccessor));
        _persistSettings = persistSettings ?? throw new ArgumentNullException(nameof(persistSettings));
        _currentVersion = UpdateManifestValidator.FormatVersion(currentVersion) ?? "0.1.0";
    }

    /// <summary>
    /// Raised, possibly off the UI thread, when <see cref="Available"/> changes.
    /// </summary>
    public event EventHandler? AvailabilityChanged;

    /// <summary>
    /// The manifest of a newer version found by the last check, or null.
    /// </summary>
    public UpdateManifest? Available => Volatile.Read(ref _available);

    /// <summary>
    /// Fetches the manifest and compares its version with the running one. An automatic check
    /// (<paramref name="manual"/> false) honours <see cref="UpdateSettings.AutoCheckEnabled"/>
    /// and does not offer the version the user skipped; a manual check does.
    /// </summary>
    public async Task<UpdateCheckStatus> CheckAsync(bool manual, CancellationToken cancellationToken = default)
    {
        var settings = _settingsAccessor();
        if (_channelDetector.Detect() != UpdateChannel.Direct
            || string.IsNullOrWhiteSpace(settings.ManifestUrl)
            || (!manual && !settings.AutoCheckEnabled))
        {
            return UpdateCheckStatus.Skipped;
        }

        UpdateManifest? manifest;
        try
        {
            await using var stream = await _http.GetStreamAsync(settings.ManifestUrl.Trim(), cancellationToken).ConfigureAwait(false);
            manifest = await JsonSerializer.DeserializeAsync(stream, LuminaJsonContext.Default.UpdateManifest, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            RuntimeLog.Warn("Update", $"Update manifest could not be read: {ex.GetType().Name}: {ex.Message}");
            return UpdateCheckStatus.Failed;
        }

        if (!UpdateManifestValidator.IsValid(manifest))
        {
            RuntimeLog.Warn("Update", "Update manifest is incomplete or malformed.");
            return UpdateCheckStatus.Failed;
        }

        var offeredVersion = UpdateManifestValidator.FormatVersion(manifest!.Version)!;
        var isNewer = Version.Parse(offeredVersion) > Version.Parse(_currentVersion);
        var isSkipped = !manual && string.Equals(offeredVersion, settings.SkippedVersion, StringComparison.Ordinal);
        var offer = isNewer && !isSkipped ? manifest : null;
        SetAvailable(offer);
        return offer is null ? UpdateCheckStatus.UpToDate : UpdateCheckStatus.UpdateAvailable;
    }

    /// <summary>
    /// Downloads the available installer to a temporary file, checks its SHA-256 against the
    /// manifest and starts it. A file that fails the check is deleted and never started.
    /// </summary>
    public async Task<UpdateInstallStatus> InstallAsync(CancellationToken cancellationToken = default)
    {
        if (_channelDetector.Detect() != UpdateChannel.Direct)
        {
            return UpdateInstallStatus.Disabled;
        }

        var manifest = Available;
        if (manifest is null)
        {
            return UpdateInstallStatus.NoUpdate;
        }

        var extension = Path.GetExtension(new Uri(manifest.InstallerUrl).AbsolutePath);
        var installerPath = Path.Combine(
            Path.GetTempPath(),
            $"SyveTor-Setup-{UpdateManifestValidator.FormatVersion(manifest.Version)}-{Guid.NewGuid():N}{(string.IsNullOrEmpty(extension) ? ".exe" : extension)}");

        string actualHash;
        try
        {
            using var response = await _http.GetAsync(manifest.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using (var file = new FileStream(installerPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await response.Content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            }

            await using (var file = File.OpenRead(installerPath))
            {
                actualHash = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false));
            }
        }
        catch (Exception ex)
        {
            TryDelete(installerPath);
            if (cancellationToken.IsCancellationRequested) throw;
            RuntimeLog.Warn("Update", $"Installer download failed: {ex.GetType().Name}: {ex.Message}");
            return UpdateInstallStatus.DownloadFailed;
        }

        if (!string.Equals(actualHash, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(installerPath);
            RuntimeLog.Warn("Update", "Downloaded installer does not match the manifest's SHA-256.");
            return UpdateInstallStatus.HashMismatch;
        }

        if (_launcher.Launch(installerPath, manifest.InstallerArguments ?? string.Empty))
        {
            return UpdateInstallStatus.Launched;
        }

        TryDelete(installerPath);
        return UpdateInstallStatus.LaunchFailed;
    }

    /// <summary>
    /// Remembers the available version as skipped, saves the settings and withdraws the offer.
    /// </summary>
    public void SkipAvailableVersion()
    {
        var manifest = Available;
        if (manifest is null)
        {
            return;
        }

        _settingsAccessor().SkippedVersion = UpdateManifestValidator.FormatVersion(manifest.Version);
        _persistSettings();
        SetAvailable(null);
    }

    private void SetAvailable(UpdateManifest? manifest)
    {
        var previous = Interlocked.Exchange(ref _available, manifest);
        if (!string.Equals(previous?.Version, manifest?.Version, StringComparison.Ordinal))
        {
            AvailabilityChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // best-effort cleanup
        }
    }
}
