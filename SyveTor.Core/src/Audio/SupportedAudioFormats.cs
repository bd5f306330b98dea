/*
 * Classifies audio files by extension into a free set and a pro-only set, and uses their union to
 * decide what counts as playable. Every lookup ignores case.
 */
namespace SyveTor.Core.Audio;

public static class SupportedAudioFormats
{
    private static readonly HashSet<string> FreeExtensionsSet = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3",
        ".wav",
        ".m4a",
        ".aac",
        ".wma",
    };

    private static readonly HashSet<string> ProExtensionsSet = new(StringComparer.OrdinalIgnoreCase)
    {
        ".flac",
        ".ogg",
    };

    /// <summary>
    /// Union of both sets, backing IsSupportedPath and AllExtensions.
    /// </summary>
    private static readonly HashSet<string> AllExtensionsSet = new(
        FreeExtensionsSet.Concat(ProExtensionsSet),
        StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyCollection<string> FreeExtensions => FreeExtensionsSet;

    public static IReadOnlyCollection<string> ProExtensions => ProExtensionsSet;

    public static IReadOnlyCollection<string> AllExtensions => AllExtensionsSet;

    /// <summary>
    /// Needs a path with a dot; a bare "mp3" has no extension and returns false, unlike the format
    /// checks below.
    /// </summary>
    public static bool IsSupportedPath(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        var extension = Path.GetExtension(filePath.Trim());
        return !string.IsNullOrEmpty(extension) && AllExtensionsSet.Contains(extension);
    }

    public static bool IsFreeFormat(string? filePathOrExtension)
    {
        var extension = ExtractExtension(filePathOrExtension);
        return !string.IsNullOrEmpty(extension) && FreeExtensionsSet.Contains(extension);
    }

    public static bool IsProOnlyFormat(string? filePathOrExtension)
    {
        var extension = ExtractExtension(filePathOrExtension);
        return !string.IsNullOrEmpty(extension) && ProExtensionsSet.Contains(extension);
    }

    /// <summary>
    /// Accepts a path or a bare extension. "song.ogg" and ".ogg" both give ".ogg", while "FLAC" has
    /// no dot and becomes ".FLAC", which still matches case-insensitively.
    /// </summary>
    private static string ExtractExtension(string? filePathOrExtension)
    {
        if (string.IsNullOrWhiteSpace(filePathOrExtension))
        {
            return string.Empty;
        }

        var trimmed = filePathOrExtension.Trim();
        return trimmed.Contains('.', StringComparison.Ordinal)
            ? Path.GetExtension(trimmed)
            : "." + trimmed;
    }
}
