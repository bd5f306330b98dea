/*
 * Runs the online gallery code against a local HTTP server that serves two generated images and
 * checks an API key. Every request it receives is recorded in Requests, which the tests use to
 * count downloads and to prove that some calls never happen. OnlineGalleryService owns the
 * provider clients and an OnlinePhotoDiskCache in a temporary folder. OnlineGalleryProvider
 * combines them with a LicenseManager to decide which sources a scan may use.
 */
using OnlineGalleryStandIn;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;
using SyveTor.Core.Media;
using SyveTor.Core.Media.Online;
using SyveTor.Core.Security;
using Xunit;

namespace SyveTor.Core.Tests;

public sealed class OnlineGalleryTests : IDisposable
{
    private const string ApiKey = "stand-in-key-0123";

    /// <summary>
    /// Each test gets its own folder holding the served images, the cache and the licence data.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("syvetor-online-").FullName;
    private readonly string _cacheDir;
    private readonly OnlineGalleryStandInServer _server;
    private readonly HttpClient _http;

    public OnlineGalleryTests()
    {
        string images = Directory.CreateDirectory(Path.Combine(_dir, "images")).FullName;
        // One landscape JPEG and one portrait PNG, so each provider is expected to yield two
        // candidates with the extensions .jpg and .png.
        MediaTests.WriteImage(Path.Combine(images, "one.jpg"), 40, 20);
        MediaTests.WriteImage(Path.Combine(images, "two.png"), 20, 40);
        _cacheDir = Path.Combine(_dir, "cache");
        _server = new OnlineGalleryStandInServer(images, ApiKey);
        _http = _server.CreateHttpClient();
    }

