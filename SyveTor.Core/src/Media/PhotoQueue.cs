/*
 * Keeps a catalogue of photo items keyed by normalized path, a play list with a cursor, and a
 * bounded history with a playhead, all guarded by one lock. MoveNext first replays forward
 * history, then takes items from the play list at the cursor, and reshuffles or wraps when a pass
 * ends; MovePrevious walks the history back. Adds, upserts, removals and batched watcher syncs
 * update all three structures together so the cursor and playhead stay valid. With an image
 * loader, the predicted next item can be decoded in the background. The result is cached with its
 * path and size and tagged by a generation counter so stale decodes are thrown away, then handed
 * to a caller who owns it from then on.
 */
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Media;

/// <summary>
/// Thread-safe photo playback queue with optional asynchronous preloading support.
/// </summary>
public sealed class PhotoQueue : IDisposable
{
    /// <summary>
    /// Default cap on history entries; the constructor raises any smaller value to at least 1.
    /// </summary>
    public const int DefaultMaxHistorySize = 200;

    /// <summary>
    /// May be null; then PrefetchNextAsync and AcquireDecodedAsync throw InvalidOperationException,
    /// while the synchronous queue operations still work.
    /// </summary>
    private readonly IImageLoader? _imageLoader;
    private readonly Random _random;
    private readonly int _maxHistorySize;
    /// <summary>
    /// Single lock for all mutable state below; every method whose name ends in Locked assumes the
    /// caller already holds it.
    /// </summary>
    private readonly Lock _syncRoot = new();
    /// <summary>
    /// Membership source of truth, keyed by normalized full path and compared case-insensitively;
    /// _orderedItems holds the same items in play order.
    /// </summary>
    private readonly Dictionary<string, PhotoItem> _catalogByPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Items in play order; in shuffle mode the entries before _cursor have already been served in
    /// the current pass.
    /// </summary>
    private readonly List<PhotoItem> _orderedItems = [];
    /// <summary>
    /// Shown items, oldest first, capped at _maxHistorySize; entries after _historyIndex are
    /// forward history that MoveNext replays before drawing new items.
    /// </summary>
    private readonly List<PhotoItem> _history = [];

    private PlayOrder _playOrder;
    /// <summary>
    /// Index of the next unserved item in _orderedItems; a value equal to Count means the pass is
    /// finished and EnsureCycleReadyLocked wraps it.
    /// </summary>
    private int _cursor;
    /// <summary>
    /// -1 means nothing has been shown, or the history is empty.
    /// </summary>
    private int _historyIndex = -1;
    private bool _disposed;
    /// <summary>
    /// Bumped on every invalidation; a prefetch captures the value when it starts and drops its
    /// result if the value has changed by the time it finishes.
    /// </summary>
    private long _preloadGeneration;

    /// <summary>
    /// Finished decode cache; the queue owns the image until it is taken, and the path and
    /// dimension must both match for it to be reused.
    /// </summary>
    private string? _preloadedPath;
    private int _preloadedMaxDimension;
    private DecodedImage? _preloadedImage;

    /// <summary>
    /// In-flight prefetch state; RunPrefetchCoreAsync uses the identity of the CTS to tell whether
    /// these fields still belong to its run.
    /// </summary>
    private Task? _inflightPrefetchTask;
    private string? _inflightPrefetchPath;
    private int _inflightPrefetchMaxDimension;
    private CancellationTokenSource? _inflightPrefetchCts;

    /// <param name="playOrder">Initial playback order. Defaults to shuffle when omitted.</param>
    /// <param name="imageLoader">Optional loader; required for async preload and decode helpers.</param>
    public PhotoQueue(
        PlayOrder playOrder = PlayOrder.Shuffle,
        IImageLoader? imageLoader = null,
        Random? random = null,
        int maxHistorySize = DefaultMaxHistorySize)
    {
        // An undefined value falls back to shuffle here, whereas SetPlayOrder throws for the same
        // input.
        if (!Enum.IsDefined(playOrder))
        {
            playOrder = PlayOrder.Shuffle;
        }

        _playOrder = playOrder;
        _imageLoader = imageLoader;
        _random = random ?? Random.Shared;
        // A zero or negative size becomes 1, so the history can always hold the current item.
        _maxHistorySize = Math.Max(1, maxHistorySize);
    }

    /// <summary>Gets the number of indexed items in the queue.</summary>
    public int Count
    {
        get
        {
            lock (_syncRoot)
            {
                return _orderedItems.Count;
            }
        }
    }

    /// <summary>Gets the current play order algorithm.</summary>
    public PlayOrder PlayOrder
    {
        get
        {
            lock (_syncRoot)
            {
                return _playOrder;
            }
        }
    }

    /// <summary>Gets the currently active item, or null when nothing has been shown yet.</summary>
    public PhotoItem? Current
    {
        get
        {
            lock (_syncRoot)
            {
                return GetCurrentLocked();
            }
        }
    }

