namespace SyveTor.Core.Config.Models;

/// <summary>
/// A user-selected online gallery source, modeled after <see cref="FolderSource"/>.
/// </summary>
public sealed class OnlineGallerySourceConfig
{
    /// <summary>
    /// The smallest useful per-source refresh allotment.
    /// </summary>
    public const int MinItemsPerRefresh = 5;

    public const int MaxAllowedItemsPerRefresh = 100;
    public const int DefaultMaxItemsPerRefresh = 30;

    /// <summary>Defensive bound on user-entered free-text input.</summary>
    public const int MaxQueryLength = 120;

    /// <summary>
    /// Defaults to the Metropolitan Museum of Art provider.
    /// </summary>
    public OnlineGalleryProviderKind ProviderKind { get; set; } =
        OnlineGalleryProviderKind.MetropolitanMuseum;

    public bool IsEnabled { get; set; } = true;

    public string? Query { get; set; }

    public string? Category { get; set; }

    public int MaxItemsPerRefresh { get; set; } = DefaultMaxItemsPerRefresh;

    /// <summary>
    /// Every member is an enum, bool, int or string, so the copy shares no mutable state.
    /// </summary>
    public OnlineGallerySourceConfig Clone() => new()
    {
        ProviderKind = ProviderKind,
        IsEnabled = IsEnabled,
        Query = Query,
        Category = Category,
        MaxItemsPerRefresh = MaxItemsPerRefresh,
    };

    /// <summary>
    /// Defends against a corrupted/hand-edited config deserializing a provider-kind value this
    /// build does not recognize: unknown or retired values fall back to
    /// <see cref="OnlineGalleryProviderKind.MetropolitanMuseum"/>.
    /// </summary>
    public void Sanitize()
    {
        // These kinds are still defined members, so IsDefined alone would keep them. They are
        // listed explicitly and mapped to MetropolitanMuseum.
        if (ProviderKind is OnlineGalleryProviderKind.Legacy
            or OnlineGalleryProviderKind.RijksmuseumV2
            or OnlineGalleryProviderKind.Europeana
            or OnlineGalleryProviderKind.ArtInstituteChicago
            || !Enum.IsDefined(ProviderKind))
        {
            ProviderKind = OnlineGalleryProviderKind.MetropolitanMuseum;
        }

        // Blank text becomes null, so "no filter" has a single representation.
        if (string.IsNullOrWhiteSpace(Query))
        {
            Query = null;
        }
        else
        {
            string trimmed = Query.Trim();
            // Trimming happens before truncation, so whitespace does not count toward the limit. A
            // 150-character query keeps its first 120.
            Query = trimmed.Length <= MaxQueryLength ? trimmed : trimmed[..MaxQueryLength];
        }

        if (string.IsNullOrWhiteSpace(Category))
        {
            Category = null;
        }
        else
        {
            string trimmed = Category.Trim();
            // Categories have a fixed 48-character cap with no named constant.
            Category = trimmed.Length <= 48 ? trimmed : trimmed[..48];
        }

        // For example, 0 becomes 5 and 500 becomes 100.
        MaxItemsPerRefresh = Math.Clamp(
            MaxItemsPerRefresh,
            MinItemsPerRefresh,
            MaxAllowedItemsPerRefresh);
    }
}
