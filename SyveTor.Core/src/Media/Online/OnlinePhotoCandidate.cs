/*
 * Describes one remote image from any provider and builds the credit line shown for it.
 */
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Media.Online;

/// <summary>
/// Provider-agnostic remote image descriptor presented to the UI layer before download completes.
/// </summary>
public sealed record OnlinePhotoCandidate
{
    public required OnlineGalleryProviderKind Provider { get; init; }
    public required string ProviderDisplayName { get; init; }
    public required string RemoteId { get; init; }
    public required string ImageUrl { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public string? AuthorName { get; init; }
    public string? Title { get; init; }
    public string? AttributionText { get; init; }
    public string? SourcePageUrl { get; init; }
    public string? DownloadTrackingUrl { get; init; }

    /// <summary>
    /// Takes the first usable form: explicit attribution text, trimmed; otherwise title and author,
    /// e.g. Title "Dawn", AuthorName "A. Lee", ProviderDisplayName "Museum" gives "Dawn — A. Lee ·
    /// Museum"; otherwise "Photo by" plus the author; otherwise the title; otherwise just the
    /// provider name. Empty or whitespace values count as missing.
    /// </summary>
    public string ResolveAttributionText()
    {
        if (!string.IsNullOrWhiteSpace(AttributionText))
        {
            return AttributionText.Trim();
        }

        if (!string.IsNullOrWhiteSpace(Title) && !string.IsNullOrWhiteSpace(AuthorName))
        {
            return $"{Title.Trim()} — {AuthorName.Trim()} · {ProviderDisplayName}";
        }

        if (!string.IsNullOrWhiteSpace(AuthorName))
        {
            return "Photo by " + AuthorName.Trim() + " · " + ProviderDisplayName;
        }

        if (!string.IsNullOrWhiteSpace(Title))
        {
            return Title.Trim() + " · " + ProviderDisplayName;
        }

        return ProviderDisplayName;
    }
}
