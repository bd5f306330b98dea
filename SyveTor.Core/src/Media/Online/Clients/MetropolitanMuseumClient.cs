/*
 * Searches the Met collection API for artworks with images and turns the matching object records
 * into photo candidates. FetchCandidatesAsync clamps the requested count, sends one search for an
 * oversized list of object ids, then fetches object details in batches of up to eight parallel
 * requests and stops once enough candidates are collected. Each object fetch turns any failure
 * other than cancellation into null, so a bad object is skipped instead of failing the batch.
 * Objects are dropped unless they are public domain and have an HTTPS image on metmuseum.org or
 * one of its subdomains. TestConnectionAsync reuses the same search URL builder for a one-result
 * ping.
 */
using System.Text.Json;
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Media.Online.Clients;

/// <summary>
/// Metropolitan Museum of Art (<c>collectionapi.metmuseum.org</c>) — CC0 artwork JPEGs; fast JSON search/object endpoints.
/// </summary>
public sealed class MetropolitanMuseumClient : IOnlinePhotoSourceClientWithHttpResponseObservation
{
    private const string SearchEndpoint = "https://collectionapi.metmuseum.org/public/collection/v1.1/search";
    private const string ObjectEndpoint = "https://collectionapi.metmuseum.org/public/collection/v1/objects/";

    /// <summary>
    /// Limit concurrent object GETs so we stay polite to the API.
    /// </summary>
    private const int MaxConcurrentObjectRequests = 8;

    /// <summary>
    /// Exposed as the allowed host suffix list; the URL checks below match the same host with their
    /// own literal.
    /// </summary>
    private static readonly string[] AllowedHosts =
    [
        "metmuseum.org"
    ];

    private readonly HttpClient _httpClient;

    public MetropolitanMuseumClient(HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(httpClient);

        _httpClient = httpClient;
    }

    public OnlineGalleryProviderKind ProviderKind => OnlineGalleryProviderKind.MetropolitanMuseum;

    public string DisplayName => "The Metropolitan Museum of Art";

    public bool RequiresApiKey => false;

    public IReadOnlyList<string> AllowedImageHostSuffixes => AllowedHosts;

    public async Task<IReadOnlyList<OnlinePhotoCandidate>> FetchCandidatesAsync(OnlinePhotoQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Keeps the result count between 5 and 50: MaxItems 0 gives 5, 12 gives 12, 200 gives 50.
        var target = Math.Clamp(query.MaxItems, 5, 50);

        // Asks for three times the target because many ids are later dropped; target 12 gives 36,
        // and the 5–50 target range maps to 15–150.
        var oversample = Math.Clamp(target * 3, 15, 150);

        using var searchRequest = CreateRequest(
            BuildSearchUrl(query.Query, oversample));

        using var response = await _httpClient
            .SendAsync(searchRequest, cancellationToken)
            .ConfigureAwait(false);

        // Marked once headers arrive and before the status check, so a failing status still counts
        // as a received response; a null observation is skipped.
        query.FetchObservation?.MarkHttpResponseReceived();

        // A failed search status yields an empty list, but exceptions from SendAsync itself are
        // not caught here and reach the caller.
        if (!response.IsSuccessStatusCode)
        {
            return [];
        }

        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);

        var payload = await JsonSerializer.DeserializeAsync(
                stream,
                OnlineApiJsonContext.Default.MetSearchResponse,
                cancellationToken)
            .ConfigureAwait(false);

        var ids = payload?.ObjectIds;

        // A null payload, null id list or empty list all end in an empty result.
        if (ids is not { Count: > 0 })
        {
            return [];
        }

        var collected = new List<OnlinePhotoCandidate>(target);

        // Distinct stops the same object being fetched twice, and Take caps the count even if the
        // API returns more than the limit.
        var objectIds = ids.Distinct().Take(oversample);

        // Each batch is awaited in full before the next starts, so at most eight object requests
        // run at once; 36 ids give batches of 8, 8, 8, 8 and 4.
        foreach (var batch in objectIds.Chunk(MaxConcurrentObjectRequests))
        {
            cancellationToken.ThrowIfCancellationRequested();

            OnlinePhotoCandidate?[] results = await Task.WhenAll(
                    batch.Select(id => FetchObjectAsync(id, cancellationToken)))
                .ConfigureAwait(false);

            // Results keep the batch's id order, and leftover results in the batch that reaches
            // the target are discarded.
            foreach (var candidate in results)
            {
                if (candidate is null)
                {
                    continue;
                }

                collected.Add(candidate);

                if (collected.Count >= target)
                {
                    return collected;
                }
            }
        }

