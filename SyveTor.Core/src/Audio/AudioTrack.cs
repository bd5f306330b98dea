namespace SyveTor.Core.Audio;

/// <summary>
/// Metadata snapshot for a single playable audio track.
/// </summary>
public sealed record AudioTrack(
    string FilePath,
    string Title,
    string? Artist = null,
    string? Album = null,
    TimeSpan? Duration = null)
{
    /// <summary>
    /// Falls back to the title alone when the artist is missing or blank, e.g. "Song — Band" or
    /// "Song".
    /// </summary>
    public string DisplayLabel =>
        string.IsNullOrWhiteSpace(Artist) ? Title : $"{Title} — {Artist}";
}
