// Stand-in for the WIC part of the Vortice.Direct2D1 package (not available from the package feed).
// The image work is handed to SixLabors.ImageSharp; only the members SyveTor calls exist.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Vortice.WIC;

/// <summary>
/// Converts to <see cref="PixelFormat.Format32bppPBGRA"/>.
/// </summary>
public sealed class IWICFormatConverter : IWICBitmapSource
{
    private IWICBitmapSource? _source;

    internal IWICFormatConverter()
    {
    }

    public void Initialize(
        IWICBitmapSource source,
        Guid destinationFormat,
        BitmapDitherType dither,
        IWICPalette? palette,
        double alphaThresholdPercent,
        BitmapPaletteType paletteTranslate)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (destinationFormat != PixelFormat.Format32bppPBGRA)
        {
            throw new NotSupportedException("Only the 32bpp PBGRA conversion is available.");
        }

        _source = source;
    }

    internal override bool IsPremultiplied => true;

    public override void GetSize(out int width, out int height) => SourceOrThrow().GetSize(out width, out height);

    internal override Image<Rgba32> Render() => SourceOrThrow().Render();

    private IWICBitmapSource SourceOrThrow()
        => _source ?? throw new InvalidOperationException("The format converter is not initialized.");
}
