namespace SyveTor.Core.Config;

/// <summary>
/// Provides reusable path security validators for user-supplied paths before any file system
/// scanning, file watcher registration, or image source loading occurs.
/// </summary>
public static partial class PathSecurityValidator
{
    private static readonly char[] PathSeparators = ['\\', '/'];

    private static readonly HashSet<string> AllowedWatermarkExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".png", ".webp", ".jpg", ".jpeg", ".bmp", ".gif" };

    /// <summary>
    /// Each name is joined to the root of whichever volume a path is on, not just the system drive.
    /// </summary>
    private static readonly string[] BlockedRootSubdirectories =
    [
        @"System Volume Information",
        @"$Recycle.Bin",
        @"Recovery",
        @"Boot",
        @"PerfLogs",
    ];

    /// <summary>
    /// Lazy uses its default thread-safe mode, so the environment lookups run once on first use,
    /// even under concurrent validation. The results are then kept for the life of the process.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> CriticalSystemDirectories =
        new(BuildCriticalSystemDirectories);

    private static readonly Lazy<string?> SystemDriveRoot =
        new(ResolveSystemDriveRoot);

    private static readonly Lazy<string?> UsersRootDirectory =
        new(ResolveUsersRootDirectory);
}