    /// <summary>Gets whether moving backward one item is currently possible.</summary>
    public bool CanMovePrevious
    {
        get
        {
            lock (_syncRoot)
            {
                // Index 0 is the oldest entry, so at least one earlier entry must exist to step
                // back.
                return _historyIndex > 0;
            }
        }
    }

    /// <summary>Gets whether a decoded frame for the predicted next item is ready in memory.</summary>
    public bool HasPreloadedImage
    {
        get
        {
            lock (_syncRoot)
            {
                return _preloadedImage is not null && !_preloadedImage.IsDisposed;
            }
        }
    }

    /// <summary>
    /// Appends new catalog entries while preserving the queue's play-order rules.
    /// Shuffle keeps unplayed material inside a single randomized pass; alphabetical and reverse
    /// re-sort the catalog and keep the playhead after the most recently shown item.
    /// </summary>
    public int AddItems(IEnumerable<PhotoItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        lock (_syncRoot)
        {
            ThrowIfDisposedLocked();
            // Returns how many items were really added; blank paths and paths already in the
            // catalogue are skipped.
            return AddItemsCoreLocked(items);
        }
    }

    /// <summary>
    /// Inserts or replaces catalog metadata for a path.
    /// Returns true when a missing file was added to the queue, false when an existing entry was updated.
    /// </summary>
    public bool UpsertItem(PhotoItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // A blank path returns false before any disposal check.
        if (string.IsNullOrWhiteSpace(item.FilePath))
        {
            return false;
        }

        var normalizedPath = NormalizePath(item.FilePath);
        // Normalizing the path keeps lookups consistent; the record copy is made only when
        // normalization changed the text.
        var updated = string.Equals(item.FilePath, normalizedPath, StringComparison.Ordinal)
            ? item
            : item with { FilePath = normalizedPath };

        lock (_syncRoot)
        {
            ThrowIfDisposedLocked();

            if (!_catalogByPath.ContainsKey(normalizedPath))
            {
                // New paths go through the add path so shuffle or sort rules apply; returns true
                // only when the item was actually added.
                return AddItemsCoreLocked([updated]) > 0;
            }

            _catalogByPath[normalizedPath] = updated;

            // Order and cursor stay unchanged on update; only the stored instances are swapped.
            var orderedIndex = FindOrderedIndexLocked(normalizedPath);
            if (orderedIndex >= 0)
            {
                _orderedItems[orderedIndex] = updated;
            }

            // Every matching entry is replaced, because the same path can appear in the history
            // many times.
            for (var i = 0; i < _history.Count; i++)
            {
                if (PathsEqual(_history[i].FilePath, normalizedPath))
                {
                    _history[i] = updated;
                }
            }

            // A cached or pending decode of this path may not match the new metadata, so it is
            // discarded.
            if ((_preloadedPath is not null && PathsEqual(_preloadedPath, normalizedPath)) ||
                (_inflightPrefetchPath is not null && PathsEqual(_inflightPrefetchPath, normalizedPath)))
            {
                InvalidatePreloadLocked();
            }

            return false;
        }
    }

    /// <summary>
    /// Removes catalog entries whose normalized path starts with the normalized directory prefix + separator.
    /// Use this as a coarse fallback when a watcher reports a folder-level delete without per-file rows.
    /// Returns the number of items removed from the queue.
    /// </summary>
    public int RemoveByDirectoryPrefix(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return 0;
        }

        // Trailing separators are trimmed, so "/photos/" and "/photos" both become the prefix
        // "/photos/". That matches "/photos/a.jpg" but not "/photos2/a.jpg". A root path trims to
        // empty and removes nothing.
        var normalizedPrefix = NormalizePath(directoryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.IsNullOrEmpty(normalizedPrefix))
        {
            return 0;
        }

        var prefixWithSeparator = normalizedPrefix + Path.DirectorySeparatorChar;

