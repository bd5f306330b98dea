namespace SyveTor.Core.Media;

/// <summary>
/// Image file extensions the scanners and the watcher accept, compared ignoring case.
/// </summary>
public static class SupportedImageFormats
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".bmp",
        ".gif",
        ".webp",
        ".tif",
        ".tiff",
    };

    public static bool IsSupportedFile(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        return Extensions.Contains(Path.GetExtension(filePath));
    }
}
