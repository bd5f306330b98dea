namespace SyveTor.Core.Licensing;

/// <summary>
/// The signed content of a serial key or licence file.
/// </summary>
public sealed class LicensePayload
{
    public string LicenseId { get; set; } = string.Empty;
    public LicenseTier Tier { get; set; } = LicenseTier.Pro;
    public string? Holder { get; set; }
    public string? Organization { get; set; }
    public string? Edition { get; set; }
    public string? CommercialTitle { get; set; }
    public int? MaxDevices { get; set; }
    public DateTimeOffset IssuedAtUtc { get; set; }
    public DateTimeOffset? ExpiresAtUtc { get; set; }

    /// <summary>Device ID the licence is bound to (16 or 64 hex digits, or the LFID display form).</summary>
    public string? DeviceId { get; set; }
    public string? ActivationToken { get; set; }
}

/// <summary>
/// A payload and its RSA-SHA256 signature; also the JSON form of a licence file.
/// </summary>
public sealed class LicenseEnvelope
{
    public int FormatVersion { get; set; } = 1;
    public string Algorithm { get; set; } = "RS256";
    public string PayloadBase64 { get; set; } = string.Empty;
    public string SignatureBase64 { get; set; } = string.Empty;
}