        lock (_syncRoot)
        {
            ThrowIfDisposedLocked();

            // Matches are collected first because RemovePathCoreLocked changes the dictionary, and
            // changing it while enumerating its keys would throw.
            var pathsToRemove = new List<string>();
            foreach (var path in _catalogByPath.Keys)
            {
                if (path.StartsWith(prefixWithSeparator, StringComparison.OrdinalIgnoreCase))
                {
                    pathsToRemove.Add(path);
                }
            }

            var removedCount = 0;
            foreach (var path in pathsToRemove)
            {
                if (RemovePathCoreLocked(path))
                {
                    removedCount++;
                }
            }

            return removedCount;
        }
    }

    /// <summary>
    /// Applies a batched library sync (e.g. from the filesystem watcher) in one lock acquisition.
    /// Returns counts of newly added paths, metadata refreshes applied to paths already in the queue, and removals.
    /// </summary>
    public PhotoQueueSyncResult ApplyIncrementalChange(PhotoLibraryChangeBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);

        lock (_syncRoot)
        {
            ThrowIfDisposedLocked();

            // Captured before any mutation so the result can report whether the item shown at the
            // start was removed.
            var currentPathBefore = GetCurrentLocked()?.FilePath;
            var removedCount = 0;
            var updatedCount = 0;

            // Order inside the batch matters: prefix removals run first, then single removals,
            // then adds and updates. A path that is both removed and re-added in one batch ends up
            // present and is counted in both totals.
            foreach (var removedPrefix in batch.RemovedDirectoryPrefixes)
            {
                if (string.IsNullOrWhiteSpace(removedPrefix))
                {
                    continue;
                }

                var normalizedPrefix = NormalizePath(removedPrefix).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.IsNullOrEmpty(normalizedPrefix))
                {
                    continue;
                }

                var prefixWithSeparator = normalizedPrefix + Path.DirectorySeparatorChar;
                var pathsToRemove = new List<string>();
                foreach (var path in _catalogByPath.Keys)
                {
                    if (path.StartsWith(prefixWithSeparator, StringComparison.OrdinalIgnoreCase))
                    {
                        pathsToRemove.Add(path);
                    }
                }

                foreach (var path in pathsToRemove)
                {
                    if (RemovePathCoreLocked(path))
                    {
                        removedCount++;
                    }
                }
            }

            foreach (var removed in batch.RemovedPaths)
            {
                if (string.IsNullOrWhiteSpace(removed))
                {
                    continue;
                }

                if (RemovePathCoreLocked(NormalizePath(removed)))
                {
                    removedCount++;
                }
            }

            // New items are collected and added in one call, so the shuffle or sort and the
            // preload check run once for the whole batch.
            var itemCandidates = new List<PhotoItem>();
            foreach (var candidate in batch.AddedOrUpdated)
            {
                if (candidate is null || string.IsNullOrWhiteSpace(candidate.FilePath))
                {
                    continue;
                }

                var normalized = NormalizePath(candidate.FilePath);
                var updated = string.Equals(candidate.FilePath, normalized, StringComparison.Ordinal)
                    ? candidate
                    : candidate with { FilePath = normalized };

                // Known path: same update steps as UpsertItem. A new path listed twice in the
                // batch goes to the candidates twice, and AddItemsCoreLocked skips the second
                // copy.
                if (_catalogByPath.ContainsKey(normalized))
                {
                    _catalogByPath[normalized] = updated;

                    var orderedIndex = FindOrderedIndexLocked(normalized);
                    if (orderedIndex >= 0)
                    {
                        _orderedItems[orderedIndex] = updated;
                    }

                    for (var i = 0; i < _history.Count; i++)
                    {
                        if (PathsEqual(_history[i].FilePath, normalized))
                        {
                            _history[i] = updated;
                        }
                    }

                    if ((_preloadedPath is not null && PathsEqual(_preloadedPath, normalized)) ||
                        (_inflightPrefetchPath is not null && PathsEqual(_inflightPrefetchPath, normalized)))
                    {
                        InvalidatePreloadLocked();
                    }

                    updatedCount++;
                }
                else
                {
                    itemCandidates.Add(updated);
                }
            }

            var addedCount = itemCandidates.Count > 0 ? AddItemsCoreLocked(itemCandidates) : 0;
            // Checked after the adds, so a current item that is removed and re-added in the same
            // batch is not reported as removed.
            var currentRemoved = currentPathBefore is not null && !_catalogByPath.ContainsKey(currentPathBefore);

            return new PhotoQueueSyncResult(
                AddedCount: addedCount,
                UpdatedCount: updatedCount,
                RemovedCount: removedCount,
                CurrentPhotoRemoved: currentRemoved);
        }
    }

    /// <summary>
    /// Subscribes to <see cref="IPhotoFolderWatcher.ChangesDetected"/> and forwards batches to <see cref="ApplyIncrementalChange"/>.
    /// Dispose the returned disposable to unsubscribe from the watcher.
    /// </summary>
    public IDisposable AttachWatcher(IPhotoFolderWatcher watcher, Action<PhotoQueueSyncResult>? onSynced = null)
    {
        ArgumentNullException.ThrowIfNull(watcher);

        // The early check skips work after disposal. A Dispose that lands after this check makes
        // ApplyIncrementalChange throw ObjectDisposedException, which is swallowed below.
        EventHandler<PhotoLibraryChangeBatch> handler = (_, batch) =>
        {
            lock (_syncRoot)
            {
                if (_disposed)
                {
                    return;
                }
            }

            PhotoQueueSyncResult result;
            try
            {
                result = ApplyIncrementalChange(batch);
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            // The callback runs outside the lock on the thread that raised the event, and only
            // when the result reports mutations.
            if (result.HasMutations)
            {
                onSynced?.Invoke(result);
            }
        };

        watcher.ChangesDetected += handler;
        // The subscription keeps the same delegate instance, which is what removal from the event
        // needs.
        return new WatcherSubscription(watcher, handler);
    }

    /// <summary>
    /// Removes a single path when present in the catalog. Invalidates preloaded frames referencing the file.
    /// Returns true when an item was removed.
    /// </summary>
    public bool RemovePath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        var normalizedPath = NormalizePath(filePath);

        lock (_syncRoot)
        {
            ThrowIfDisposedLocked();
            return RemovePathCoreLocked(normalizedPath);
        }
    }

    /// <summary>Clears catalog, history, and disposes any pending preloaded frame.</summary>
    public void Clear()
    {
        lock (_syncRoot)
        {
            ThrowIfDisposedLocked();
            // Resets to the empty state: cursor 0, playhead -1, and any cached or pending decode
            // is dropped or cancelled.
            _catalogByPath.Clear();
            _orderedItems.Clear();
            _history.Clear();
            _cursor = 0;
            _historyIndex = -1;
            InvalidatePreloadLocked();
        }
    }

    /// <summary>
    /// Changes shuffle, alphabetical, or reverse ordering. Discards forward history beyond the playhead
    /// and rebuilds the ordered sequence so the current photo remains valid when possible.
    /// </summary>
    public void SetPlayOrder(PlayOrder playOrder)
    {
        if (!Enum.IsDefined(playOrder))
        {
            throw new ArgumentOutOfRangeException(nameof(playOrder), playOrder, "Unsupported play order.");
        }

        lock (_syncRoot)
        {
            ThrowIfDisposedLocked();

            if (_playOrder == playOrder)
            {
                return;
            }

            _playOrder = playOrder;

            // Forward history beyond the playhead is dropped so the next MoveNext draws from the
            // new order instead of replaying items picked under the old one.
            if (_historyIndex >= 0 && _historyIndex + 1 < _history.Count)
            {
                _history.RemoveRange(_historyIndex + 1, _history.Count - (_historyIndex + 1));
            }

            // Read after the truncation; the playhead entry itself is kept, so the current item
            // survives.
            var pinnedPath = GetCurrentLocked()?.FilePath;

            if (_playOrder == PlayOrder.Shuffle)
            {
                // Every item is reshuffled, including ones already served in this pass, and the
                // cursor restarts at 0, so a fresh pass begins.
                ShuffleSliceLocked(0, _orderedItems.Count);
                AvoidImmediateRepeatAtFrontLocked(pinnedPath);
                _cursor = 0;
            }
            else
            {
                SortOrderedItemsLocked();
                if (pinnedPath is not null)
                {
                    var pinnedIndex = FindOrderedIndexLocked(pinnedPath);
                    // Sorted [a, b, c] with b current at index 1 gives cursor 2, so c comes next;
                    // if the current item is not in the list, playback restarts at the front.
                    _cursor = pinnedIndex >= 0 ? pinnedIndex + 1 : 0;
                }
                else
                {
                    _cursor = 0;
                }
            }

            // The predicted next item has probably changed, so a decode for another path is
            // released.
            InvalidatePreloadIfMismatchedLocked();
        }
    }

    /// <summary>
    /// Advances to the next photo using forward history when the user stepped back earlier, otherwise
    /// takes the next item from the ordered catalogue. Returns null when the library is empty.
    /// </summary>
    public PhotoItem? MoveNext()
    {
        lock (_syncRoot)
        {
            ThrowIfDisposedLocked();

            if (_orderedItems.Count == 0)
            {
                return null;
            }

            // Forward history is replayed without touching the cursor, so stepping back and then
            // forward shows the same items again.
            if (_historyIndex + 1 < _history.Count)
            {
                _historyIndex++;
                return _history[_historyIndex];
            }

            var next = TakeNextFromCycleLocked();
            AppendToHistoryLocked(next);
            return next;
        }
    }

    /// <summary>
    /// Moves back one entry in history, if any. Does not alter the catalogue ordering.
    /// </summary>
    public PhotoItem? MovePrevious()
    {
        lock (_syncRoot)
        {
            ThrowIfDisposedLocked();

            // Nothing earlier exists; the state is left unchanged and null is returned.
            if (_historyIndex <= 0)
            {
                return null;
            }

            _historyIndex--;
            return _history[_historyIndex];
        }
    }

    /// <summary>
    /// Returns the item that would be shown on the next <see cref="MoveNext"/> without mutating playback state.
    /// </summary>
    public PhotoItem? PeekNext()
    {
        lock (_syncRoot)
        {
            ThrowIfDisposedLocked();
            return PeekNextLocked();
        }
    }

    /// <summary>
    /// Asynchronously decodes the file that will be displayed next when the queue has items.
    /// The bitmap is cached until it is taken or the predicted item changes.
    /// </summary>
    public async Task<bool> PrefetchNextAsync(
        int maxDimension = GlobalConfig.DefaultDecodeDimension,
        CancellationToken cancellationToken = default)
    {
        // Throws when no loader was supplied, before the disposal check is reached.
        var loader = EnsureImageLoader();
        // Clamps the requested size, for example 0 becomes 1, and anything above the configured
        // maximum becomes that maximum.
        var effectiveMaxDim = Math.Clamp(maxDimension, 1, GlobalConfig.MaxAllowedDecodeDimension);

        string targetPath;
        Task taskToAwait;

        lock (_syncRoot)
        {
            ThrowIfDisposedLocked();

            var next = PeekNextLocked();
            if (next is null)
            {
                return false;
            }

            targetPath = next.FilePath;

            // The right frame is already cached, so the call succeeds with no new work.
            if (_preloadedImage is not null &&
                !_preloadedImage.IsDisposed &&
                PathsEqual(_preloadedPath, targetPath) &&
                _preloadedMaxDimension == effectiveMaxDim)
            {
                return true;
            }

            // Joins a decode already running for the same target and size instead of starting a
            // second one.
            if (_inflightPrefetchTask is not null &&
                PathsEqual(_inflightPrefetchPath, targetPath) &&
                _inflightPrefetchMaxDimension == effectiveMaxDim)
            {
                taskToAwait = _inflightPrefetchTask;
            }
            else
            {
                // Another target or size: the old cache and any running decode are discarded and
                // the generation is bumped. The new generation is read after the bump, so this
                // decode's result is accepted unless a later invalidation happens.
                InvalidatePreloadLocked();
                var generation = _preloadGeneration;
                var prefetchCts = new CancellationTokenSource();
                // The path, size and CTS are stored before the task starts so its cleanup can
                // match its own state by CTS identity.
                _inflightPrefetchPath = targetPath;
                _inflightPrefetchMaxDimension = effectiveMaxDim;
                _inflightPrefetchCts = prefetchCts;
                taskToAwait = RunPrefetchCoreAsync(loader, targetPath, effectiveMaxDim, generation, prefetchCts);
                _inflightPrefetchTask = taskToAwait;
            }
        }

        // Caller cancellation only stops the wait and throws to the caller; the decode itself
        // keeps running and may still fill the cache.
        await taskToAwait.WaitAsync(cancellationToken).ConfigureAwait(false);

        lock (_syncRoot)
        {
            // Checked again because the cache may have been taken, replaced or invalidated during
            // the wait; a failed decode also gives false here.
            return !_disposed &&
                   _preloadedImage is not null &&
                   !_preloadedImage.IsDisposed &&
                   PathsEqual(_preloadedPath, targetPath) &&
                   _preloadedMaxDimension == effectiveMaxDim;
        }
    }

    /// <summary>
    /// Transfers ownership of a completed decode to the caller when it matches the requested path and dimensions.
    /// Ownership is removed from the queue so the caller can dispose without double-freeing.
    /// </summary>
    public DecodedImage? TryTakePreloaded(string filePath, int maxDimension = GlobalConfig.DefaultDecodeDimension)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        // Normalized the same way as catalogue keys, so callers may pass a raw path.
        var normalizedPath = NormalizePath(filePath);
        var effectiveMaxDim = Math.Clamp(maxDimension, 1, GlobalConfig.MaxAllowedDecodeDimension);

        lock (_syncRoot)
        {
            // Returns null instead of throwing when the queue is disposed.
            if (_disposed ||
                _preloadedImage is null ||
                _preloadedImage.IsDisposed ||
                !PathsEqual(_preloadedPath, normalizedPath) ||
                _preloadedMaxDimension != effectiveMaxDim)
            {
                return null;
            }

            var preloaded = _preloadedImage;
            // The fields are cleared so a later invalidation cannot dispose an image the caller
            // now owns.
            _preloadedImage = null;
            _preloadedPath = null;
            _preloadedMaxDimension = 0;
            return preloaded;
        }
    }

    /// <summary>
    /// Returns a decoded bitmap ready for the render pipeline, either from the preload cache or freshly decoded.
    /// The caller owns disposal of the returned image.
    /// </summary>
    public async Task<DecodedImage?> AcquireDecodedAsync(
        PhotoItem item,
        int maxDimension = GlobalConfig.DefaultDecodeDimension,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);

        var loader = EnsureImageLoader();
        var normalizedPath = NormalizePath(item.FilePath);
        var effectiveMaxDim = Math.Clamp(maxDimension, 1, GlobalConfig.MaxAllowedDecodeDimension);

        Task? inflightTask = null;

        lock (_syncRoot)
        {
            ThrowIfDisposedLocked();

            // Same handover as TryTakePreloaded, but inside the lock that also checks disposal.
            if (_preloadedImage is not null &&
                !_preloadedImage.IsDisposed &&
                PathsEqual(_preloadedPath, normalizedPath) &&
                _preloadedMaxDimension == effectiveMaxDim)
            {
                var preloaded = _preloadedImage;
                _preloadedImage = null;
                _preloadedPath = null;
                _preloadedMaxDimension = 0;
                return preloaded;
            }

            if (_inflightPrefetchTask is not null &&
                PathsEqual(_inflightPrefetchPath, normalizedPath) &&
                _inflightPrefetchMaxDimension == effectiveMaxDim)
            {
                inflightTask = _inflightPrefetchTask;
            }
        }

        if (inflightTask is not null)
        {
            // Waits for the matching prefetch and then tries to take its result; if the decode
            // failed or another caller took the frame first, this falls through to a fresh decode.
            await inflightTask.WaitAsync(cancellationToken).ConfigureAwait(false);

            var preloaded = TryTakePreloaded(normalizedPath, effectiveMaxDim);
            if (preloaded is not null)
            {
                return preloaded;
            }
        }

        // A fresh decode uses the caller's token and is returned directly without being cached.
        return await loader.TryDecodeAsync(normalizedPath, effectiveMaxDim, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Idempotent; marks the queue disposed and releases the cache and any running prefetch.
    /// Watcher handlers stay attached until their subscriptions are disposed but ignore batches
    /// once disposed.
    /// </summary>
    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            InvalidatePreloadLocked();
        }
    }

    /// <summary>
    /// Decodes outside the lock with its own CTS. The result is stored only if the queue is still
    /// live, the generation is unchanged and the run was not cancelled; otherwise the image is
    /// disposed.
    /// </summary>
    private async Task RunPrefetchCoreAsync(
        IImageLoader loader,
        string filePath,
        int maxDimension,
        long generation,
        CancellationTokenSource ownedCts)
    {
        DecodedImage? decoded = null;

        try
        {
            decoded = await loader.TryDecodeAsync(filePath, maxDimension, ownedCts.Token).ConfigureAwait(false);

            lock (_syncRoot)
            {
                // A stale result is disposed at once so it is never cached or leaked.
                if (_disposed || generation != _preloadGeneration || ownedCts.IsCancellationRequested)
                {
                    decoded?.Dispose();
                    decoded = null;
                    return;
                }

                if (decoded is not null)
                {
                    // Any image already in the slot is disposed before it is replaced, so at most
                    // one frame is cached.
                    _preloadedImage?.Dispose();
                    _preloadedImage = decoded;
                    _preloadedPath = filePath;
                    _preloadedMaxDimension = maxDimension;
                    // Set to null so the finally block does not dispose the image the cache now
                    // owns.
                    decoded = null;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Benign: prediction changed or queue disposed while decoding.
        }
        catch
        {
            // Decode failures are ignored; callers fall back to decoding on demand.
        }
        finally
        {
            // Disposes a decode that never reached the cache, for example when an exception
            // followed a successful decode.
            decoded?.Dispose();

            lock (_syncRoot)
            {
                // The in-flight fields are cleared only if they still belong to this run; a newer
                // prefetch may have replaced them.
                if (ReferenceEquals(_inflightPrefetchCts, ownedCts))
                {
                    _inflightPrefetchCts = null;
                    _inflightPrefetchTask = null;
                    _inflightPrefetchPath = null;
                    _inflightPrefetchMaxDimension = 0;
                }
            }

            // The CTS is disposed here by its owning run, after this run has left the lock.
            ownedCts.Dispose();
        }
    }

    private PhotoItem? GetCurrentLocked()
    {
        if (_historyIndex < 0 || _historyIndex >= _history.Count)
        {
            return null;
        }

        return _history[_historyIndex];
    }

    /// <summary>
    /// Matches what MoveNext would return. At the end of a pass it performs the wrap or reshuffle
    /// early, so the following MoveNext finds the cursor valid and returns the same item.
    /// </summary>
    private PhotoItem? PeekNextLocked()
    {
        if (_orderedItems.Count == 0)
        {
            return null;
        }

        if (_historyIndex + 1 < _history.Count)
        {
            return _history[_historyIndex + 1];
        }

        EnsureCycleReadyLocked();
        // Safe because the list is known to be non-empty and EnsureCycleReadyLocked has brought
        // the cursor below Count.
        return _orderedItems[_cursor];
    }

    private PhotoItem TakeNextFromCycleLocked()
    {
        // Callers check for an empty list first; MoveNext returns null before reaching here.
        EnsureCycleReadyLocked();
        var item = _orderedItems[_cursor];
        _cursor++;
        return item;
    }

    /// <summary>
    /// Guarantees <see cref="_cursor"/> points at an unserved item, reshuffling when a pass completes.
    /// Non-shuffle modes simply wrap to the start of the sorted order.
    /// </summary>
    private void EnsureCycleReadyLocked()
    {
        if (_cursor < _orderedItems.Count)
        {
            return;
        }

        _cursor = 0;

        // A single item cannot be reordered, so it simply repeats.
        if (_playOrder == PlayOrder.Shuffle && _orderedItems.Count > 1)
        {
            // The item just shown is passed along so it does not open the next pass, for example
            // when the reshuffle happens to put the last item of the old pass first.
            var lastShownPath = GetCurrentLocked()?.FilePath;
            ShuffleSliceLocked(0, _orderedItems.Count);
            AvoidImmediateRepeatAtFrontLocked(lastShownPath);
        }
    }

    private void AppendToHistoryLocked(PhotoItem item)
    {
        // MoveNext appends only when the playhead is at the end, so no forward entries are lost
        // here.
        _history.Add(item);

        if (_history.Count > _maxHistorySize)
        {
            // With a cap of 200 and 201 entries, the single oldest entry is dropped; the playhead
            // then moves to the new last entry.
            var overflow = _history.Count - _maxHistorySize;
            _history.RemoveRange(0, overflow);
        }

        _historyIndex = _history.Count - 1;
    }

    private void SortOrderedItemsLocked()
    {
        // Shuffle mode leaves the list as it is. The sort compares full paths ignoring case, so
        // folder names affect the order.
        if (_playOrder == PlayOrder.Sequential)
        {
            _orderedItems.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.FilePath, b.FilePath));
        }
        else if (_playOrder == PlayOrder.Reverse)
        {
            _orderedItems.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(b.FilePath, a.FilePath));
        }
    }

    private void ShuffleSliceLocked(int startIndex, int count)
    {
        if (count <= 1)
        {
            return;
        }

        // Fisher–Yates over the range [startIndex, startIndex + count); Random.Next excludes its
        // upper bound, so end + 1 lets an element stay in place.
        for (var end = startIndex + count - 1; end > startIndex; end--)
        {
            var swapIndex = _random.Next(startIndex, end + 1);
            (_orderedItems[end], _orderedItems[swapIndex]) = (_orderedItems[swapIndex], _orderedItems[end]);
        }
    }

    private void AvoidImmediateRepeatAtFrontLocked(string? lastShownPath)
    {
        if (lastShownPath is null || _orderedItems.Count <= 1)
        {
            return;
        }

        if (PathsEqual(_orderedItems[0].FilePath, lastShownPath))
        {
            // Swaps the repeated item with a random later position from 1 to Count - 1.
            var swapIndex = _random.Next(1, _orderedItems.Count);
            (_orderedItems[0], _orderedItems[swapIndex]) = (_orderedItems[swapIndex], _orderedItems[0]);
        }
    }

    private int FindOrderedIndexLocked(string normalizedPath)
    {
        // Linear scan returning the first match, so cost grows with library size.
        for (var i = 0; i < _orderedItems.Count; i++)
        {
            if (PathsEqual(_orderedItems[i].FilePath, normalizedPath))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Keeps the preload cache aligned with the item predicted by <see cref="PeekNextLocked"/>.
    /// </summary>
    private void InvalidatePreloadIfMismatchedLocked()
    {
        // Nothing is cached or pending, so nothing can be stale.
        if (_preloadedImage is null && _inflightPrefetchTask is null)
        {
            return;
        }

        var nextPath = PeekNextLocked()?.FilePath;
        var preloadStillApplies = _preloadedPath is not null && PathsEqual(_preloadedPath, nextPath);
        var inflightStillApplies = _inflightPrefetchPath is not null && PathsEqual(_inflightPrefetchPath, nextPath);

        // The decode is kept if either the cached or the pending decode still targets the next
        // item; the decode size is not compared here.
        if (!preloadStillApplies && !inflightStillApplies)
        {
            InvalidatePreloadLocked();
        }
    }

    private void InvalidatePreloadLocked()
    {
        // The bump makes any running prefetch discard its result even if it ignores cancellation.
        _preloadGeneration++;

        _preloadedImage?.Dispose();
        _preloadedImage = null;
        _preloadedPath = null;
        _preloadedMaxDimension = 0;

        // The fields are cleared before cancelling, so the running task's cleanup finds a
        // different CTS and leaves newer state alone.
        var inflight = _inflightPrefetchCts;
        _inflightPrefetchCts = null;
        _inflightPrefetchTask = null;
        _inflightPrefetchPath = null;
        _inflightPrefetchMaxDimension = 0;

        if (inflight is not null)
        {
            try
            {
                inflight.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed by owning task.
            }
        }
    }

    private IImageLoader EnsureImageLoader()
    {
        return _imageLoader ?? throw new InvalidOperationException(
            $"An {nameof(IImageLoader)} instance must be supplied to {nameof(PhotoQueue)} to use async preloading or decoding.");
    }

    private void ThrowIfDisposedLocked()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    private static string NormalizePath(string path)
    {
        // GetFullPath resolves relative paths against the current directory. Invalid paths fall
        // back to the trimmed text so the item can still be stored, while other exceptions
        // propagate.
        var trimmed = path.Trim();

        try
        {
            return Path.GetFullPath(trimmed);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return trimmed;
        }
    }

    /// <summary>Must be called while holding <see cref="_syncRoot"/>.</summary>
    private int AddItemsCoreLocked(IEnumerable<PhotoItem> items)
    {
        var added = new List<PhotoItem>();

        foreach (var item in items)
        {
            // Skips null items, blank paths, paths already catalogued and repeats inside the same
            // input, because each new path is added to the catalogue before the next is checked.
            if (item is null || string.IsNullOrWhiteSpace(item.FilePath))
            {
                continue;
            }

            var normalized = NormalizePath(item.FilePath);
            if (_catalogByPath.ContainsKey(normalized))
            {
                continue;
            }

            var indexed = string.Equals(item.FilePath, normalized, StringComparison.Ordinal)
                ? item
                : item with { FilePath = normalized };

            _catalogByPath.Add(normalized, indexed);
            added.Add(indexed);
        }

        if (added.Count == 0)
        {
            return 0;
        }

        // The newest history entry, not the playhead, is used to keep position in sorted modes.
        var pinnedPath = _history.Count > 0 ? _history[^1].FilePath : null;

        if (_playOrder == PlayOrder.Shuffle)
        {
            // If the item at the cursor is already cached or being decoded, it stays at the cursor
            // and only later items are shuffled, so the prediction stays valid.
            var pinnedInCycle =
                _cursor < _orderedItems.Count &&
                ((_preloadedPath is not null && PathsEqual(_preloadedPath, _orderedItems[_cursor].FilePath)) ||
                 (_inflightPrefetchPath is not null && PathsEqual(_inflightPrefetchPath, _orderedItems[_cursor].FilePath)));

            _orderedItems.AddRange(added);

            // With [a, b, c], cursor 1 and b prefetched, adding d and e gives [a, b, c, d, e] and
            // shuffles from index 2, so b is still next. Served items before the cursor are never
            // touched, and new items join the current pass.
            var shuffleStart = pinnedInCycle ? Math.Min(_cursor + 1, _orderedItems.Count) : Math.Min(_cursor, _orderedItems.Count);
            ShuffleSliceLocked(shuffleStart, _orderedItems.Count - shuffleStart);
        }
        else
        {
            _orderedItems.AddRange(added);
            SortOrderedItemsLocked();

            if (pinnedPath is not null)
            {
                var pinnedIndex = FindOrderedIndexLocked(pinnedPath);
                // The cursor is placed after the pinned item, so new items sorted before it wait
                // until the order wraps.
                _cursor = pinnedIndex >= 0 ? pinnedIndex + 1 : 0;
            }
            else
            {
                _cursor = 0;
            }
        }

        InvalidatePreloadIfMismatchedLocked();
        return added.Count;
    }

    /// <summary>Must be called while holding <see cref="_syncRoot"/>. Returns whether the path existed in the catalog.</summary>
    private bool RemovePathCoreLocked(string normalizedPath)
    {
        // A path missing from the catalogue leaves every other structure untouched.
        if (!_catalogByPath.Remove(normalizedPath))
        {
            return false;
        }

        var orderedIndex = FindOrderedIndexLocked(normalizedPath);
        if (orderedIndex >= 0)
        {
            _orderedItems.RemoveAt(orderedIndex);

            // Removing index 1 with cursor 3 moves the cursor to 2, so the same item stays next;
            // removing the item at the cursor lets its successor move into that slot.
            if (orderedIndex < _cursor)
            {
                _cursor--;
            }

            // The cursor may equal Count, which means the pass wraps on next use.
            _cursor = Math.Clamp(_cursor, 0, _orderedItems.Count);
        }

        // The loop runs backwards so removals do not skip entries. History [x, y, x] with playhead
        // 2, removing x: i=2 drops the playhead to 1, i=0 drops it to 0, leaving [y] with playhead
        // 0.
        for (var i = _history.Count - 1; i >= 0; i--)
        {
            if (!PathsEqual(_history[i].FilePath, normalizedPath))
            {
                continue;
            }

            _history.RemoveAt(i);
            if (i <= _historyIndex)
            {
                _historyIndex--;
            }
        }

        if (_history.Count == 0)
        {
            _historyIndex = -1;
        }
        else
        {
            // A playhead pushed to -1 by removing entry 0 is clamped to 0, so the next remaining
            // entry becomes current.
            _historyIndex = Math.Clamp(_historyIndex, 0, _history.Count - 1);
        }

        // A decode of the removed file is dropped outright; otherwise the prediction is checked
        // again, since the removal may have changed the next item.
        if ((_preloadedPath is not null && PathsEqual(_preloadedPath, normalizedPath)) ||
            (_inflightPrefetchPath is not null && PathsEqual(_inflightPrefetchPath, normalizedPath)))
        {
            InvalidatePreloadLocked();
        }
        else
        {
            InvalidatePreloadIfMismatchedLocked();
        }

        return true;
    }

    /// <summary>
    /// Case-insensitive ordinal match, the same rule the catalogue dictionary uses.
    /// </summary>
    private static bool PathsEqual(string? left, string? right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Disposable handle that detaches one handler from one watcher.
    /// </summary>
    private sealed class WatcherSubscription : IDisposable
    {
        private readonly IPhotoFolderWatcher _watcher;
        private readonly EventHandler<PhotoLibraryChangeBatch> _handler;
        private int _disposed;

        public WatcherSubscription(IPhotoFolderWatcher watcher, EventHandler<PhotoLibraryChangeBatch> handler)
        {
            _watcher = watcher;
            _handler = handler;
        }

        public void Dispose()
        {
            // Interlocked.Exchange ensures repeated or concurrent Dispose calls remove the handler
            // only once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _watcher.ChangesDetected -= _handler;
        }
    }
}
