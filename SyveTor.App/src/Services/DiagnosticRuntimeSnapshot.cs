/*
 * Process, playback and licence facts for runtime.json. Modes, tiers and statuses are stored as
 * strings that start empty, so none of them is written as null; only the licence expiry is
 * nullable.
 */
namespace SyveTor.App.Services;

/// <summary>
/// Content of runtime.json: versions, playback state and the licence summary.
/// </summary>
public sealed class DiagnosticRuntimeSnapshot
{
    public DateTimeOffset CollectedAtUtc { get; set; }
    public string AppVersion { get; set; } = string.Empty;
    public string RuntimeVersion { get; set; } = string.Empty;
    public string OsDescription { get; set; } = string.Empty;
    public string ProcessArchitecture { get; set; } = string.Empty;
    public string PlaybackMode { get; set; } = string.Empty;
    public bool AreWindowsHidden { get; set; }
    public int ActivePipelineCount { get; set; }
    public List<string> ActiveScreenKeys { get; set; } = [];
    public string Language { get; set; } = string.Empty;
    public string Theme { get; set; } = string.Empty;
    public string LicenseTier { get; set; } = string.Empty;
    public string LicenseStatus { get; set; } = string.Empty;
    public string LicenseSource { get; set; } = string.Empty;
    /// <summary>
    /// Null is the only way this snapshot can show that no expiry value was set.
    /// </summary>
    public DateTimeOffset? LicenseExpiresAtUtc { get; set; }
}
