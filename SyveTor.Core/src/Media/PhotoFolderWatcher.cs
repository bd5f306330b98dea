/*
 * Watches every enabled photo folder with one FileSystemWatcher per resolved root and turns its
 * raw notifications into debounced PhotoLibraryChangeBatch events. Each watcher event queues a
 * normalized path into a pending upsert or removal set under _pendingLock and then restarts a
 * one-shot timer. When the timer fires, a single background flush takes a snapshot of the sets and
 * clears them. It rescans new directories, evaluates changed files with retries, and raises
 * ChangesDetected, followed by RescanRequested when a watcher reported an error. _lifecycleLock
 * guards the watchers, timer, flags and token source; Stop cancels any flush in progress and
 * discards pending paths.
 */
using System.IO;
using SyveTor.Core.Config;

namespace SyveTor.Core.Media;

/// <summary>
/// 照片目录变更监听器：监听到文件创建/修改/重命名/删除与元数据导致的可见列表变化后，
/// 以防抖批量推送 <see cref="PhotoLibraryChangeBatch"/>（用于增量更新展示清单）。
/// </summary>
/// <remarks>
/// <para>职责边界：本类<strong>仅负责监听目录变更并推送事件</strong>，<strong>不负责</strong>幻灯片连续播放逻辑的
/// 具体执行；订阅 <see cref="ChangesDetected"/> 的一方自行决定增删改播放列表、过滤与随机/循环策略。</para>
/// <para>事件触发模型（不包含定时轮询）：仅在监听到目录变更通知且经防抖确认后推送增量变更；
/// 不依赖固定轮询间隔。防抖做合并，快速连续的变更会在同一次推送中汇总。</para>
/// <para>多线程防抖：<see cref="ChangesDetected"/> 的<strong>多次调用可能发生在不同线程上</strong>（由后台任务触发），
/// 但同一监听实例的推送在设计上串行执行，不会并行。</para>
/// </remarks>
public sealed class PhotoFolderWatcher : IPhotoFolderWatcher
{
    /// <summary>默认防抖等待时间（合并突发通知）。</summary>
    public static readonly TimeSpan DefaultDebounceDelay = TimeSpan.FromMilliseconds(350);

    /// <summary>默认写入中重试的窗口等待时间。</summary>
    public static readonly TimeSpan DefaultFileReadyRetryDelay = TimeSpan.FromMilliseconds(80);

    /// <summary>默认给单个文件的最大评估尝试次数（大图拷贝完成瞬间易出现短暂锁定）。</summary>
    public const int DefaultFileReadyMaxAttempts = 4;

    /// <summary>
    /// This value is set as each watcher's InternalBufferSize. A larger buffer lets bigger bursts
    /// fit before FileSystemWatcher overflows, and an overflow arrives as an Error event, which
    /// becomes a rescan request here.
    /// </summary>
    private const int WatcherBufferSizeBytes = 64 * 1024;

    private readonly LocalFolderProvider _provider;
    private readonly PhotoScanOptions _options;
    /// <summary>
    /// Normalized once in the constructor through the same validator as the roots, so later checks
    /// only need ordinal, case-insensitive equality and prefix tests.
    /// </summary>
    private readonly IReadOnlyList<string> _excludedFolders;
    /// <summary>
    /// Every queued path restarts the timer with this delay, so a flush runs only after this much
    /// quiet time has passed.
    /// </summary>
    private readonly TimeSpan _debounceDelay;

    /// <summary>
    /// The constructor clamps this to at least 1, so each file is evaluated at least once.
    /// </summary>
    private readonly int _fileReadyMaxAttempts;
    private readonly TimeSpan _fileReadyRetryDelay;

    /// <summary>
    /// Guards _watchedEntries, _debounceTimer, _isRunning, _disposed and replacement of
    /// _disposeCts. The shown code never holds this lock and _pendingLock at the same time.
    /// </summary>
    private readonly Lock _lifecycleLock = new();
    /// <summary>
    /// Holds one entry per distinct resolved root, in the order Start added them. The depth and
    /// recursion lookups scan this list and use the first entry that matches.
    /// </summary>
    private readonly List<WatchedRootEntry> _watchedEntries = [];

