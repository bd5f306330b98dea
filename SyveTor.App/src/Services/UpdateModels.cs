/*
 * Outcomes of an update check and of an update install attempt.
 */
namespace SyveTor.App.Services;

public enum UpdateCheckStatus
{
    Skipped,
    UpToDate,
    UpdateAvailable,
    Failed,
}

public enum UpdateInstallStatus
{
    NoUpdate,
    Disabled,
    DownloadFailed,
    HashMismatch,
    LaunchFailed,
    Launched,
}
