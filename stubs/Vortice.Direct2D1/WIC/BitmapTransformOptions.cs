// Stand-in for the WIC part of the Vortice.Direct2D1 package (not available from the package feed).
// The image work is handed to SixLabors.ImageSharp; only the members SyveTor calls exist.
namespace Vortice.WIC;

/// <summary>
/// Flip and rotation applied by <see cref="IWICBitmapFlipRotator"/> (WIC values). The flip is
/// done before the rotation.
/// </summary>
[Flags]
public enum BitmapTransformOptions
{
    Rotate0 = 0,
    Rotate90 = 1,
    Rotate180 = 2,
    Rotate270 = 3,
    FlipHorizontal = 8,
    FlipVertical = 16,
}
