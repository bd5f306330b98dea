/*
 * Converts raw EXIF orientation values into ExifOrientation and derives two things from them:
 * whether displayed width and height swap, and the WIC flip and rotate flags that bring the pixels
 * upright.
 */
using Vortice.WIC;

namespace SyveTor.Core.Media;

public static class ExifOrientationHelper
{
    /// <summary>
    /// Values outside the EXIF range 1 to 8, such as 0, become Normal instead of throwing.
    /// </summary>
    public static ExifOrientation FromRawValue(int rawValue)
        => rawValue is >= 1 and <= 8 ? (ExifOrientation)rawValue : ExifOrientation.Normal;

    /// <summary>
    /// These four orientations include a quarter turn, so the image's sides trade places.
    /// </summary>
    public static bool SwapsDimensions(this ExifOrientation orientation)
        => orientation is ExifOrientation.Transpose
            or ExifOrientation.Rotate90
            or ExifOrientation.Transverse
            or ExifOrientation.Rotate270;

    public static (int Width, int Height) ApplyToDimensions(
        this ExifOrientation orientation,
        int rawWidth,
        int rawHeight)
    {
        // For example, a raw 4000×3000 image with Rotate90 yields (3000, 4000).
        return orientation.SwapsDimensions()
            ? (rawHeight, rawWidth)
            : (rawWidth, rawHeight);
    }

    public static BitmapTransformOptions ToWicTransform(this ExifOrientation orientation)
    {
        return orientation switch
        {
            ExifOrientation.Normal => BitmapTransformOptions.Rotate0,
            ExifOrientation.FlipHorizontal => BitmapTransformOptions.FlipHorizontal,
            ExifOrientation.Rotate180 => BitmapTransformOptions.Rotate180,
            ExifOrientation.FlipVertical => BitmapTransformOptions.FlipVertical,
            ExifOrientation.Transpose => BitmapTransformOptions.Rotate270 | BitmapTransformOptions.FlipHorizontal,
            ExifOrientation.Rotate90 => BitmapTransformOptions.Rotate90,
            ExifOrientation.Transverse => BitmapTransformOptions.Rotate90 | BitmapTransformOptions.FlipHorizontal,
            ExifOrientation.Rotate270 => BitmapTransformOptions.Rotate270,
            _ => BitmapTransformOptions.Rotate0
        };
    }
}
