/*
 * Decides whether photos come from a local provider, an optional online provider, or both, based
 * on the source mode that the license manager allows, or the requested mode when there is no
 * license manager. With LocalOnly mode or no online provider, scans go straight to the local
 * provider. With OnlineSingle mode, they go to the online provider, whose options are cut down to
 * one qualifying online source. In every other mode, both providers feed a bounded channel
 * concurrently. Their batches are merged, deduplicated by file path and renumbered. Single-file
 * evaluation and folder watching always use the local provider, except in OnlineSingle mode.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;
using SyveTor.Core.Media.Online;

namespace SyveTor.Core.Media;

public sealed class CompositePhotoProvider : IPhotoProvider
{
    private readonly IPhotoProvider _localProvider;
    /// <summary>
    /// When null, ScanBatchesAsync uses only the local provider whatever the mode, but OnlineSingle
    /// still disables file evaluation and watching.
    /// </summary>
    private readonly IPhotoProvider? _onlineProvider;
    /// <summary>
    /// When null, the requested mode is used unchanged and every enabled online source counts as
    /// unlocked.
    /// </summary>
    private readonly LicenseManager? _licenseManager;

    public CompositePhotoProvider(
        IPhotoProvider localProvider,
        IPhotoProvider? onlineProvider = null,
        LicenseManager? licenseManager = null)
    {
        ArgumentNullException.ThrowIfNull(localProvider);

        _localProvider = localProvider;
        _onlineProvider = onlineProvider;
        _licenseManager = licenseManager;
    }

    /// <summary>
    /// 與 <see cref="ScanAllAsync"/> / <see cref="ScanBatchesAsync"/> 相同之生效模式解析，
    /// 供 UI 判斷是否可呼叫 <see cref="TryEvaluateFile"/> 或是否已走線上 watcher 管線。
    /// </summary>
    public ScreenPhotoSourceMode ResolveEffectiveMode(PhotoScanOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (_licenseManager is null)
        {
            return options.SourceMode;
        }

        return _licenseManager.ResolveEffectiveScreenPhotoSourceMode(options.SourceMode);
    }

    public async IAsyncEnumerable<PhotoScanBatch> ScanBatchesAsync(
        PhotoScanOptions options,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // As this is an async iterator, these checks run on the first MoveNextAsync, not when the
        // method is called.
        cancellationToken.ThrowIfCancellationRequested();

        var effectiveMode = ResolveEffectiveMode(options);

        if (effectiveMode == ScreenPhotoSourceMode.LocalOnly || _onlineProvider is null)
        {
            await foreach (var batch in _localProvider.ScanBatchesAsync(options, cancellationToken).ConfigureAwait(false))
            {
                yield return batch;
            }

            yield break;
        }

        if (effectiveMode == ScreenPhotoSourceMode.OnlineSingle)
        {
            var onlineOptions = RestrictToSingleOnlineSource(options);
            await foreach (var batch in _onlineProvider.ScanBatchesAsync(onlineOptions, cancellationToken).ConfigureAwait(false))
            {
                yield return batch;
            }

            yield break;
        }

        // Two pumps write (SingleWriter false) and one loop reads; once eight batches are waiting,
        // WriteAsync blocks the faster source until the reader catches up.
        var channel = Channel.CreateBounded<IReadOnlyList<PhotoItem>>(
            new BoundedChannelOptions(capacity: 8)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            });

        // Linked so the finally block can stop both pumps when the consumer stops early, without
        // cancelling the caller's token.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = linkedCts.Token;

        var localPump = PumpProviderAsync(_localProvider, options, channel.Writer, token);
        var onlinePump = PumpProviderAsync(_onlineProvider, options, channel.Writer, token);
        // Completing the writer after both pumps finish is what ends ReadAllAsync;
        // CancellationToken.None keeps this continuation from being skipped.
        var completion = Task.WhenAll(localPump, onlinePump)
            .ContinueWith(_ => channel.Writer.TryComplete(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

        var batchIndex = 0;
        // Duplicates are checked across both sources, ignoring case. If local and online both
        // report "A.jpg" and "a.jpg", only the one that reaches the channel first is kept, so
        // which source wins depends on timing.
        var seenFilePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            await foreach (var items in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                var filtered = new List<PhotoItem>(items.Count);
                foreach (var p in items)
                {
                    if (seenFilePaths.Add(p.FilePath))
                    {
                        filtered.Add(p);
                    }
                }

                // A batch made up only of duplicates is dropped without using up a batch index.
                if (filtered.Count == 0)
                {
                    continue;
                }

                // Renumbers merged output: the first yielded batch gets index 0 and is marked
                // initial, the next gets index 1, and so on.
                var isInitialBatch = ++batchIndex == 1;
                yield return new PhotoScanBatch(batchIndex - 1, filtered, isInitialBatch);
            }
        }
        finally
        {
            // Runs on normal end, exception or early disposal, so the pumps are cancelled and
            // fully finished before the iterator returns.
            await linkedCts.CancelAsync().ConfigureAwait(false);
            try
            {
                await completion.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    public async Task<IReadOnlyList<PhotoItem>> ScanAllAsync(
        PhotoScanOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        var results = new List<PhotoItem>();

        // Gathers batches in the order they are yielded, so merged-mode results have the same
        // deduplication.
        await foreach (var batch in ScanBatchesAsync(options, cancellationToken).ConfigureAwait(false))
        {
            results.AddRange(batch.Items);
        }

        return results;
    }

    public PhotoItem? TryEvaluateFile(string filePath, PhotoScanOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // In OnlineSingle mode there is no local file to evaluate, so null is returned.
        if (ResolveEffectiveMode(options) != ScreenPhotoSourceMode.OnlineSingle)
        {
            return _localProvider.TryEvaluateFile(filePath, options);
        }

        return null;
    }

    public IPhotoFolderWatcher CreateWatcher(
        PhotoScanOptions options,
        TimeSpan? debounceDelay = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        var effective = ResolveEffectiveMode(options);

        // 單一線上來源模式不監聽本機相片目錄
        if (effective != ScreenPhotoSourceMode.OnlineSingle)
        {
            return _localProvider.CreateWatcher(options, debounceDelay);
        }

        // Gives callers a watcher object instead of null, even in OnlineSingle mode.
        return NullPhotoFolderWatcher.Instance;
    }

    private static async Task PumpProviderAsync(
        IPhotoProvider provider,
        PhotoScanOptions options,
        ChannelWriter<IReadOnlyList<PhotoItem>> writer,
        CancellationToken cancellationToken)
    {
        try
        {
            // Empty batches are skipped before they reach the channel. Cancellation and any other
            // exception end only this pump, so the other pump keeps writing.
            await foreach (var batch in provider.ScanBatchesAsync(options, cancellationToken).ConfigureAwait(false))
            {
                if (batch.Items.Count == 0)
                {
                    continue;
                }

                await writer.WriteAsync(batch.Items, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // 單一來源失敗時不拖垮整組掃描，保留另一來源結果。
        }
    }

    /// <summary>
    /// 介面下線時只保留一個已啟用且通過授權的線上相簿來源，作為下線按鈕之專屬路徑。
    /// </summary>
    private PhotoScanOptions RestrictToSingleOnlineSource(PhotoScanOptions options)
    {
        // Keeps the first source in list order that is non-null, enabled and, when a license
        // manager exists, unlocked. For example, [disabled A, locked B, enabled C, enabled D]
        // gives [C]. A Clone is stored, not the caller's instance.
        OnlineGallerySourceConfig? first = null;
        foreach (var source in options.OnlineSources)
        {
            if (source is null || !source.IsEnabled)
            {
                continue;
            }

            if (_licenseManager is not null && !_licenseManager.IsOnlineProviderUnlocked(source.ProviderKind))
            {
                continue;
            }

            first = source.Clone();
            break;
        }

        // The record copy changes only OnlineSources. If no source qualifies, the list is empty.
        return options with
        {
            OnlineSources = first is null ? [] : [first]
        };
    }
}
