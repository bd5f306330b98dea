/*
 * Collects playable audio file paths from a list of configured folders and applies license limits
 * along the way. ScanFolders filters each folder entry: it must be enabled, non-blank, pass
 * PathSecurityValidator and exist. It then enforces the folder cap and hands each accepted root to
 * ScanDirectory. The visited-directory and seen-file sets are shared across all roots, so
 * overlapping folders contribute each directory and each file once. The result is sorted
 * case-insensitively by full path, so the order of folders in the input does not affect track
 * order.
 */
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;

namespace SyveTor.Core.Audio;

/// <summary>
/// The counts report what was left out: pro-only files skipped while unlicensed, and valid folders
/// skipped past the folder cap.
/// </summary>
public sealed record AudioScanResult(
    IReadOnlyList<string> TrackPaths,
    int SkippedProFormatCount,
    int SkippedFolderLimitCount
);

public sealed class AudioFolderScanner
{
    public AudioScanResult ScanFolders(
        IReadOnlyList<FolderSource> folders,
        LicenseManager? licenseManager = null,
        CancellationToken cancellationToken = default)
    {
        if (folders is null || folders.Count == 0)
        {
            return new AudioScanResult(Array.Empty<string>(), 0, 0);
        }

        // With no license manager, every feature counts as unlocked; an unlicensed caller gets a
        // cap of one folder.
        var isProMusic = licenseManager?.IsFeatureUnlocked(
            LicenseFeature.ProBackgroundMusic) ?? true;
        var maxFolders = isProMusic ? int.MaxValue : 1;

        var orderedTracks = new List<string>();
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visitedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var processedFolders = 0;
        var skippedProFormats = 0;
        var skippedFolderLimit = 0;

        foreach (var folder in folders)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (folder is null || !folder.IsEnabled)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(folder.Path))
            {
                continue;
            }

            var pathValidation = PathSecurityValidator.ValidatePhotoFolderPath(folder.Path);
            if (!pathValidation.IsValid)
            {
                continue;
            }

            var normalizedRoot = pathValidation.NormalizedPath!;
            if (!Directory.Exists(normalizedRoot))
            {
                continue;
            }

            // Only folders that passed every earlier check count toward the cap. With a cap of 1
            // and folders [missing, A, B], A is scanned and only B is counted as skipped.
            if (processedFolders >= maxFolders)
            {
                skippedFolderLimit++;
                continue;
            }

            processedFolders++;
            ScanDirectory(
                normalizedRoot,
                folder.IncludeSubdirectories,
                isProMusic,
                visitedDirs,
                seenFiles,
                orderedTracks,
                ref skippedProFormats,
                cancellationToken);
        }

        // Sorting replaces discovery order; for example, tracks from D:\b and C:\a come back with
        // C:\a first.
        orderedTracks.Sort(StringComparer.OrdinalIgnoreCase);
        return new AudioScanResult(orderedTracks, skippedProFormats, skippedFolderLimit);
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack. It silently skips any directory whose
    /// path, file list or subdirectory list cannot be read, and cancellation throws
    /// OperationCanceledException.
    /// </summary>
    private static void ScanDirectory(
        string rootPath,
        bool includeSubdirectories,
        bool isProMusic,
        HashSet<string> visitedDirs,
        HashSet<string> seenFiles,
        List<string> results,
        ref int skippedProFormats,
        CancellationToken cancellationToken)
    {
        var stack = new Stack<string>();
        stack.Push(rootPath);

        while (stack.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var current = stack.Pop();
            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(current);
            }
            catch
            {
                continue;
            }

            // Compares the resolved path, so a directory reached from two roots is read once.
            if (!visitedDirs.Add(fullPath))
            {
                continue;
            }

            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(fullPath);
            }
            catch
            {
                continue;
            }

            foreach (var filePath in files)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!SupportedAudioFormats.IsSupportedPath(filePath))
                {
                    continue;
                }

                // Each skipped pro-only file adds one to the count; because visitedDirs stops a
                // directory from being read twice, a file is not counted twice across overlapping
                // roots.
                if (!isProMusic && SupportedAudioFormats.IsProOnlyFormat(filePath))
                {
                    skippedProFormats++;
                    continue;
                }

                if (seenFiles.Add(filePath))
                {
                    results.Add(filePath);
                }
            }

            if (!includeSubdirectories)
            {
                continue;
            }

            IEnumerable<string> subDirs;
            try
            {
                subDirs = Directory.EnumerateDirectories(fullPath);
            }
            catch
            {
                continue;
            }

            foreach (var subDir in subDirs)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var attributes = File.GetAttributes(subDir);
                    // Reparse points such as junctions and symlinks are not followed, which keeps
                    // the walk from looping. A subdirectory whose attributes cannot be read is
                    // dropped.
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }

                    stack.Push(subDir);
                }
                catch
                {
                }
            }
        }
    }
}
