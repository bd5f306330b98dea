using SyveTor.Core.Display;

namespace SyveTor.App.Services;

/// <summary>
/// Geometry of the display map in the settings window and of the identify badges.
/// </summary>
public static class DisplayTopologyLayout
{
    /// <summary>Free space kept between the canvas edge and the screens, in DIPs.</summary>
    public const double CanvasMargin = 12d;

    /// <summary>
    /// Fits the physical bounds of all screens into the canvas, keeping their arrangement and
    /// aspect ratio, centred, with <see cref="CanvasMargin"/> on every side. Returns one slot per
    /// screen, in the order given.
    /// </summary>
    public static IReadOnlyList<TopologyScreenSlot> ComputeLayout(
        IReadOnlyList<ScreenInfo> screens,
        double canvasWidth,
        double canvasHeight)
    {
        ArgumentNullException.ThrowIfNull(screens);
        if (screens.Count == 0)
        {
            return Array.Empty<TopologyScreenSlot>();
        }

        var minX = screens.Min(s => s.Bounds.Left);
        var minY = screens.Min(s => s.Bounds.Top);
        var maxX = screens.Max(s => s.Bounds.Left + s.Bounds.Width);
        var maxY = screens.Max(s => s.Bounds.Top + s.Bounds.Height);
        var unionWidth = Math.Max(1, maxX - minX);
        var unionHeight = Math.Max(1, maxY - minY);

        var availableWidth = Math.Max(0, canvasWidth - 2 * CanvasMargin);
        var availableHeight = Math.Max(0, canvasHeight - 2 * CanvasMargin);
        var scale = Math.Min(availableWidth / unionWidth, availableHeight / unionHeight);
        var offsetX = (canvasWidth - unionWidth * scale) / 2;
        var offsetY = (canvasHeight - unionHeight * scale) / 2;

        var slots = new TopologyScreenSlot[screens.Count];
        for (var i = 0; i < screens.Count; i++)
        {
            var bounds = screens[i].Bounds;
            slots[i] = new TopologyScreenSlot(
                screens[i],
                offsetX + (bounds.Left - minX) * scale,
                offsetY + (bounds.Top - minY) * scale,
                bounds.Width * scale,
                bounds.Height * scale);
        }

        return slots;
    }

    /// <summary>
    /// Top-left corner, in DIPs, of the identify badge on <paramref name="screen"/>:
    /// <paramref name="marginDip"/> in from the screen's top-left corner. Physical pixels are
    /// divided by the screen's scale factor.
    /// </summary>
    public static (double Left, double Top) ComputeIdentifyBadgeAnchorDip(ScreenInfo screen, double marginDip)
    {
        ArgumentNullException.ThrowIfNull(screen);
        var scale = screen.ScaleFactor;
        return (screen.Bounds.Left / scale + marginDip, screen.Bounds.Top / scale + marginDip);
    }
}
