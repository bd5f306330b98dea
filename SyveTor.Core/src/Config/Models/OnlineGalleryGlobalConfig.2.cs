/*
 * Bounds the online gallery cache size and refresh interval and cleans the map of protected API
 * keys. Sanitize clamps both numbers and rebuilds the map with a case-insensitive comparer.
 */
namespace SyveTor.Core.Config.Models;

/// <summary>
/// Global policy bounds for authorized online gallery providers. Protected keys are stored as
/// opaque serialized values.
/// </summary>
public sealed class OnlineGalleryGlobalConfig
{
    /// <summary>
    /// The L suffix keeps the arithmetic in long, because the 4 GiB limit of 4,294,967,296 bytes
    /// would not fit in an int. Refresh intervals run from 15 to 1440 minutes.
    /// </summary>
    public const long MinCacheSizeBytes = 64L * 1024 * 1024;
    public const long DefaultCacheSizeBytes = 512L * 1024 * 1024;
    public const long MaxCacheSizeBytesLimit = 4L * 1024 * 1024 * 1024;
    public const int MinRefreshIntervalMinutes = 15;
    public const int DefaultRefreshIntervalMinutes = 60;
    public const int MaxRefreshIntervalMinutes = 24 * 60;

    public long MaxCacheSizeBytes { get; set; } = DefaultCacheSizeBytes;

    public int RefreshIntervalMinutes { get; set; } = DefaultRefreshIntervalMinutes;

    public bool ShowAttributionOverlay { get; set; } = true;

    public Dictionary<string, string> ProtectedApiKeys { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public void Sanitize()
    {
        MaxCacheSizeBytes = Math.Clamp(
            MaxCacheSizeBytes,
            MinCacheSizeBytes,
            MaxCacheSizeBytesLimit);

        RefreshIntervalMinutes = Math.Clamp(
            RefreshIntervalMinutes,
            MinRefreshIntervalMinutes,
            MaxRefreshIntervalMinutes);

        // Entries with a blank kind or blank value are dropped, and both sides are trimmed. Kinds
        // such as "Key" and " key " therefore collapse into one entry, and the value reached later
        // replaces the earlier one. The values themselves are kept as opaque strings.
        Dictionary<string, string> normalized = new(StringComparer.OrdinalIgnoreCase);
        if (ProtectedApiKeys is not null)
        {
            foreach ((string kind, string value) in ProtectedApiKeys)
            {
                if (!string.IsNullOrWhiteSpace(kind) && !string.IsNullOrWhiteSpace(value))
                {
                    normalized[kind.Trim()] = value.Trim();
                }
            }
        }

        ProtectedApiKeys = normalized;
    }
}
