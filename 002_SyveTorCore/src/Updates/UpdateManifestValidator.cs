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
}
