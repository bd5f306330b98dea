namespace SyveTor.Core.Updates;

/// <summary>
/// Update preferences saved as <c>global.updates</c>. No feed address ships with the app: an empty
/// <see cref="ManifestUrl"/> makes every check report Skipped.
/// </summary>
public sealed class UpdateSettings
{
    public bool AutoCheckEnabled { get; set; } = true;

    /// <summary>Absolute http(s) URL of the update manifest JSON; empty means no update feed.</summary>
    public string ManifestUrl { get; set; } = string.Empty;

    public string? SkippedVersion { get; set; }

    public void Sanitize()
    {
        ManifestUrl = ManifestUrl?.Trim() ?? string.Empty;
        if (ManifestUrl.Length > 0
            && (!Uri.TryCreate(ManifestUrl, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)))
        {
            ManifestUrl = string.Empty;
        }

        SkippedVersion = UpdateManifestValidator.FormatVersion(SkippedVersion);
    }
}