    public void Dispose()
    {
        // The client is disposed first, then the server, then the folder.
        _http.Dispose();
        _server.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Recorded requests start with the host name, and only the two image hosts count as downloads,
    /// so API calls are left out.
    /// </summary>
    private int ImageDownloads => _server.Requests.Count(r => r.StartsWith("images.", StringComparison.Ordinal) || r.StartsWith("openaccess-cdn.", StringComparison.Ordinal));

    [Theory]
    [InlineData(OnlineGalleryProviderKind.Unsplash)]
    [InlineData(OnlineGalleryProviderKind.Pexels)]
    [InlineData(OnlineGalleryProviderKind.ClevelandMuseumOfArt)]
    [InlineData(OnlineGalleryProviderKind.MetropolitanMuseum)]
    public async Task Client_FetchesCandidates_DownloadsOnce_AndTheCacheIndexSurvivesARestart(OnlineGalleryProviderKind kind)
    {
        using var service = new OnlineGalleryService(_http, new OnlinePhotoDiskCache(_cacheDir));
        IOnlinePhotoSourceClient client = service.Clients[kind];

        // A key is passed only to providers that require one.
        var candidates = await client.FetchCandidatesAsync(new OnlinePhotoQuery { ApiKey = client.RequiresApiKey ? ApiKey : null });
        var first = new List<(OnlineCacheEntry? Entry, bool WasDownloaded)>();
        var again = new List<(OnlineCacheEntry? Entry, bool WasDownloaded)>();
        foreach (var candidate in candidates)
        {
            // Each candidate is requested twice with a limit of 64 MiB (64L << 20 = 67,108,864
            // bytes). The second call must come from the cache, so the server sees 2 image
            // downloads, not 4.
            first.Add(await service.DiskCache.EnsureDownloadedAsync(_http, candidate, client.AllowedImageHostSuffixes, 64L << 20));
            again.Add(await service.DiskCache.EnsureDownloadedAsync(_http, candidate, client.AllowedImageHostSuffixes, 64L << 20));
        }

        Assert.Equal(2, candidates.Count);
        Assert.All(first, r => Assert.True(r.WasDownloaded && File.Exists(service.DiskCache.ResolveFullPath(r.Entry!))));
        Assert.Equal([".jpg", ".png"], first.Select(r => Path.GetExtension(r.Entry!.RelativeFileName)).Order());
        Assert.All(again, r => Assert.False(r.WasDownloaded));
        Assert.Equal(2, ImageDownloads);
        // A new cache on the same folder acts like a restart. Its index must list the same remote
        // ids as the first downloads.
        var reloaded = new OnlinePhotoDiskCache(_cacheDir).GetCachedEntries(kind);
        Assert.Equal(first.Select(r => r.Entry!.RemoteId).Order(), reloaded.Select(e => e.RemoteId).Order());
    }

    [Fact]
    public async Task Provider_AsFreeUser_UsesOnlyTheUnlockedSource_AndServesTheCacheOnTheNextScan()
    {
        using var service = new OnlineGalleryService(_http, new OnlinePhotoDiskCache(_cacheDir));
        // An Unsplash key is configured, but the licence below is free, so only the Metropolitan
        // Museum source may be used.
        var global = new OnlineGalleryGlobalConfig { ProtectedApiKeys = { ["Unsplash"] = ApiKey } };
        // No trial is started for this manager, so it stays on the free tier.
        using var license = new LicenseManager(
            new StaticMachineFingerprintProvider("test-device"),
            NullStoreLicenseProvider.Instance,
            NullOnlineActivationClient.Instance,
            Path.Combine(_dir, "licence"));
        var provider = new OnlineGalleryProvider(service, () => global, license);
        var options = new PhotoScanOptions
        {
            OrientationMatch = OrientationMatchMode.Any,
            OnlineSources =
            [
                new OnlineGallerySourceConfig { ProviderKind = OnlineGalleryProviderKind.Unsplash },
                new OnlineGallerySourceConfig { ProviderKind = OnlineGalleryProviderKind.MetropolitanMuseum },
            ],
        };

        var live = await provider.ScanAllAsync(options);
        int requestsAfterFirstScan = _server.Requests.Count;
        var batches = new List<PhotoScanBatch>();
        // The second scan must return one first batch built from the cache, with the same files
        // and no further requests.
        await foreach (var batch in provider.ScanBatchesAsync(options))
        {
            batches.Add(batch);
        }

        Assert.Equal(2, live.Count);
        Assert.All(live, p => Assert.Equal("The Metropolitan Museum of Art", p.Metadata!.SourceProviderName));
        Assert.DoesNotContain(_server.Requests, r => r.StartsWith("api.unsplash.com", StringComparison.Ordinal));
        var cached = Assert.Single(batches);
        Assert.True(cached.IsFirstBatch);
        Assert.Equal(live.Select(p => p.FilePath).Order(), cached.Items.Select(p => p.FilePath).Order());
        Assert.Equal(requestsAfterFirstScan, _server.Requests.Count);
    }

    [Fact]
    public async Task TestConnection_FailsForAWrongKeyOrAnUnreachableServer()
    {
        using var service = new OnlineGalleryService(_http, new OnlinePhotoDiskCache(_cacheDir));

        var right = await service.TestConnectionAsync(OnlineGalleryProviderKind.Pexels, ApiKey);
        var wrong = await service.TestConnectionAsync(OnlineGalleryProviderKind.Unsplash, "wrong-key");
        // The server is disposed before the third call, so that request cannot connect. The test
        // only expects it to fail.
        _server.Dispose();
        var unreachable = await service.TestConnectionAsync(OnlineGalleryProviderKind.MetropolitanMuseum);

        Assert.True(right.success);
        Assert.Equal((false, "HTTP 401 (Unauthorized)"), wrong);
        Assert.False(unreachable.success);
    }

    [Fact]
    public void ApiKeys_ArePlainTextOffWindows_AndMaskedForDisplay()
    {
        // The surrounding spaces are trimmed before storing. The stored value is in protected
        // format only on Windows, and both read paths give back the trimmed key.
        string stored = ApiKeyProtector.Protect("  abcd1234wxyz ");

        Assert.Equal(OperatingSystem.IsWindows(), ApiKeyProtector.IsProtectedFormat(stored));
        Assert.Equal("abcd1234wxyz", ApiKeyProtector.Unprotect(stored));
        Assert.Equal("abcd1234wxyz", OnlineGalleryService.ResolvePlainApiKey(stored));
        // For this 12-character key, the first and last four characters stay visible. The
        // five-character key is fully replaced by four bullets, which hides its length.
        Assert.Equal("abcd••••wxyz", ApiKeyProtector.MaskKey("abcd1234wxyz"));
        Assert.Equal("••••", ApiKeyProtector.MaskKey("short"));
        if (!OperatingSystem.IsWindows())
        {
            // A key protected on Windows cannot be read here and is not passed on as a key.
            Assert.Null(OnlineGalleryService.ResolvePlainApiKey("dpapi:AQAAANCMnd8BFdERjHoAwE"));
        }
    }
}
