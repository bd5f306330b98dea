namespace SyveTor.Core.Media;

/// <summary>
/// EXIF Orientation tag (274) values: how the stored pixels must be turned to display upright.
/// </summary>
public enum ExifOrientation
{
    Normal = 1,
    FlipHorizontal = 2,
    Rotate180 = 3,
    FlipVertical = 4,
    Transpose = 5,
    Rotate90 = 6,
    Transverse = 7,
    Rotate270 = 8,
}
