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

/// <summary>
/// The 7-day Pro trial, once per device. The record lives in trial.json in the storage folder and
/// remembers the latest time seen, so turning the clock back ends the trial for good.
/// </summary>
public sealed class TrialManager
{
    public const int TrialLengthDays = 7;
    public const int ExpiringSoonDays = 2;
    public const string TrialFileName = "trial.json";

    /// <summary>A clock this far behind the last time seen still counts as normal drift.</summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);

    private readonly string _recordPath;
    private readonly IMachineFingerprintProvider _fingerprintProvider;
    private readonly Func<DateTimeOffset> _utcNow;

    public TrialManager(string storageFolder, IMachineFingerprintProvider fingerprintProvider, Func<DateTimeOffset> utcNow)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storageFolder);
        ArgumentNullException.ThrowIfNull(fingerprintProvider);
        ArgumentNullException.ThrowIfNull(utcNow);
        _recordPath = Path.Combine(storageFolder, TrialFileName);
        _fingerprintProvider = fingerprintProvider;
        _utcNow = utcNow;
    }

    /// <summary>
    /// Reads the record, flags a clock set back beyond the tolerance (persisted) and moves
    /// LastObservedUtc forward.
    /// </summary>
    public TrialEvaluationResult Evaluate()
    {
        if (!File.Exists(_recordPath))
        {
            return new TrialEvaluationResult(TrialStatus.NotStarted);
        }

        var record = TryReadRecord();
        // The file is only ever written by StartTrial, so an unreadable one still means the trial
        // was used on this device.
        if (record is null || !string.Equals(record.Product, "SyveTor", StringComparison.Ordinal))
        {
            return new TrialEvaluationResult(TrialStatus.Expired, DetailMessage: "Trial record is unreadable.");
        }

        // A record made for another device does not use up this device's trial.
        if (!string.Equals(record.DeviceId, _fingerprintProvider.GetDeviceFingerprintHash(), StringComparison.OrdinalIgnoreCase))
        {
            return new TrialEvaluationResult(TrialStatus.NotStarted);
        }

        var now = _utcNow();
        if (!record.ClockTampered && now < record.LastObservedUtc - ClockRollbackTolerance)
        {
            record.ClockTampered = true;
            WriteRecord(record);
        }

        if (record.ClockTampered)
        {
            return Result(TrialStatus.ClockTampered, record, "The system clock was set back during the trial.");
        }

        if (now > record.LastObservedUtc)
        {
            record.LastObservedUtc = now;
            try
            {
                WriteRecord(record);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best effort: another process may hold the file; the next evaluation writes it.
            }
        }

        if (now >= record.ExpiresAtUtc)
        {
            return Result(TrialStatus.Expired, record);
        }

        var remaining = record.ExpiresAtUtc - now;
        return Result(TrialStatus.Active, record) with
        {
            DaysRemaining = (int)Math.Ceiling(remaining.TotalDays),
            IsExpiringSoon = remaining <= TimeSpan.FromDays(ExpiringSoonDays),
        };
    }

    /// <summary>
    /// Starts the trial if this device never had one; otherwise returns the current evaluation.
    /// </summary>
    public TrialEvaluationResult StartTrial()
    {
        var current = Evaluate();
        if (!current.CanStartTrial)
        {
            return current;
        }

        var now = _utcNow();
        WriteRecord(new TrialRecord
        {
            DeviceId = _fingerprintProvider.GetDeviceFingerprintHash(),
            StartedAtUtc = now,
            ExpiresAtUtc = now.AddDays(TrialLengthDays),
            LastObservedUtc = now,
        });
        return Evaluate();
    }

    private static TrialEvaluationResult Result(TrialStatus status, TrialRecord record, string? detail = null)
        => new(status, record.StartedAtUtc, record.ExpiresAtUtc, record.LastObservedUtc, DetailMessage: detail);

    private TrialRecord? TryReadRecord()
    {
        try
        {
            return JsonSerializer.Deserialize(File.ReadAllText(_recordPath), LuminaJsonContext.Default.TrialRecord);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void WriteRecord(TrialRecord record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_recordPath)!);
        File.WriteAllText(_recordPath, JsonSerializer.Serialize(record, LuminaJsonContext.Default.TrialRecord));
    }
}
