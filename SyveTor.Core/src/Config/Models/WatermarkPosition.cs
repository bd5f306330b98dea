namespace SyveTor.Core.Config.Models;

/// <summary>
/// Anchor of the watermark on the screen. Stored as a number, so the order stays fixed.
/// </summary>
public enum WatermarkPosition
{
    TopLeft = 0,
    TopCenter = 1,
    TopRight = 2,
    MiddleLeft = 3,
    Center = 4,
    MiddleRight = 5,
    BottomLeft = 6,
    BottomCenter = 7,
    BottomRight = 8,
}
