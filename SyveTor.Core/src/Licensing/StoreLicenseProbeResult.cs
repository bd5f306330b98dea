using System;

namespace SyveTor.Core.Licensing;

/// <summary>
/// Result of probing the store-side license state.
/// </summary>
/// <param name="IsAvailable">True if store-side data could be retrieved successfully.</param>
/// <param name="Tier">Current tier as represented by the store account (may be Free).</param>
/// <param name="ExpiresAtUtc">Expiration instant for paid tiers / trial windows (null means no expiration).</param>
/// <param name="StoreProductId">
/// Store product identifier (when available).
/// </param>
/// <param name="IsTrial">True if considered a trial.</param>
public sealed record StoreLicenseProbeResult(
    bool IsAvailable,
    LicenseTier Tier,
    DateTimeOffset? ExpiresAtUtc = null,
    string? StoreProductId = null,
    bool IsTrial = false);
