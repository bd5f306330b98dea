/*
 * Builds a table of online photo source clients keyed by provider kind and exposes it together
 * with a disk cache. The table comes either from caller-supplied clients or from four built-in
 * clients that share one HTTP client. A connection test looks up the client for a provider, turns
 * a stored or typed API key into plain text, and passes that key on. The HTTP client is disposed
 * only when this service created it, and only on the first Dispose call.
 */
using SyveTor.Core.Config.Models;
using SyveTor.Core.Media.Online.Clients;
using SyveTor.Core.Security;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace SyveTor.Core.Media.Online;

/// <summary>
/// Application-facing façade for online gallery clients, API key resolution and the disk cache.
/// </summary>
public sealed class OnlineGalleryService : IDisposable
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor built the HttpClient itself; Dispose checks it so that a
    /// caller's client is left open.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly Dictionary<OnlineGalleryProviderKind, IOnlinePhotoSourceClient> _clients;
    /// <summary>
    /// Holds 0 until Dispose runs, then 1; the atomic swap makes a second or concurrent Dispose
    /// return early.
    /// </summary>
    private int _disposed;

    public OnlineGalleryService(
        HttpClient? httpClient = null,
        OnlinePhotoDiskCache? diskCache = null,
        IEnumerable<IOnlinePhotoSourceClient>? customClients = null)
    {
        if (httpClient is null)
        {
            _httpClient = CreateDefaultHttpClient();
            _ownsHttpClient = true;
        }
        else
        {
            _httpClient = httpClient;
            _ownsHttpClient = false;
        }

        DiskCache = diskCache ?? new OnlinePhotoDiskCache(null, null);
        _clients = new Dictionary<OnlineGalleryProviderKind, IOnlinePhotoSourceClient>();

        // Supplied clients replace the built-in set entirely, so an empty sequence leaves no
        // clients at all. Null entries are skipped, and a later client with the same ProviderKind
        // overwrites an earlier one.
        if (customClients is not null)
        {
            foreach (var client in customClients)
            {
                if (client is null) continue;
                _clients[client.ProviderKind] = client;
            }
        }
        else
        {
            RegisterDefaultClients(_httpClient);
        }
    }

    public HttpClient HttpClient => _httpClient;
    public OnlinePhotoDiskCache DiskCache { get; }
    public IReadOnlyDictionary<OnlineGalleryProviderKind, IOnlinePhotoSourceClient> Clients => _clients;

    public bool TryGetClient(OnlineGalleryProviderKind kind, out IOnlinePhotoSourceClient? client)
    {
        return _clients.TryGetValue(kind, out client!);
    }

    public async Task<(bool success, string message)> TestConnectionAsync(
        OnlineGalleryProviderKind kind,
        string? rawOrProtectedApiKey = null,
        CancellationToken cancellationToken = default)
    {
        if (!_clients.TryGetValue(kind, out IOnlinePhotoSourceClient? client))
        {
            return (false, $"Unsupported online gallery provider: {kind}.");
        }

        // Key resolution can yield null, for example on blank input or for a protected key off
        // Windows; the client then receives that null.
        string? plain = ResolvePlainApiKey(rawOrProtectedApiKey);
        return await client.TestConnectionAsync(plain, cancellationToken).ConfigureAwait(false);
    }

    public static string? ResolvePlainApiKey(string? rawOrProtected)
    {
        if (string.IsNullOrWhiteSpace(rawOrProtected))
        {
            return null;
        }

        // Protected keys are unprotected only on Windows; on other systems the result is null
        // rather than the protected text.
        if (ApiKeyProtector.IsProtectedFormat(rawOrProtected))
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            return ApiKeyProtector.Unprotect(rawOrProtected);
        }

        // Plain keys come back trimmed, so "  abc " becomes "abc".
        return rawOrProtected.Trim();
    }

    public static string? ResolveConfiguredApiKey(OnlineGalleryGlobalConfig? globalConfig, OnlineGalleryProviderKind provider)
    {
        if (globalConfig?.ProtectedApiKeys is null) return null;
        // The provider's enum name is the lookup key into the stored key dictionary.
        if (!globalConfig.ProtectedApiKeys.TryGetValue(provider.ToString(), out string? stored)) return null;
        return ResolvePlainApiKey(stored);
    }

    private void RegisterDefaultClients(HttpClient client)
    {
        var defaults = new IOnlinePhotoSourceClient[]
        {
            new MetropolitanMuseumClient(client),
            new ClevelandMuseumOfArtClient(client),
            new UnsplashClient(client),
            new PexelsClient(client),
        };

        foreach (var c in defaults)
        {
            _clients[c.ProviderKind] = c;
        }
    }

    private static HttpClient CreateDefaultHttpClient()
    {
        // Pooled connections are recycled after ten minutes and gzip or deflate responses are
        // decompressed; the client disposes this handler with itself, and requests time out after
        // 25 seconds.
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        };

        return new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(25),
        };
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }
}
