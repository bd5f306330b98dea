namespace SyveTor.Core.Config;

public static partial class PathSecurityValidator
{
    /// <summary>
    /// Checks shared by every validator: the path must be non-blank, free of invalid characters,
    /// fully qualified, not a device path and without ".." segments. On success the full path is
    /// returned without trailing separators (drive roots keep theirs).
    /// </summary>
    private static PathValidationResult ValidateCommonPath(string? rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return PathValidationResult.Invalid("Path is empty.");
        }

        string path = rawPath.Trim();

        if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            return PathValidationResult.Invalid("Path contains invalid characters.");
        }

        if (path.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            path.StartsWith(@"\\.\", StringComparison.Ordinal) ||
            path.StartsWith("//?/", StringComparison.Ordinal) ||
            path.StartsWith("//./", StringComparison.Ordinal))
        {
            return PathValidationResult.Invalid("Device paths are not allowed.");
        }

        if (!Path.IsPathFullyQualified(path))
        {
            return PathValidationResult.Invalid("Path must be absolute.");
        }

        foreach (string segment in path.Split(PathSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == "..")
            {
                return PathValidationResult.Invalid("Relative path segments are not allowed.");
            }
        }

        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return PathValidationResult.Invalid("Path is not valid.");
        }

        return PathValidationResult.Valid(NormalizeTrailingSeparator(fullPath));
    }
}
