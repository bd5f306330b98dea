using System.Text.Json;
using SyveTor.Core.Config;

namespace SyveTor.Core.Licensing;

public sealed class TrialRecord
{
    /// <summary>
    /// These initializers remain when deserialized JSON omits the property.
    /// </summary>
    public string Product { get; set; } = "SyveTor";
    public int SchemaVersion { get; set; } = 1;
    public string DeviceId { get; set; } = string.Empty;
    public DateTimeOffset StartedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public DateTimeOffset LastObservedUtc { get; set; }
    public bool ClockTampered { get; set; }
}

public sealed record TrialEvaluationResult(
    TrialStatus Status,
    DateTimeOffset? StartedAtUtc = null,
    DateTimeOffset? ExpiresAtUtc = null,
    DateTimeOffset? LastObservedUtc = null,
    int DaysRemaining = 0,
    bool IsExpiringSoon = false,
    string? DetailMessage = null)
{
    /// <summary>
    /// Both flags depend only on Status, not on the dates or DaysRemaining.
    /// </summary>
    public bool IsActive => Status == TrialStatus.Active;
    public bool CanStartTrial => Status == TrialStatus.NotStarted;
}
