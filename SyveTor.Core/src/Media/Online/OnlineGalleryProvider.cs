/*
 * Turns the enabled, license-permitted online sources into a photo provider stream. It first
 * yields all disk-cached images as one batch. A background producer then fetches candidates for
 * each source, downloads them with at most three in flight, and writes each finished item into a
 * bounded channel, which the enumerator reads and flushes in small batches. A per-instance
 * timestamp map lets later scans skip sources fetched within the refresh interval, but only when
 * cached images already exist. File paths are de-duplicated case-insensitively across the cached
 * and live phases, and ending the enumeration cancels the producer and waits for it.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;

namespace SyveTor.Core.Media.Online;

/// <summary>
/// 联网图库统一接入层。
/// 将已授权的在线图源与全局设置转换为标准 <see cref="IPhotoProvider"/>：
/// 先交付磁盘缓存中的图片，再在后台下载新图并以短批次推送。
/// </summary>
public sealed class OnlineGalleryProvider : IPhotoProvider
{
    // 后台下载的并发上限。
    private const int MaxConcurrentDownloads = 3;
    // 在线下载图片每批交付的数量。
    private const int DownloadBatchFlushSize = 6;

    private readonly OnlineGalleryService _service;
    /// <summary>
    /// Invoked once per scan, so config changes take effect on the next scan; a null result falls
    /// back to a default config.
    /// </summary>
    private readonly Func<OnlineGalleryGlobalConfig> _globalConfigAccessor;
    /// <summary>
    /// When null, no license limits apply: every enabled provider is used, custom queries are
    /// allowed and the refresh interval is only floored at 15 minutes.
    /// </summary>
    private readonly LicenseManager? _licenseManager;
    /// <summary>
    /// Injectable clock; it is read both for the refresh-window comparison and for stamping
    /// successful fetches.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNowProvider;
    // 记录每个在线图源桶最后一次成功拉取的时间，用于按刷新间隔跳过重复拉取。
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastRefreshUtc =
        new(StringComparer.OrdinalIgnoreCase);

    public OnlineGalleryProvider(
        OnlineGalleryService service,
        Func<OnlineGalleryGlobalConfig> globalConfigAccessor,
        LicenseManager? licenseManager = null,
        Func<DateTimeOffset>? utcNowProvider = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(globalConfigAccessor);
        _service = service;
        _globalConfigAccessor = globalConfigAccessor;
        _licenseManager = licenseManager;
        // Defaults to the real UTC clock when no provider is given.
        _utcNowProvider = utcNowProvider ?? (static () => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Batch ids start at 0 and increase by one, and the third batch argument is true only for
    /// batch 0, whether that batch comes from the cache or from live downloads.
    /// </summary>
    public async IAsyncEnumerable<PhotoScanBatch> ScanBatchesAsync(
        PhotoScanOptions options,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // 开机直出：先读本地磁盘缓存构建所有图片并以批 0 流入轮播队列，
        // 再在后台通道里继续补充网络图片。
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();

        // With no usable source, nothing is yielded and no producer is started.
        var activeSources = ResolveAuthorizedOnlineSources(options);
        if (activeSources.Count == 0) yield break;

        var globalConfig = _globalConfigAccessor() ?? new OnlineGalleryGlobalConfig();
        var maxCacheBytes = _licenseManager is null
            ? globalConfig.MaxCacheSizeBytes
            : _licenseManager.ResolveEffectiveOnlineCacheLimitBytes(globalConfig.MaxCacheSizeBytes);
        // Without a license manager the interval is clamped to at least 15 minutes, e.g. a
        // configured 5 becomes 15.
        var refreshIntervalMinutes = _licenseManager is null
            ? Math.Max(15, globalConfig.RefreshIntervalMinutes)
            : _licenseManager.ResolveEffectiveOnlineRefreshIntervalMinutes(globalConfig.RefreshIntervalMinutes);

        // Shared by both phases, so an image already yielded from cache and then re-delivered by a
        // download is only yielded once.
        var yieldedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nextBatchId = 0;

        // 1) 同步读取所有源的已下载缓存，合并为单一首批，批 0 总是立即可枚举。
        var cachedItems = new List<PhotoItem>();
        foreach (var source in activeSources)
        {
            // Cached entries pass through the same orientation filter as live downloads before
            // they join batch 0.
            foreach (var entry in _service.DiskCache.GetCachedEntries(source.ProviderKind))
            {
                var fullPath = _service.DiskCache.ResolveFullPath(entry);
                var item = BuildPhotoItem(entry, fullPath);
                if (!MatchesOrientation(item.Metadata, options))
                    continue;
                if (!yieldedPaths.Add(fullPath))
                    continue;
                cachedItems.Add(item);
            }
        }

        // If the cache is empty, batch 0 comes from the first live downloads instead.
        if (cachedItems.Count > 0)
        {
            yield return new PhotoScanBatch(nextBatchId++, cachedItems, true);
        }

        // 2) 启动后台拉取生产者：每张图下载成功就写入通道，由消费循环按短批次交付。
        var channel = Channel.CreateBounded<PhotoItem>(new BoundedChannelOptions(16)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });

        // Linked to the caller's token so either outer cancellation or the finally block below
        // stops the producer.
        using var producerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var producerToken = producerCts.Token;
        // Passing whether cached images exist lets the producer skip the refresh-interval check on
        // an empty start, so a scan with nothing on disk always fetches.
        var producerTask = Task.Run(() => ProduceLiveDownloadsAsync(
            activeSources,
            options,
            globalConfig,
            maxCacheBytes,
            refreshIntervalMinutes,
            hasCachedBaseline: cachedItems.Count > 0,
            channel.Writer,
            producerToken), producerToken);

        // 3) 主消费循环：不轮询目录，按短批次推进轮播；等待图片时自然让出调度器。
        var pendingLive = new List<PhotoItem>(DownloadBatchFlushSize);
        try
        {
            // The loop ends once the producer completes the writer, which happens in its finally
            // block even on error or cancellation.
            await foreach (var item in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                if (!yieldedPaths.Add(item.FilePath)) continue;
                pendingLive.Add(item);
                // 尚未交付任何批次时先凑满两张在线图就交付，让轮播尽快开始；
                // 其余在线图继续使用原有短批次窗口。
                var flushSize = nextBatchId == 0 ? 2 : DownloadBatchFlushSize;
                if (pendingLive.Count >= flushSize)
                {
                    // The arguments are evaluated left to right, so nextBatchId is already
                    // incremented when compared: the batch that got id 0 sees 1 and is flagged
                    // true.
                    yield return new PhotoScanBatch(nextBatchId++, pendingLive.ToArray(), nextBatchId == 1);
                    pendingLive.Clear();
                }
            }

            // Flushes a final partial batch, e.g. 4 leftover images once the channel is complete.
            if (pendingLive.Count > 0)
            {
                yield return new PhotoScanBatch(nextBatchId++, pendingLive.ToArray(), nextBatchId == 1);
                pendingLive.Clear();
            }
        }
        finally
        {
            // Runs on normal completion, on early disposal by the caller, and on cancellation;
            // cancellation exceptions from the producer are treated as normal shutdown.
            await producerCts.CancelAsync().ConfigureAwait(false);
            try { await producerTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* 取消路径视为正常 */ }
        }
    }

    /// <summary>
    /// Drains every batch, so it only returns after all background downloads have finished or been
    /// cancelled.
    /// </summary>
    public async Task<IReadOnlyList<PhotoItem>> ScanAllAsync(
        PhotoScanOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        var items = new List<PhotoItem>();
        await foreach (var batch in ScanBatchesAsync(options, cancellationToken).ConfigureAwait(false))
        {
            items.AddRange(batch.Items);
        }
        return items;
    }

    /// <summary>
    /// Always returns null for any path.
    /// </summary>
    public PhotoItem? TryEvaluateFile(string filePath, PhotoScanOptions options)
    {
        // 在线图只应来自配置的远程来源，不能把本地文件按在线轮播逻辑封装。
        return null;
    }

    public IPhotoFolderWatcher CreateWatcher(PhotoScanOptions options, TimeSpan? debounceDelay = null)
    {
        // 在线图集没有可监听的本地目录，直接返回空监听器。
        return NullPhotoFolderWatcher.Instance;
    }

    // =========================================================================
    // 后台生产者：下载图片，下载完成后写入 channel 供消费迭代器交付。
    // =========================================================================

    private async Task ProduceLiveDownloadsAsync(
        IReadOnlyList<OnlineGallerySourceConfig> activeSources,
        PhotoScanOptions options,
        OnlineGalleryGlobalConfig globalConfig,
        long maxCacheBytes,
        int refreshIntervalMinutes,
        bool hasCachedBaseline,
        ChannelWriter<PhotoItem> writer,
        CancellationToken cancellationToken)
    {
        // One gate is shared by all sources in this scan, so the limit of 3 concurrent downloads
        // is global to the scan, not per source.
        using var downloadGate = new SemaphoreSlim(MaxConcurrentDownloads, MaxConcurrentDownloads);
        try
        {
            var now = _utcNowProvider();
            var downloadTasks = new List<Task>(activeSources.Count);
            foreach (var source in activeSources)
            {
                // A provider kind with no registered client is reported as unobservable and
                // skipped.
                if (!_service.TryGetClient(source.ProviderKind, out var client) || client is null)
                {
                    options.OnlineFetchObservation?.MarkUnobservableSource();
                    continue;
                }

                // Null query or category becomes empty text, and the monitor orientation is part
                // of the key, so changing orientation forces a new fetch.
                var refreshKey = $"{source.ProviderKind}|{source.Query ?? string.Empty}|{source.Category ?? string.Empty}|{options.MonitorOrientation}";
                // Skips only if cached images exist and the last fetch is recent: with a 30-minute
                // interval, a fetch 10 minutes ago is skipped, while one 40 minutes ago is fetched
                // again.
                if (hasCachedBaseline
                    && _lastRefreshUtc.TryGetValue(refreshKey, out var last)
                    && now - last < TimeSpan.FromMinutes(refreshIntervalMinutes))
                {
                    options.OnlineFetchObservation?.MarkUnobservableSource();
                    continue;
                }

                downloadTasks.Add(FetchAndDownloadSourceAsync(
                    source,
                    client,
                    options,
                    globalConfig,
                    maxCacheBytes,
                    refreshKey,
                    downloadGate,
                    writer,
                    cancellationToken));
            }

            if (downloadTasks.Count > 0)
            {
                await Task.WhenAll(downloadTasks).ConfigureAwait(false);
            }
        }
        finally
        {
            // Completing the writer is what ends the consumer's read loop, so it must run even if
            // fetching throws.
            writer.TryComplete();
        }
    }

    private async Task FetchAndDownloadSourceAsync(
        OnlineGallerySourceConfig source,
        IOnlinePhotoSourceClient client,
        PhotoScanOptions options,
        OnlineGalleryGlobalConfig globalConfig,
        long maxCacheBytes,
        string refreshKey,
        SemaphoreSlim downloadGate,
        ChannelWriter<PhotoItem> writer,
        CancellationToken cancellationToken)
    {
        try
        {
            var apiKey = client.RequiresApiKey
                ? OnlineGalleryService.ResolveConfiguredApiKey(globalConfig, source.ProviderKind)
                : null;

            // A client that needs a key but has none configured is reported as unobservable and
            // never queried.
            if (client.RequiresApiKey && string.IsNullOrWhiteSpace(apiKey))
            {
                options.OnlineFetchObservation?.MarkUnobservableSource();
                return;
            }

            // When the license forbids custom queries the source's query text is dropped, but its
            // category is still sent.
            var customQueryAllowed = _licenseManager?.CanUseOnlineCustomQuery ?? true;
            var query = new OnlinePhotoQuery
            {
                MonitorOrientation = options.MonitorOrientation,
                OrientationMatch = options.OrientationMatch,
                TargetWidth = options.TargetWidth,
                TargetHeight = options.TargetHeight,
                Query = customQueryAllowed ? source.Query : null,
                Category = source.Category,
                MaxItems = source.MaxItemsPerRefresh,
                ApiKey = apiKey,
                FetchObservation = options.OnlineFetchObservation
            };

            options.OnlineFetchObservation?.MarkRequestAttempted(
                client is IOnlinePhotoSourceClientWithHttpResponseObservation);
            var candidates = await client.FetchCandidatesAsync(query, cancellationToken).ConfigureAwait(false);
            options.OnlineFetchObservation?.MarkCandidatesReturned(candidates.Count);
            // Empty results do not stamp the refresh time, so the next scan tries this source
            // again.
            if (candidates.Count == 0)
            {
                return;
            }

            // Stamped before the downloads run, so failed downloads still count as a refresh for
            // the interval check.
            _lastRefreshUtc[refreshKey] = _utcNowProvider();

            // 逐张独立下载：由 SemaphoreSlim 把最大并发连接数限制为 3，
            // 每张图成功入盘后立刻推送至 Channel 供上层交付，不依赖分批等待。
            var downloadTasks = new List<Task>(candidates.Count);
            foreach (var candidate in candidates)
            {
                // Stops scheduling further candidates once cancelled; tasks already added are
                // still awaited.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Pre-filters by the reported dimensions to avoid downloading images of the wrong
                // orientation; candidates without dimensions pass and are checked again after
                // download.
                if (!MatchesCandidateOrientation(candidate, options))
                    continue;

                downloadTasks.Add(DownloadOneCandidateAsync(
                    candidate,
                    client,
                    apiKey,
                    options,
                    maxCacheBytes,
                    downloadGate,
                    writer,
                    cancellationToken));
            }

            if (downloadTasks.Count > 0)
            {
                await Task.WhenAll(downloadTasks).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the producer, while any other exception only abandons
            // this one source.
            throw;
        }
        catch
        {
            // 单源失败不影响其他图源。
        }
    }

    private async Task DownloadOneCandidateAsync(
        OnlinePhotoCandidate candidate,
        IOnlinePhotoSourceClient client,
        string? apiKey,
        PhotoScanOptions options,
        long maxCacheBytes,
        SemaphoreSlim downloadGate,
        ChannelWriter<PhotoItem> writer,
        CancellationToken cancellationToken)
    {
        // 使用信号量把下载并发度限制为 3 路
        await downloadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var (entry, justDownloaded) = await _service.DiskCache.EnsureDownloadedAsync(
                _service.HttpClient,
                candidate,
                client.AllowedImageHostSuffixes,
                maxCacheBytes,
                cancellationToken).ConfigureAwait(false);

            // A null entry means the image was not stored, so nothing is written for this
            // candidate.
            if (entry is null)
            {
                return;
            }

            // Only a fresh download notifies the client; a cache hit does not.
            if (justDownloaded)
            {
                await client.NotifyDownloadAsync(candidate, apiKey, cancellationToken).ConfigureAwait(false);
            }

            var fullPath = _service.DiskCache.ResolveFullPath(entry);
            var item = BuildPhotoItem(entry, fullPath);
            // Re-checks orientation using the stored dimensions, which can differ from what the
            // candidate reported.
            if (!MatchesOrientation(item.Metadata, options))
                return;
            // 下载成功后立即推送给消费端
            await writer.WriteAsync(item, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // 忽略单图下载异常
        }
        finally
        {
            // Releases the slot on every path after a successful wait, including failures and
            // cancellation.
            downloadGate.Release();
        }
    }

    // =========================================================================
    // 来源筛选与方向匹配辅助
    // =========================================================================

    private List<OnlineGallerySourceConfig> ResolveAuthorizedOnlineSources(PhotoScanOptions options)
    {
        var list = new List<OnlineGallerySourceConfig>();
        if (options.OnlineSources is null || options.OnlineSources.Count == 0)
        {
            return list;
        }

        // When the license forbids mixing local and online sources only the first qualifying
        // source is kept.
        var maxSources = _licenseManager?.CanMixLocalAndOnlineSources == false
            ? 1
            : int.MaxValue;

        foreach (var source in options.OnlineSources)
        {
            // Sources are taken in configured order; null, disabled or license-locked entries are
            // skipped without counting toward the limit.
            if (source is null || !source.IsEnabled) continue;
            if (_licenseManager is not null && !_licenseManager.IsOnlineProviderUnlocked(source.ProviderKind))
            {
                continue;
            }

            list.Add(source);
            if (list.Count >= maxSources)
                break;
        }

        return list;
    }

    /// <summary>把磁盘缓存条目转换为标准 <see cref="PhotoItem"/>（用于流式呈现）。</summary>
    private static PhotoItem BuildPhotoItem(OnlineCacheEntry entry, string fullPath)
    {
        // Dimensions are clamped to at least 1, so an entry with unknown size (0) becomes 1, which
        // MatchesOrientation treats as unknown and lets through.
        var metadata = new PhotoMetadata
        {
            FilePath = fullPath,
            RawWidth = Math.Max(1, entry.Width),
            RawHeight = Math.Max(1, entry.Height),
            Width = Math.Max(1, entry.Width),
            Height = Math.Max(1, entry.Height),
            AttributionText = entry.AttributionText,
            AuthorName = entry.AuthorName,
            SourceProviderName = entry.SourceProviderName ?? entry.Provider.ToString(),
            SourcePageUrl = entry.SourcePageUrl
        };
        return new PhotoItem
        {
            FilePath = fullPath,
            Metadata = metadata
        };
    }

    private static bool MatchesCandidateOrientation(OnlinePhotoCandidate candidate, PhotoScanOptions options)
    {
        // Orientation filtering applies only in AutoMatch mode; candidates without positive
        // dimensions are accepted.
        if (options.OrientationMatch != OrientationMatchMode.AutoMatch ||
            candidate.Width <= 0 || candidate.Height <= 0)
        {
            return true;
        }

        // Builds temporary metadata just to reuse PhotoMetadata's orientation rule, with the
        // remote id filling the path field.
        var metadata = new PhotoMetadata
        {
            FilePath = candidate.RemoteId,
            RawWidth = candidate.Width,
            RawHeight = candidate.Height,
            Width = candidate.Width,
            Height = candidate.Height,
        };
        return metadata.MatchesMonitorOrientation(options.MonitorOrientation, options.SquareAspectTolerance);
    }

    private static bool MatchesOrientation(PhotoMetadata? metadata, PhotoScanOptions options)
    {
        // Sizes of 1 or less count as unknown, matching the clamp in BuildPhotoItem, so such
        // images are accepted rather than rejected.
        if (options.OrientationMatch != OrientationMatchMode.AutoMatch ||
            metadata is null || metadata.Width <= 1 || metadata.Height <= 1)
        {
            return true;
        }
        return metadata.MatchesMonitorOrientation(
            options.MonitorOrientation,
            options.SquareAspectTolerance);
    }
}
