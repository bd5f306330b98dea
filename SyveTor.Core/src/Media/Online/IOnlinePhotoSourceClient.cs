using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Media.Online;

/// <summary>
/// One remote photo catalogue: fetches candidates, tests the connection and, where the provider asks
/// for it, is told about downloads.
/// </summary>
public interface IOnlinePhotoSourceClient
{
    OnlineGalleryProviderKind ProviderKind { get; }

    string DisplayName { get; }

    bool RequiresApiKey { get; }

    /// <summary>
    /// Image URLs must be https on one of these hosts or a subdomain of one.
    /// </summary>
    IReadOnlyList<string> AllowedImageHostSuffixes { get; }

    Task<IReadOnlyList<OnlinePhotoCandidate>> FetchCandidatesAsync(
        OnlinePhotoQuery query,
        CancellationToken cancellationToken = default);

    Task<(bool Success, string Message)> TestConnectionAsync(
        string? apiKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Called after a candidate was newly downloaded. Does nothing unless a client overrides it.
    /// </summary>
    Task NotifyDownloadAsync(
        OnlinePhotoCandidate candidate,
        string? apiKey,
        CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
