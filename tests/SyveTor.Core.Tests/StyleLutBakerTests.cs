/*
 * Checks the RGBA bytes baked from a neutral recipe and that both bake and cube export reject
 * sizes just outside MinSize and MaxSize.
 */
using SyveTor.Core.Styles;
using Xunit;

namespace SyveTor.Core.Tests;

public sealed class StyleLutBakerTests
{
    [Fact]
    public void BakeRgbaBytes_NeutralRecipe_IsIdentity_RedFastest()
    {
        var bytes = StyleLutBaker.BakeRgbaBytes(new ColorStyleRecipe(), 2);

        // Size 2 gives 2^3 = 8 entries of four bytes. Red varies fastest, then green, then blue,
        // and alpha stays 255; the second entry (r=1, g=0, b=0) is 255, 0, 0, 255.
        byte[] expected =
        [
            0, 0, 0, 255, 255, 0, 0, 255, 0, 255, 0, 255, 255, 255, 0, 255,
            0, 0, 255, 255, 255, 0, 255, 255, 0, 255, 255, 255, 255, 255, 255, 255,
        ];
        Assert.Equal(expected, bytes);
    }

    [Theory]
    [InlineData(StyleLutBaker.MinSize - 1)]
    [InlineData(StyleLutBaker.MaxSize + 1)]
    public void SizeOutside2To65_Throws(int size)
    {
        var recipe = new ColorStyleRecipe();

        Assert.Throws<ArgumentOutOfRangeException>(() => StyleLutBaker.BakeRgbaBytes(recipe, size));
        Assert.Throws<ArgumentOutOfRangeException>(() => StyleLutBaker.ExportToCubeText(recipe, size));
    }
}
