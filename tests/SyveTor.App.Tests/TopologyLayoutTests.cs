/*
 * Checks DisplayTopologyLayout, which scales the union of all screen bounds to fit the canvas
 * inside CanvasMargin, centres it and returns one slot per screen in input order. It also checks
 * the DIP anchor of the identify badge. The expected values below are traced by hand from the
 * pixel bounds.
 */
using SyveTor.App.Services;
using SyveTor.Core.Display;
using Xunit;

namespace SyveTor.App.Tests;

public sealed class TopologyLayoutTests
{
    private static ScreenInfo Screen(string key, int left, int top, int width, int height, uint dpi = 96) => new()
    {
        ScreenKey = key,
        DisplayIndex = 1,
        DeviceName = key,
        FriendlyName = key,
        Bounds = new PixelRect(left, top, width, height),
        WorkArea = new PixelRect(left, top, width, height),
        DpiX = dpi,
        DpiY = dpi,
    };

    [Fact]
    public void ComputeLayout_FitsSideBySideScreensCentredWithMargin_InTheOrderGiven()
    {
        var right = Screen("right", 1920, 0, 1920, 1080);
        var left = Screen("left", 0, 0, 1920, 1080);

        var slots = DisplayTopologyLayout.ComputeLayout([right, left], 640, 256);

        // 3840 x 1080 fits 616 x 232 by width: scale 616 / 3840.
        Assert.Equal(["right", "left"], slots.Select(s => s.Screen.ScreenKey));
        // The right screen starts 1920 px in, so 1920 x 616 / 3840 = 308, plus the margin of 12
        // (640 - 616 = 24 split in two) gives 320.
        Assert.Equal(320, slots[0].Left, 6);
        Assert.Equal(DisplayTopologyLayout.CanvasMargin, slots[1].Left, 6);
        Assert.All(slots, s => Assert.Equal(308, s.Width, 6));
        Assert.All(slots, s => Assert.Equal(16d / 9d, s.Width / s.Height, 6));
        // The height is 1080 x 616 / 3840 = 173.25, centred vertically in 256.
        Assert.All(slots, s => Assert.Equal((256 - s.Height) / 2, s.Top, 6));
    }

    [Fact]
    public void ComputeLayout_TallArrangementWithNegativeOrigin_IsLimitedByHeightAndStaysInside()
    {
        var portrait = Screen("portrait", -1080, -420, 1080, 1920);
        var main = Screen("main", 0, 0, 1920, 1080);

        var slots = DisplayTopologyLayout.ComputeLayout([main, portrait], 640, 256);

        // Union 3000 x 1920 fits 616 x 232 by height: scale 232 / 1920.
        var scale = 232d / 1920d;
        Assert.Equal(DisplayTopologyLayout.CanvasMargin, slots[1].Top, 6);
        Assert.Equal(420 * scale + DisplayTopologyLayout.CanvasMargin, slots[0].Top, 6);
        Assert.Equal(slots[1].Left + 1080 * scale, slots[0].Left, 6);
        // At this scale the union is 3000 x 232 / 1920 = 362.5 wide, so equal left and right gaps
        // prove horizontal centring.
        Assert.Equal(640 - (slots[0].Left + slots[0].Width), slots[1].Left, 6);
    }

    [Theory]
    [InlineData(3840, 0, 144u, 2596, 36)]
    [InlineData(-1920, -200, 96u, -1884, -164)]
    public void ComputeIdentifyBadgeAnchorDip_DividesPhysicalOriginByScaleThenAddsMargin(
        int left, int top, uint dpi, double expectedLeft, double expectedTop)
    {
        // At 144 dpi the scale is 1.5, so 3840 becomes 2560 and the 36 margin gives 2596; at 96
        // dpi the origin is unchanged, so -1920 + 36 = -1884.
        var (anchorLeft, anchorTop) = DisplayTopologyLayout.ComputeIdentifyBadgeAnchorDip(Screen("s", left, top, 1920, 1080, dpi), 36);

        Assert.Equal(expectedLeft, anchorLeft, 6);
        Assert.Equal(expectedTop, anchorTop, 6);
    }
}
