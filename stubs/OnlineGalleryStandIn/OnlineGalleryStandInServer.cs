// Loopback stand-in for the online gallery APIs (tests and test runs only). It answers the calls
// that SyveTor's Unsplash, Pexels, Cleveland Museum of Art and Metropolitan Museum clients make,
// built from the image files of one folder, and serves those files as the providers' image hosts.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using SixLabors.ImageSharp;

namespace OnlineGalleryStandIn;

/// <summary>
/// Listens on 127.0.0.1 on a free port. Requests arrive as /host/path (see
/// <see cref="LoopbackRedirectHandler"/>). Photo ids are 1..n in file-name order.
/// </summary>
public sealed class OnlineGalleryStandInServer : IDisposable
{
    private const string UnsplashApiHost = "api.unsplash.com";
    private const string PexelsApiHost = "api.pexels.com";
    private const string ClevelandApiHost = "openaccess-api.clevelandart.org";
    private const string MetApiHost = "collectionapi.metmuseum.org";

    private const string UnsplashImageBase = "https://images.unsplash.com/";
    private const string PexelsImageBase = "https://images.pexels.com/photos/";
    private const string ClevelandImageBase = "https://openaccess-cdn.clevelandart.org/";
    private const string MetImageBase = "https://images.metmuseum.org/CRDImages/";

    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".webp"] = "image/webp",
        [".gif"] = "image/gif",
        [".bmp"] = "image/bmp",
    };

    private static readonly string[] ImageHosts =
    [
        "images.unsplash.com", "images.pexels.com", "openaccess-cdn.clevelandart.org", "images.metmuseum.org"
    ];

    private readonly HttpListener _listener;
    private readonly IReadOnlyList<Photo> _photos;
    private readonly string? _apiKey;
    private readonly ConcurrentQueue<string> _requests = new();
    private readonly Task _loop;

    /// <param name="imageFolder">Folder whose image files make up the catalogue.</param>
    /// <param name="apiKey">When set, Unsplash and Pexels calls with another key get 401.</param>
    public OnlineGalleryStandInServer(string imageFolder, string? apiKey = null)
    {
        _apiKey = apiKey;
        _photos = LoadPhotos(imageFolder);
        (_listener, Port) = StartListener();
        _loop = Task.Run(AcceptLoopAsync);
    }

    public int Port { get; }

    /// <summary>
    /// Every request seen, as "host/path" without the query, in arrival order.
    /// </summary>
    public IReadOnlyList<string> Requests => _requests.ToArray();

    /// <summary>
    /// An HttpClient whose requests to any https host reach this server.
    /// </summary>
    public HttpClient CreateHttpClient()
        => new(new LoopbackRedirectHandler(Port, new SocketsHttpHandler()), disposeHandler: true);

    public void Dispose()
    {
        try
        {
            _listener.Close();
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
    }

    private static (HttpListener Listener, int Port) StartListener()
    {
        // HttpListener needs a fixed port, so a free one is picked first; another process may take
        // it in between, hence the retries.
        for (int attempt = 0; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
                return (listener, port);
            }
            catch (HttpListenerException) when (attempt < 4)
            {
                listener.Close();
            }
        }
    }

    private static List<Photo> LoadPhotos(string folder)
    {
        var photos = new List<Photo>();
        foreach (string path in Directory.GetFiles(folder).Order(StringComparer.Ordinal))
        {
            if (!ContentTypes.ContainsKey(Path.GetExtension(path)))
            {
                continue;
            }

            IImageInfo? info = Image.Identify(path);
            photos.Add(new Photo(photos.Count + 1, path, Path.GetFileName(path), info?.Width ?? 0, info?.Height ?? 0));
        }

        return photos;
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        try
        {
            string rawPath = context.Request.Url?.AbsolutePath ?? "/";
            string[] segments = rawPath.TrimStart('/').Split('/', 2);
            string host = segments[0];
            string path = "/" + (segments.Length > 1 ? segments[1] : string.Empty);
            _requests.Enqueue(host + path);

            if (ImageHosts.Contains(host, StringComparer.OrdinalIgnoreCase))
            {
                await ServeImageAsync(response, path).ConfigureAwait(false);
                return;
            }

            JsonNode? body = host.ToLowerInvariant() switch
            {
                UnsplashApiHost => Authorized(context.Request, "Client-ID ") ? Unsplash(path, context.Request) : Unauthorized(response),
                PexelsApiHost => Authorized(context.Request, string.Empty) ? Pexels(path, context.Request) : Unauthorized(response),
                ClevelandApiHost when path == "/api/artworks/" => Cleveland(context.Request),
                MetApiHost => Met(path),
                _ => null,
            };

            if (body is null)
            {
                if (response.StatusCode == 200)
                {
                    response.StatusCode = 404;
                }

                response.Close();
                return;
            }

            byte[] json = Encoding.UTF8.GetBytes(body.ToJsonString());
            response.ContentType = "application/json";
            response.ContentLength64 = json.Length;
            await response.OutputStream.WriteAsync(json).ConfigureAwait(false);
            response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            response.Abort();
        }
    }

    private async Task ServeImageAsync(HttpListenerResponse response, string path)
    {
        Photo? photo = _photos.FirstOrDefault(p => string.Equals(p.FileName, Path.GetFileName(path), StringComparison.Ordinal));
        if (photo is null)
        {
            response.StatusCode = 404;
            response.Close();
            return;
        }

        byte[] bytes = await File.ReadAllBytesAsync(photo.FilePath).ConfigureAwait(false);
        response.ContentType = ContentTypes[Path.GetExtension(photo.FilePath)];
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        response.Close();
    }

    /// <summary>
    /// With no key configured, every call passes, whereas Unsplash and Pexels answer 401 to
    /// requests without a valid key.
    /// </summary>
    private bool Authorized(HttpListenerRequest request, string scheme)
        => _apiKey is null || string.Equals(request.Headers["Authorization"], scheme + _apiKey, StringComparison.Ordinal);

    private static JsonNode? Unauthorized(HttpListenerResponse response)
    {
        response.StatusCode = 401;
        return null;
    }

    private JsonNode? Unsplash(string path, HttpListenerRequest request)
    {
        // Search ignores the query and page parameters and lacks the total and total_pages fields,
        // unlike Unsplash, which filters by query and pages its results.
        if (path == "/search/photos")
        {
            return new JsonObject { ["results"] = UnsplashPhotos(Count(request, "per_page")) };
        }

        if (path == "/photos/random")
        {
            return UnsplashPhotos(Count(request, "count"));
        }

        // The download ping that follows each new download: /photos/{id}/download.
        return path.StartsWith("/photos/", StringComparison.Ordinal) && path.EndsWith("/download", StringComparison.Ordinal)
            ? new JsonObject { ["url"] = UnsplashImageBase + path.Split('/')[2] }
            : null;
    }

    private JsonArray UnsplashPhotos(int count)
    {
        var array = new JsonArray();
        foreach (Photo photo in _photos.Take(count))
        {
            string id = "us" + photo.Id.ToString(CultureInfo.InvariantCulture);
            array.Add(new JsonObject
            {
                ["id"] = id,
                ["width"] = photo.Width,
                ["height"] = photo.Height,
                ["alt_description"] = Path.GetFileNameWithoutExtension(photo.FileName),
                ["urls"] = new JsonObject
                {
                    ["full"] = UnsplashImageBase + photo.FileName,
                    ["regular"] = UnsplashImageBase + photo.FileName,
                },
                ["user"] = new JsonObject { ["name"] = "Stand-in Photographer", ["username"] = "standin" },
                ["links"] = new JsonObject
                {
                    ["html"] = "https://unsplash.com/photos/" + id,
                    ["download_location"] = $"https://{UnsplashApiHost}/photos/{id}/download",
                },
            });
        }

        return array;
    }

    private JsonNode? Pexels(string path, HttpListenerRequest request)
    {
        // Both endpoints ignore the query and page parameters and omit the page and total_results
        // fields that Pexels sends.
        if (path != "/v1/search" && path != "/v1/curated")
        {
            return null;
        }

        var photos = new JsonArray();
        foreach (Photo photo in _photos.Take(Count(request, "per_page")))
        {
            photos.Add(new JsonObject
            {
                ["id"] = photo.Id,
                ["width"] = photo.Width,
                ["height"] = photo.Height,
                ["url"] = "https://www.pexels.com/photo/" + photo.Id.ToString(CultureInfo.InvariantCulture),
                ["photographer"] = "Stand-in Photographer",
                ["alt"] = Path.GetFileNameWithoutExtension(photo.FileName),
                ["src"] = new JsonObject
                {
                    ["original"] = PexelsImageBase + photo.FileName,
                    ["large2x"] = PexelsImageBase + photo.FileName,
                    ["large"] = PexelsImageBase + photo.FileName,
                },
            });
        }

        return new JsonObject { ["photos"] = photos };
    }

    private JsonNode Cleveland(HttpListenerRequest request)
    {
        var data = new JsonArray();
        foreach (Photo photo in _photos.Take(Count(request, "limit")))
        {
            data.Add(new JsonObject
            {
                ["id"] = photo.Id,
                ["title"] = Path.GetFileNameWithoutExtension(photo.FileName),
                ["url"] = "https://www.clevelandart.org/art/" + photo.Id.ToString(CultureInfo.InvariantCulture),
                ["share_license_status"] = "CC0",
                ["creators"] = new JsonArray(new JsonObject { ["role"] = "artist", ["description"] = "Stand-in Artist" }),
                ["images"] = new JsonObject
                {
                    // The API sends image sizes as strings.
                    ["web"] = new JsonObject
                    {
                        ["url"] = ClevelandImageBase + photo.FileName,
                        ["width"] = photo.Width.ToString(CultureInfo.InvariantCulture),
                        ["height"] = photo.Height.ToString(CultureInfo.InvariantCulture),
                    },
                },
            });
        }

        return new JsonObject { ["data"] = data };
    }

    private JsonNode? Met(string path)
    {
        // Every id is returned whatever the q parameter is, and without the total field that the
        // Met API sends.
        if (path == "/public/collection/v1.1/search")
        {
            return new JsonObject
            {
                ["objectIDs"] = new JsonArray(_photos.Select(p => (JsonNode)p.Id).ToArray()),
            };
        }

        const string objectsPrefix = "/public/collection/v1/objects/";
        if (!path.StartsWith(objectsPrefix, StringComparison.Ordinal)
            || !int.TryParse(path.AsSpan(objectsPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
        {
            return null;
        }

        Photo? photo = _photos.FirstOrDefault(p => p.Id == id);
        return photo is null
            ? null
            : new JsonObject
            {
                ["objectID"] = photo.Id,
                ["isPublicDomain"] = true,
                ["primaryImage"] = MetImageBase + photo.FileName,
                ["primaryImageSmall"] = MetImageBase + photo.FileName,
                ["title"] = Path.GetFileNameWithoutExtension(photo.FileName),
                ["artistDisplayName"] = "Stand-in Artist",
                ["objectURL"] = "https://www.metmuseum.org/art/collection/search/" + photo.Id.ToString(CultureInfo.InvariantCulture),
            };
    }

    /// <summary>
    /// A missing or non-positive count gives the whole catalogue, unlike Unsplash and Pexels, which
    /// apply a default page size and a cap.
    /// </summary>
    private int Count(HttpListenerRequest request, string name)
        => int.TryParse(request.QueryString[name], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value > 0
            ? value
            : _photos.Count;

    private sealed record Photo(int Id, string FilePath, string FileName, int Width, int Height);
}
