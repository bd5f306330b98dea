namespace SyveTor.Core.Licensing;

/// <summary>
/// Immutable snapshot of the licence in force. Only <see cref="LicenseManager"/> builds Pro states.
/// </summary>
public sealed record LicenseState
{
    internal LicenseState()
    {
    }

    public LicenseTier Tier { get; internal init; }
    public LicenseValidationStatus Status { get; internal init; }
    public LicenseSource Source { get; internal init; }
    public DateTimeOffset? ExpiresAtUtc { get; internal init; }
    public string? LicenseId { get; internal init; }
    public int? MaxDevices { get; internal init; }
    public string? EditionLabel { get; internal init; }
    public string? EffectiveCommercialTitle { get; internal init; }
    public string? Organization { get; internal init; }
    public string? Holder { get; internal init; }

    /// <summary>Whole days left in a running trial, rounded up; 0 otherwise.</summary>
    public int TrialDaysRemaining { get; internal init; }
    public bool IsTrialActive { get; internal init; }
    public bool IsTrialExpiringSoon { get; internal init; }

    /// <summary>True for a Free state whose trial has expired or was stopped by clock tampering.</summary>
    public bool IsTrialEnded { get; internal init; }

    /// <summary>Paid Pro, paid Commercial or a running trial.</summary>
    public bool IsPro => Tier != LicenseTier.Free;

    /// <summary>A paid Pro or Commercial licence; a trial does not count.</summary>
    public bool IsPaidPro => IsPro && !IsTrialActive;
    public bool IsCommercial => Tier == LicenseTier.Commercial;
    public bool IsPaidCommercial => IsCommercial && !IsTrialActive;
    public bool ShouldShowProductWatermark => !IsPro;

    public static LicenseState CreateFree(LicenseValidationStatus status) => new()
    {
        Tier = LicenseTier.Free,
        Status = status,
        Source = LicenseSource.None,
    };
}
