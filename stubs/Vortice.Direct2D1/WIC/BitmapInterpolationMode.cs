// Stand-in for the WIC part of the Vortice.Direct2D1 package (not available from the package feed).
// The image work is handed to SixLabors.ImageSharp; only the members SyveTor calls exist.
namespace Vortice.WIC;

public enum BitmapInterpolationMode
{
    Fant = 3,
}
