/*
 * Fetches photo candidates from the Unsplash API and maps its JSON into OnlinePhotoCandidate
 * objects, using the search endpoint when query text is given and random photos otherwise. It also
 * offers a connection test and a download-tracking callback. All three network methods build
 * requests through CreateAuthorizedRequest. FetchCandidatesAsync and TestConnectionAsync pass each
 * response to CaptureRateLimit, which stores the remaining-quota header in a field exposed by
 * LastKnownRateLimitRemaining. An unsuccessful HTTP status produces an empty list or a false
 * result rather than an exception.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Media.Online.Clients;

/// <summary>
/// Unsplash API v1 integration client. Requires a developer Access Key passed in the
/// Authorization header. Strictly enforces compliance regulations regarding link tracking
/// (triggering download notification callbacks).
/// </summary>
public sealed class UnsplashClient : IOnlinePhotoSourceClientWithHttpResponseObservation
{
    private const string ApiBase = "https://api.unsplash.com";
    /// <summary>
    /// Exposed through AllowedImageHostSuffixes for callers; nothing in this class checks image
    /// URLs against it.
    /// </summary>
    private static readonly string[] AllowedHosts = ["images.unsplash.com", "plus.unsplash.com"];

    private readonly HttpClient _httpClient;

    // Last known X-Ratelimit-Remaining value (-1 = unknown). Populated from response headers.
    private int _lastKnownRateLimitRemaining = -1;

    public UnsplashClient(HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        _httpClient = httpClient;
    }

    public OnlineGalleryProviderKind ProviderKind => OnlineGalleryProviderKind.Unsplash;
    public string DisplayName => "Unsplash";
    public bool RequiresApiKey => true;
    public IReadOnlyList<string> AllowedImageHostSuffixes => AllowedHosts;

    /// <summary>
    /// Most recent remaining hourly call count from Unsplash response headers.
    /// Returns -1 when not yet known (no request has been made this session).
    /// Useful for surfacing quota status in diagnostic UI without an extra round-trip.
    /// </summary>
    public int LastKnownRateLimitRemaining => Volatile.Read(ref _lastKnownRateLimitRemaining);

    public async Task<IReadOnlyList<OnlinePhotoCandidate>> FetchCandidatesAsync(
        OnlinePhotoQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Without a key no request is sent and an empty list comes back, in line with
        // RequiresApiKey.
        if (string.IsNullOrWhiteSpace(query.ApiKey))
        {
            return [];
        }

        var key = query.ApiKey.Trim();
        // The same bound feeds both per_page and count, for example MaxItems 0 becomes 1, 50
        // becomes 30 and 10 stays 10.
        var count = Math.Clamp(query.MaxItems, 1, 30);

        // Map monitor orientation to Unsplash landscape/portrait search filters.
        var orientationParam = query.OrientationMatch == OrientationMatchMode.AutoMatch
            ? (query.MonitorOrientation == Display.DisplayOrientation.Portrait ? "portrait" : "landscape")
            : null;

        // orientationParam is null unless OrientationMatch is AutoMatch, and then any monitor
        // orientation other than Portrait is sent as landscape.
        string url;
        // This flag also decides which JSON shape is parsed after the response arrives.
        var useSearch = !string.IsNullOrWhiteSpace(query.Query);

        if (useSearch)
        {
            // The invariant culture keeps the count free of culture-specific formatting, and the
            // trimmed query text is escaped before it goes into the URL.
            url = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{ApiBase}/search/photos?query={Uri.EscapeDataString(query.Query!.Trim())}&per_page={count}&content_filter=high");
            if (orientationParam != null) url += $"&orientation={orientationParam}";
        }
        else
        {
            url = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{ApiBase}/photos/random?count={count}&content_filter=high");
            if (orientationParam != null) url += $"&orientation={orientationParam}";
        }

        // Request and response are disposed when the method returns, so the response stream must
        // be fully read before then.
        using var request = CreateAuthorizedRequest(HttpMethod.Get, url, key);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // The observation is marked as soon as a response exists, before the status check, so
        // error statuses also count as received responses.
        query.FetchObservation?.MarkHttpResponseReceived();

        // The quota header is captured for every response, including failures.
        CaptureRateLimit(response);

        // HTTP errors yield an empty list, but exceptions and cancellation from SendAsync still
        // propagate to the caller.
        if (!response.IsSuccessStatusCode)
        {
            return [];
        }

        await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

        List<UnsplashPhotoDto>? unsplashList;
        // Search results arrive wrapped in an object with a Results list, while the random
        // endpoint returns a bare array, so each branch uses its own OnlineApiJsonContext
        // metadata.
        if (useSearch)
        {
            var searchResponse = await JsonSerializer.DeserializeAsync(
                responseStream,
                OnlineApiJsonContext.Default.UnsplashSearchResponse,
                cancellationToken).ConfigureAwait(false);
            unsplashList = searchResponse?.Results;
        }
        else
        {
            unsplashList = await JsonSerializer.DeserializeAsync(
                responseStream,
                OnlineApiJsonContext.Default.ListUnsplashPhotoDto,
                cancellationToken).ConfigureAwait(false);
        }

        if (unsplashList == null || unsplashList.Count == 0)
        {
            return [];
        }

        var candidates = new List<OnlinePhotoCandidate>(unsplashList.Count);
        foreach (var dto in unsplashList)
        {
            // Entries without an id are dropped rather than failing the whole batch.
            if (dto == null || string.IsNullOrWhiteSpace(dto.Id))
            {
                continue;
            }

            // The Regular size is preferred over Full, and an entry with neither is skipped.
            var imageUrl = dto.Urls?.Regular ?? dto.Urls?.Full;
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                continue;
            }

            // Falls back from Name to Username to a fixed label. For example, a blank Name with
            // Username "abc" gives "abc".
            var author = !string.IsNullOrWhiteSpace(dto.User?.Name) ? dto.User.Name.Trim()
                       : !string.IsNullOrWhiteSpace(dto.User?.Username) ? dto.User.Username.Trim()
                       : "Unsplash Contributor";

            // Description wins over AltDescription, and Title stays null when both are missing.
            var description = !string.IsNullOrWhiteSpace(dto.Description) ? dto.Description.Trim()
                            : dto.AltDescription?.Trim();

            candidates.Add(new OnlinePhotoCandidate
            {
                Provider = ProviderKind,
                ProviderDisplayName = DisplayName,
                RemoteId = dto.Id.Trim(),
                ImageUrl = imageUrl.Trim(),
                Width = Math.Max(0, dto.Width),
                Height = Math.Max(0, dto.Height),
                AuthorName = author,
                Title = description,
                AttributionText = $"Photo by {author} on Unsplash",
                SourcePageUrl = dto.Links?.Html?.Trim(),
                DownloadTrackingUrl = dto.Links?.DownloadLocation?.Trim()
            });
        }

        return candidates;
    }

    /// <summary>
    /// Cancellation propagates, while other exceptions become a false result carrying the exception
    /// message.
    /// </summary>
    public async Task<(bool Success, string Message)> TestConnectionAsync(string? apiKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return (false, "Unsplash Access Key is required.");
        }

        try
        {
            // Lightweight test query: fetch 1 random photo to validate token
            var url = $"{ApiBase}/photos/random?count=1&content_filter=high";
            using var request = CreateAuthorizedRequest(HttpMethod.Get, url, apiKey.Trim());
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

            CaptureRateLimit(response);

            if (response.IsSuccessStatusCode)
            {
                // Shows the last stored value, which can come from an earlier response if this one
                // lacked the header. With a stored value of 42 the message ends " (remaining
                // quota: 42/hr)".
                var remaining = LastKnownRateLimitRemaining;
                var quotaInfo = remaining >= 0 ? $" (remaining quota: {remaining}/hr)" : string.Empty;
                return (true, $"Connected to Unsplash API{quotaInfo}.");
            }

            // Produces text such as "HTTP 401 (Unauthorized)".
            return (false, $"HTTP {(int)response.StatusCode} ({response.ReasonPhrase})");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Fires the mandatory Unsplash API 'Download Tracking' callback endpoint.
    /// This informs Unsplash metrics that a photo was displayed/used by the wallpaper engine.
    /// </summary>
    public async Task NotifyDownloadAsync(OnlinePhotoCandidate candidate, string? apiKey, CancellationToken cancellationToken = default)
    {
        // Missing candidate, tracking URL or key means nothing is sent.
        if (candidate == null || string.IsNullOrWhiteSpace(candidate.DownloadTrackingUrl) || string.IsNullOrWhiteSpace(apiKey))
        {
            return;
        }

        // Only an absolute https URL whose host ends in unsplash.com is called. For example, an
        // http tracking link returns without any request.
        if (!Uri.TryCreate(candidate.DownloadTrackingUrl, UriKind.Absolute, out var trackingUri)
            || !string.Equals(trackingUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !trackingUri.Host.EndsWith("unsplash.com", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // Uses the parsed absolute URI with the same Client-ID headers as the API calls.
            using var request = CreateAuthorizedRequest(HttpMethod.Get, trackingUri.AbsoluteUri, apiKey.Trim());
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

            // We deliberately do not throw on non-success status codes, as missing a download notification callback
            // must never block the main wallpaper rendering loop or engine.
        }
        catch
        {
            // Fail silently: tracking callbacks are best-effort compliance hooks.
        }
    }

    /// <summary>
    /// The caller owns the returned message and disposes it. The key goes into the Authorization
    /// header under the Client-ID scheme.
    /// </summary>
    private static HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string url, string apiKey)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Client-ID", apiKey);
        request.Headers.TryAddWithoutValidation("Accept-Version", "v1");
        request.Headers.TryAddWithoutValidation("User-Agent", "SyveTor/1.0");
        return request;
    }

    private void CaptureRateLimit(HttpResponseMessage response)
    {
        // Only the first header value is parsed. When the header is absent or not an integer, the
        // previously stored value is kept.
        if (response.Headers.TryGetValues("X-Ratelimit-Remaining", out var vals)
            && int.TryParse(vals.FirstOrDefault(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var remaining))
        {
            // The volatile write pairs with the Volatile.Read in LastKnownRateLimitRemaining, so
            // readers on other threads see the latest stored value.
            Volatile.Write(ref _lastKnownRateLimitRemaining, remaining);
        }
    }
}
