using System.Security.Cryptography;
using System.Text.Json;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Licensing;

/// <summary>
/// Holds the licence in force (paid licence file, store licence, trial or Free) and answers every
/// licence gate. A paid licence is only accepted when its RSA-SHA256 signature verifies against the
/// vendor public key, is bound to this device and has not expired.
/// </summary>
public sealed partial class LicenseManager : IDisposable
{
    public const string LicenseFileName = "license.json";

    private const long FreeOnlineCacheLimitBytes = 256L * 1024 * 1024;
    private const int FreeMinRefreshIntervalMinutes = 120;
    private const int FreeMaxMusicFolders = 1;

    /// <summary>
    /// A state with an expiry is looked at again at the latest after this long, so days left and
    /// expiring-soon stay current while the app runs.
    /// </summary>
    private static readonly TimeSpan MaxExpiryCheckInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// The vendor's RSA public key (PEM). None exists in this tree, so no signature verifies and
    /// signed serials and licence files fail closed.
    /// </summary>
    private const string VendorPublicKeyPem = "";

    private readonly IMachineFingerprintProvider _fingerprintProvider;
    private readonly IStoreLicenseProvider _storeLicenseProvider;
    private readonly IOnlineActivationClient _onlineActivationClient;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly string _licenseFilePath;
    private readonly TrialManager _trialManager;
    private readonly Lock _sync = new();
    private readonly Timer _expiryTimer;
    private bool _disposed;

    private StoreLicenseProbeResult? _lastStoreProbe;
    private TrialEvaluationResult _lastTrial = new(TrialStatus.NotStarted);
    private LicenseState _currentState = LicenseState.CreateFree(LicenseValidationStatus.MissingLicense);

    public LicenseManager()
        : this(
            WindowsMachineFingerprintProvider.Shared,
            NullStoreLicenseProvider.Instance,
            NullOnlineActivationClient.Instance,
            ConfigManager.DefaultDirectory)
    {
    }

    /// <param name="utcNow">Clock; defaults to <see cref="DateTimeOffset.UtcNow"/>.</param>
    public LicenseManager(
        IMachineFingerprintProvider fingerprintProvider,
        IStoreLicenseProvider storeLicenseProvider,
        IOnlineActivationClient onlineActivationClient,
        string storageFolder,
        Func<DateTimeOffset>? utcNow = null)
    {
        ArgumentNullException.ThrowIfNull(fingerprintProvider);
        ArgumentNullException.ThrowIfNull(storeLicenseProvider);
        ArgumentNullException.ThrowIfNull(onlineActivationClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(storageFolder);
        _fingerprintProvider = fingerprintProvider;
        _storeLicenseProvider = storeLicenseProvider;
        _onlineActivationClient = onlineActivationClient;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _licenseFilePath = Path.Combine(storageFolder, LicenseFileName);
        _trialManager = new TrialManager(storageFolder, fingerprintProvider, _utcNow);
        _expiryTimer = new Timer(_ => OnExpiryTimer());
        // The store is only asked in RefreshAsync; until then the file and the trial decide.
        Recompose(evaluateTrial: true, raiseChanged: false);
    }

    /// <summary>May be raised off the UI thread.</summary>
    public event EventHandler<LicenseState>? LicenseChanged;

    public LicenseState CurrentState => _currentState;

    /// <summary>This device's ID in the LFID-XXXX-XXXX-XXXX-XXXX form.</summary>
    public string CurrentDeviceId => _fingerprintProvider.GetDisplayDeviceId();

    public bool CanStartProTrial => !_currentState.IsPro && _lastTrial.CanStartTrial;

    public bool CanUseOnlineCustomQuery => _currentState.IsPro;

    public bool CanMixLocalAndOnlineSources => _currentState.IsPro;

    public bool CanShowMusicTrackOverlay => _currentState.IsPro;

    public bool CanImportExportStyles => _currentState.IsPro;

    public bool HasUnrestrictedCommercialWatermark => _currentState.IsPaidCommercial;

    public async Task<LicenseState> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var probe = await _storeLicenseProvider.QueryStoreLicenseAsync(cancellationToken).ConfigureAwait(false);
        lock (_sync)
        {
            _lastStoreProbe = probe;
        }

        return Recompose(evaluateTrial: true);
    }