    private Timer? _debounceTimer;

    /// <summary>
    /// Guards the two pending sets and the rescan flag and error. Watcher callbacks on thread-pool
    /// threads add to them while the flush drains them.
    /// </summary>
    private readonly Lock _pendingLock = new();
    /// <summary>
    /// A path sits in at most one of the two sets, because queueing it into one removes it from the
    /// other, so the last event wins. For example, renaming a.jpg to b.jpg and back leaves a.jpg in
    /// upserts and b.jpg in removals.
    /// </summary>
    private readonly HashSet<string> _pendingUpserts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pendingRemovals = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by a watcher error. Only the most recent error's exception is kept until the next flush.
    /// </summary>
    private bool _pendingRescan;
    private Exception? _pendingRescanError;

    /// <summary>
    /// 防止并行 flush：先设为 1 再启动 flush 任务，避免多个回调同时排空同一批变更。
    /// </summary>
    private int _flushScheduled;

    private bool _isRunning;
    private bool _disposed;
    /// <summary>
    /// Its token is passed into each flush iteration. Stop cancels it and Start replaces a
    /// cancelled one.
    /// </summary>
    private CancellationTokenSource _disposeCts = new();

    /// <summary>
    /// 构造监听器（不会在构造时启动 <see cref="FileSystemWatcher" />）。
    /// </summary>
    /// <param name="provider">负责把单张照片映射为 <see cref="PhotoItem" /> 的目录扫描器。</param>
    /// <param name="options">扫描选项（排除目录等）。</param>
    /// <param name="debounceDelay">防抖等待窗口；为 null 时使用 <see cref="DefaultDebounceDelay" />。</param>
    /// <param name="fileReadyMaxAttempts">单个文件写入中重试的最大尝试次数。</param>
    /// <param name="fileReadyRetryDelay">写入中重试之间的固定等待；为 null 时使用 <see cref="DefaultFileReadyRetryDelay" />。</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="provider" /> 或 <paramref name="options" /> 为 null。</exception>
    public PhotoFolderWatcher(
        LocalFolderProvider provider,
        PhotoScanOptions options,
        TimeSpan? debounceDelay = null,
        int fileReadyMaxAttempts = DefaultFileReadyMaxAttempts,
        TimeSpan? fileReadyRetryDelay = null)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(options);

        _provider = provider;
        _options = options;
        _excludedFolders = NormalizeExcludedFolders(options.ExcludedFolders);

        // A null or negative delay falls back to the default. Zero is accepted, and the timer then
        // fires as soon as it is armed.
        _debounceDelay = debounceDelay is { } d && d >= TimeSpan.Zero ? d : DefaultDebounceDelay;
        // For example, 0 or -3 become 1, which means a single evaluation with no retries.
        _fileReadyMaxAttempts = Math.Max(1, fileReadyMaxAttempts);

