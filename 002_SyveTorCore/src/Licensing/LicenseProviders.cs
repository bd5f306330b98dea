namespace SyveTor.Core.Licensing;

public interface IMachineFingerprintProvider
{
    /// <summary>SHA-256 hex of this device's fingerprint material.</summary>
    string GetDeviceFingerprintHash();

    /// <summary>The LFID-XXXX-XXXX-XXXX-XXXX form shown to the user.</summary>
    string GetDisplayDeviceId();
}

public interface IStoreLicenseProvider
{
    Task<StoreLicenseProbeResult> QueryStoreLicenseAsync(CancellationToken cancellationToken = default);
}

public interface IOnlineActivationClient
{
    Task<OnlineActivationResult> ActivateAsync(string serialKey, string deviceId, CancellationToken cancellationToken = default);

    Task<bool> DeactivateAsync(string licenseId, string deviceId, string activationToken, CancellationToken cancellationToken = default);
}
