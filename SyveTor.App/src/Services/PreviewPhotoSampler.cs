/*
 * Picks up to a requested number of random supported image paths from a screen's enabled local
 * folders for previews, without opening any image. SampleRandomPhotos checks each folder and hands
 * it to ScanDirectoryForReservoir, which walks directories with an explicit stack and feeds each
 * new supported file into one shared reservoir. One seen-file set and a by-ref counter span all
 * folders, so the scan budget is global and a file reached through overlapping folders counts
 * once. Excluded folders are normalized once and checked at both the folder and the subdirectory
 * level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Media;

namespace SyveTor.App.Services;

/// <summary>
/// Reservoir-samples random photo paths from local folders without loading bitmaps.
/// Preview surfaces must never use this for actual slideshow rotation.
/// </summary>
public static class PreviewPhotoSampler
{
    /// <summary>Default cap on supported files visited per screen to bound UI-thread file I/O.</summary>
    public const int DefaultMaxScanFiles = 2_000;

    /// <summary>Samples up to <paramref name="count"/> distinct supported image paths.</summary>
    public static IReadOnlyList<string> SampleRandomPhotos(
        ScreenConfig screenConfig,
        int count = 2,
        int maxScanFiles = DefaultMaxScanFiles,
        Random? random = null,
        CancellationToken cancellationToken = default)
    {
        // Any of these makes sampling impossible, so an empty array is returned before touching
        // the file system; the null check comes first so Folders is never read on a null config.
        if (screenConfig is null || count <= 0 || maxScanFiles <= 0 || screenConfig.Folders.Count == 0)
        {
            return Array.Empty<string>();
        }

        random ??= Random.Shared;
        var excludedRoots = NormalizeExcludedFolders(screenConfig.ExcludedFolders);
        var reservoir = new List<string>(count);
        // Shared across all folders and case-insensitive, so a file reachable from two configured
        // folders, one nested in the other, is counted and sampled once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenCount = 0;

        foreach (var source in screenConfig.Folders)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (source is null || !source.IsEnabled || string.IsNullOrWhiteSpace(source.Path))
            {
                continue;
            }

            // Folders that fail validation or normalize to nothing are skipped rather than failing
            // the whole preview.
            var validation = PathSecurityValidator.ValidatePhotoFolderPath(source.Path);
            if (!validation.IsValid || string.IsNullOrWhiteSpace(validation.NormalizedPath))
            {
                continue;
            }

            if (!Directory.Exists(validation.NormalizedPath) || IsExcluded(validation.NormalizedPath, excludedRoots))
            {
                continue;
            }

            ScanDirectoryForReservoir(
                validation.NormalizedPath,
                source.IncludeSubdirectories,
                excludedRoots,
                reservoir,
                seen,
                count,
                maxScanFiles,
                random,
                ref seenCount,
                cancellationToken);

            // The scanner returns once the budget is reached inside a folder; this break keeps
            // later folders from being opened at all.
            if (seenCount >= maxScanFiles)
            {
                break;
            }
        }

        // Reservoir slots are filled in scan order and only replaced in place, so the first files
        // seen tend to hold the early slots; a Fisher–Yates shuffle makes the returned order
        // random. With two items, i=1 and Next(2) picks 0 or 1, swapping or keeping them with
        // equal odds.
        for (var i = reservoir.Count - 1; i > 0; i--)
        {
            var swapIndex = random.Next(i + 1);
            (reservoir[i], reservoir[swapIndex]) = (reservoir[swapIndex], reservoir[i]);
        }

        return reservoir;
    }

    private static void ScanDirectoryForReservoir(
        string rootPath,
        bool includeSubdirectories,
        IReadOnlyList<string> excludedRoots,
        List<string> reservoir,
        HashSet<string> seenFiles,
        int sampleCount,
        int maxScanFiles,
        Random random,
        ref int seenCount,
        CancellationToken cancellationToken)
    {
        // Iterative depth-first walk; scannedDirectories stops any directory from being read twice
        // within this root.
        var pending = new Stack<string>();
        var scannedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        pending.Push(rootPath);

        while (pending.Count > 0 && seenCount < maxScanFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var currentDirectory = pending.Pop();
            if (!scannedDirectories.Add(currentDirectory) || IsExcluded(currentDirectory, excludedRoots))
            {
                continue;
            }

            IEnumerable<string> files;
            try
            {
                // A directory that cannot be listed because of access or I/O errors is skipped,
                // and the walk goes on with the rest of the stack.
                files = Directory.EnumerateFiles(currentDirectory);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                continue;
            }

            foreach (var filePath in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!SupportedImageFormats.IsSupportedFile(filePath) || !seenFiles.Add(filePath))
                {
                    continue;
                }

                // Reservoir sampling: the k-th distinct file replaces a random slot with
                // probability sampleCount/k, so every file seen has the same chance of ending in
                // the result. With sampleCount 2, the third file draws Next(3), and a 0 or 1
                // replaces that slot, a 2/3 chance.
                seenCount++;
                if (reservoir.Count < sampleCount)
                {
                    reservoir.Add(filePath);
                }
                else
                {
                    var replaceIndex = random.Next(seenCount);
                    if (replaceIndex < sampleCount)
                    {
                        reservoir[replaceIndex] = filePath;
                    }
                }

                // Budget reached: return at once; the caller sees seenCount at the limit and stops
                // visiting further folders.
                if (seenCount >= maxScanFiles)
                {
                    return;
                }
            }

            if (!includeSubdirectories)
            {
                continue;
            }

            IEnumerable<string> directories;
            try
            {
                directories = Directory.EnumerateDirectories(currentDirectory);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                continue;
            }

            foreach (var directoryPath in directories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Reparse-point directories such as symbolic links and junctions are not
                    // followed, which keeps the walk inside the configured tree and out of loops;
                    // directories whose attributes cannot be read are skipped.
                    if ((File.GetAttributes(directoryPath) & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                    continue;
                }

                if (!IsExcluded(directoryPath, excludedRoots))
                {
                    pending.Push(directoryPath);
                }
            }
        }
    }

    private static List<string> NormalizeExcludedFolders(IEnumerable<string>? excludedFolders)
    {
        var normalized = new List<string>();
        if (excludedFolders is null)
        {
            return normalized;
        }

        foreach (var excludedFolder in excludedFolders)
        {
            if (string.IsNullOrWhiteSpace(excludedFolder))
            {
                continue;
            }

            try
            {
                // Full path with trailing separators stripped so IsExcluded compares entries the
                // same way with or without a trailing slash; for example C:\Photos\Skip\ becomes
                // C:\Photos\Skip.
                var full = Path.GetFullPath(excludedFolder.Trim()).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                if (!string.IsNullOrEmpty(full))
                {
                    normalized.Add(full);
                }
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // Invalid exclusion entries are ignored so real folders can still preview.
            }
        }

        return normalized;
    }

    private static bool IsExcluded(string directoryPath, IReadOnlyList<string> excludedRoots)
    {
        if (excludedRoots.Count == 0)
        {
            return false;
        }

        var normalized = directoryPath.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);

        foreach (var excluded in excludedRoots)
        {
            if (string.Equals(normalized, excluded, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A prefix only counts when a separator follows it: with C:\Photos excluded,
            // C:\Photos\Old is excluded but C:\PhotosOld is not.
            if (normalized.Length > excluded.Length
                && normalized.StartsWith(excluded, StringComparison.OrdinalIgnoreCase)
                && (normalized[excluded.Length] == Path.DirectorySeparatorChar
                    || normalized[excluded.Length] == Path.AltDirectorySeparatorChar))
            {
                return true;
            }
        }

        return false;
    }
}