        // With a zero delay, both retry branches in EvaluateFileWithRetryAsync are disabled, so a
        // file gets exactly one evaluation whatever the attempt count.
        _fileReadyRetryDelay =
            fileReadyRetryDelay is { } rd && rd >= TimeSpan.Zero ? rd : DefaultFileReadyRetryDelay;
    }

    /// <summary>事件促发后，向订阅者推送一个聚合批次。</summary>
    public event EventHandler<PhotoLibraryChangeBatch>? ChangesDetected;

    /// <summary>
    /// <see cref="System.IO.FileSystemWatcher" /> 出错（<see cref="System.IO.ErrorEventArgs" />）时推送，
    /// 参数为可选的重扫原因，便于上层决定是否重新 <see cref="IPhotoFolderWatcher.Start" />。
    /// </summary>
    public event EventHandler<Exception?>? RescanRequested;

    /// <summary>当前处于活动状态的监听器数量。</summary>
    public int ActiveWatcherCount
    {
        get
        {
            lock (_lifecycleLock)
            {
                return _watchedEntries.Count;
            }
        }
    }

    /// <summary>已成功挂载的归一化根目录（与内部去重规则一致）。</summary>
    public IReadOnlyList<string> WatchedRootPaths
    {
        get
        {
            lock (_lifecycleLock)
            {
                // Returns a copied array, so callers can iterate it without holding the lock and
                // do not see later Start or Stop changes.
                return _watchedEntries.Select(e => e.RootPath).ToArray();
            }
        }
    }

    /// <summary>当前是否处于已启动状态（至少一个 <see cref="FileSystemWatcher" /> 正在监听）。</summary>
    public bool IsRunning
    {
        get
        {
            lock (_lifecycleLock)
            {
                return _isRunning && !_disposed;
            }
        }
    }

    /// <summary>
    /// Watches every enabled folder of the options. Roots that fail validation or cannot be watched
    /// are skipped, so a bad root never fails the whole start. Returns at once when already running.
    /// </summary>
    /// <exception cref="System.ObjectDisposedException">The watcher was disposed.</exception>
    public void Start()
    {
        lock (_lifecycleLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_isRunning)
            {
                return;
            }

            // Stop cancels the token source without renewing it, so a restart needs a fresh one;
            // otherwise every flush after the restart would see a cancelled token.
            if (_disposeCts.IsCancellationRequested)
            {
                _disposeCts.Dispose();
                _disposeCts = new CancellationTokenSource();
            }

            // Roots are deduplicated after validation and link resolution. If two configured
            // folders resolve to the same directory, only the first one gets a watcher, and its
            // IncludeSubdirectories setting applies.
            var seenRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in _options.Folders)
            {
                if (folder is null || !folder.IsEnabled || string.IsNullOrWhiteSpace(folder.Path))
                {
                    continue;
                }

                // The watcher and every later comparison use the validator's normalized path
                // rather than the raw configured string.
                PathValidationResult validation = PathSecurityValidator.ValidatePhotoFolderPath(folder.Path);
                if (!validation.IsValid
                    || !TryResolveWatchableDirectory(validation.NormalizedPath, out string root)
                    || !seenRoots.Add(root))
                {
                    continue;
                }

                FileSystemWatcher? watcher = null;
                try
                {
                    // The notify filter includes LastWrite and Size, so a file that is still being
                    // copied raises repeated Changed events, and each one pushes the flush back.
                    watcher = new FileSystemWatcher(root)
                    {
                        IncludeSubdirectories = folder.IncludeSubdirectories,
                        InternalBufferSize = WatcherBufferSizeBytes,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
                    };
                    watcher.Created += OnWatcherCreatedOrChanged;
                    watcher.Changed += OnWatcherCreatedOrChanged;
                    watcher.Deleted += OnWatcherDeleted;
                    watcher.Renamed += OnWatcherRenamed;
                    watcher.Error += OnWatcherError;
                    // Events are enabled only after all handlers are attached. Any handler that
                    // fires before Start releases this lock blocks in ArmDebounceTimer until the
                    // timer below exists.
                    watcher.EnableRaisingEvents = true;
                    // The entry is recorded only after EnableRaisingEvents succeeds, so
                    // _watchedEntries contains only watchers that actually started.
                    _watchedEntries.Add(new WatchedRootEntry(root, folder.IncludeSubdirectories, watcher));
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException)
                {
                    // A non-null watcher here means construction succeeded but a later step threw.
                    // It is disabled, detached and disposed so it raises no further events.
                    if (watcher is not null)
                    {
                        DisposeWatcherEntry(new WatchedRootEntry(root, folder.IncludeSubdirectories, watcher));
                    }
                }
            }

            // Running means at least one watcher; with none, a later Start tries the roots again.
            if (_watchedEntries.Count == 0)
            {
                return;
            }

            // The timer is created dormant, with an infinite due time and period. Only
            // ArmDebounceTimer schedules it, as a one-shot.
            _debounceTimer = new Timer(OnDebounceTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
            _isRunning = true;
        }
    }

    /// <summary>
    /// 停止所有 <see cref="FileSystemWatcher" /> 与防抖计时器，并清空尚未推送的变更。
    /// 未处于运行状态时直接返回。
    /// </summary>
    public void Stop()
    {
        // Entries, timer and token source are captured under the lock and torn down outside it.
        // Watcher disposal and cancellation therefore do not run while the lock is held.
        List<WatchedRootEntry> entries;
        Timer? timer;
        CancellationTokenSource cts;

        lock (_lifecycleLock)
        {
            if (!_isRunning)
            {
                return;
            }

            _isRunning = false;
            entries = _watchedEntries.ToList();
            _watchedEntries.Clear();

            timer = _debounceTimer;
            _debounceTimer = null;

            cts = _disposeCts;
        }

        try
        {
            // Cancellation wakes a flush that is waiting in a retry delay. The flush then stops
            // before raising ChangesDetected for that batch.
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // ignore
        }

        timer?.Dispose();

        foreach (WatchedRootEntry entry in entries)
        {
            DisposeWatcherEntry(entry);
        }

        // Changes queued before the stop are dropped rather than delivered, so a later Start
        // begins with empty pending state.
        lock (_pendingLock)
        {
            _pendingUpserts.Clear();
            _pendingRemovals.Clear();
            _pendingRescan = false;
            _pendingRescanError = null;
        }
    }

    /// <summary>停止监听并释放所有底层 <see cref="FileSystemWatcher" /> 与内部计时器。可重复调用。</summary>
    public void Dispose()
    {
        lock (_lifecycleLock)
        {
            if (_disposed)
            {
                return;
            }

            // Setting the flag under the lock makes later Start calls throw and IsRunning report
            // false before teardown begins. Repeated Dispose calls return here.
            _disposed = true;
        }

        Stop();
        // The token source is disposed last, after Stop has cancelled it.
        _disposeCts.Dispose();
    }

    private void OnWatcherCreatedOrChanged(object? sender, FileSystemEventArgs e)
    {
        QueueUpsertPath(e.FullPath);
    }

    private void OnWatcherDeleted(object? sender, FileSystemEventArgs e)
    {
        QueueRemovalPath(e.FullPath);
    }

    /// <summary>
    /// A rename is handled as a removal of the old path plus an upsert of the new one. If the new
    /// name is not a supported image, the upsert is filtered out and only the removal remains.
    /// </summary>
    private void OnWatcherRenamed(object? sender, RenamedEventArgs e)
    {
        QueueRemovalPath(e.OldFullPath);
        QueueUpsertPath(e.FullPath);
    }

    /// <summary>
    /// A watcher error queues a rescan request and arms the timer even when no paths changed. This
    /// makes the next flush raise RescanRequested with the reported exception.
    /// </summary>
    private void OnWatcherError(object? sender, ErrorEventArgs e)
    {
        lock (_pendingLock)
        {
            if (_disposed)
            {
                return;
            }

            _pendingRescan = true;
            _pendingRescanError = e.GetException();
        }

        ArmDebounceTimer();
    }

    private void QueueUpsertPath(string? rawPath)
    {
        // Null means the path was blank or could not be normalized, and such events are dropped.
        string? normalized = NormalizePathSafe(rawPath);
        if (normalized is null)
        {
            return;
        }

        if (IsInsideExcludedDirectory(normalized, _excludedFolders))
        {
            return;
        }

        // 既不是目录也不是受支持文件则忽略（如无扩展名或不支持的类型）。
        if (!Directory.Exists(normalized) && !SupportedImageFormats.IsSupportedFile(normalized))
        {
            return;
        }

        lock (_pendingLock)
        {
            if (_disposed)
            {
                return;
            }

            // The path is removed from removals before being added to upserts, which keeps the two
            // sets disjoint.
            _pendingRemovals.Remove(normalized);
            _pendingUpserts.Add(normalized);
        }

        ArmDebounceTimer();
    }

    private void QueueRemovalPath(string? rawPath)
    {
        // Unlike upserts, removals are not filtered by exclusion, existence or type, because a
        // deleted path can no longer be inspected and may have been a directory.
        string? normalized = NormalizePathSafe(rawPath);
        if (normalized is null)
        {
            return;
        }

        lock (_pendingLock)
        {
            if (_disposed)
            {
                return;
            }

            _pendingUpserts.Remove(normalized);
            _pendingRemovals.Add(normalized);
        }

        ArmDebounceTimer();
    }

    private void ArmDebounceTimer()
    {
        lock (_lifecycleLock)
        {
            if (!_isRunning || _disposed || _debounceTimer is null)
            {
                return;
            }

            try
            {
                // Each call resets the due time from now with no period. For example, with a 350
                // ms delay, events at 0, 200 and 500 ms produce a single flush at about 850 ms.
                _debounceTimer.Change(_debounceDelay, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
                // 计时器已随监听停止而释放，直接忽略。
            }
        }
    }

    private void OnDebounceTimerElapsed(object? state)
    {
        // 同一监听实例同一时刻只能有一个 flush 在跑；新到达的变更会进入 pending，
        // 本次跑完后由 finally 里再检查并在必要时重新武装计时器。
        if (Interlocked.CompareExchange(ref _flushScheduled, 1, 0) != 0)
        {
            return;
        }

        // The flush runs on the thread pool, so the timer callback returns immediately instead of
        // waiting on asynchronous file evaluation.
        _ = Task.Run(FlushLoopAsync);
    }

    /// <summary>
    /// 排空 pending 快照、分别处理 upsert/removal，以及已请求的重扫事件。
    /// 单实例内通过 <see cref="_flushScheduled"/> 保证不会并行。
    /// </summary>
    private async Task FlushLoopAsync()
    {
        try
        {
            // The loop repeats until a snapshot finds nothing pending. Changes that arrive while a
            // batch is being processed are picked up by the next iteration.
            while (true)
            {
                CancellationToken token;
                lock (_lifecycleLock)
                {
                    if (!_isRunning || _disposed)
                    {
                        return;
                    }

                    // The token is read fresh on each iteration, so a flush running after a
                    // restart uses the renewed source.
                    token = _disposeCts.Token;
                }

                string[] upserts;
                string[] removals;
                bool rescanRequested;
                Exception? rescanError;

                lock (_pendingLock)
                {
                    if (_pendingUpserts.Count == 0 && _pendingRemovals.Count == 0 && !_pendingRescan)
                    {
                        return;
                    }

                    // Taking a snapshot and clearing under the lock lets callbacks keep queuing
                    // while the slow processing below runs outside the lock.
                    upserts = _pendingUpserts.ToArray();
                    removals = _pendingRemovals.ToArray();
                    rescanRequested = _pendingRescan;
                    rescanError = _pendingRescanError;
                    _pendingUpserts.Clear();
                    _pendingRemovals.Clear();
                    _pendingRescan = false;
                    _pendingRescanError = null;
                }

                // Cancellation during processing surfaces as an exception out of the loop. The
                // finally block still releases the flush flag.
                PhotoLibraryChangeBatch batch = await ProcessPendingAsync(upserts, removals, token).ConfigureAwait(false);
                // After Stop, the finished batch is discarded and no events are raised.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                if (batch.HasChanges)
                {
                    try
                    {
                        // Subscribers are invoked on the thread-pool thread running the flush, one
                        // batch at a time per instance.
                        ChangesDetected?.Invoke(this, batch);
                    }
                    catch
                    {
                        // 订阅方不应抛异常，但监听器自身仍需继续运转。
                    }
                }

                // The rescan request is raised after the change batch from the same snapshot.
                if (rescanRequested)
                {
                    try
                    {
                        RescanRequested?.Invoke(this, rescanError);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }
        finally
        {
            // The flag is cleared before the re-check, so a timer tick from the re-arm below can
            // start a new flush.
            Volatile.Write(ref _flushScheduled, 0);

            // flush 进行中又有新修改写入了 _pending* 集合，但当时无法调度新的计时器（被我们占用），
            // 所以这里必须重新检查并重武装去防抖，避免丢失对后续变更的通知。
            bool hasPending;
            lock (_pendingLock)
            {
                hasPending = _pendingUpserts.Count > 0 || _pendingRemovals.Count > 0 || _pendingRescan;
            }

            // Leftover changes are re-armed through the debounce rather than flushed immediately,
            // so they are still merged with any following burst.
            if (hasPending && IsRunning)
            {
                ArmDebounceTimer();
            }
        }
    }

    private async Task<PhotoLibraryChangeBatch> ProcessPendingAsync(
        string[] upserts,
        string[] removals,
        CancellationToken cancellationToken)
    {
        Dictionary<string, PhotoItem> addedOrUpdated = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> removedPaths = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> removedDirectoryPrefixes = new(StringComparer.OrdinalIgnoreCase);

        // Removals are classified by SupportedImageFormats.IsSupportedFile alone. For example,
        // deleting a folder named Trip yields the prefix for Trip, which covers every item in that
        // subtree.
        foreach (string removal in removals)
        {
            if (SupportedImageFormats.IsSupportedFile(removal))
            {
                removedPaths.Add(removal);
            }
            else
            {
                // 可能是目录被移动/重命名/删除（包括目录内已无文件的删除）——
                // 应用层按前缀枚举把属于此子树的条目移除。
                removedDirectoryPrefixes.Add(removal);
            }
        }

        foreach (string candidate in upserts)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (IsInsideExcludedDirectory(candidate, _excludedFolders))
            {
                // 把可能已在可见列表中的条目视为"删除"。
                if (SupportedImageFormats.IsSupportedFile(candidate))
                {
                    removedPaths.Add(candidate);
                }

                continue;
            }

            // A directory that was created or moved in is scanned through the provider. The
            // recursion setting comes from the covering root, and a directory that no entry
            // covers, such as a child of a non-recursive root, is not scanned.
            if (Directory.Exists(candidate))
            {
                if (TryGetRecursionSettingForDirectory(candidate, out bool includeSubdirectories))
                {
                    foreach (PhotoItem item in _provider.ScanDirectorySubtree(
                        candidate,
                        includeSubdirectories,
                        _options,
                        cancellationToken))
                    {
                        // Keying by FilePath collapses duplicates from overlapping scans. Taking
                        // the path out of removedPaths means a file both removed and re-found in
                        // this batch ends up reported as added.
                        addedOrUpdated[item.FilePath] = item;
                        removedPaths.Remove(item.FilePath);
                    }
                }

                continue;
            }

            // The depth check rejects files in nested folders of a non-recursive root. These can
            // still reach here when another, recursive watcher reports them.
            if (SupportedImageFormats.IsSupportedFile(candidate)
                && IsFileAllowedByWatchDepth(candidate))
            {
                PhotoItem? item = await EvaluateFileWithRetryAsync(candidate, cancellationToken).ConfigureAwait(false);
                if (item is not null)
                {
                    addedOrUpdated[item.FilePath] = item;
                    removedPaths.Remove(item.FilePath);
                }
                else
                {
                    // 已不可读或不再符合条件，应从可见列表中移除（注意：是文件路径本身，不是前缀）。
                    removedPaths.Add(candidate);
                }
            }
        }

        // The batch contains added or updated items, removed file paths, and removed directory
        // prefixes.
        return new PhotoLibraryChangeBatch(
            [.. addedOrUpdated.Values],
            [.. removedPaths],
            [.. removedDirectoryPrefixes]);
    }

    private async Task<PhotoItem?> EvaluateFileWithRetryAsync(string filePath, CancellationToken cancellationToken)
    {
        int attempt = 0;

        // With the defaults (4 attempts, 80 ms), a file that stays locked waits after attempts 0,
        // 1 and 2, then is evaluated on attempt 3 regardless. That is at most 240 ms of waiting
        // before the final evaluation.
        while (attempt < _fileReadyMaxAttempts)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A file that disappears between attempts ends evaluation with null, and the caller
            // reports it as removed.
            if (!File.Exists(filePath))
            {
                return null;
            }

            // 文件仍被占用或为空（可能正在写入）时等待后重试；最后一次尝试不再等待，直接评估。
            if (IsFileTemporarilyLockedOrEmpty(filePath) && attempt + 1 < _fileReadyMaxAttempts
                                                        && _fileReadyRetryDelay > TimeSpan.Zero)
            {
                await Task.Delay(_fileReadyRetryDelay, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                PhotoItem? item = _provider.TryEvaluateFile(filePath, _options);
                if (item is not null)
                {
                    return item;
                }

                if (attempt + 1 < _fileReadyMaxAttempts && File.Exists(filePath)
                    && _fileReadyRetryDelay > TimeSpan.Zero)
                {
                    // 兜底：读取时出现短暂异常（如 EXIF 库临时失败），稍后再试一次。
                    await Task.Delay(_fileReadyRetryDelay, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    return null;
                }
            }

            attempt++;
        }

        return null;
    }

    /// <summary>
    /// 以 <see cref="System.IO.FileShare.ReadWrite"/> 只读打开文件进行探测：
    /// 文件长度为 0，或因被占用/无权限而无法打开时返回 true，表示暂时不可用。
    /// </summary>
    private static bool IsFileTemporarilyLockedOrEmpty(string filePath)
    {
        try
        {
            using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return stream.Length == 0;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // 权限异常可能只是短暂的，同样视为暂时不可用。
            return true;
        }
    }

    private bool TryGetRecursionSettingForDirectory(string normalizedDir, out bool includeSubdirectories)
    {
        // Entries are checked in insertion order and the first match wins. For example, with a
        // non-recursive root D:\A, the path D:\A gives true with false, while D:\A\B gives false.
        lock (_lifecycleLock)
        {
            foreach (WatchedRootEntry entry in _watchedEntries)
            {
                if (string.Equals(entry.RootPath, normalizedDir, StringComparison.OrdinalIgnoreCase))
                {
                    includeSubdirectories = entry.IncludeSubdirectories;
                    return true;
                }

                if (entry.IncludeSubdirectories && IsChildPathOf(normalizedDir, entry.RootPath))
                {
                    includeSubdirectories = true;
                    return true;
                }
            }
        }

        includeSubdirectories = false;
        return false;
    }

    private bool IsFileAllowedByWatchDepth(string normalizedFile)
    {
        // Depth is judged by the file's parent directory. With a non-recursive root D:\A, the file
        // D:\A\x.jpg is allowed and D:\A\B\x.jpg is not.
        string? parentDir = Path.GetDirectoryName(normalizedFile);
        if (string.IsNullOrEmpty(parentDir))
        {
            return false;
        }

        string? normalizedParent = NormalizePathSafe(parentDir);
        if (normalizedParent is null)
        {
            return false;
        }

        lock (_lifecycleLock)
        {
            foreach (WatchedRootEntry entry in _watchedEntries)
            {
                if (string.Equals(entry.RootPath, normalizedParent, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (entry.IncludeSubdirectories && IsChildPathOf(normalizedParent, entry.RootPath))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// 目录或符号链接目标被解析为一个可监听的归一化根时返回 true；链接解析失败、
    /// 目标为排除/不可访问目录时返回 false。这样可以避免启动时因单个坏根而
    /// 导致整个监听失败，同时阻断穿越到排除区的间接路径。
    /// </summary>
    private bool TryResolveWatchableDirectory(string normalizedDir, out string canonicalDir)
    {
        // The out value defaults to the input, so an ordinary directory that is not a reparse
        // point is returned unchanged.
        canonicalDir = normalizedDir;

        if (IsInsideExcludedDirectory(normalizedDir, _excludedFolders) || !Directory.Exists(normalizedDir))
        {
            return false;
        }

        try
        {
            DirectoryInfo dirInfo = new(normalizedDir);
            if ((dirInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                // 符号链接 / 联接 / 挂载点：统一解析到最终目标。
                FileSystemInfo? target = dirInfo.ResolveLinkTarget(returnFinalTarget: true);
                if (target is null)
                {
                    // 断开的链接：跳过而非作为失败，保持"坏根不会让整体启动失败"的契约。
                    return false;
                }

                // The link target is validated and exclusion-checked again, so a link inside a
                // permitted path cannot lead the watcher into an excluded or invalid directory.
                PathValidationResult targetValidation = PathSecurityValidator.ValidatePhotoFolderPath(target.FullName);
                if (!targetValidation.IsValid
                    || IsInsideExcludedDirectory(targetValidation.NormalizedPath, _excludedFolders)
                    || !Directory.Exists(targetValidation.NormalizedPath))
                {
                    return false;
                }

                canonicalDir = targetValidation.NormalizedPath;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }

        return true;
    }

    private void DisposeWatcherEntry(WatchedRootEntry entry)
    {
        try
        {
            // Events are disabled before the handlers are detached. Exceptions are swallowed so
            // one failing watcher does not stop Stop from disposing the rest.
            entry.Watcher.EnableRaisingEvents = false;
            entry.Watcher.Created -= OnWatcherCreatedOrChanged;
            entry.Watcher.Changed -= OnWatcherCreatedOrChanged;
            entry.Watcher.Deleted -= OnWatcherDeleted;
            entry.Watcher.Renamed -= OnWatcherRenamed;
            entry.Watcher.Error -= OnWatcherError;
            entry.Watcher.Dispose();
        }
        catch
        {
            // ignore
        }
    }

    private static IReadOnlyList<string> NormalizeExcludedFolders(IReadOnlyList<string> excludedFolders)
    {
        if (excludedFolders.Count == 0)
        {
            return Array.Empty<string>();
        }

        List<string> normalized = new(excludedFolders.Count);
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        foreach (string item in excludedFolders)
        {
            // Entries that fail validation are dropped without error, and duplicates are removed
            // after normalization.
            PathValidationResult validation = PathSecurityValidator.ValidatePhotoFolderPath(item);
            if (validation.IsValid && seen.Add(validation.NormalizedPath))
            {
                normalized.Add(validation.NormalizedPath);
            }
        }

        return normalized;
    }

    private static bool IsInsideExcludedDirectory(string normalizedPath, IReadOnlyList<string> excludedFolders)
    {
        foreach (string excluded in excludedFolders)
        {
            if (string.Equals(normalizedPath, excluded, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Because the check covers the folder itself and its descendants, excluding
            // D:\Photos\Raw also excludes D:\Photos\Raw\2020\a.jpg.
            if (IsChildPathOf(normalizedPath, excluded))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsChildPathOf(string candidatePath, string parentDir)
    {
        // The separator is appended so that D:\Photos does not match D:\Photos2\x.jpg. A drive
        // root such as C:\ already ends in a separator and is not doubled.
        string prefix = parentDir.EndsWith(Path.DirectorySeparatorChar)
            ? parentDir
            : parentDir + Path.DirectorySeparatorChar;

        return candidatePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static string? NormalizePathSafe(string? rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return null;
        }

        try
        {
            // Path.GetFullPath resolves relative segments such as "..". It resolves a relative
            // path against the process's current directory.
            string normalized = Path.GetFullPath(rawPath.Trim());
            string? root = Path.GetPathRoot(normalized);

            // 磁盘根保留分离器（如 "C:\"），其他情况去掉末尾分离器以方便比对。
            if (!string.IsNullOrEmpty(root) &&
                string.Equals(normalized, root, StringComparison.OrdinalIgnoreCase))
            {
                // A bare root keeps its separator, because trimming C:\ to C: would name a
                // drive-relative path instead.
                return root;
            }

            // Trailing separators are trimmed so equal paths compare equal. For example,
            // D:\Photos\ becomes D:\Photos.
            return normalized.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Each entry pairs a resolved root and its recursion flag with the watcher monitoring it. The
    /// depth checks read the root and flag, and Stop disposes the watcher.
    /// </summary>
    private sealed record WatchedRootEntry(
        string RootPath,
        bool IncludeSubdirectories,
        FileSystemWatcher Watcher);
}
