namespace SyveTor.Core.Licensing;

public interface IMachineFingerprintProvider
{
    /// <summary>SHA-256 hex of this device's fingerprint material.</summary>
    string GetDeviceFingerprintHash();

    /// <summary>The LFID-XXXX-XXXX-XXXX-XXXX form shown to the user.</summary>
    string GetDisplayDeviceId();
}
