namespace SyveTor.Core.Licensing;

/// <summary>
/// Where the current licence state comes from. Diagnostics write it by name.
/// </summary>
public enum LicenseSource
{
    None = 0,
    Trial,
    Store,
    Online,
    OfflineFile,
    EmbeddedFile,
}
