/*
 * Covers the local photo pipeline with images generated on the fly by WriteImage. Tests cover
 * folder scanning with EXIF-aware orientation filtering and exclusions, the folder watcher across
 * a stop and restart, and PhotoQueue ordering with prefetch decoding. They also check how
 * WicImageLoader reports files that are not images. WriteImage is internal so OnlineGalleryTests
 * can reuse it for the images the gallery server serves.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using SyveTor.Core.Media;
using Xunit;

namespace SyveTor.Core.Tests;

public sealed class MediaTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("syvetor-media-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Writes a real image (format from the extension): left half orange, right half blue, with the
    /// given EXIF orientation when not 1.
    /// </summary>
    internal static string WriteImage(string path, int width, int height, ushort orientation = 1, byte alpha = 255)
    {
        using var image = new Image<Rgba32>(width, height);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // With two coloured halves, a rotation shows up as where each colour ends up after
                // decoding. For example, a 40-pixel-wide image is orange for x 0–19 and blue for x
                // 20–39.
                image[x, y] = x < width / 2 ? new Rgba32(200, 100, 50, alpha) : new Rgba32(0, 0, 255, alpha);
            }
        }

        // Orientation 1 writes no EXIF profile at all. A value of 6 marks the stored pixels as
        // needing a quarter turn clockwise for display.
        if (orientation != 1)
        {
            image.Metadata.ExifProfile = new ExifProfile();
            image.Metadata.ExifProfile.SetValue(ExifTag.Orientation, orientation);
        }

        // ImageSharp chooses the encoder from the extension. Because JPEG stores no alpha, the
        // alpha argument only matters for PNG output.
        image.Save(path);
        return path;
    }

    /// <summary>
    /// Every option set scans the temporary folder with subfolders for a portrait monitor, and
    /// skips the given excluded folders.
    /// </summary>
    private PhotoScanOptions Options(OrientationMatchMode match, params string[] excluded) => new()
    {
        Folders = [new FolderSource { Path = _dir, IncludeSubdirectories = true }],
        ExcludedFolders = excluded,
        OrientationMatch = match,
        MonitorOrientation = DisplayOrientation.Portrait,
    };

    [Fact]
    public async Task LocalScan_KeepsImagesMatchingThePortraitScreen_AfterExifRotation()
    {
        // wide.jpg is landscape and must be filtered out. turned.jpg is stored 40x20 but displays
        // 20x40, so it is kept.
        WriteImage(Path.Combine(_dir, "wide.jpg"), 40, 20);
        WriteImage(Path.Combine(_dir, "turned.jpg"), 40, 20, orientation: 6);
        WriteImage(Path.Combine(_dir, "tall.png"), 20, 40);
        // The text file and the portrait image in the excluded folder must both be missing from
        // the results.
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "not a photo");
        string excluded = Directory.CreateDirectory(Path.Combine(_dir, "excluded")).FullName;
        WriteImage(Path.Combine(excluded, "hidden.png"), 20, 40);
        using var loader = new WicImageLoader();
        var provider = new LocalFolderProvider(loader);

        var matched = await provider.ScanAllAsync(Options(OrientationMatchMode.AutoMatch, excluded));
        var any = await provider.ScanAllAsync(Options(OrientationMatchMode.Any, excluded));

        Assert.Equal(["tall.png", "turned.jpg"], matched.Select(p => p.FileName).Order());
        var turned = Assert.Single(matched, p => p.FileName == "turned.jpg").Metadata!;
        // The metadata keeps the stored size (40x20) and the displayed size after rotation
        // (20x40).
        Assert.Equal((ExifOrientation.Rotate90, 40, 20, 20, 40), (turned.Orientation, turned.RawWidth, turned.RawHeight, turned.Width, turned.Height));
        Assert.Equal(3, any.Count);
        // In Any mode the three images are returned without metadata, so no orientation probing is
        // done.
        Assert.All(any, p => Assert.Null(p.Metadata));
    }

    [Fact]
    public async Task Watcher_ReportsNewFiles_AfterStart_AndAgainAfterStopAndStart()
    {
        using var loader = new WicImageLoader();
        using var watcher = new LocalFolderProvider(loader).CreateWatcher(Options(OrientationMatchMode.Any), TimeSpan.FromMilliseconds(50));
        var seen = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // The handler may run off the test thread, so the names go into a ConcurrentQueue.
        watcher.ChangesDetected += (_, batch) => { foreach (var item in batch.AddedOrUpdated) seen.Enqueue(item.FileName); };

        watcher.Start();
        Assert.True(watcher.IsRunning);
        Assert.Equal([_dir], watcher.WatchedRootPaths);
        WriteImage(Path.Combine(_dir, "first.png"), 8, 8);
        Assert.True(await WaitUntil(() => seen.Contains("first.png")));

        // A Stop followed by Start must watch again, which the second file confirms.
        watcher.Stop();
        watcher.Start();
        WriteImage(Path.Combine(_dir, "second.png"), 8, 8);
        Assert.True(await WaitUntil(() => seen.Contains("second.png")));
    }

    [Fact]
    public async Task Queue_PlaysInPathOrder_AndPrefetchesTheNextPhotoUprightDownscaledAndPremultiplied()
    {
        var paths = new[]
        {
            WriteImage(Path.Combine(_dir, "c.png"), 8, 8),
            WriteImage(Path.Combine(_dir, "a.png"), 8, 8),
            WriteImage(Path.Combine(_dir, "b.png"), 40, 20, orientation: 6, alpha: 128),
        };
        using var loader = new WicImageLoader();
        using var queue = new PhotoQueue(PlayOrder.Sequential, loader);
        // The files are added in the order c, a, b, but Sequential plays them sorted by path.
        queue.AddItems(paths.Select(p => new PhotoItem { FilePath = p }));

        Assert.Equal("a.png", queue.MoveNext()!.FileName);
        // After a.png, the next photo is b.png. Prefetch decodes it with its longest side limited
        // to 20 pixels, and TryTakePreloaded returns that decoded copy.
        Assert.True(await queue.PrefetchNextAsync(maxDimension: 20));
        string next = queue.PeekNext()!.FilePath;
        using DecodedImage image = queue.TryTakePreloaded(next, maxDimension: 20)!;

        // After b and c, the queue wraps back to a.png.
        Assert.Equal(["b.png", "c.png", "a.png"], [queue.MoveNext()!.FileName, queue.MoveNext()!.FileName, queue.MoveNext()!.FileName]);
        // Stored 40x20 and turned a quarter clockwise: shown 20x40, scaled to 10x20, the stored left
        // (orange) half on top. Orange (200,100,50) at alpha 128 premultiplies to B,G,R = 25,50,100.
        Assert.Equal((10, 20, 20, 40, true), (image.Width, image.Height, image.Metadata.Width, image.Metadata.Height, image.WasDownscaled));
        // Pixels are 4 bytes in B,G,R,A order, so byte offset 20 is column 5 of the 10-pixel row.
        // Row 2 lies in the orange top half. Row 17 lies in the blue bottom half, where blue
        // (0,0,255) at alpha 128 premultiplies to B,G,R = 128,0,0.
        Assert.Equal(new byte[] { 25, 50, 100, 128 }, image.PixelSpan.Slice((2 * image.Stride) + 20, 4).ToArray());
        Assert.Equal(new byte[] { 128, 0, 0, 128 }, image.PixelSpan.Slice((17 * image.Stride) + 20, 4).ToArray());
    }

    [Fact]
    public void Loader_ReportsUnreadableFiles_AsNullOrDecodeError()
    {
        string broken = Path.Combine(_dir, "broken.jpg");
        File.WriteAllText(broken, "not an image");
        using var loader = new WicImageLoader();

        // The Try methods return null for a file that is not an image, while Decode throws an
        // ImageDecodeException that names the file.
        Assert.Null(loader.TryProbeMetadata(broken));
        Assert.Null(loader.TryDecode(broken));
        Assert.Equal(broken, Assert.Throws<ImageDecodeException>(() => loader.Decode(broken)).FilePath);
    }

    /// <summary>
    /// Polls every 50 ms for up to 200 tries, about 10 seconds, then checks once more, so a late
    /// event still counts.
    /// </summary>
    private static async Task<bool> WaitUntil(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay(50);
        }

        return condition();
    }
}
