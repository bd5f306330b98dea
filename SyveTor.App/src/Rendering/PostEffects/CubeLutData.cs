/*
 * Holds one validated 3D color lookup table as tightly packed RGBA bytes, four bytes per grid
 * point; the constructor rejects sizes outside 2..65 and byte arrays whose length does not match
 * the size.
 */
using System;

namespace SyveTor.App.Rendering.PostEffects;

public sealed class CubeLutData
{
    public const int MinSize = 2;
    public const int MaxSize = 65;
    public const int DefaultBuiltInSize = 17;

    public CubeLutData(string title, int size, byte[] rgbaBytes)
    {
        if (size < MinSize || size > MaxSize)
        {
            throw new ArgumentOutOfRangeException(
                nameof(size),
                $"3D LUT size must be between {MinSize} and {MaxSize}.");
        }

        ArgumentNullException.ThrowIfNull(rgbaBytes);

        // Four bytes per texel over a cubic grid, e.g. size 17 needs 17*17*17*4 = 19652 bytes.
        int expectedBytes = size * size * size * 4;
        if (rgbaBytes.Length != expectedBytes)
        {
            throw new ArgumentException(
                $"Expected {expectedBytes} RGBA bytes for a {size}^3 LUT, got {rgbaBytes.Length}.",
                nameof(rgbaBytes));
        }

        Title = title;
        Size = size;
        RgbaBytes = rgbaBytes;
    }

    public string Title { get; }
    public int Size { get; }
    public byte[] RgbaBytes { get; }

    /// <summary>
    /// Byte strides for uploading the array as a 3D texture: size 17 gives 68 bytes per row and
    /// 1156 bytes per slice.
    /// </summary>
    public int RowPitch => Size * 4;
    public int SlicePitch => Size * Size * 4;
}
