// Stand-in for the WIC part of the Vortice.Direct2D1 package (not available from the package feed).
// The image work is handed to SixLabors.ImageSharp; only the members SyveTor calls exist.
namespace Vortice.WIC;

/// <summary>
/// WIC pixel format GUIDs. CopyPixels writes four bytes per pixel in B, G, R, A order, with the
/// colour premultiplied by alpha.
/// </summary>
public static class PixelFormat
{
    public static readonly Guid Format32bppPBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc910");
}
