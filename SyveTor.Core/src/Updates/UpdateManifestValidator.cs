namespace SyveTor.Core.Updates;

public static class UpdateManifestValidator
{
    /// <summary>
    /// Returns the version as "major.minor.build" (revision added when not zero), or null when
    /// it is not a version.
    /// </summary>
    public static string? FormatVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)
            || !System.Version.TryParse(version.Trim().TrimStart('v', 'V'), out var parsed))
        {
            return null;
        }

        var normalized = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return normalized.Revision > 0 ? normalized.ToString(4) : normalized.ToString(3);
    }

    /// <summary>
    /// True when the manifest has a version, an absolute http(s) installer URL and a 64-digit hex
    /// SHA-256.
    /// </summary>
    public static bool IsValid(UpdateManifest? manifest) =>
        manifest is not null
        && FormatVersion(manifest.Version) is not null
        && Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var url)
        && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)
        && manifest.Sha256?.Trim() is { Length: 64 } hash
        && hash.All(Uri.IsHexDigit);
}
