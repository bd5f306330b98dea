// Stand-in for the WIC part of the Vortice.Direct2D1 package (not available from the package feed).
// The image work is handed to SixLabors.ImageSharp; only the members SyveTor calls exist.
namespace Vortice.WIC;

/// <summary>
/// Only <see cref="None"/> is used; the replacement never dithers.
/// </summary>
public enum BitmapDitherType
{
    None = 0,
}
