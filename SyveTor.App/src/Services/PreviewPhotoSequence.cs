/*
 * Supplies preview photos for dashboard and settings thumbnails. ScanWithLocalFallbackAsync tries
 * the configured provider and, only when that yields nothing usable, rescans with the local
 * provider restricted to local folders; OrderPaths then arranges paths by play order. Cancellation
 * propagates from both scans, while any other exception becomes an empty result, so the fallback
 * still gets its chance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Media;

namespace SyveTor.App.Services;

/// <summary>Shared preview source logic for Dashboard/Settings random thumbnails.</summary>
public static class PreviewPhotoSequence
{
    /// <summary>
    /// Scans the configured source first, then falls back to local folders only when the
    /// configured provider yields an empty scan. Configured-provider exceptions must not
    /// bypass the local fallback path.
    /// </summary>
    public static async Task<IReadOnlyList<PhotoItem>> ScanWithLocalFallbackAsync(
        IPhotoProvider configuredProvider,
        IPhotoProvider localProvider,
        PhotoScanOptions options,
        CancellationToken cancellationToken = default,
        Func<PhotoItem, bool>? isCachedOnlinePhoto = null)
    {
        ArgumentNullException.ThrowIfNull(configuredProvider);
        ArgumentNullException.ThrowIfNull(localProvider);
        ArgumentNullException.ThrowIfNull(options);

        IReadOnlyList<PhotoItem> photos;
        try
        {
            photos = await configuredProvider.ScanAllAsync(options, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // A provider failure other than cancellation counts as an empty scan so the local
            // fallback below can still run.
            photos = Array.Empty<PhotoItem>();
        }

        // When the observation reports only unanswered attempts and the caller supplied a
        // predicate, photos the predicate marks as cached online results are dropped; if that
        // leaves nothing, the local fallback below runs.
        if ((options.OnlineFetchObservation?.HasOnlyUnansweredAttempts ?? false) && isCachedOnlinePhoto is not null)
        {
            photos = photos.Where(photo => !isCachedOnlinePhoto(photo)).ToArray();
        }

        var hasLocalFolders = options.Folders.Any(folder =>
            folder is not null && folder.IsEnabled && !string.IsNullOrWhiteSpace(folder.Path));

        // No fallback when something was found, when the scan was already local-only so a rescan
        // would repeat it, or when no enabled folder with a path exists.
        if (photos.Count > 0 || options.SourceMode == ScreenPhotoSourceMode.LocalOnly || !hasLocalFolders)
        {
            return photos;
        }

        try
        {
            // A copy of the options forced to local-only with no online sources, so the local
            // provider gets no online galleries to reach.
            var localOptions = options with
            {
                SourceMode = ScreenPhotoSourceMode.LocalOnly,
                OnlineSources = Array.Empty<OnlineGallerySourceConfig>(),
            };
            return await localProvider.ScanAllAsync(localOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return Array.Empty<PhotoItem>();
        }
    }

    /// <summary>Orders unique photo paths using the same modes as Dashboard previews.</summary>
    public static IReadOnlyList<string> OrderPaths(
        IEnumerable<string> paths,
        PlayOrder playOrder,
        Random? random = null)
    {
        // Blank entries are dropped, and paths differing only in case collapse to their first
        // occurrence.
        var ordered = (paths ?? Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Undefined enum values are treated as Shuffle.
        if (!Enum.IsDefined(playOrder))
        {
            playOrder = PlayOrder.Shuffle;
        }

        if (playOrder == PlayOrder.Sequential)
        {
            ordered.Sort(StringComparer.OrdinalIgnoreCase);
        }
        else if (playOrder == PlayOrder.Reverse)
        {
            // Descending case-insensitive order, made by swapping the comparer's arguments.
            ordered.Sort(static (left, right) => StringComparer.OrdinalIgnoreCase.Compare(right, left));
        }
        else
        {
            random ??= Random.Shared;
            // Fisher–Yates shuffle; with a uniform Random every ordering is equally likely.
            for (var i = ordered.Count - 1; i > 0; i--)
            {
                var swapIndex = random.Next(i + 1);
                (ordered[i], ordered[swapIndex]) = (ordered[swapIndex], ordered[i]);
            }
        }

        return ordered.AsReadOnly();
    }
}
