/*
 * Fetches photo candidates from the Pexels REST API and maps them into provider-neutral
 * OnlinePhotoCandidate records. It also checks an API key for connectivity. FetchCandidatesAsync
 * picks a curated or search URL and sends it through CreateAuthorizedRequest. A missing key, a
 * non-success status or an empty result comes back as an empty list rather than an exception.
 * TestConnectionAsync reuses the same request helper and reports failures as a message, except
 * cancellation, which propagates. The injected HttpClient is only used, never disposed, by this
 * class.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Media.Online.Clients;

public sealed class PexelsClient(HttpClient httpClient) : IOnlinePhotoSourceClientWithHttpResponseObservation
{
    private const string ApiBase = "https://api.pexels.com/v1";

    private readonly HttpClient _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

    /// <summary>图片资源主机后缀（见 <see cref="AllowedImageHostSuffixes"/>）。</summary>
    private static readonly string[] AllowedHosts =
    [
        "images.pexels.com"
    ];

    public OnlineGalleryProviderKind ProviderKind => OnlineGalleryProviderKind.Pexels;

    public string DisplayName => "Pexels";
    public bool RequiresApiKey => true;

    public IReadOnlyList<string> AllowedImageHostSuffixes => AllowedHosts;

    public async Task<IReadOnlyList<OnlinePhotoCandidate>> FetchCandidatesAsync(OnlinePhotoQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        if (string.IsNullOrWhiteSpace(query.ApiKey))
        {
            return [];
        }

        var apiKey = query.ApiKey.Trim();
        // Keeps per_page between 1 and 80: a MaxItems of 0 sends per_page=1, and 200 sends
        // per_page=80.
        var maxItems = Math.Clamp(query.MaxItems, 1, 80);
        var url = string.IsNullOrWhiteSpace(query.Query)
            ? $"{ApiBase}/curated?per_page={maxItems}"
            : $"{ApiBase}/search?query={Uri.EscapeDataString(query.Query.Trim())}&per_page={maxItems}";

        // The orientation filter is only added to search URLs, never to curated ones. Any monitor
        // orientation other than Portrait maps to landscape.
        if (!string.IsNullOrWhiteSpace(query.Query) && query.OrientationMatch == OrientationMatchMode.AutoMatch)
        {
            var orientation = query.MonitorOrientation == Display.DisplayOrientation.Portrait ? "portrait" : "landscape";
            url += "&orientation=" + orientation;
        }

        using var request = CreateAuthorizedRequest(url, apiKey);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Marked once headers arrive and before the status check, so an error response still
        // counts as a received response.
        query.FetchObservation?.MarkHttpResponseReceived();
        if (!response.IsSuccessStatusCode)
        {
            return [];
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var body = await JsonSerializer.DeserializeAsync(
            stream,
            OnlineApiJsonContext.Default.PexelsSearchResponse,
            cancellationToken).ConfigureAwait(false);
        // A null body, a null Photos list and an empty list all end in an empty result.
        if (body?.Photos is not { Count: > 0 } photos)
        {
            return [];
        }

        var list = new List<OnlinePhotoCandidate>(photos.Count);
        foreach (var photo in photos)
        {
            // Entries without a positive Id are dropped because RemoteId is built from Id.
            if (photo is null || photo.Id <= 0)
            {
                continue;
            }

            // Prefers Large2x, then Original, then Large. Since ?? only skips nulls, a blank
            // Large2x is still chosen and the photo is then dropped by the next check.
            var src = photo.Src?.Large2x ?? photo.Src?.Original ?? photo.Src?.Large;
            if (string.IsNullOrWhiteSpace(src))
            {
                continue;
            }

            var author = string.IsNullOrWhiteSpace(photo.Photographer) ? "Pexels Photographer" : photo.Photographer.Trim();
            // Negative sizes are clamped to 0, and the fallback author name also flows into the
            // attribution text.
            list.Add(new OnlinePhotoCandidate
            {
                Provider = ProviderKind,
                ProviderDisplayName = DisplayName,
                RemoteId = photo.Id.ToString(CultureInfo.InvariantCulture),
                ImageUrl = src.Trim(),
                Width = Math.Max(0, photo.Width),
                Height = Math.Max(0, photo.Height),
                AuthorName = author,
                Title = string.IsNullOrWhiteSpace(photo.Alt) ? null : photo.Alt.Trim(),
                AttributionText = $"Photo by {author} on Pexels",
                SourcePageUrl = photo.Url?.Trim()
            });
        }

        return list;
    }

    public async Task<(bool Success, string Message)> TestConnectionAsync(string apiKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return (false, "Pexels API Key is required.");
        }

        try
        {
            // Cheap, low-traffic probe: curated API with per_page=1 consumes minimal quota and returns quickly.
            var url = $"{ApiBase}/curated?per_page=1";
            using var request = CreateAuthorizedRequest(url, apiKey.Trim());
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? (true, "Connected to Pexels API.")
                : ((false, $"HTTP {(int)response.StatusCode} ({response.ReasonPhrase})"));
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a caller's cancellation is not turned into a failed-connection message.
            throw;
        }
        catch (Exception ex)
        {
            // Network, DNS or other send failures become the returned message instead of
            // propagating.
            return (false, ex.Message);
        }
    }

    private static HttpRequestMessage CreateAuthorizedRequest(string url, string apiKey)
    {
        // The caller owns the returned request and disposes it; both call sites wrap it in using.
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The key is sent bare, without a scheme such as Bearer. The unvalidated add lets that raw
        // value through, which the typed AuthenticationHeaderValue would not allow.
        request.Headers.TryAddWithoutValidation("Authorization", apiKey);
        request.Headers.TryAddWithoutValidation("User-Agent", "SyveTor/1.0");
        return request;
    }
}
