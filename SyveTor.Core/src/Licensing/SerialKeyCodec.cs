/*
 * Turns license payloads into copyable serial keys and back. A key is a tier prefix, the Base64Url
 * payload bytes, a dot, and the Base64Url signature bytes. CreateSignedSerialKey builds a key from
 * a payload and an RSA key, and EncodeEnvelope builds one from an already signed envelope.
 * TryDecodeSignedSerialKey turns either kind back into an envelope holding standard Base64.
 * Parsing always runs NormalizeSerialInput and then TryStripSerialPrefix.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyveTor.Core.Config;

namespace SyveTor.Core.Licensing;

public static class SerialKeyCodec
{
    public const string SerialPrefix = "LFPRO-";
    public const string CommercialSerialPrefix = "LFCOM-";

    /// <summary>
    /// The signature covers the exact serialized bytes that are embedded in the key, so those bytes
    /// must not be serialized again between signing and encoding. The Commercial tier gets LFCOM-
    /// and every other tier gets LFPRO-.
    /// </summary>
    public static string CreateSignedSerialKey(LicensePayload payload, RSA privateKey)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(privateKey);

        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, LuminaJsonContext.Default.LicensePayload);
        var signatureBytes = privateKey.SignData(payloadBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var prefix = payload.Tier == LicenseTier.Commercial ? CommercialSerialPrefix : SerialPrefix;
        return prefix + ToBase64Url(payloadBytes) + "." + ToBase64Url(signatureBytes);
    }

    public static string EncodeEnvelope(LicenseEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // Both envelope fields must be standard Base64; malformed text throws FormatException
        // here, before any prefix is chosen.
        var payloadBytes = Convert.FromBase64String(envelope.PayloadBase64.Trim());
        var signatureBytes = Convert.FromBase64String(envelope.SignatureBase64.Trim());
        var prefix = ResolvePrefixForPayloadBytes(payloadBytes);
        return prefix + ToBase64Url(payloadBytes) + "." + ToBase64Url(signatureBytes);
    }

    /// <summary>
    /// Drops every whitespace character, including those inside the key, so a key pasted across
    /// lines rejoins; letter case is left unchanged.
    /// </summary>
    public static string NormalizeSerialInput(string rawInput)
    {
        if (string.IsNullOrWhiteSpace(rawInput))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(rawInput.Length);
        foreach (var character in rawInput)
        {
            if (!char.IsWhiteSpace(character))
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Example: LFPRO-ABCD-EFGH-1234 strips to ABCD-EFGH-1234, which is three segments of four
    /// letters or digits, so it matches. Any dot rules an input out, because signed keys always
    /// contain one. Empty segments from doubled dashes are dropped before counting.
    /// </summary>
    public static bool LooksLikeShortOnlineSerial(string normalizedInput)
    {
        if (string.IsNullOrWhiteSpace(normalizedInput) || normalizedInput.Contains('.', StringComparison.Ordinal))
        {
            return false;
        }

        if (!TryStripSerialPrefix(normalizedInput, out var body))
        {
            return false;
        }

        var segments = body.Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length is < 3 or > 6)
        {
            return false;
        }

        return Array.TrueForAll(segments, static segment =>
            segment.Length is >= 4 and <= 6 && Array.TrueForAll(segment.ToCharArray(), char.IsLetterOrDigit));
    }

    public static bool TryDecodeSignedSerialKey(string rawInput, out LicenseEnvelope? envelope, out string? errorMessage)
    {
        envelope = null;
        errorMessage = null;

        var normalized = NormalizeSerialInput(rawInput);
        if (normalized.Length == 0)
        {
            errorMessage = "Serial key is empty.";
            return false;
        }

        if (!TryStripSerialPrefix(normalized, out var body))
        {
            errorMessage = $"Serial key must start with '{SerialPrefix}' or '{CommercialSerialPrefix}'.";
            return false;
        }

        // Requires exactly one dot with text on both sides, so bodies such as "abc.", ".abc" and
        // "a.b.c" are rejected.
        var separatorIndex = body.IndexOf('.');
        if (separatorIndex <= 0 || separatorIndex >= body.Length - 1 || body.IndexOf('.', separatorIndex + 1) >= 0)
        {
            errorMessage = "Malformed serial key format.";
            return false;
        }

        var payloadPart = body[..separatorIndex];
        var signaturePart = body[(separatorIndex + 1)..];
        if (!TryFromBase64Url(payloadPart, out var payloadBytes) ||
            !TryFromBase64Url(signaturePart, out var signatureBytes) ||
            payloadBytes.Length == 0 ||
            signatureBytes.Length == 0)
        {
            errorMessage = "Serial key contains invalid Base64Url data.";
            return false;
        }

        // The decoded bytes are stored as standard Base64, the same form EncodeEnvelope reads, so
        // decoding and then encoding gives back the same bytes.
        envelope = new LicenseEnvelope
        {
            FormatVersion = 1,
            Algorithm = "RS256",
            PayloadBase64 = Convert.ToBase64String(payloadBytes),
            SignatureBase64 = Convert.ToBase64String(signatureBytes)
        };

        return true;
    }

    /// <summary>
    /// The prefix match ignores case, so lfpro- is accepted; the body keeps its original case.
    /// </summary>
    private static bool TryStripSerialPrefix(string normalizedInput, out string body)
    {
        if (normalizedInput.StartsWith(SerialPrefix, StringComparison.OrdinalIgnoreCase))
        {
            body = normalizedInput[SerialPrefix.Length..];
            return true;
        }

        if (normalizedInput.StartsWith(CommercialSerialPrefix, StringComparison.OrdinalIgnoreCase))
        {
            body = normalizedInput[CommercialSerialPrefix.Length..];
            return true;
        }

        body = string.Empty;
        return false;
    }

    /// <summary>
    /// A payload that is not valid JSON, or that deserializes to null, falls back to LFPRO-.
    /// </summary>
    private static string ResolvePrefixForPayloadBytes(byte[] payloadBytes)
    {
        try
        {
            var payload = JsonSerializer.Deserialize(payloadBytes, LuminaJsonContext.Default.LicensePayload);
            return payload?.Tier == LicenseTier.Commercial ? CommercialSerialPrefix : SerialPrefix;
        }
        catch (JsonException)
        {
            return SerialPrefix;
        }
    }

    /// <summary>
    /// Base64Url form: padding is removed, and + and / are replaced with - and _.
    /// </summary>
    private static string ToBase64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static bool TryFromBase64Url(string input, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // Restores the Base64 padding from the length. For example, 5 bytes give 7 Base64Url
        // characters, and 7 % 4 = 3, so one '=' is added. A remainder of 1 cannot come from any
        // byte count and is rejected.
        var normalized = input.Replace('-', '+').Replace('_', '/');
        var mod = normalized.Length % 4;
        if (mod == 1)
        {
            return false;
        }

        if (mod == 2)
        {
            normalized += "==";
        }
        else if (mod == 3)
        {
            normalized += "=";
        }

        try
        {
            bytes = Convert.FromBase64String(normalized);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
