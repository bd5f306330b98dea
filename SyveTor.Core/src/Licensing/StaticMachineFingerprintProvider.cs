/*
 * Gives a fixed fingerprint: it either hashes a seed or takes a precomputed hash, trimmed and
 * lower-cased, and it formats the display ID once.
 */
namespace SyveTor.Core.Licensing;

/// <summary>
/// Fixed provider for unit tests and deterministic activation rehearsals.
/// </summary>
public sealed class StaticMachineFingerprintProvider : IMachineFingerprintProvider
{
    private readonly string _fingerprintHash;
    private readonly string _displayDeviceId;

    /// <summary>
    /// The display ID is built immediately, so a precomputed hash with fewer than 16 hex characters
    /// throws here.
    /// </summary>
    public StaticMachineFingerprintProvider(string seedOrHash, bool isPrecomputedHash = false)
    {
        _fingerprintHash = isPrecomputedHash
            ? seedOrHash.Trim().ToLowerInvariant()
            : DeviceFingerprintFormatter.ComputeFingerprintHash(seedOrHash);
        _displayDeviceId = DeviceFingerprintFormatter.FormatDisplayDeviceId(_fingerprintHash);
    }

    public string GetDeviceFingerprintHash() => _fingerprintHash;

    public string GetDisplayDeviceId() => _displayDeviceId;
}
