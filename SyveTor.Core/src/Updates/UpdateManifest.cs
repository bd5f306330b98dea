namespace SyveTor.Core.Updates;

/// <summary>
/// The update feed's manifest: the newest version and where its installer is.
/// </summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;

    public string InstallerUrl { get; set; } = string.Empty;

    /// <summary>SHA-256 of the installer as hex.</summary>
    public string Sha256 { get; set; } = string.Empty;

    public string? InstallerArguments { get; set; }
}
