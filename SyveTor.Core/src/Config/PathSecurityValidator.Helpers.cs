/*
 * Private helpers that decide whether a normalized path lies in a protected location, and that
 * compute those locations. IsInsideCriticalOsDirectory tests the path against the lazily built
 * list of well-known OS folders. It also tests the path against fixed folder names under the
 * path's own volume root. Both tests use IsSameOrSubdirectory, a case-insensitive prefix test.
 * NormalizeTrailingSeparator gives each computed directory a single form so that equality and
 * prefix comparisons line up.
 */
namespace SyveTor.Core.Config;

public static partial class PathSecurityValidator
{
    private static bool IsInsideCriticalOsDirectory(string normalizedPath)
    {
        foreach (string criticalDirectory in CriticalSystemDirectories.Value)
        {
            if (IsSameOrSubdirectory(normalizedPath, criticalDirectory))
            {
                return true;
            }
        }

        // Blocked names are checked under the candidate's own drive, so D:\Boot\x is refused just
        // as C:\Boot\x is.
        string? volumeRoot = Path.GetPathRoot(normalizedPath);
        if (!string.IsNullOrEmpty(volumeRoot))
        {
            foreach (string blockedSubdirectory in BlockedRootSubdirectories)
            {
                string blockedPath = NormalizeTrailingSeparator(
                    Path.Combine(volumeRoot, blockedSubdirectory));

                if (IsSameOrSubdirectory(normalizedPath, blockedPath))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool IsSameOrSubdirectory(string candidatePath, string baseDirectory)
    {
        if (string.Equals(candidatePath, baseDirectory, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Appending the separator stops a sibling with a longer name from matching. C:\WindowsApps
        // does not start with C:\Windows\, so it is not treated as inside C:\Windows.
        string normalizedBase = baseDirectory.EndsWith(Path.DirectorySeparatorChar)
            ? baseDirectory
            : baseDirectory + Path.DirectorySeparatorChar;

        return candidatePath.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeTrailingSeparator(string fullPath)
    {
        string? root = Path.GetPathRoot(fullPath);

        // A bare root keeps its separator, because trimming C:\ would give C:, which names the
        // current directory on that drive. Other paths lose their trailing separators, so
        // C:\Photos\ becomes C:\Photos.
        if (!string.IsNullOrEmpty(root) &&
            string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase))
        {
            return root;
        }

        return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static IReadOnlyList<string> BuildCriticalSystemDirectories()
    {
        // The set drops duplicates when two special folders resolve to the same place. Folders the
        // OS reports as empty are skipped.
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);

        Environment.SpecialFolder[] specialFolders =
        [
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.System,
            Environment.SpecialFolder.SystemX86,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonProgramFiles,
            Environment.SpecialFolder.CommonProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData,
        ];

        foreach (Environment.SpecialFolder specialFolder in specialFolders)
        {
            string path = Environment.GetFolderPath(specialFolder);

            if (!string.IsNullOrWhiteSpace(path))
            {
                paths.Add(NormalizeTrailingSeparator(Path.GetFullPath(path)));
            }
        }

        return paths.ToArray();
    }

    private static string? ResolveSystemDriveRoot()
    {
        string path = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Returns the root of the Windows folder, so C:\Windows gives C:\. It returns null when
        // that folder cannot be resolved.
        return Path.GetPathRoot(Path.GetFullPath(path));
    }

    private static string? ResolveUsersRootDirectory()
    {
        string profilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        if (string.IsNullOrWhiteSpace(profilePath))
        {
            return null;
        }

        // UserProfile points at the per-user folder, not the top-level Users directory.
        // On a standard Windows profile layout <drive>:\Users\<name>, its parent is the
        // Users container that must never be selected wholesale as a media source.
        DirectoryInfo? parent = Directory.GetParent(Path.GetFullPath(profilePath));

        return parent is null ? null : NormalizeTrailingSeparator(parent.FullName);
    }
}
