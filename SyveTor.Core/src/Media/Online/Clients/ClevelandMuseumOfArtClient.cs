/*
 * Queries the museum's open-access artwork search for CC0 works that have images, and turns each
 * usable record into an OnlinePhotoCandidate. FetchCandidatesAsync builds the URL with
 * BuildSearchUrl and sends it through the injected HttpClient. It then reports the reply to the
 * query's FetchObservation and filters records by id, CC0 licence and an https image on
 * clevelandart.org or a subdomain, preferring the print rendition over the web one.
 * TestConnectionAsync reuses the same URL builder and headers with a limit of one. A failed HTTP
 * status or an empty payload yields an empty list, not an exception.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Media.Online.Clients;

/// <summary>
/// Cleveland Museum of Art Open Access API client.
/// CC0-filtered, direct museum image URLs, no API key required.
/// </summary>
public sealed class ClevelandMuseumOfArtClient : IOnlinePhotoSourceClient, IOnlinePhotoSourceClientWithHttpResponseObservation
{
    private const string SearchEndpoint = "https://openaccess-api.clevelandart.org/api/artworks/";
    private static readonly string[] AllowedHosts = ["clevelandart.org"];
    /// <summary>
    /// Upper bound both for the limit sent to the API and for the number of candidates returned;
    /// FetchCandidatesAsync clamps requests into the range 5 to 100.
    /// </summary>
    private const int MaxItemsPerRequest = 100;
    /// <summary>
    /// Sent as the fields parameter so each record carries only the members FetchCandidatesAsync
    /// reads.
    /// </summary>
    private const string Fields = "id,title,creators,url,share_license_status,images";

    private readonly HttpClient _httpClient;

    public ClevelandMuseumOfArtClient(HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        _httpClient = httpClient;
    }

    public OnlineGalleryProviderKind ProviderKind => OnlineGalleryProviderKind.ClevelandMuseumOfArt;
    public string DisplayName => "Cleveland Museum of Art";
    public bool RequiresApiKey => false;
    public IReadOnlyList<string> AllowedImageHostSuffixes => AllowedHosts;

    public async Task<IReadOnlyList<OnlinePhotoCandidate>> FetchCandidatesAsync(
        OnlinePhotoQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Example: MaxItems 0 becomes 5 and 250 becomes 100, so the API is asked for at least five
        // and at most a hundred records.
        var limit = Math.Clamp(query.MaxItems, 5, MaxItemsPerRequest);
        using var request = CreateRequest(BuildSearchUrl(query.Query, limit));
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Recorded as soon as any response arrives, before the status check, so a 404 or 500 still
        // counts as an answered request; if SendAsync throws, this is skipped.
        query.FetchObservation?.MarkHttpResponseReceived();
        if (!response.IsSuccessStatusCode)
        {
            return [];
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var payload = await JsonSerializer
            .DeserializeAsync(stream, OnlineApiJsonContext.Default.ClevelandSearchResponse, cancellationToken)
            .ConfigureAwait(false);
        // A null payload, a null Data list and an empty one all end here with an empty result.
        if (payload?.Data is not { Count: > 0 })
        {
            return [];
        }

        // Capacity example: limit 20 with 100 records reserves 20 slots; limit 50 with 8 records
        // reserves 8.
        var results = new List<OnlinePhotoCandidate>(Math.Min(limit, payload.Data.Count));
        foreach (var item in payload.Data)
        {
            // Records without a positive id, or whose licence status is anything but CC0 (ignoring
            // case), are skipped even though the query already asks for CC0.
            if (item is null || item.Id <= 0 ||
                !string.Equals(item.ShareLicenseStatus, "CC0", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Skips records where neither the print nor the web rendition has an https URL on the
            // museum's host.
            var image = ResolveImage(item.Images);
            if (image is null)
            {
                continue;
            }

            var title = Normalize(item.Title);
            var artist = ResolveArtist(item.Creators);
            // The source page link is kept, trimmed, only when it passes the same https host test
            // as images; otherwise it is null.
            results.Add(new OnlinePhotoCandidate
            {
                Provider = ProviderKind,
                ProviderDisplayName = DisplayName,
                RemoteId = item.Id.ToString(CultureInfo.InvariantCulture),
                ImageUrl = image.Url,
                Width = ParseDimension(image.Width),
                Height = ParseDimension(image.Height),
                Title = title,
                AuthorName = artist,
                SourcePageUrl = IsMuseumUrl(item.Url) ? item.Url.Trim() : null
            });

            // Counts accepted candidates, not scanned records, so skipped items do not use up the
            // limit.
            if (results.Count >= limit)
            {
                break;
            }
        }

        return results;
    }

    public async Task<(bool Success, string? Message)> TestConnectionAsync(
        string? apiKey,
        CancellationToken cancellationToken = default)
    {
        // Any failure becomes (false, message), except cancellation, which the exception filter
        // lets propagate to the caller.
        try
        {
            using var request = CreateRequest(BuildSearchUrl(null, 1));
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? (true, "Connected to Cleveland Museum of Art Open Access API.")
                : (false, $"HTTP {(int)response.StatusCode} ({response.ReasonPhrase})");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Example: query " sunflowers " with limit 20 gives
    /// q=sunflowers&amp;cc0&amp;has_image=1&amp;limit=20&amp;fields=... after the endpoint; a null
    /// or blank query omits q, which TestConnectionAsync relies on.
    /// </summary>
    private static string BuildSearchUrl(string? query, int limit)
    {
        var parts = new List<string>
        {
            "cc0",
            "has_image=1",
            string.Create(CultureInfo.InvariantCulture, $"limit={limit}"),
            "fields=" + Fields
        };

        if (!string.IsNullOrWhiteSpace(query))
        {
            // Inserted first so the search term leads the query string; escaping keeps spaces and
            // ampersands in the term from splitting parameters.
            parts.Insert(0, "q=" + Uri.EscapeDataString(query.Trim()));
        }

        return SearchEndpoint + "?" + string.Join('&', parts);
    }

    /// <summary>
    /// Returns the print rendition when its URL passes IsAllowedImageUrl, else the web rendition
    /// under the same test, else null. The null-forgiving operators hold because a passing URL
    /// implies images was not null.
    /// </summary>
    private static ClevelandImageDto? ResolveImage(ClevelandImagesDto? images)
    {
        if (IsAllowedImageUrl(images?.Print?.Url))
        {
            return images!.Print;
        }

        return IsAllowedImageUrl(images?.Web?.Url) ? images!.Web : null;
    }

    /// <summary>
    /// Example: creators [{Role "Culture"}, {Role "Artist", Description " ", Name "X"}] picks the
    /// second, finds a blank description and returns "X". With no artist role the first creator is
    /// used, and a null or empty list gives null.
    /// </summary>
    private static string? ResolveArtist(List<ClevelandCreatorDto>? creators)
    {
        if (creators is not { Count: > 0 })
        {
            return null;
        }

        var creator = creators.FirstOrDefault(c =>
            string.Equals(c.Role, "artist", StringComparison.OrdinalIgnoreCase))
            ?? creators[0];
        return Normalize(creator.Description) ?? Normalize(creator.Name);
    }

    /// <summary>
    /// The API supplies dimensions as strings. Unparsable text gives 0 and negatives are raised to
    /// 0, e.g. "1200" gives 1200, "-5" gives 0 and null gives 0.
    /// </summary>
    private static int ParseDimension(string? value)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return 0;
        }

        return Math.Max(0, parsed);
    }

    /// <summary>
    /// True only for absolute https URLs whose host is clevelandart.org or ends with
    /// .clevelandart.org, so notclevelandart.org fails.
    /// </summary>
    private static bool IsAllowedImageUrl(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && (uri.Host.Equals("clevelandart.org", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".clevelandart.org", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsMuseumUrl(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && (uri.Host.Equals("clevelandart.org", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".clevelandart.org", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Both API calls share these headers: a fixed User-Agent and a JSON Accept type.
    /// </summary>
    private static HttpRequestMessage CreateRequest(string url)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.TryAddWithoutValidation("User-Agent", "SyveTor/1.0");
        request.Headers.Accept.ParseAdd("application/json");
        return request;
    }

    /// <summary>
    /// Maps null, empty and whitespace-only strings to null and trims the rest, so callers can
    /// chain results with ??.
    /// </summary>
    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
