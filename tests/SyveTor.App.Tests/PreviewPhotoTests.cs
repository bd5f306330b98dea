/*
 * Checks the preview photo helpers against a throwaway folder tree. The sampler must return only
 * supported image files from enabled folders, honour excluded folders and follow the subdirectory
 * switch. The sequence helper must order paths by play order. The constructor builds the tree,
 * each test reads it through a ScreenConfig built by Config, and Dispose removes it.
 */
using SyveTor.App.Services;
using SyveTor.Core.Config.Models;
using Xunit;

namespace SyveTor.App.Tests;

public sealed class PreviewPhotoTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "syvetor-preview-" + Guid.NewGuid().ToString("N"));

    public PreviewPhotoTests()
    {
        // One byte per file is enough because only names and extensions matter; notes.txt is the
        // unsupported type and skip/d.jpg sits in the excluded folder.
        foreach (var file in new[] { "a.jpg", "b.PNG", "notes.txt", Path.Combine("sub", "c.webp"), Path.Combine("skip", "d.jpg") })
        {
            var path = Path.Combine(_root, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, [0]);
        }
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private ScreenConfig Config(bool includeSubdirectories) => new()
    {
        Folders = [new FolderSource { Path = _root, IncludeSubdirectories = includeSubdirectories }],
        ExcludedFolders = [Path.Combine(_root, "skip") + Path.DirectorySeparatorChar],
    };

    /// <summary>
    /// Relative names with forward slashes keep the expected values the same on every platform.
    /// </summary>
    private string Name(string path) => Path.GetRelativePath(_root, path).Replace(Path.DirectorySeparatorChar, '/');

    [Theory]
    [InlineData(true, new[] { "a.jpg", "b.PNG", "sub/c.webp" })]
    [InlineData(false, new[] { "a.jpg", "b.PNG" })]
    public void SampleRandomPhotos_TakesSupportedImagesOnly_SkippingExcludedFolders(bool includeSubdirectories, string[] expected)
    {
        var sampled = PreviewPhotoSampler.SampleRandomPhotos(Config(includeSubdirectories), count: 10);

        // Sampling is random, so results are sorted ordinally before comparing; count 10 exceeds
        // the three eligible files, so every eligible file must appear.
        Assert.Equal(expected, sampled.Select(Name).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void SampleRandomPhotos_ReturnsAtMostCountDistinctPaths_AndNothingForADisabledFolder()
    {
        var config = Config(includeSubdirectories: true);
        var two = PreviewPhotoSampler.SampleRandomPhotos(config, count: 2, random: new Random(3));
        config.Folders[0].IsEnabled = false;

        Assert.Equal(2, two.Distinct().Count());
        Assert.Empty(PreviewPhotoSampler.SampleRandomPhotos(config));
    }

    [Theory]
    [InlineData(PlayOrder.Sequential, new[] { "a", "b", "c" })]
    [InlineData(PlayOrder.Reverse, new[] { "c", "b", "a" })]
    public void OrderPaths_SortsByPlayOrder_AndDropsCaseDuplicatesAndBlanks(PlayOrder order, string[] expected)
    {
        // 'A' is dropped as a case duplicate of 'a' and the blank entry is removed before sorting.
        Assert.Equal(expected, PreviewPhotoSequence.OrderPaths(["b", "a", "A", " ", "c"], order));
    }
}
