using System.Runtime.CompilerServices;
using System.Threading.Channels;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Media;

/// <summary>
/// Provides photos from local file system folders.
/// 
/// THREADING: ScanBatchesAsync runs a producer Task.Run on ThreadPool for actual file I/O work,
///            feeding PhotoScanBatch instances into a bounded queue via Channel.
///            The caller consumes batches on its own thread with zero lock contention.
///            This is NOT a fire-and-forget thread — it is a cancellable ephemeral task
///            that completes the channel writer upon finish or cancellation.
/// 
/// HANDLES:   None directly — only produces managed value types (PhotoScanBatch/PhotoItem).
/// </summary>
public sealed class LocalFolderProvider : IPhotoProvider
{
    /// <summary>
    /// Recursion is done by the BFS in EnumerateFolderFiles, so every subdirectory passes the
    /// exclusion and reparse-point checks. Hidden and system entries are skipped at the OS listing
    /// level.
    /// </summary>
    private static readonly EnumerationOptions SafeEnumOptions = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
    };

    private readonly IImageLoader _imageLoader;

    public LocalFolderProvider(IImageLoader imageLoader)
    {
        ArgumentNullException.ThrowIfNull(imageLoader);
        _imageLoader = imageLoader;
    }

    /// <summary>
    /// Scans configured folders and yields batches of photos as they are discovered.
    /// 
    /// === LIFECYCLE & THREAD SAFETY ===
    /// This method spawns exactly one ThreadPool task via Task.Run (producer).
    /// The producer task enumerates folders and pushes completed PhotoScanBatch into
    /// a bounded Channel. The consumer (to be called by caller) reads batches from Channel.
    /// 
    /// On completion (normal or canceled):
    /// - Channel writer is completed, signaling consumer that no more batches will arrive.
    /// - Producer task finishes cleanly without leaking.
    /// 
    /// Thread safety:
    /// 1. One consumer thread reads from channel sequentially — no concurrent access.
    /// 2. Producer is a single ephemeral ThreadPool task — no parallel scanning.
    /// 3. Each batch is an immutable PhotoScanBatch record — safe to hand across thread boundaries.
    /// 4. Channel is bounded — producer blocks naturally if consumer processes slowly,
    ///    preventing memory explosion when scanning very large collections.
    /// </summary>
    public async IAsyncEnumerable<PhotoScanBatch> ScanBatchesAsync(
        PhotoScanOptions options,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Checking cancellation first avoids creating the channel and the producer task when the
        // call is already cancelled.
        cancellationToken.ThrowIfCancellationRequested();

        // Values of zero or less are clamped to 1. A negative size would otherwise throw when used
        // as the List capacity.
        int firstBatchSize = Math.Max(1, options.FirstBatchSize);
        int subsequentBatchSize = Math.Max(1, options.SubsequentBatchSize);

        // With Wait mode, the producer runs at most 4 finished batches ahead, plus the one it is
        // filling.
        var channelOptions = new BoundedChannelOptions(capacity: 4)
        {
            SingleWriter = true,
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait
        };

        var channel = Channel.CreateBounded<PhotoScanBatch>(channelOptions);
        // A linked source lets the finally block stop the producer when the consumer stops early,
        // without cancelling the caller's token.
        using var producerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        CancellationToken producerToken = producerCts.Token;

        // Passing producerToken here means a token cancelled before start leaves the task Canceled
        // and the delegate never runs.
        Task producerTask = Task.Run(
            () => ProduceBatchesAsync(
                options, firstBatchSize, subsequentBatchSize,
                channel.Writer, producerToken),
            producerToken);

        try
        {
            // If the producer completed the writer with an exception, it is rethrown here to the
            // consumer.
            await foreach (var batch in channel.Reader.ReadAllAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                yield return batch;
            }
        }
        finally
        {
            // Cancel producer and wait for it to finish — ensures no orphan task.
            await producerCts.CancelAsync().ConfigureAwait(false);
            try
            {
                // The producer catches every exception itself and completes the writer. This await
                // can only throw when Task.Run's token was cancelled before the delegate started.
                await producerTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected when cancellation was requested — swallow.
            }
        }
    }

    /// <summary>
    /// Convenience wrapper that collects all batches into a single list.
    /// WARNING: This materializes the complete result set in memory.
    /// For large collections (10K+ photos), prefer ScanBatchesAsync with streaming consumption.
    /// </summary>
    public async Task<IReadOnlyList<PhotoItem>> ScanAllAsync(
        PhotoScanOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        var results = new List<PhotoItem>();
        // If cancellation or an error occurs partway, the exception propagates and the items
        // collected so far are discarded.
        await foreach (var batch in ScanBatchesAsync(options, cancellationToken).ConfigureAwait(false))
        {
            results.AddRange(batch.Items);
        }

        return results;
    }

    /// <summary>
    /// Checks whether a single image file qualifies under the current options and returns its
    /// <see cref="PhotoItem"/> or null. Intended for hot paths (e.g. filesystem events) that
    /// would otherwise trigger a full rescan and duplicate work for large libraries.
    /// </summary>
    public PhotoItem? TryEvaluateFile(string filePath, PhotoScanOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The cheap extension check runs before any path normalization or file system access.
        if (string.IsNullOrWhiteSpace(filePath) || !SupportedImageFormats.IsSupportedFile(filePath))
        {
            return null;
        }

        string normalizedFile;
        try
        {
            // Input here may come from outside the scan, so surrounding whitespace is trimmed
            // before normalizing.
            normalizedFile = Path.GetFullPath(filePath.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or
                                  NotSupportedException or
                                  PathTooLongException)
        {
            return null;
        }

        string? parentDir = Path.GetDirectoryName(normalizedFile);
        if (string.IsNullOrEmpty(parentDir))
        {
            return null;
        }

        // The parent directory passes the same validator as configured scan roots.
        PathValidationResult parentPathResult = PathSecurityValidator.ValidatePhotoFolderPath(parentDir);
        if (!parentPathResult.IsValid)
        {
            return null;
        }

        IReadOnlyList<string> excludedFolders = NormalizeExcludedFolders(options.ExcludedFolders);
        if (IsInsideExcludedDirectory(parentPathResult.NormalizedPath, excludedFolders))
        {
            return null;
        }

        // The existence check comes last, after the string-only checks have had a chance to reject
        // the file.
        if (!File.Exists(normalizedFile))
        {
            return null;
        }

        return EvaluateCandidateFile(normalizedFile, options);
    }

    /// <summary>
    /// Creates a new file-system watcher for change detection.
    /// </summary>
    public IPhotoFolderWatcher CreateWatcher(PhotoScanOptions options, TimeSpan? debounceDelay = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        return new PhotoFolderWatcher(this, options, debounceDelay);
    }

    /// <summary>
    /// Scans a specific directory subtree with the provided scan options.
    /// </summary>
    internal IReadOnlyList<PhotoItem> ScanDirectorySubtree(
        string directoryPath,
        bool includeSubdirectories,
        PhotoScanOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        PathValidationResult included = PathSecurityValidator.ValidatePhotoFolderPath(directoryPath);
        if (!included.IsValid || !Directory.Exists(included.NormalizedPath))
        {
            return Array.Empty<PhotoItem>();
        }

        IReadOnlyList<string> excludedFolders = NormalizeExcludedFolders(options.ExcludedFolders);
        if (IsInsideExcludedDirectory(included.NormalizedPath, excludedFolders))
        {
            return Array.Empty<PhotoItem>();
        }

        // These sets are fresh per call, so duplicates are removed only within this one subtree.
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fileListEnumeratedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var expandedSubtreeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<PhotoItem>();

        foreach (string candidate in EnumerateFolderFiles(
            included.NormalizedPath,
            includeSubdirectories,
            excludedFolders,
            fileListEnumeratedDirs,
            expandedSubtreeDirs,
            cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!SupportedImageFormats.IsSupportedFile(candidate))
            {
                continue;
            }

            string normalizedFile;
            try
            {
                normalizedFile = Path.GetFullPath(candidate);
            }
            catch (Exception ex) when (ex is ArgumentException or
                                      NotSupportedException or
                                      PathTooLongException)
            {
                continue;
            }

            if (seenFiles.Add(normalizedFile))
            {
                var item = EvaluateCandidateFile(normalizedFile, options);
                if (item != null)
                {
                    items.Add(item);
                }
            }
        }

        return items;
    }

    // ===== Producer (runs on ThreadPool thread — no locks) =====

    /// <summary>
    /// Enumerates folders and pushes batches to channel writer.
    /// This runs as a single ephemeral ThreadPool task — no shared lock contention.
    /// </summary>
    private async Task ProduceBatchesAsync(
        PhotoScanOptions options,
        int firstBatchSize,
        int subsequentBatchSize,
        ChannelWriter<PhotoScanBatch> writer,
        CancellationToken cancellationToken)
    {
        try
        {
            IReadOnlyList<string> excludedFolders = NormalizeExcludedFolders(options.ExcludedFolders);
            // These sets are shared across all folders. Overlapping roots, such as a folder and
            // its parent, then yield each file once and list each directory once.
            var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var fileListEnumeratedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var expandedSubtreeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            int batchIndex = 0;
            // Only batch 0 uses firstBatchSize. For example, first 20 and subsequent 200 with 450
            // matches give batches of 20, 200, 200 and 30, indexed 0 to 3.
            int currentBatchTarget = firstBatchSize;
            List<PhotoItem> currentBatchItems = new(currentBatchTarget);

            foreach (FolderSource folder in options.Folders)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (folder == null || !folder.IsEnabled || string.IsNullOrWhiteSpace(folder.Path))
                {
                    continue;
                }

                PathValidationResult included = PathSecurityValidator.ValidatePhotoFolderPath(folder.Path);
                if (!included.IsValid)
                {
                    continue;
                }

                string includedDir = included.NormalizedPath;
                if (IsInsideExcludedDirectory(includedDir, excludedFolders))
                {
                    continue;
                }

                if (!Directory.Exists(includedDir))
                {
                    continue;
                }

                foreach (string candidate in EnumerateFolderFiles(
                    includedDir,
                    folder.IncludeSubdirectories,
                    excludedFolders,
                    fileListEnumeratedDirs,
                    expandedSubtreeDirs,
                    cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!SupportedImageFormats.IsSupportedFile(candidate))
                    {
                        continue;
                    }

                    string normalizedFile;
                    try
                    {
                        normalizedFile = Path.GetFullPath(candidate);
                    }
                    catch (Exception ex) when (ex is ArgumentException or
                                              NotSupportedException or
                                              PathTooLongException)
                    {
                        continue;
                    }

                    if (!seenFiles.Add(normalizedFile))
                    {
                        continue;
                    }

                    PhotoItem? item = EvaluateCandidateFile(normalizedFile, options);
                    if (item == null)
                    {
                        continue;
                    }

                    currentBatchItems.Add(item);

                    if (currentBatchItems.Count >= currentBatchTarget)
                    {
                        // ToArray snapshots the items, so the batch holds no reference to a list
                        // that is still being filled.
                        var batch = new PhotoScanBatch(
                            batchIndex,
                            currentBatchItems.ToArray(),
                            isFirstBatch: batchIndex == 0);
                        // This waits while the channel is full. It is the only point where a slow
                        // consumer throttles the scan.
                        await writer.WriteAsync(batch, cancellationToken).ConfigureAwait(false);
                        batchIndex++;
                        currentBatchTarget = subsequentBatchSize;
                        // Capacity is capped at 256 so a very large SubsequentBatchSize does not
                        // preallocate a huge array; the list grows as needed.
                        currentBatchItems = new List<PhotoItem>(Math.Min(currentBatchTarget, 256));
                    }
                }
            }

            // Flush remaining items as final batch.
            if (currentBatchItems.Count > 0)
            {
                // If fewer matches were found than firstBatchSize, this final batch is batch 0 and
                // is flagged as the first.
                var finalBatch = new PhotoScanBatch(
                    batchIndex,
                    currentBatchItems.ToArray(),
                    isFirstBatch: batchIndex == 0);
                await writer.WriteAsync(finalBatch, cancellationToken).ConfigureAwait(false);
            }

            // Signal successful completion — consumer will stop reading after draining remaining items.
            writer.TryComplete(null);
        }
        catch (OperationCanceledException)
        {
            // Producer was canceled — complete writer cleanly without error.
            writer.TryComplete(null);
        }
        catch (Exception ex)
        {
            // Complete with error so consumer's iteration terminates with the exception.
            writer.TryComplete(ex);
        }
    }

    /// <summary>
    /// Enumerates files under root. If recurse is false, only direct children of root are considered.
    /// If recurse is true, traverses subfolders using BFS.
    /// </summary>
    private IEnumerable<string> EnumerateFolderFiles(
        string rootPath,
        bool includeSubdirectories,
        IReadOnlyList<string> excludedFolders,
        HashSet<string> enumeratedFileDirs,
        HashSet<string> expandedSubtreeDirs,
        CancellationToken cancellationToken)
    {
        var pendingDirectories = new Queue<string>();
        // The root itself goes through exclusion and link resolution. An excluded or unresolvable
        // root yields nothing.
        if (!TryResolveSafeDirectory(rootPath, excludedFolders, out string safeRootPath))
        {
            yield break;
        }

        pendingDirectories.Enqueue(safeRootPath);

        while (pendingDirectories.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string currentDir = pendingDirectories.Dequeue();

            // File list: once per canonical directory (overlapping roots share one enumeration).
            if (enumeratedFileDirs.Add(currentDir))
            {
                IEnumerable<string> files;
                try
                {
                    files = Directory.EnumerateFiles(currentDir, "*", SafeEnumOptions);
                }
                catch (Exception ex) when (IsRecoverableIoException(ex))
                {
                    files = Array.Empty<string>();
                }

                using IEnumerator<string> fileEnumerator = files.GetEnumerator();
                // C# forbids yield return inside a try that has a catch, so only MoveNext is
                // wrapped and the yield sits outside it. A lazy enumerator can throw on any step,
                // not just when it is created.
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    bool hasCurrent;
                    try
                    {
                        hasCurrent = fileEnumerator.MoveNext();
                    }
                    catch (Exception ex) when (IsRecoverableIoException(ex))
                    {
                        // An I/O error partway through a listing ends this directory only. Files
                        // already yielded stay in the results.
                        break;
                    }

                    if (!hasCurrent)
                    {
                        break;
                    }

                    yield return fileEnumerator.Current;
                }
            }

            // Subdirectory expansion: once per directory. Do not gate on enumeratedFileDirs —
            // a recursive root walks each directory once via this path, collecting subfolders.
            if (includeSubdirectories && expandedSubtreeDirs.Add(currentDir))
            {
                IEnumerable<string> subdirectories;
                try
                {
                    subdirectories = Directory.EnumerateDirectories(currentDir, "*", SafeEnumOptions);
                }
                catch (Exception ex) when (IsRecoverableIoException(ex))
                {
                    // The directory is already marked as expanded, so a listing failure here is
                    // not retried for it in this scan.
                    continue;
                }

                using IEnumerator<string> dirEnumerator = subdirectories.GetEnumerator();
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    bool hasCurrent;
                    try
                    {
                        hasCurrent = dirEnumerator.MoveNext();
                    }
                    catch (Exception ex) when (IsRecoverableIoException(ex))
                    {
                        break;
                    }

                    if (!hasCurrent)
                    {
                        break;
                    }

                    // Normalizing strips trailing separators so the path matches the keys stored
                    // in the tracking sets.
                    string? normalized = NormalizePathSafe(dirEnumerator.Current);
                    if (normalized == null)
                    {
                        continue;
                    }

                    // Exclusion and link resolution run per child, which is why enumeration itself
                    // is non-recursive. A link is keyed by its canonical target, so the link and
                    // the target share one set entry and a link cycle is expanded only once.
                    if (!TryResolveSafeDirectory(normalized, excludedFolders, out string childDir))
                    {
                        continue;
                    }

                    // Skip a child only if it has been both listed and expanded. A directory
                    // listed by a non-recursive root may still need expanding for a recursive one.
                    if (enumeratedFileDirs.Contains(childDir) && expandedSubtreeDirs.Contains(childDir))
                    {
                        continue;
                    }

                    pendingDirectories.Enqueue(childDir);
                }
            }
        }
    }

    private static bool TryResolveSafeDirectory(
        string normalizedDir,
        IReadOnlyList<string> excludedFolders,
        out string canonicalDir)
    {
        canonicalDir = normalizedDir;
        // The unresolved path is checked here. For a link, the resolved target is checked again
        // below.
        if (IsInsideExcludedDirectory(normalizedDir, excludedFolders))
        {
            return false;
        }

        try
        {
            var info = new DirectoryInfo(normalizedDir);
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                // returnFinalTarget follows a chain of links to its end. The target must pass the
                // same validation and exclusion checks as a configured folder.
                FileSystemInfo? resolved = info.ResolveLinkTarget(returnFinalTarget: true);
                if (resolved == null)
                {
                    return false;
                }

                PathValidationResult resolvedValidation = PathSecurityValidator.ValidatePhotoFolderPath(resolved.FullName);
                if (!resolvedValidation.IsValid || IsInsideExcludedDirectory(resolvedValidation.NormalizedPath, excludedFolders))
                {
                    return false;
                }

                canonicalDir = resolvedValidation.NormalizedPath;
            }
        }
        catch (Exception ex) when (IsRecoverableIoException(ex))
        {
            return false;
        }

        return true;
    }

    private PhotoItem? EvaluateCandidateFile(string normalizedFile, PhotoScanOptions options)
    {
        // With Any, no metadata is probed and Metadata stays null. Consumers must accept a null
        // Metadata.
        if (options.OrientationMatch == OrientationMatchMode.Any)
        {
            return new PhotoItem
            {
                FilePath = normalizedFile,
                Metadata = null
            };
        }

        // When orientation matching is active, a file whose metadata cannot be probed is left out.
        PhotoMetadata? metadata = _imageLoader.TryProbeMetadata(normalizedFile);
        if (metadata == null)
        {
            return null;
        }

        if (!metadata.MatchesMonitorOrientation(
            options.MonitorOrientation,
            options.SquareAspectTolerance))
        {
            return null;
        }

        return new PhotoItem
        {
            FilePath = normalizedFile,
            Metadata = metadata
        };
    }

    private static IReadOnlyList<string> NormalizeExcludedFolders(IReadOnlyList<string> excludedFolders)
    {
        if (excludedFolders.Count == 0)
        {
            return Array.Empty<string>();
        }

        var normalized = new List<string>(excludedFolders.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string entry in excludedFolders)
        {
            // Entries that fail validation are dropped without error. Duplicates are compared
            // case-insensitively after normalization.
            PathValidationResult validation = PathSecurityValidator.ValidatePhotoFolderPath(entry);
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

            // The separator is appended so that excluding "C:\Photos\Old" does not also exclude
            // "C:\Photos\OldTrips". Only "C:\Photos\Old\..." and the exact path match.
            string excludedWithDirSep = excluded.EndsWith(
                Path.DirectorySeparatorChar)
                ? excluded
                : excluded + Path.DirectorySeparatorChar;

            if (normalizedPath.StartsWith(excludedWithDirSep, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Normalizes path without throwing on invalid input.
    /// </summary>
    private static string? NormalizePathSafe(string rawPath)
    {
        try
        {
            string fullPath = Path.GetFullPath(rawPath);
            string? root = Path.GetPathRoot(fullPath);
            // A bare root is returned unchanged because trimming its separator breaks it. "C:\"
            // would become the drive-relative "C:", and "/" would become empty.
            if (!string.IsNullOrEmpty(root) && string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }

            return fullPath.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or
                                  NotSupportedException or
                                  PathTooLongException)
        {
            return null;
        }
    }

    private static bool IsRecoverableIoException(Exception ex)
    {
        // ArgumentException and NotSupportedException are included for names the file APIs reject.
        return ex is UnauthorizedAccessException or IOException or
               System.Security.SecurityException or
               ArgumentException or NotSupportedException;
    }
}
