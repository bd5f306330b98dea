using SyveTor.App.Core;
using SyveTor.App.Rendering;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using SyveTor.Core.Licensing;

namespace SyveTor.App.Services;

/// <summary>
/// Everything a diagnostic bundle is built from, taken at call time. The overrides replace the
/// current user's profile folder and name for redaction.
/// </summary>
public sealed class DiagnosticCollectionInput
{
    public required AppConfig Config { get; init; }
    public required IReadOnlyList<ScreenInfo> Screens { get; init; }
    public GraphicsAdapterInfo? GraphicsAdapter { get; init; }
    public TextureCacheStats? TextureCacheStats { get; init; }
    public int DeviceRecoveryCount { get; init; }
    public AppPlaybackMode PlaybackMode { get; init; }
    public bool AreWindowsHidden { get; init; }
    public IReadOnlyCollection<string> ActiveScreenKeys { get; init; } = [];
    public LicenseState? LicenseState { get; init; }
    public IReadOnlyList<string> RecentLogEntries { get; init; } = [];

    /// <summary>
    /// Folder whose newest *.log files are appended to recent-logs.txt; null for none.
    /// </summary>
    public string? AdditionalLogsDirectory { get; init; }

    /// <summary>
    /// Timestamp shared by all snapshots; null means now.
    /// </summary>
    public DateTimeOffset? CollectedAtUtc { get; init; }
    public string? UserProfileOverride { get; init; }
    public string? UserNameOverride { get; init; }
}