    /// <summary>
    /// Starts the 7-day trial unless a paid licence is in force. The returned state shows whether
    /// a trial is running.
    /// </summary>
    public LicenseState StartProTrial()
    {
        if (_currentState.IsPaidPro)
        {
            return _currentState;
        }

        lock (_sync)
        {
            _lastTrial = _trialManager.StartTrial();
        }

        return Recompose(evaluateTrial: false);
    }

    /// <summary>
    /// Activates a signed LFPRO/LFCOM serial offline, or a short serial through the online client.
    /// On failure the licence in force is kept and a copy of it carrying the failure status is
    /// returned.
    /// </summary>
    public async Task<LicenseState> ActivateSerialKeyAsync(
        string serialKey,
        bool replaceExisting = false,
        CancellationToken cancellationToken = default)
    {
        var normalized = SerialKeyCodec.NormalizeSerialInput(serialKey);
        if (normalized.Length == 0)
        {
            return Failed(LicenseValidationStatus.SerialInvalidFormat);
        }

        LicenseEnvelope? envelope;
        if (SerialKeyCodec.LooksLikeShortOnlineSerial(normalized))
        {
            // A seat is taken on the server, so the replacement is confirmed before asking it.
            if (_currentState.IsPaidPro && !replaceExisting)
            {
                return Failed(LicenseValidationStatus.ReplacementConfirmationRequired);
            }

            var online = await _onlineActivationClient
                .ActivateAsync(normalized, CurrentDeviceId, cancellationToken)
                .ConfigureAwait(false);
            if (!online.IsConfigured)
            {
                return Failed(LicenseValidationStatus.OnlineVerificationRequired);
            }

            if (!online.Succeeded)
            {
                return Failed(online.FailureStatus);
            }

            envelope = TryParseEnvelope(online.SignedEnvelopeJson);
            if (envelope is null)
            {
                return Failed(LicenseValidationStatus.InvalidLicenseFile);
            }
        }
        else if (!SerialKeyCodec.TryDecodeSignedSerialKey(normalized, out envelope, out _) || envelope is null)
        {
            return Failed(LicenseValidationStatus.SerialInvalidFormat);
        }

        var status = ValidateEnvelope(envelope, out _);
        if (status != LicenseValidationStatus.Valid)
        {
            return Failed(status);
        }

        if (_currentState.IsPaidPro && !replaceExisting)
        {
            return Failed(LicenseValidationStatus.ReplacementConfirmationRequired);
        }

        return StoreEnvelope(envelope);
    }

    /// <summary>
    /// Imports a licence file holding the signed envelope JSON. A file that does not verify leaves
    /// the licence in force unchanged.
    /// </summary>
    public async Task<LicenseState> ImportLicenseFileAsync(string path, CancellationToken cancellationToken = default)
    {
        string json;
        try
        {
            json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Failed(LicenseValidationStatus.InvalidLicenseFile);
        }

        var envelope = TryParseEnvelope(json);
        if (envelope is null)
        {
            return Failed(LicenseValidationStatus.InvalidLicenseFile);
        }

        var status = ValidateEnvelope(envelope, out _);
        return status == LicenseValidationStatus.Valid
            ? StoreEnvelope(envelope)
            : Failed(status);
    }

    /// <summary>Deletes the stored licence file. Returns false when there was none.</summary>
    public bool RemoveLicenseFile()
    {
        bool removed;
        lock (_sync)
        {
            removed = File.Exists(_licenseFilePath);
            if (removed)
            {
                File.Delete(_licenseFilePath);
            }
        }

        Recompose(evaluateTrial: false);
        return removed;
    }

