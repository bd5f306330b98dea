/*
 * Keeps downloaded remote images in a local directory alongside a JSON index of OnlineCacheEntry
 * records, and evicts least recently accessed entries when a byte budget is exceeded. All index
 * work runs under _indexLock and starts with EnsureIndexLoadedLocked, which reads the index file
 * once per instance. SaveIndexLocked writes changes back through a temp file and a move.
 * EnsureDownloadedAsync checks the index, validates the URL with IsSafeImageUrl, streams the body
 * into a capped temp file, renames it, then records the entry and evicts. Lookups drop entries
 * whose files have vanished and return clones, so callers never hold the dictionary's own objects.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Media.Online;

/// <summary>Disk-backed cache for remote wallpapers with LRU eviction.</summary>
public sealed class OnlinePhotoDiskCache
{
    /// <summary>
    /// 25 MiB, i.e. 26,214,400 bytes. It is checked against Content-Length and again while
    /// streaming, since the header may be absent.
    /// </summary>
    public const long MaxSingleImageBytes = 25L * 1024 * 1024;
    public const string IndexFileName = "cache-index.json";

    /// <summary>
    /// Only these media types are downloaded, and the mapped value becomes the cached file's
    /// extension; e.g. image/jpg and image/jpeg both give .jpg. Lookup ignores case.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedMimeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image/jpeg"] = ".jpg",
        ["image/jpg"] = ".jpg",
        ["image/png"] = ".png",
        ["image/webp"] = ".webp",
        ["image/bmp"] = ".bmp",
        ["image/gif"] = ".gif"
    };

    private readonly string _cacheDirectory;
    private readonly string _indexFilePath;
    private readonly Func<DateTimeOffset> _utcNowProvider;
    private readonly Lock _indexLock = new();
    /// <summary>
    /// Keyed by BuildCacheKey output, case-insensitively; only read or changed while _indexLock is
    /// held.
    /// </summary>
    private readonly Dictionary<string, OnlineCacheEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set once the index has been read, found missing or failed to parse, so the file is parsed at
    /// most once per instance.
    /// </summary>
    private bool _indexLoaded;

    public OnlinePhotoDiskCache(string? cacheDirectory = null, Func<DateTimeOffset>? utcNowProvider = null)
    {
        // A supplied directory is trimmed and made absolute, so a relative path resolves against
        // the working directory at construction time.
        _cacheDirectory = string.IsNullOrWhiteSpace(cacheDirectory)
            ? GetDefaultCacheDirectory()
            : Path.GetFullPath(cacheDirectory.Trim());
        _indexFilePath = Path.Combine(_cacheDirectory, IndexFileName);
        _utcNowProvider = utcNowProvider ?? (() => DateTimeOffset.UtcNow);
    }

    public string CacheDirectory => _cacheDirectory;

    /// <summary>Default path exposed for diagnostics and shell commands.</summary>
    public static string GetDefaultCacheDirectory()
    {
        // Falls back to the temp directory when the local application data folder path comes back
        // blank.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrWhiteSpace(localAppData)
            ? Path.Combine(Path.GetTempPath(), "SyveTor", "OnlineCache")
            : Path.Combine(localAppData, "SyveTor", "OnlineCache");
    }

    /// <summary>
    /// Example: provider ClevelandMuseumOfArt with remote id " 123 " gives
    /// "ClevelandMuseumOfArt:123"; a null id gives a key ending in the colon.
    /// </summary>
    public static string BuildCacheKey(OnlineGalleryProviderKind provider, string remoteId)
        => $"{provider}:{remoteId?.Trim() ?? string.Empty}";

    /// <summary>Validates a provider-supplied image URL before network fetch.</summary>
    public static bool IsSafeImageUrl(
        string? rawUrl,
        IReadOnlyList<string> allowedHostSuffixes,
        out Uri? validatedUri)
    {
        // Rejects, in order: a blank URL, a null or empty suffix list, a non-absolute or non-https
        // URL, loopback and localhost hosts, private or link-local IP literals, and hosts outside
        // the allowed suffixes. validatedUri is set only on success.
        validatedUri = null;
        if (string.IsNullOrWhiteSpace(rawUrl) || allowedHostSuffixes == null || allowedHostSuffixes.Count == 0)
        {
            return false;
        }

        if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (uri.IsLoopback || string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }

        // Trailing dots are stripped so "localhost." and "images.clevelandart.org." compare like
        // their plain forms.
        var host = uri.Host.Trim().TrimEnd('.');
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Applies only when the host is an IP literal; host names go on to the suffix check.
        if (IPAddress.TryParse(host, out var ip) && IsPrivateOrLoopbackIp(ip))
        {
            return false;
        }

        var hostAllowed = false;
        foreach (var suffix in allowedHostSuffixes)
        {
            if (string.IsNullOrWhiteSpace(suffix))
            {
                continue;
            }

            // Example: suffix " .clevelandart.org. " normalizes to clevelandart.org. That accepts
            // clevelandart.org and images.clevelandart.org but not notclevelandart.org, because
            // EndsWith tests with a leading dot.
            var normalizedSuffix = suffix.Trim().TrimStart('.').TrimEnd('.');
            if (string.Equals(host, normalizedSuffix, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + normalizedSuffix, StringComparison.OrdinalIgnoreCase))
            {
                hostAllowed = true;
                break;
            }
        }

        if (!hostAllowed)
        {
            return false;
        }

        validatedUri = uri;
        return true;
    }

    /// <summary>
    /// Index entries store a bare file name, which this joins to the cache directory.
    /// </summary>
    public string ResolveFullPath(OnlineCacheEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return Path.Combine(_cacheDirectory, entry.RelativeFileName);
    }

    /// <summary>
    /// Returns clones of this provider's entries whose files still exist, newest download first.
    /// Access times are bumped in memory. The index file is rewritten only when missing files were
    /// pruned; otherwise the new times persist with the next save.
    /// </summary>
    public IReadOnlyList<OnlineCacheEntry> GetCachedEntries(OnlineGalleryProviderKind provider)
    {
        lock (_indexLock)
        {
            EnsureIndexLoadedLocked();
            var now = _utcNowProvider();
            List<string>? stale = null;
            var results = new List<OnlineCacheEntry>();
            foreach (var entry in _entries.Values)
            {
                if (entry.Provider != provider)
                {
                    continue;
                }

                // Missing files are collected and removed after the loop, because removing from
                // _entries while enumerating its values would throw.
                if (!File.Exists(ResolveFullPath(entry)))
                {
                    (stale ??= []).Add(entry.CacheKey);
                    continue;
                }

                entry.LastAccessedUtc = now;
                results.Add(CloneEntry(entry));
            }

            if (stale != null)
            {
                foreach (var key in stale)
                {
                    _entries.Remove(key);
                }

                SaveIndexLocked();
            }

            results.Sort((a, b) => b.DownloadedUtc.CompareTo(a.DownloadedUtc));
            return results;
        }
    }

    /// <summary>
    /// A hit refreshes the in-memory access time used by LRU eviction. A hit whose file is gone is
    /// removed, the index is saved, and null is returned.
    /// </summary>
    public OnlineCacheEntry? TryGetCached(OnlineGalleryProviderKind provider, string remoteId)
    {
        var key = BuildCacheKey(provider, remoteId);
        lock (_indexLock)
        {
            EnsureIndexLoadedLocked();
            if (!_entries.TryGetValue(key, out var entry))
            {
                return null;
            }

            if (!File.Exists(ResolveFullPath(entry)))
            {
                _entries.Remove(key);
                SaveIndexLocked();
                return null;
            }

            entry.LastAccessedUtc = _utcNowProvider();
            return CloneEntry(entry);
        }
    }

    /// <summary>Resolves a cache entry by its validated file name for cache-protected recent playback.</summary>
    public OnlineCacheEntry? TryGetByFilePath(string? filePath)
    {
        // Matches on file name alone, ignoring any directory in filePath, and returns the first
        // entry with that name. It neither checks that the file exists nor updates the access
        // time.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        var fileName = Path.GetFileName(filePath.Trim());
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        lock (_indexLock)
        {
            EnsureIndexLoadedLocked();
            foreach (var entry in _entries.Values)
            {
                if (string.Equals(entry.RelativeFileName, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return CloneEntry(entry);
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Ensures a candidate is downloaded to disk. Returns cached entry when already present.
    /// </summary>
    public async Task<(OnlineCacheEntry? Entry, bool WasDownloaded)> EnsureDownloadedAsync(
        HttpClient httpClient,
        OnlinePhotoCandidate candidate,
        IReadOnlyList<string> allowedHostSuffixes,
        long maxCacheSizeBytes,
        CancellationToken cancellationToken = default)
    {
        // Returns (entry, false) on a cache hit and (entry, true) after a fresh download. It
        // returns (null, false) when the URL, status, final URL, media type or size is rejected.
        // I/O and HTTP exceptions propagate after the temp file is removed.
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(candidate);

        var existing = TryGetCached(candidate.Provider, candidate.RemoteId);
        if (existing != null)
        {
            return (existing, false);
        }

        if (!IsSafeImageUrl(candidate.ImageUrl, allowedHostSuffixes, out var remoteUri) || remoteUri == null)
        {
            return (null, false);
        }

        Directory.CreateDirectory(_cacheDirectory);

        using var request = new HttpRequestMessage(HttpMethod.Get, remoteUri);
        request.Headers.Accept.ParseAdd("image/jpeg, image/png, image/webp, image/*;q=0.8");

        // ResponseHeadersRead lets the status, media type and Content-Length be checked before any
        // body is read.
        using var response = await httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            return (null, false);
        }

        // After redirects, RequestMessage holds the last URI requested, so a response that ended
        // on a host failing IsSafeImageUrl is discarded.
        var finalUri = response.RequestMessage?.RequestUri;
        if (finalUri != null && !IsSafeImageUrl(finalUri.AbsoluteUri, allowedHostSuffixes, out _))
        {
            return (null, false);
        }

        var contentType = response.Content.Headers.ContentType?.MediaType;
        if (string.IsNullOrWhiteSpace(contentType) || !AllowedMimeExtensions.TryGetValue(contentType.Trim(), out var extension))
        {
            return (null, false);
        }

        var contentLength = response.Content.Headers.ContentLength;
        // An unknown length passes here and is capped while streaming; a declared length of 0 or
        // above 25 MiB is rejected up front.
        if (contentLength.HasValue && (contentLength.Value <= 0 || contentLength.Value > MaxSingleImageBytes))
        {
            return (null, false);
        }

        var cacheKey = BuildCacheKey(candidate.Provider, candidate.RemoteId);
        // The file name comes from a hash, not the raw remote id, so slashes or dots in an id
        // never shape the path.
        var safeFileName = BuildSafeFileName(candidate.Provider, candidate.RemoteId, extension);
        var finalPath = Path.Combine(_cacheDirectory, safeFileName);
        // Writes go to a dot-prefixed temp name with a GUID. Concurrent downloads of the same item
        // then use separate files, and a half-written image never appears under the final name.
        var tempPath = Path.Combine(_cacheDirectory, $".{safeFileName}.{Guid.NewGuid():N}.tmp");

        long totalWritten = 0;
        try
        {
            await using (var remoteStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                var buffer = new byte[64 * 1024];
                while (true)
                {
                    var read = await remoteStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }

                    totalWritten += read;
                    // The running total is tested before writing, so the chunk that crosses 25 MiB
                    // is never written.
                    if (totalWritten > MaxSingleImageBytes)
                    {
                        TryDeleteFile(tempPath);
                        return (null, false);
                    }

                    await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                }

                await fileStream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            if (totalWritten <= 0)
            {
                TryDeleteFile(tempPath);
                return (null, false);
            }

            // overwrite replaces any file already at the final name, such as one left behind by an
            // entry that dropped out of the index.
            File.Move(tempPath, finalPath, overwrite: true);
        }
        catch
        {
            TryDeleteFile(tempPath);
            throw;
        }

        var now = _utcNowProvider();
        var entry = new OnlineCacheEntry
        {
            CacheKey = cacheKey,
            Provider = candidate.Provider,
            RemoteId = candidate.RemoteId,
            RelativeFileName = safeFileName,
            FileSizeBytes = totalWritten,
            Width = candidate.Width,
            Height = candidate.Height,
            AttributionText = candidate.ResolveAttributionText(),
            AuthorName = candidate.AuthorName,
            SourceProviderName = candidate.ProviderDisplayName,
            SourcePageUrl = candidate.SourcePageUrl,
            DownloadedUtc = now,
            LastAccessedUtc = now
        };

        lock (_indexLock)
        {
            EnsureIndexLoadedLocked();
            _entries[cacheKey] = entry;
            // A budget of zero or less is raised to 1 byte; the new entry's key is passed as
            // protected.
            EvictLruLocked(Math.Max(1L, maxCacheSizeBytes), protectedKey: cacheKey);
            SaveIndexLocked();
            return (CloneEntry(entry), true);
        }
    }

    /// <summary>
    /// Applies the budget with no protected entry, so every entry may be evicted when the limit is
    /// tiny, then saves the index.
    /// </summary>
    public void EnforceBudget(long maxCacheSizeBytes)
    {
        lock (_indexLock)
        {
            EnsureIndexLoadedLocked();
            EvictLruLocked(Math.Max(1L, maxCacheSizeBytes), protectedKey: null);
            SaveIndexLocked();
        }
    }

    /// <summary>
    /// Counts entries whose files exist and sums their recorded sizes, not sizes read from disk.
    /// </summary>
    public OnlineCacheStats GetStats()
    {
        lock (_indexLock)
        {
            EnsureIndexLoadedLocked();
            var count = 0;
            long totalBytes = 0;
            foreach (var entry in _entries.Values)
            {
                var path = ResolveFullPath(entry);
                if (!File.Exists(path))
                {
                    continue;
                }

                count++;
                totalBytes += Math.Max(0L, entry.FileSizeBytes);
            }

            return new OnlineCacheStats(count, totalBytes);
        }
    }

    /// <summary>
    /// Deletes the indexed files and saves an empty index. It then removes every other file in the
    /// directory except the index, which also sweeps leftover .tmp files.
    /// </summary>
    public void ClearAll()
    {
        lock (_indexLock)
        {
            EnsureIndexLoadedLocked();
            foreach (var entry in _entries.Values)
            {
                TryDeleteFile(ResolveFullPath(entry));
            }

            _entries.Clear();
            SaveIndexLocked();

            if (Directory.Exists(_cacheDirectory))
            {
                try
                {
                    foreach (var file in Directory.EnumerateFiles(_cacheDirectory))
                    {
                        if (string.Equals(Path.GetFileName(file), IndexFileName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        TryDeleteFile(file);
                    }
                }
                catch
                {
                    // ignore cleanup failures
                }
            }
        }
    }

    /// <summary>
    /// Marked loaded before reading, so a missing, corrupt or unreadable index leaves an empty
    /// cache that is not retried; the next save overwrites the file.
    /// </summary>
    private void EnsureIndexLoadedLocked()
    {
        if (_indexLoaded)
        {
            return;
        }

        _indexLoaded = true;
        _entries.Clear();

        if (!File.Exists(_indexFilePath))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(_indexFilePath, Encoding.UTF8);
            var document = JsonSerializer.Deserialize(json, OnlineApiJsonContext.Default.OnlineCacheIndexDocument);
            if (document?.Entries == null)
            {
                return;
            }

            foreach (var entry in document.Entries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.CacheKey) || string.IsNullOrWhiteSpace(entry.RelativeFileName))
                {
                    continue;
                }

                // Entries whose stored name carries any directory part, such as "sub/x.jpg" or
                // "../x.jpg", are dropped, as are entries whose file is missing.
                var name = Path.GetFileName(entry.RelativeFileName);
                if (!string.Equals(name, entry.RelativeFileName, StringComparison.Ordinal))
                {
                    continue;
                }

                if (!File.Exists(Path.Combine(_cacheDirectory, name)))
                {
                    continue;
                }

                _entries[entry.CacheKey] = entry;
            }
        }
        catch
        {
            _entries.Clear();
        }
    }

    /// <summary>
    /// Sums recorded sizes and, if over budget, deletes entries oldest-accessed first, with ties
    /// broken by download time, until the total fits. Example: budget 10 MB, entry A of 6 MB
    /// accessed earlier and B of 6 MB accessed later give a total of 12 MB. A is removed, leaving 6
    /// MB, and the loop stops.
    /// </summary>
    private void EvictLruLocked(long maxCacheSizeBytes, string? protectedKey)
    {
        long total = 0;
        foreach (var entry in _entries.Values)
        {
            total += Math.Max(0L, entry.FileSizeBytes);
        }

        if (total <= maxCacheSizeBytes)
        {
            return;
        }

        var lruOrder = _entries.Values
            .OrderBy(e => e.LastAccessedUtc)
            .ThenBy(e => e.DownloadedUtc)
            .ToList();

        foreach (var entry in lruOrder)
        {
            if (total <= maxCacheSizeBytes)
            {
                break;
            }

            // Stops before deleting the protected entry only when it is the last one left, so a
            // lone download larger than the budget stays cached.
            if (protectedKey != null && string.Equals(entry.CacheKey, protectedKey, StringComparison.OrdinalIgnoreCase) &&
                _entries.Count == 1)
            {
                break;
            }

            var path = ResolveFullPath(entry);
            TryDeleteFile(path);
            _entries.Remove(entry.CacheKey);
            total -= Math.Max(0L, entry.FileSizeBytes);
        }
    }

    /// <summary>
    /// Writes a temp file and moves it over the index, so an interrupted write leaves the previous
    /// index in place. Any failure is swallowed and the in-memory entries stay as they are.
    /// </summary>
    private void SaveIndexLocked()
    {
        try
        {
            Directory.CreateDirectory(_cacheDirectory);
            var document = new OnlineCacheIndexDocument
            {
                Version = 1,
                Entries = _entries.Values.ToList()
            };

            var json = JsonSerializer.Serialize(document, OnlineApiJsonContext.Default.OnlineCacheIndexDocument);
            var tempPath = Path.Combine(_cacheDirectory, $".{IndexFileName}.{Guid.NewGuid():N}.tmp");
            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            File.Move(tempPath, _indexFilePath, overwrite: true);
        }
        catch
        {
            // Cache index must never take down the service.
        }
    }

    private static string BuildSafeFileName(OnlineGalleryProviderKind provider, string remoteId, string extension)
    {
        // Example: the SHA-256 of "Provider:id" is cut to its first 12 bytes, giving 24 lowercase
        // hex characters and names like clevelandmuseumofart_<24 hex>.jpg. Here the id is hashed
        // untrimmed, while BuildCacheKey trims it.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{provider}:{remoteId}"))[..12]).ToLowerInvariant();
        return $"{provider.ToString().ToLowerInvariant()}_{hash}{extension}";
    }

    /// <summary>
    /// Loopback is checked for both address families. IPv4 literals are then tested on their first
    /// one or two bytes, and IPv6 on the link-local, site-local and unique-local flags. Any other
    /// family counts as not private.
    /// </summary>
    private static bool IsPrivateOrLoopbackIp(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip))
        {
            return true;
        }

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = ip.GetAddressBytes();
            return bytes[0] == 10
                || bytes[0] == 127
                || bytes[0] == 0
                || (bytes[0] == 169 && bytes[1] == 254)
                || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                || (bytes[0] == 192 && bytes[1] == 168);
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal;
        }

        return false;
    }

    /// <summary>
    /// Field-by-field copy handed to callers, so changes made to a returned entry do not reach the
    /// indexed object.
    /// </summary>
    private static OnlineCacheEntry CloneEntry(OnlineCacheEntry source)
    {
        return new OnlineCacheEntry
        {
            CacheKey = source.CacheKey,
            Provider = source.Provider,
            RemoteId = source.RemoteId,
            RelativeFileName = source.RelativeFileName,
            FileSizeBytes = source.FileSizeBytes,
            Width = source.Width,
            Height = source.Height,
            AttributionText = source.AttributionText,
            AuthorName = source.AuthorName,
            SourceProviderName = source.SourceProviderName,
            SourcePageUrl = source.SourcePageUrl,
            DownloadedUtc = source.DownloadedUtc,
            LastAccessedUtc = source.LastAccessedUtc
        };
    }

    /// <summary>
    /// Deletion errors are swallowed, so cleanup is best effort for every caller.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Ignore cleanup failures.
        }
    }
}
