// Stand-in for the WIC part of the Vortice.Direct2D1 package (not available from the package feed).
// The image work is handed to SixLabors.ImageSharp; only the members SyveTor calls exist.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Vortice.WIC;

/// <summary>
/// A node of the WIC pipeline. Each node renders its pixels on demand from its source, so nothing is
/// decoded until <see cref="CopyPixels"/> is called.
/// </summary>
public abstract class IWICBitmapSource : IDisposable
{
    public abstract void GetSize(out int width, out int height);

    /// <summary>
    /// Copies all rows top-down, four bytes per pixel in B, G, R, A order, premultiplied when the
    /// node converts to <see cref="PixelFormat.Format32bppPBGRA"/>.
    /// </summary>
    public void CopyPixels(int stride, Span<byte> buffer)
    {
        using Image<Rgba32> image = Render();
        int width = image.Width;
        int height = image.Height;
        if (stride < width * 4 || buffer.Length < (stride * (height - 1)) + (width * 4))
        {
            throw new ArgumentException("The buffer is too small for the bitmap.", nameof(buffer));
        }

        bool premultiply = IsPremultiplied;
        var pixels = new Rgba32[width * height];
        image.CopyPixelDataTo(pixels);
        for (int y = 0; y < height; y++)
        {
            Span<Rgba32> row = pixels.AsSpan(y * width, width);
            Span<byte> target = buffer.Slice(y * stride, width * 4);
            for (int x = 0; x < width; x++)
            {
                Rgba32 pixel = row[x];
                int a = pixel.A;
                int o = x * 4;
                if (premultiply && a != 255)
                {
                    target[o] = (byte)(((pixel.B * a) + 127) / 255);
                    target[o + 1] = (byte)(((pixel.G * a) + 127) / 255);
                    target[o + 2] = (byte)(((pixel.R * a) + 127) / 255);
                }
                else
                {
                    target[o] = pixel.B;
                    target[o + 1] = pixel.G;
                    target[o + 2] = pixel.R;
                }

                target[o + 3] = (byte)a;
            }
        }
    }

    internal virtual bool IsPremultiplied => false;

    /// <summary>
    /// Returns a new image that the caller disposes.
    /// </summary>
    internal abstract Image<Rgba32> Render();

    public virtual void Dispose()
    {
    }
}
