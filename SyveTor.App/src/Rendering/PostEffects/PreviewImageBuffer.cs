/*
 * Holds a caller-supplied BGRA32 pixel array with its size, whether it is a generated sample, and
 * an optional source path. The constructor requires a non-null array, positive dimensions and at
 * least width*height*4 bytes.
 */
using System;

namespace SyveTor.App.Rendering.PostEffects;

/// <summary>
/// CPU BGRA32 image buffer used by the detail-only preview renderer.
/// </summary>
public sealed class PreviewImageBuffer
{
    public PreviewImageBuffer(byte[] pixels, int width, int height, bool isSampleImage, string? sourcePath = null)
    {
        ArgumentNullException.ThrowIfNull(pixels);

        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Preview image dimensions must be positive.");

        if (pixels.Length < width * height * 4)
            throw new ArgumentException("Pixel buffer is smaller than width * height * 4 bytes.", nameof(pixels));

        // The array is stored by reference, so later writes to it by the caller show through this
        // buffer.
        Pixels = pixels;
        Width = width;
        Height = height;
        IsSampleImage = isSampleImage;
        SourcePath = sourcePath;
    }

    public byte[] Pixels { get; }
    public int Width { get; }
    public int Height { get; }
    public bool IsSampleImage { get; }
    public string? SourcePath { get; }
}
