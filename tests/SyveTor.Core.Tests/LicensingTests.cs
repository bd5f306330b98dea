/*
 * Drives LicenseManager, SerialKeyCodec, ActivationUriProtocol and DeviceFingerprintFormatter.
 * Managers built by NewManager share one temporary folder, one fixed device fingerprint and a
 * clock delegate that reads the mutable _now field. Tests therefore move time by reassigning _now,
 * and they see persisted licence and trial state by creating another manager. Serials from
 * SignedSerial are signed with a freshly generated RSA key the manager does not accept, so signed
 * licences here are expected to fail verification. The tests check that such failures leave the
 * free or trial state untouched.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;
using Xunit;

namespace SyveTor.Core.Tests;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// This serial passes LooksLikeShortOnlineSerial but carries no signature, so without an online
    /// client it can only reach OnlineVerificationRequired.
    /// </summary>
    private const string ShortSerial = "LFPRO-ABCD-EFGH-1234";

    private readonly string _folder = Directory.CreateTempSubdirectory("syvetor-licensing-").FullName;
    private readonly StaticMachineFingerprintProvider _device = new("test-device");
    /// <summary>
    /// Every manager is recorded here so Dispose can release each one before the folder is deleted.
    /// </summary>
    private readonly List<LicenseManager> _managers = [];
    private DateTimeOffset _now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    public void Dispose()
    {
        _managers.ForEach(m => m.Dispose());
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    private LicenseManager NewManager(IOnlineActivationClient? client = null)
    {
        // The lambda reads _now on every call, so a later reassignment of _now moves the clock for
        // all managers already created.
        var manager = new LicenseManager(_device, NullStoreLicenseProvider.Instance, client ?? NullOnlineActivationClient.Instance, _folder, () => _now);
        _managers.Add(manager);
        return manager;
    }

    private string SignedSerial(LicenseTier tier = LicenseTier.Pro)
    {
        // A new 2048-bit key is generated on every call, and the manager never receives its public
        // half. That is why signed serials end in SignatureInvalid even though the payload names
        // this device.
        using var issuerKey = RSA.Create(2048);
        return SerialKeyCodec.CreateSignedSerialKey(new LicensePayload
        {
            LicenseId = "L-1",
            Tier = tier,
            IssuedAtUtc = _now,
            ExpiresAtUtc = _now.AddYears(1),
            DeviceId = _device.GetDisplayDeviceId(),
        }, issuerKey);
    }

    [Fact]
    public void FreeByDefault_ThenATrialOpensTheGates()
    {
        var manager = NewManager();
        var state = manager.CurrentState;
        Assert.Equal((LicenseTier.Free, LicenseSource.None), (state.Tier, state.Source));
        Assert.True(state.ShouldShowProductWatermark);
        Assert.True(manager.CanStartProTrial);
        Assert.False(manager.IsFeatureUnlocked(LicenseFeature.AdvancedMotion));
        // For free users, a Pro-only transition such as Glitch falls back to CrossFade.
        Assert.Equal(TransitionType.CrossFade, manager.ResolveEffectiveTransition(TransitionType.Glitch));
        Assert.True(manager.IsOnlineProviderUnlocked(OnlineGalleryProviderKind.MetropolitanMuseum));
        Assert.False(manager.IsOnlineProviderUnlocked(OnlineGalleryProviderKind.Unsplash));
        Assert.False(manager.CanAddMusicFolder(1));
        // For free users, the online cache is held at 256 MiB (268,435,456 bytes) whatever limit
        // is asked for, and a 15-minute refresh interval becomes 120.
        Assert.Equal(256L * 1024 * 1024, manager.ResolveEffectiveOnlineCacheLimitBytes(OnlineGalleryGlobalConfig.MaxCacheSizeBytesLimit));
        Assert.Equal(120, manager.ResolveEffectiveOnlineRefreshIntervalMinutes(15));
        Assert.Equal(MusicPlayOrder.Shuffle, manager.ResolveEffectiveMusicPlayOrder(MusicPlayOrder.RepeatOne));
        Assert.Equal(ScreenPhotoSourceMode.LocalOnly, manager.ResolveEffectiveScreenPhotoSourceMode(ScreenPhotoSourceMode.Mixed));

        LicenseState? raised = null;
        // The handler captures the raised state so the test can check that StartProTrial raises
        // LicenseChanged with the same instance it returns.
        manager.LicenseChanged += (_, s) => raised = s;
        state = manager.StartProTrial();

        Assert.Same(state, raised);
        Assert.True(state.IsTrialActive && state.IsPro && !state.IsPaidPro && !state.ShouldShowProductWatermark);
        // A new trial reports 7 days remaining.
        Assert.Equal((LicenseSource.Trial, 7), (state.Source, state.TrialDaysRemaining));
        Assert.Equal(TransitionType.Glitch, manager.ResolveEffectiveTransition(TransitionType.Glitch));
        Assert.True(manager.IsOnlineProviderUnlocked(OnlineGalleryProviderKind.Unsplash));
        Assert.True(manager.CanAddMusicFolder(1));
        Assert.Equal(OnlineGalleryGlobalConfig.MaxCacheSizeBytesLimit, manager.ResolveEffectiveOnlineCacheLimitBytes(OnlineGalleryGlobalConfig.MaxCacheSizeBytesLimit));
        Assert.Equal(15, manager.ResolveEffectiveOnlineRefreshIntervalMinutes(15));
    }

    [Fact]
    public async Task Trial_RunsOncePerDevice_WarnsBeforeItEnds_AndEndsAfterSevenDays()
    {
        // The trial is persisted in the folder. A second manager sees it running and may not start
        // another one.
        NewManager().StartProTrial();

        var again = NewManager();
        Assert.True(again.CurrentState.IsTrialActive);
        Assert.False(again.CanStartProTrial);

        // Five days in, 2 of the 7 days remain and the expiring-soon flag is set. Two days later
        // the trial has ended, and neither this manager nor a fresh one can start it again.
        _now = _now.AddDays(5);
        var state = await again.RefreshAsync();
        Assert.True(state.IsTrialExpiringSoon);
        Assert.Equal(2, state.TrialDaysRemaining);

        _now = _now.AddDays(2);
        state = await again.RefreshAsync();
        Assert.True(state.IsTrialEnded);
        Assert.False(state.IsPro);
        Assert.False(again.StartProTrial().IsTrialActive);
        Assert.False(NewManager().CanStartProTrial);
    }

    [Fact]
    public async Task ClockSetBack_EndsTheTrialForGood()
    {
        var manager = NewManager();
        manager.StartProTrial();
        _now = _now.AddDays(1);
        // This refresh at day 1 happens before any clock change, so the later checks have a later
        // time to compare against.
        await manager.RefreshAsync();

        // Going back one minute still counts as an active trial, but going back a further full day
        // yields ClockTampered and ends the trial.
        _now = _now.AddMinutes(-1);
        Assert.True((await manager.RefreshAsync()).IsTrialActive);

        _now = _now.AddDays(-1);
        var state = await manager.RefreshAsync();
        Assert.Equal(LicenseValidationStatus.ClockTampered, state.Status);
        Assert.True(state.IsTrialEnded);
        Assert.False(state.IsPro);

        _now = _now.AddDays(2);
        // Two days forward, a fresh manager still reads ClockTampered from disk, so the tampered
        // state persists rather than clearing once time catches up.
        Assert.Equal(LicenseValidationStatus.ClockTampered, NewManager().CurrentState.Status);
    }

    [Fact]
    public async Task SignedSerialAndLicenceFile_FailClosed_AndKeepTheRunningTrial()
    {
        var manager = NewManager();
        var trial = manager.StartProTrial();
        var serial = SignedSerial();

        // replaceExisting asks to replace the running trial, but the failed signature check means
        // nothing is replaced.
        var result = await manager.ActivateSerialKeyAsync(serial, replaceExisting: true);
        Assert.Equal(LicenseValidationStatus.SignatureInvalid, result.Status);

        Assert.True(SerialKeyCodec.TryDecodeSignedSerialKey(serial, out var envelope, out _));
        var licenceFile = Path.Combine(_folder, "import.json");
        // The decoded envelope is written as a licence file so the import path meets the same
        // untrusted signature. A non-JSON file then yields InvalidLicenseFile.
        File.WriteAllText(licenceFile, JsonSerializer.Serialize(envelope!, LuminaJsonContext.Default.LicenseEnvelope));
        Assert.Equal(LicenseValidationStatus.SignatureInvalid, (await manager.ImportLicenseFileAsync(licenceFile)).Status);
        File.WriteAllText(licenceFile, "not a licence");
        Assert.Equal(LicenseValidationStatus.InvalidLicenseFile, (await manager.ImportLicenseFileAsync(licenceFile)).Status);

        // After all three failures the state still equals the trial state, and no licence file was
        // written. RemoveLicenseFile returns false because there is nothing to remove.
        Assert.Equal(trial, manager.CurrentState);
        Assert.False(File.Exists(Path.Combine(_folder, LicenseManager.LicenseFileName)));
        Assert.False(manager.RemoveLicenseFile());
    }

    [Theory]
    [InlineData(ShortSerial, LicenseValidationStatus.OnlineVerificationRequired)]
    [InlineData(" \n ", LicenseValidationStatus.SerialInvalidFormat)]
    [InlineData("LFPRO-not*base64.sig", LicenseValidationStatus.SerialInvalidFormat)]
    public async Task SerialInput_WithoutAVerifiedLicence_StaysFree(string serial, LicenseValidationStatus expected)
    {
        var manager = NewManager();
        Assert.Equal(expected, (await manager.ActivateSerialKeyAsync(serial)).Status);
        Assert.Equal(LicenseTier.Free, manager.CurrentState.Tier);
    }

    [Fact]
    public async Task OnlineActivation_PassesServerRefusalsThrough_AndStillChecksTheSignature()
    {
        // FixedActivationClient returns a canned result. A refusal status from the server passes
        // through unchanged.
        var refused = NewManager(new FixedActivationClient(new OnlineActivationResult(true, false, FailureStatus: LicenseValidationStatus.ActivationLimitReached)));
        Assert.Equal(LicenseValidationStatus.ActivationLimitReached, (await refused.ActivateSerialKeyAsync(ShortSerial)).Status);

        SerialKeyCodec.TryDecodeSignedSerialKey(SignedSerial(), out var envelope, out _);
        var json = JsonSerializer.Serialize(envelope!, LuminaJsonContext.Default.LicenseEnvelope);
        // Here the server reports success and sends a licence JSON. The manager still checks its
        // signature and refuses it, so Pro is not unlocked.
        var accepted = NewManager(new FixedActivationClient(new OnlineActivationResult(true, true, json)));
        Assert.Equal(LicenseValidationStatus.SignatureInvalid, (await accepted.ActivateSerialKeyAsync(ShortSerial)).Status);
        Assert.False(accepted.CurrentState.IsPro);
    }

    [Theory]
    [InlineData("syvetor://activate?key=LFPRO-ABCD%20-EFGH-1234", ActivationUriParseStatus.ValidActivate)]
    [InlineData("https://activate?key=LFPRO-ABCD-EFGH-1234", ActivationUriParseStatus.NotProtocolUri)]
    [InlineData("syvetor://buy?key=LFPRO-ABCD-EFGH-1234", ActivationUriParseStatus.UnsupportedAction)]
    [InlineData("syvetor://activate?other=1", ActivationUriParseStatus.MissingKey)]
    [InlineData("syvetor://activate?key=%zz", ActivationUriParseStatus.InvalidFormat)]
    public void ActivationUri_ParseStatuses(string uri, ActivationUriParseStatus expected)
    {
        var result = ActivationUriProtocol.Parse(uri);
        Assert.Equal(expected, result.Status);
        Assert.Equal(expected == ActivationUriParseStatus.ValidActivate ? ShortSerial : null, result.SerialKey);
    }

    [Theory]
    [InlineData(ActivationUriProtocol.MaxSerialKeyLength + 1)]
    [InlineData(ActivationUriProtocol.MaxUriLength)]
    public void ActivationUri_TooLong(int keyLength)
    {
        var result = ActivationUriProtocol.Parse("syvetor://activate?key=" + new string('A', keyLength));
        Assert.Equal(ActivationUriParseStatus.TooLong, result.Status);
    }

    [Theory]
    [InlineData(ShortSerial, true)]
    [InlineData("lfcom-ABCD-EFGH-IJKL-MNOP-QRST-UVWXYZ", true)]
    [InlineData("LFPRO-ABCD-EFGH", false)]
    [InlineData("LFPRO-ABC-EFGH-1234", false)]
    [InlineData("LFPRO-ABCD-EFGH-12.4", false)]
    [InlineData("XXPRO-ABCD-EFGH-1234", false)]
    public void ShortOnlineSerial_Shapes(string serial, bool expected)
        => Assert.Equal(expected, SerialKeyCodec.LooksLikeShortOnlineSerial(serial));

    [Theory]
    [InlineData("")]
    [InlineData("ABCD.EFGH")]
    [InlineData("LFPRO-ABCDEFGH")]
    [InlineData("LFPRO-AB.CD.EF")]
    [InlineData("LFPRO-A.BCDE")]
    [InlineData("LFPRO-AB$D.EFGH")]
    public void MalformedSignedSerials_AreRefused(string serial)
    {
        // Every refusal must give a null envelope together with a non-null error text.
        Assert.False(SerialKeyCodec.TryDecodeSignedSerialKey(serial, out var envelope, out var error));
        Assert.Null(envelope);
        Assert.NotNull(error);
    }

    [Fact]
    public void SignedSerial_NormalizesWhitespace_AndKeepsThePayload()
    {
        // Normalization removes all whitespace, including spaces, CR/LF and tabs inside the key,
        // and leaves the letter case as typed.
        Assert.Equal("LFPRO-ABCD-EF", SerialKeyCodec.NormalizeSerialInput(" LFPRO-AB CD\r\n-EF\t"));

        var serial = SignedSerial(LicenseTier.Commercial);
        Assert.StartsWith(SerialKeyCodec.CommercialSerialPrefix, serial);
        // A newline and spaces are inserted after character 20, as when a key wraps in an email.
        // Decoding still succeeds, and the base64 payload deserializes back to the original id and
        // tier.
        var wrapped = serial[..20] + "\n  " + serial[20..];
        Assert.True(SerialKeyCodec.TryDecodeSignedSerialKey(wrapped, out var envelope, out _));
        var payload = JsonSerializer.Deserialize(Convert.FromBase64String(envelope!.PayloadBase64), LuminaJsonContext.Default.LicensePayload);
        Assert.Equal(("L-1", LicenseTier.Commercial), (payload!.LicenseId, payload.Tier));
    }

    [Fact]
    public void DeviceId_DisplayFormAndMatching()
    {
        var hash = _device.GetDeviceFingerprintHash();
        // Worked example: the first 16 hex digits of the 64-character hash, uppercased and grouped
        // in fours after "LFID", give LFID-0123-4567-89AB-CDEF.
        Assert.Equal("LFID-0123-4567-89AB-CDEF", DeviceFingerprintFormatter.FormatDisplayDeviceId("0123456789abcdef" + new string('0', 48)));
        Assert.Matches("^LFID(-[0-9A-F]{4}){4}$", _device.GetDisplayDeviceId());

        // A match is accepted from the display id, from the first 16 hex digits, or from the full
        // hash in any case. Another device's hash and a 20-character prefix are refused.
        Assert.True(DeviceFingerprintFormatter.MatchesCurrentDevice(_device.GetDisplayDeviceId(), hash));
        Assert.True(DeviceFingerprintFormatter.MatchesCurrentDevice(hash[..16], hash));
        Assert.True(DeviceFingerprintFormatter.MatchesCurrentDevice(hash.ToUpperInvariant(), hash));
        Assert.False(DeviceFingerprintFormatter.MatchesCurrentDevice(new StaticMachineFingerprintProvider("other").GetDeviceFingerprintHash(), hash));
        Assert.False(DeviceFingerprintFormatter.MatchesCurrentDevice(hash[..20], hash));
    }

    /// <summary>
    /// Every ActivateAsync call returns the result captured by the primary constructor, and
    /// DeactivateAsync always reports false.
    /// </summary>
    private sealed class FixedActivationClient(OnlineActivationResult result) : IOnlineActivationClient
    {
        public Task<OnlineActivationResult> ActivateAsync(string serialKey, string deviceId, CancellationToken cancellationToken = default)
            => Task.FromResult(result);

        public Task<bool> DeactivateAsync(string licenseId, string deviceId, string activationToken, CancellationToken cancellationToken = default)
            => Task.FromResult(false);
    }
}
