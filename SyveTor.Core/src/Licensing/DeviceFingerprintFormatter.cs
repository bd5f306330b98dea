using System;
using System.Security.Cryptography;
using System.Text;

namespace SyveTor.Core.Licensing;

/// <summary>
/// Formats and normalizes user-facing device identifiers from hashed machine fingerprints.
/// </summary>
public static class DeviceFingerprintFormatter
{
    /// <summary>
    /// Every display ID starts with this prefix. NormalizeBoundDeviceId strips it again
    /// case-insensitively.
    /// </summary>
    public const string DeviceIdPrefix = "LFID";
    public const int DisplayHexLength = 16;
    public const int FullHashHexLength = 64;
    /// <summary>
    /// The salt is part of every hash, so changing it changes every device ID and breaks matching
    /// against IDs already bound.
    /// </summary>
    private const string HashDomainSalt = "SyveTor.DeviceId.v1|";

    /// <summary>
    /// Computes the canonical lower-case SHA-256 fingerprint hash from raw machine material.
    /// </summary>
    /// <param name="rawMachineMaterial">Raw machine material; never returned to callers.</param>
    public static string ComputeFingerprintHash(string rawMachineMaterial)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rawMachineMaterial);
        // Trimming means leading or trailing whitespace in the raw material never changes the
        // hash.
        var payload = Encoding.UTF8.GetBytes(HashDomainSalt + rawMachineMaterial.Trim());
        return Convert.ToHexStringLower(SHA256.HashData(payload));
    }

    /// <summary>
    /// Formats the first 64 bits of the hash as <c>LFID-XXXX-XXXX-XXXX-XXXX</c>.
    /// </summary>
    /// <param name="fingerprintHash">Canonical lower-case fingerprint hash.</param>
    public static string FormatDisplayDeviceId(string fingerprintHash)
    {
        var normalized = NormalizeHex(fingerprintHash);
        if (normalized.Length < DisplayHexLength)
        {
            throw new ArgumentException("Fingerprint hash must contain at least 16 hexadecimal characters.", nameof(fingerprintHash));
        }

        // Only the first 64 bits are shown. For example, a hash starting "0123456789abcdef" gives
        // "LFID-0123-4567-89AB-CDEF".
        var display = normalized[..DisplayHexLength].ToUpperInvariant();
        return $"{DeviceIdPrefix}-{display[..4]}-{display[4..8]}-{display[8..12]}-{display[12..16]}";
    }

    /// <summary>
    /// Normalizes a display or short-hex device identifier for claim comparison.
    /// </summary>
    public static string NormalizeBoundDeviceId(string rawDeviceId)
    {
        if (string.IsNullOrWhiteSpace(rawDeviceId))
        {
            return string.Empty;
        }

        var trimmed = rawDeviceId.Trim();
        if (trimmed.StartsWith(DeviceIdPrefix, StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[DeviceIdPrefix.Length..];
        }

        var normalized = NormalizeHex(trimmed);
        // Only the 16-character display form or the full 64-character hash is accepted. Any other
        // length yields empty, which never matches.
        if (normalized.Length is not DisplayHexLength and not FullHashHexLength)
        {
            return string.Empty;
        }

        return normalized;
    }

    /// <summary>
    /// Returns <see langword="true"/> when the bound license identifier matches the current device.
    /// </summary>
    public static bool MatchesCurrentDevice(string boundDeviceId, string currentFingerprintHash)
    {
        var normalizedBound = NormalizeBoundDeviceId(boundDeviceId);
        var normalizedHash = NormalizeHex(currentFingerprintHash);
        if (normalizedBound.Length == 0 || normalizedHash.Length != FullHashHexLength)
        {
            return false;
        }

        // A 16-character bound ID is compared with just the first 16 hash characters, the same
        // part FormatDisplayDeviceId shows.
        var comparison = normalizedBound.Length == DisplayHexLength
            ? normalizedHash[..DisplayHexLength]
            : normalizedHash;

        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(normalizedBound),
            Encoding.ASCII.GetBytes(comparison));
    }

    private static string NormalizeHex(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(input.Length);
        foreach (var c in input)
        {
            // Separators are dropped. Any other non-hex character empties the whole result rather
            // than returning a partial value.
            if (c is '\t' or '\n' or '\r' or ' ' or '-' or '_')
            {
                continue;
            }

            if (Uri.IsHexDigit(c))
            {
                builder.Append(char.ToLowerInvariant(c));
            }
            else
            {
                return string.Empty;
            }
        }

        return builder.ToString();
    }
}