        // May hold fewer than target items when too many objects were filtered out or failed.
        return collected;
    }

    /// <summary>
    /// The apiKey argument is not used.
    /// </summary>
    public async Task<(bool Success, string Message)> TestConnectionAsync(
        string? apiKey,
        CancellationToken cancellationToken = default)
    {
        // No API key is needed — tiny search ping only.
        try
        {
            using var request = CreateRequest(BuildSearchUrl(null, 1));

            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

            return response.IsSuccessStatusCode
                ? (true, "Connected to The Metropolitan Museum of Art Open Access API.")
                : (false, $"HTTP {(int)response.StatusCode} ({response.ReasonPhrase})");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, ex.Message);
        }
    }

    private async Task<OnlinePhotoCandidate?> FetchObjectAsync(int objectId, CancellationToken cancellationToken)
    {
        try
        {
            // Invariant culture keeps the numeric id free of culture-specific formatting in the
            // path.
            using var request = CreateRequest(
                string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{ObjectEndpoint}{objectId}"));

            using var response = await _httpClient.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

            var artwork = await JsonSerializer
                .DeserializeAsync(
                    stream,
                    OnlineApiJsonContext.Default.MetObjectDto,
                    cancellationToken)
                .ConfigureAwait(false);

            // Drops empty responses, non-positive ids and objects not marked public domain.
            if (artwork is null || artwork.ObjectId <= 0 || !artwork.IsPublicDomain)
            {
                return null;
            }

            var imageUrl = ResolveImageUrl(artwork);

            if (imageUrl is null)
            {
                return null;
            }

            var title = Normalize(artwork.Title);

            var artist = Normalize(artwork.ArtistDisplayName);

            return new OnlinePhotoCandidate
            {
                Provider = ProviderKind,
                ProviderDisplayName = DisplayName,
                RemoteId = artwork.ObjectId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ImageUrl = imageUrl,
                Title = title,
                AuthorName = artist,
                SourcePageUrl = IsMuseumUrl(artwork.ObjectUrl) ? artwork.ObjectUrl!.Trim() : null
            };
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that Task.WhenAll in FetchCandidatesAsync surfaces cancellation instead
            // of treating it as a skipped object.
            throw;
        }
        catch
        {
            // Network errors, malformed JSON and other failures count as a missing object.
            return null;
        }
    }

    /// <summary>
    /// For query " cats " and limit 36 this gives search?q=cats&amp;hasImages=true&amp;limit=36;
    /// for null and limit 1 it gives search?isHighlight=true&amp;hasImages=true&amp;limit=1.
    /// </summary>
    private static string BuildSearchUrl(string? query, int limit)
    {
        var parts = new List<string>
        {
            "hasImages=true"
        };

        if (!string.IsNullOrWhiteSpace(query))
        {
            parts.Insert(0, $"q={Uri.EscapeDataString(query.Trim())}");
        }
        else
        {
            // Ensures Met returns real results instead of HTTP 400 for empty q.
            parts.Insert(0, "isHighlight=true");
        }

        parts.Add(string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"limit={limit}"));

        return $"{SearchEndpoint}?{string.Join('&', parts)}";
    }

    /// <summary>
    /// Prefers the full-size image and falls back to the small one; null when neither passes the
    /// host check.
    /// </summary>
    private static string? ResolveImageUrl(MetObjectDto artwork)
    {
        if (IsAllowedImageUrl(artwork.PrimaryImage))
        {
            return artwork.PrimaryImage!.Trim();
        }

        return IsAllowedImageUrl(artwork.PrimaryImageSmall)
            ? artwork.PrimaryImageSmall!.Trim()
            : null;
    }

    private static bool IsAllowedImageUrl(string? value)
    {
        // Null, relative and non-HTTPS values all fail here.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        // images.metmuseum.org passes, while notmetmuseum.org fails because the suffix must start
        // with a dot.
        return uri.Host.Equals("metmuseum.org", StringComparison.OrdinalIgnoreCase) ||
               uri.Host.EndsWith(".metmuseum.org", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMuseumUrl(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        return uri.Host.Equals("metmuseum.org", StringComparison.OrdinalIgnoreCase) ||
               uri.Host.EndsWith(".metmuseum.org", StringComparison.OrdinalIgnoreCase);
    }

    private static HttpRequestMessage CreateRequest(string url)
    {
        // The caller owns the returned request and disposes it through a using declaration.
        var request = new HttpRequestMessage(HttpMethod.Get, url);

        request.Headers.TryAddWithoutValidation("User-Agent", "SyveTor/1.0");
        // Both the search and object endpoints are read as JSON, so this header is added to every
        // request.
        request.Headers.Accept.ParseAdd("application/json");

        return request;
    }

    /// <summary>
    /// Turns blank or whitespace-only text into null and trims everything else.
    /// </summary>
    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
