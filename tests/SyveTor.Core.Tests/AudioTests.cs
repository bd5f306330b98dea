/*
 * Covers the audio side: AudioFolderScanner under a LicenseManager with null store and online
 * providers, MusicPlaylistQueue ordering with a fixed seed, and AudioTrackMetadataReader on a real
 * WAV file tagged through TagLib. Touch creates one-byte files, with any folders they need, below
 * a temp folder that Dispose deletes.
 */
using SyveTor.Core.Audio;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;
using Xunit;

namespace SyveTor.Core.Tests;

public sealed class AudioTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("syvetor-audio-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Touch(params string[] parts)
    {
        string path = Path.Combine([_dir, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, [0]);
        return path;
    }

    [Fact]
    public void Scan_AsFreeUser_ReadsOneFolder_AndSkipsFlacAndOgg()
    {
        string a = Touch("first", "a.mp3");
        string b = Touch("first", "b.WAV");
        string e = Touch("first", "sub", "e.m4a");
        Touch("first", "c.flac");
        Touch("first", "d.ogg");
        Touch("first", "cover.jpg");
        Touch("second", "x.mp3");
        using var license = new LicenseManager(
            new StaticMachineFingerprintProvider("test-device"),
            NullStoreLicenseProvider.Instance,
            NullOnlineActivationClient.Instance,
            Path.Combine(_dir, "licence"));

        // The missing folder costs nothing; the first existing folder is scanned along with its
        // subfolder, and the second is skipped under the folder limit, counted once.
        var result = new AudioFolderScanner().ScanFolders(
            [
                new FolderSource { Path = Path.Combine(_dir, "missing") },
                new FolderSource { Path = Path.Combine(_dir, "first") },
                new FolderSource { Path = Path.Combine(_dir, "second") },
            ],
            license);

        // The two Pro formats (flac, ogg) are counted; cover.jpg is ignored without being counted.
        Assert.Equal([a, b, e], result.TrackPaths);
        Assert.Equal((2, 1), (result.SkippedProFormatCount, result.SkippedFolderLimitCount));
    }

    [Fact]
    public void Queue_FollowsSequentialRepeatOneAndShuffleOrders()
    {
        string[] tracks = ["c.mp3", "a.mp3", "b.mp3"];
        var queue = new MusicPlaylistQueue(randomSeed: 7);

        queue.SetTracks(tracks, MusicPlayOrder.Sequential);
        // Sequential wraps from the last track back to the first, and MovePrevious from the first
        // track wraps to the last.
        Assert.Equal(["c.mp3", "a.mp3", "b.mp3", "c.mp3"], Enumerable.Range(0, 4).Select(_ => queue.MoveNext()));
        Assert.Equal("b.mp3", queue.MovePrevious());

        queue.SetPlayOrder(MusicPlayOrder.RepeatOne);
        // RepeatOne repeats the current track on automatic advances, but a user-initiated next
        // moves on.
        Assert.Equal(["b.mp3", "b.mp3", "c.mp3"], new List<string?> { queue.MoveNext(), queue.MoveNext(), queue.MoveNext(userInitiated: true) });

        var shuffled = new MusicPlaylistQueue(randomSeed: 7);
        shuffled.SetTracks(tracks, MusicPlayOrder.Shuffle);
        // Thirty draws form ten passes of three; each pass must hold every track once, and no pass
        // may begin with the track that ended the one before.
        var passes = Enumerable.Range(0, 30).Select(_ => shuffled.MoveNext()!).Chunk(3).ToList();
        Assert.All(passes, pass => Assert.Equal(tracks.Order(), pass.Order()));
        Assert.All(passes.Zip(passes.Skip(1)), p => Assert.NotEqual(p.First[^1], p.Second[0]));
    }

    [Fact]
    public void ReadMetadata_ReadsTagsAndDuration_AndFallsBackToTheFileName()
    {
        // Two seconds at 8000 samples of 2 bytes each gives 32000 data bytes.
        string wav = WriteSilentWav(Path.Combine(_dir, "tone.wav"), seconds: 2);
        using (var file = TagLib.File.Create(wav))
        {
            TagLib.Tag tag = file.GetTag(TagLib.TagTypes.Id3v2, create: true);
            tag.Title = " Tone ";
            tag.AlbumArtists = ["Studio"];
            tag.Album = "Tests";
            file.Save();
        }

        var track = AudioTrackMetadataReader.ReadMetadata(wav);
        var missing = AudioTrackMetadataReader.ReadMetadata(Path.Combine(_dir, "gone.mp3"));

        // The title is trimmed, the album artist fills Artist, and the label joins title and
        // artist with a dash.
        Assert.Equal(("Tone", "Studio", "Tests", "Tone — Studio"), (track.Title, track.Artist, track.Album, track.DisplayLabel));
        Assert.Equal(2.0, track.Duration!.Value.TotalSeconds, precision: 1);
        // A missing file yields its name without extension as the title and null for the rest.
        Assert.Equal(("gone", null, null), (missing.Title, missing.Artist, missing.Duration));
    }

    /// <summary>
    /// 8 kHz, mono, 16-bit PCM.
    /// </summary>
    private static string WriteSilentWav(string path, int seconds)
    {
        const int sampleRate = 8000;
        int dataBytes = sampleRate * 2 * seconds;
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        // The RIFF size is the file length minus 8: the 36 header bytes after this field plus
        // 32000 data bytes for two seconds.
        writer.Write(36 + dataBytes);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        // A byte rate of 16000 and a block align of 2 follow from one channel of 2-byte samples.
        writer.Write(sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(dataBytes);
        writer.Write(new byte[dataBytes]);
        return path;
    }
}
