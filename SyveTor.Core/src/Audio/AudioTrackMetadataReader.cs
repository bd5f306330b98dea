/*
 * Builds an AudioTrack from a file's TagLib tags. It uses the file name as the title whenever the
 * file is missing, cannot be parsed, or has no title tag.
 */
using TagLib;

namespace SyveTor.Core.Audio;

/// <summary>
/// Best-effort metadata extraction for the wizard track list (title / artist / duration).
/// </summary>
public static class AudioTrackMetadataReader
{
    public static AudioTrack ReadMetadata(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        var fileName = Path.GetFileNameWithoutExtension(filePath);
        // A name that is only an extension, such as ".mp3", has no stem, so the whole name is
        // used.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = Path.GetFileName(filePath);
        }

        try
        {
            if (!System.IO.File.Exists(filePath))
            {
                return new AudioTrack(filePath, fileName);
            }

            using var tagFile = TagLib.File.Create(filePath);
            var title = tagFile.Tag?.Title?.Trim();
            var artist = tagFile.Tag?.FirstPerformer?.Trim();
            // The album artist stands in when the performer is blank; blank results become null.
            if (string.IsNullOrWhiteSpace(artist))
            {
                artist = tagFile.Tag?.FirstAlbumArtist?.Trim();
            }

            var album = tagFile.Tag?.Album?.Trim();

            // A zero or negative duration is reported as unknown (null).
            var duration = tagFile.Properties?.Duration is { TotalSeconds: > 0 } span
                ? span
                : (TimeSpan?)null;

            return new AudioTrack(
                filePath,
                string.IsNullOrWhiteSpace(title) ? fileName : title,
                string.IsNullOrWhiteSpace(artist) ? null : artist,
                string.IsNullOrWhiteSpace(album) ? null : album,
                duration);
        }
        catch
        {
            return new AudioTrack(filePath, fileName);
        }
    }
}
