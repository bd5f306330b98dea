/*
 * Derives this machine's fingerprint hash from the registry MachineGuid and the UUID that WMI
 * reports for the computer system product. The two values are joined into one string and hashed by
 * DeviceFingerprintFormatter. The hash and the display ID are computed on first request and then
 * cached for the instance's lifetime, and the display ID reads the cached hash. Each source is
 * read inside its own try and returns null on any failure, so a missing source only drops its own
 * part.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SyveTor.Core.Licensing;

public sealed class WindowsMachineFingerprintProvider : IMachineFingerprintProvider
{
    private readonly Lazy<string> _fingerprintHash;
    private readonly Lazy<string> _displayDeviceId;

    public WindowsMachineFingerprintProvider()
    {
        // ExecutionAndPublication runs the registry and WMI reads at most once, even when several
        // threads ask at the same time.
        _fingerprintHash = new Lazy<string>(ComputeCurrentMachineHash, LazyThreadSafetyMode.ExecutionAndPublication);
        _displayDeviceId = new Lazy<string>(
            () => DeviceFingerprintFormatter.FormatDisplayDeviceId(_fingerprintHash.Value),
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public string GetDeviceFingerprintHash() => _fingerprintHash.Value;

    public string GetDisplayDeviceId() => _displayDeviceId.Value;

    private static string ComputeCurrentMachineHash()
    {
        var parts = new List<string>(3);
        var machineGuid = TryReadWindowsMachineGuid();
        if (!string.IsNullOrWhiteSpace(machineGuid))
        {
            parts.Add($"guid:{machineGuid}");
        }

        var machineUuid = TryReadComputerSystemUuid();
        if (!string.IsNullOrWhiteSpace(machineUuid))
        {
            parts.Add($"uuid:{machineUuid}");
        }

        // Used only when neither identifier was found; the machine name, processor count and OS
        // version can change, and the hash changes with them.
        if (parts.Count == 0)
        {
            parts.Add($"fallback:{Environment.MachineName}|{Environment.ProcessorCount}|{Environment.OSVersion.Version}");
        }

        // Example: when both sources are present the string is "guid:<guid>|uuid:<uuid>", with the
        // guid always first, so reordering these steps changes every device hash.
        return DeviceFingerprintFormatter.ComputeFingerprintHash(string.Join('|', parts));
    }

    private static string? TryReadWindowsMachineGuid()
    {
        try
        {
            // The 64-bit registry view is tried first; if it throws or holds no value, the default
            // view is tried next.
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var cryptographyKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", writable: false);
            var value = cryptographyKey?.GetValue("MachineGuid")?.ToString()?.Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.ToLowerInvariant();
            }
        }
        catch
        {
        }

        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", writable: false);
            var value = key?.GetValue("MachineGuid")?.ToString()?.Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value.ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    private static string? TryReadComputerSystemUuid()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach (System.Management.ManagementBaseObject obj in searcher.Get())
            {
                using (obj)
                {
                    var raw = obj["UUID"]?.ToString()?.Trim();
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        continue;
                    }

                    // All-F and all-zero UUIDs are skipped the same way as blank ones; the first
                    // other value is returned, lower-cased.
                    if (raw.Equals("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", StringComparison.OrdinalIgnoreCase) ||
                        raw.Equals("00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    return raw.ToLowerInvariant();
                }
            }
        }
        catch
        {
        }

        return null;
    }

    public static WindowsMachineFingerprintProvider Shared { get; } = new();
}
