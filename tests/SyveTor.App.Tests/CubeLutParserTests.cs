/*
 * Tests CubeLutParser on three paths: parsing .cube text into a LUT with a title, a size and RGBA
 * bytes, loading a .cube file from disk, and generating the built-in presets. Malformed text must
 * throw FormatException, while file problems throw file-level exceptions.
 */
using SyveTor.App.Rendering.PostEffects;
using SyveTor.Core.Config.Models;
using Xunit;

namespace SyveTor.App.Tests;

public class CubeLutParserTests
{
    /// <summary>
    /// The eight rows of a size-2 cube, with red changing fastest. With DOMAIN_MAX 2, the value 2
    /// becomes byte 255; with the default domain the 2s are replaced by 1s in the file test.
    /// </summary>
    private const string Size2Rows = "0 0 0\n2 0 0\n0 2 0\n2 2 0\n0 0 2\n2 0 2\n0 2 2\n2 2 2\n";

    [Fact]
    public void Parse_ReadsTitleAndDomain_AndStoresRowsRedFastest()
    {
        var lut = CubeLutParser.Parse(new StringReader(
            "# comment\nTITLE \"Film\"\nLUT_3D_SIZE 2\nLUT_3D_INPUT_RANGE 0 1\nDOMAIN_MAX 2 2 2\n" + Size2Rows));

        Assert.Equal(("Film", 2), (lut.Title, lut.Size));
        // Row index 1 is (2,0,0), so bytes 4 to 7 are 255,0,0 with alpha 255. Row index 7 is
        // (2,2,2) and fills bytes 28 to 31.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, lut.RgbaBytes[4..8]);
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, lut.RgbaBytes[28..32]);
    }

    /// <summary>
    /// The cases are, in order: a 1D size, size 1, a non-numeric size, a data row before the size,
    /// a non-numeric value, too few rows, one row too many, and no size at all.
    /// </summary>
    [Theory]
    [InlineData("LUT_1D_SIZE 2\n")]
    [InlineData("LUT_3D_SIZE 1\n")]
    [InlineData("LUT_3D_SIZE x\n")]
    [InlineData("0 0 0\nLUT_3D_SIZE 2\n")]
    [InlineData("LUT_3D_SIZE 2\n0 0 zero\n")]
    [InlineData("LUT_3D_SIZE 2\n0 0 0\n")]
    [InlineData("LUT_3D_SIZE 2\n" + Size2Rows + "1 1 1\n")]
    [InlineData("TITLE \"x\"\n")]
    public void Parse_RejectsMalformedCubes(string text)
    {
        Assert.Throws<FormatException>(() => CubeLutParser.Parse(new StringReader(text)));
    }

    [Fact]
    public void LoadFromFile_RejectsMissingAndEmptyFiles_AndTitlesByFileName()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string path = Path.Combine(dir, "look.cube");
            Assert.Throws<FileNotFoundException>(() => CubeLutParser.LoadFromFile(path));
            File.WriteAllText(path, "");
            Assert.Throws<InvalidDataException>(() => CubeLutParser.LoadFromFile(path));
            // The text has no TITLE line, so the title falls back to the file name without its
            // extension.
            File.WriteAllText(path, "LUT_3D_SIZE 2\n" + Size2Rows.Replace('2', '1'));
            Assert.Equal("look", CubeLutParser.LoadFromFile(path).Title);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void GenerateBuiltIn_NoneIsIdentity_AndEveryPresetFillsTheCube()
    {
        // With None at size 2, the first two entries are black and then pure red, matching the
        // red-fastest order of parsed cubes.
        var identity = CubeLutParser.GenerateBuiltIn(ColorLutPreset.None, 2);
        Assert.Equal(new byte[] { 0, 0, 0, 255, 255, 0, 0, 255 }, identity.RgbaBytes[..8]);
        // Without a size, every preset is expected to produce 17×17×17 entries of 4 bytes each,
        // which is 19652 bytes.
        Assert.All(Enum.GetValues<ColorLutPreset>(), p =>
            Assert.Equal(17 * 17 * 17 * 4, CubeLutParser.GenerateBuiltIn(p).RgbaBytes.Length));
        // Size 66 is rejected with ArgumentOutOfRangeException, not with a format error.
        Assert.Throws<ArgumentOutOfRangeException>(() => CubeLutParser.GenerateBuiltIn(ColorLutPreset.None, 66));
    }
}
