using SyveTor.Core.Licensing;

namespace SyveTor.App.Core;

/// <summary>
/// Strongly-typed result of a protocol activation attempt.
/// </summary>
public sealed record ProtocolActivationOutcome(
    ActivationUriParseResult ParseResult,
    LicenseState? LicenseState = null)
{
    /// <summary>
    /// True only when the URI was a valid activate intent and the license
    /// was accepted (status = Valid and IsPro = true).
    /// </summary>
    public bool Succeeded =>
        ParseResult.IsValidActivate &&
        LicenseState is
        {
            // A null LicenseState fails this pattern, and a Valid licence without IsPro still
            // counts as not succeeded.
            Status: LicenseValidationStatus.Valid,
            IsPro: true
        };
}