    /// <summary>
    /// Releases the seat through the online client, then deletes the stored licence file. A
    /// licence without an activation token has no seat to release.
    /// </summary>
    public async Task<bool> DeactivateLicenseAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_licenseFilePath))
        {
            return false;
        }

        var envelope = TryParseEnvelope(ReadStoredLicenseText());
        LicensePayload? payload = null;
        if (envelope is not null)
        {
            ValidateEnvelope(envelope, out payload);
        }

        var released = await _onlineActivationClient
            .DeactivateAsync(payload?.LicenseId ?? string.Empty, CurrentDeviceId, payload?.ActivationToken ?? string.Empty, cancellationToken)
            .ConfigureAwait(false);
        if (!released)
        {
            return false;
        }

        RemoveLicenseFile();
        return true;
    }

    public bool IsFeatureUnlocked(LicenseFeature feature) => _currentState.IsPro;

    /// <summary>Free plays CrossFade only; every other transition is Pro.</summary>
    public bool IsTransitionUnlocked(TransitionType transitionType)
        => _currentState.IsPro || transitionType == TransitionType.CrossFade;

    /// <summary>Free may use the two open-access museum providers; the others are Pro.</summary>
    public bool IsOnlineProviderUnlocked(OnlineGalleryProviderKind providerKind)
        => _currentState.IsPro
            || providerKind is OnlineGalleryProviderKind.MetropolitanMuseum or OnlineGalleryProviderKind.ClevelandMuseumOfArt;

    /// <summary>Free allows one enabled music folder.</summary>
    public bool CanAddMusicFolder(int enabledFolderCount)
        => _currentState.IsPro || enabledFolderCount < FreeMaxMusicFolders;

    /// <summary>
    /// The validated full path of an existing watermark image, or null when the path is blank,
    /// not allowed or missing.
    /// </summary>
    public string? ResolveEffectiveWatermarkPath(string? watermarkImagePath)
    {
        if (string.IsNullOrWhiteSpace(watermarkImagePath))
        {
            return null;
        }

        var validation = PathSecurityValidator.ValidateWatermarkFilePath(watermarkImagePath);
        return validation.IsValid && File.Exists(validation.NormalizedPath)
            ? validation.NormalizedPath
            : null;
    }

    public TransitionType ResolveEffectiveTransition(TransitionType transitionType)
        => IsTransitionUnlocked(transitionType) ? transitionType : TransitionType.CrossFade;

    /// <summary>Mixed needs Pro; Free falls back to the default LocalOnly.</summary>
    public ScreenPhotoSourceMode ResolveEffectiveScreenPhotoSourceMode(ScreenPhotoSourceMode sourceMode)
        => sourceMode == ScreenPhotoSourceMode.Mixed && !CanMixLocalAndOnlineSources
            ? ScreenPhotoSourceMode.LocalOnly
            : sourceMode;

    /// <summary>Caps the cache at 256 MB on Free and 4096 MB on Pro (never below 64 MB).</summary>
    public long ResolveEffectiveOnlineCacheLimitBytes(long maxCacheSizeBytes)
        => Math.Clamp(
            maxCacheSizeBytes,
            OnlineGalleryGlobalConfig.MinCacheSizeBytes,
            _currentState.IsPro ? OnlineGalleryGlobalConfig.MaxCacheSizeBytesLimit : FreeOnlineCacheLimitBytes);

    /// <summary>Refreshes at most every 120 minutes on Free and every 15 on Pro.</summary>
    public int ResolveEffectiveOnlineRefreshIntervalMinutes(int refreshIntervalMinutes)
        => Math.Max(
            refreshIntervalMinutes,
            _currentState.IsPro ? OnlineGalleryGlobalConfig.MinRefreshIntervalMinutes : FreeMinRefreshIntervalMinutes);

    /// <summary>RepeatOne is Pro; Free falls back to the default Shuffle.</summary>
    public MusicPlayOrder ResolveEffectiveMusicPlayOrder(MusicPlayOrder playOrder)
        => playOrder == MusicPlayOrder.RepeatOne && !IsFeatureUnlocked(LicenseFeature.ProBackgroundMusic)
            ? MusicPlayOrder.Shuffle
            : playOrder;

    /// <summary>The screensaver behaviour is Pro; Free keeps the default Mute.</summary>
    public MusicScreensaverBehavior ResolveEffectiveMusicScreensaverBehavior(MusicScreensaverBehavior behavior)
        => IsFeatureUnlocked(LicenseFeature.ProBackgroundMusic) ? behavior : MusicScreensaverBehavior.Mute;

    /// <summary>Crossfading is Pro; Free cuts between tracks.</summary>
    public double ResolveEffectiveMusicCrossfadeSeconds(double crossfadeSeconds)
        => IsFeatureUnlocked(LicenseFeature.ProBackgroundMusic) ? crossfadeSeconds : 0d;

    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
            _expiryTimer.Dispose();
        }
    }

    private LicenseState Failed(LicenseValidationStatus status) => _currentState with { Status = status };

    private LicenseState StoreEnvelope(LicenseEnvelope envelope)
    {
        lock (_sync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_licenseFilePath)!);
            File.WriteAllText(_licenseFilePath, JsonSerializer.Serialize(envelope, LuminaJsonContext.Default.LicenseEnvelope));
        }

        return Recompose(evaluateTrial: false);
    }

    /// <summary>
    /// Rebuilds the state from the stored licence file, the last store probe and the trial, and
    /// raises LicenseChanged when it differs.
    /// </summary>
    private LicenseState Recompose(bool evaluateTrial, bool raiseChanged = true)
    {
        LicenseState previous;
        LicenseState next;
        lock (_sync)
        {
            if (evaluateTrial)
            {
                _lastTrial = _trialManager.Evaluate();
            }

            previous = _currentState;
            next = BuildState();
            _currentState = next;
            ScheduleExpiryCheck(next);
        }

        if (raiseChanged && !Equals(previous, next))
        {
            LicenseChanged?.Invoke(this, next);
        }

        return next;
    }

    /// <summary>
    /// A trial or licence that runs out while the app is running is dropped at its expiry, and
    /// LicenseChanged is raised from the timer thread.
    /// </summary>
    private void ScheduleExpiryCheck(LicenseState state)
    {
        if (_disposed)
        {
            return;
        }

        if (state.ExpiresAtUtc is not { } expiresAt)
        {
            _expiryTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            return;
        }

        var due = expiresAt - _utcNow();
        due = due < TimeSpan.Zero ? TimeSpan.Zero : due > MaxExpiryCheckInterval ? MaxExpiryCheckInterval : due;
        _expiryTimer.Change(due, Timeout.InfiniteTimeSpan);
    }

    private void OnExpiryTimer()
    {
        try
        {
            Recompose(evaluateTrial: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The trial record could not be written; the check runs again later.
            lock (_sync)
            {
                if (!_disposed)
                {
                    _expiryTimer.Change(MaxExpiryCheckInterval, Timeout.InfiniteTimeSpan);
                }
            }
        }
    }

    private LicenseState BuildState()
    {
        var now = _utcNow();
        var fileStatus = LicenseValidationStatus.MissingLicense;
        if (File.Exists(_licenseFilePath))
        {
            LicensePayload? payload = null;
            var envelope = TryParseEnvelope(ReadStoredLicenseText());
            fileStatus = envelope is null
                ? LicenseValidationStatus.InvalidLicenseFile
                : ValidateEnvelope(envelope, out payload);
            if (fileStatus == LicenseValidationStatus.Valid)
            {
                return FromPayload(payload!);
            }
        }

        if (_lastStoreProbe is { IsAvailable: true } probe
            && probe.Tier != LicenseTier.Free
            && (probe.ExpiresAtUtc is null || probe.ExpiresAtUtc > now))
        {
            var remaining = probe.ExpiresAtUtc - now;
            return new LicenseState
            {
                Tier = probe.Tier,
                Status = LicenseValidationStatus.Valid,
                Source = LicenseSource.Store,
                ExpiresAtUtc = probe.ExpiresAtUtc,
                IsTrialActive = probe.IsTrial,
                TrialDaysRemaining = probe.IsTrial && remaining is { } left ? (int)Math.Ceiling(left.TotalDays) : 0,
                IsTrialExpiringSoon = probe.IsTrial && remaining <= TimeSpan.FromDays(TrialManager.ExpiringSoonDays),
            };
        }

        return _lastTrial.Status switch
        {
            TrialStatus.Active => new LicenseState
            {
                Tier = LicenseTier.Pro,
                Status = LicenseValidationStatus.Valid,
                Source = LicenseSource.Trial,
                ExpiresAtUtc = _lastTrial.ExpiresAtUtc,
                TrialDaysRemaining = _lastTrial.DaysRemaining,
                IsTrialActive = true,
                IsTrialExpiringSoon = _lastTrial.IsExpiringSoon,
            },
            TrialStatus.ClockTampered => LicenseState.CreateFree(LicenseValidationStatus.ClockTampered) with { IsTrialEnded = true },
            TrialStatus.Expired => LicenseState.CreateFree(fileStatus) with { IsTrialEnded = true },
            _ => LicenseState.CreateFree(fileStatus),
        };
    }

    private static LicenseState FromPayload(LicensePayload payload) => new()
    {
        Tier = payload.Tier,
        Status = LicenseValidationStatus.Valid,
        // An activation token means the licence came from the activation server.
        Source = string.IsNullOrWhiteSpace(payload.ActivationToken) ? LicenseSource.OfflineFile : LicenseSource.Online,
        ExpiresAtUtc = payload.ExpiresAtUtc,
        LicenseId = payload.LicenseId,
        MaxDevices = payload.MaxDevices,
        EditionLabel = payload.Edition,
        EffectiveCommercialTitle = payload.Tier == LicenseTier.Commercial
            ? payload.CommercialTitle ?? payload.Organization
            : null,
        Organization = payload.Organization,
        Holder = payload.Holder,
    };

    /// <summary>
    /// Checks the signature over the exact payload bytes, then device binding, then expiry.
    /// </summary>
    private LicenseValidationStatus ValidateEnvelope(LicenseEnvelope envelope, out LicensePayload? payload)
    {
        payload = null;
        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(envelope.PayloadBase64 ?? string.Empty);
            signatureBytes = Convert.FromBase64String(envelope.SignatureBase64 ?? string.Empty);
        }
        catch (FormatException)
        {
            return LicenseValidationStatus.InvalidLicenseFile;
        }

        if (!VerifyVendorSignature(payloadBytes, signatureBytes))
        {
            return LicenseValidationStatus.SignatureInvalid;
        }

        try
        {
            payload = JsonSerializer.Deserialize(payloadBytes, LuminaJsonContext.Default.LicensePayload);
        }
        catch (JsonException)
        {
            payload = null;
        }

        if (payload is null)
        {
            return LicenseValidationStatus.InvalidLicenseFile;
        }

        if (string.IsNullOrWhiteSpace(payload.DeviceId))
        {
            return LicenseValidationStatus.SerialDeviceBindingRequired;
        }

        if (!DeviceFingerprintFormatter.MatchesCurrentDevice(payload.DeviceId, _fingerprintProvider.GetDeviceFingerprintHash()))
        {
            return LicenseValidationStatus.SerialMachineMismatch;
        }

        if (payload.ExpiresAtUtc is { } expiresAt && expiresAt <= _utcNow())
        {
            return LicenseValidationStatus.SerialExpired;
        }

        return LicenseValidationStatus.Valid;
    }

    /// <summary>RSA-SHA256 with PKCS#1 v1.5 padding. Without a vendor key nothing verifies.</summary>
    private static bool VerifyVendorSignature(byte[] payloadBytes, byte[] signatureBytes)
    {
        if (string.IsNullOrWhiteSpace(VendorPublicKeyPem) || payloadBytes.Length == 0 || signatureBytes.Length == 0)
        {
            return false;
        }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(VendorPublicKeyPem);
        return rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    private static LicenseEnvelope? TryParseEnvelope(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize(json, LuminaJsonContext.Default.LicenseEnvelope);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private string? ReadStoredLicenseText()
    {
        try
        {
            return File.ReadAllText(_licenseFilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
