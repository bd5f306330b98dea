namespace SyveTor.Core.Config.Models;

/// <summary>
/// A user-selected media source directory.
/// </summary>
public sealed class FolderSource
{
    /// <summary>
    /// Entries with blank paths are dropped when the music settings are sanitized.
    /// </summary>
    public string Path { get; set; } = string.Empty;

    public bool IncludeSubdirectories { get; set; } = true;

    public bool IsEnabled { get; set; } = true;
}
