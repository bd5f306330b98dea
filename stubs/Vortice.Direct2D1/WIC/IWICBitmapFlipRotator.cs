// Stand-in for the WIC part of the Vortice.Direct2D1 package (not available from the package feed).
// The image work is handed to SixLabors.ImageSharp; only the members SyveTor calls exist.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Vortice.WIC;

public sealed class IWICBitmapFlipRotator : IWICBitmapSource
{
    private IWICBitmapSource? _source;
    private BitmapTransformOptions _options;

    internal IWICBitmapFlipRotator()
    {
    }

    public void Initialize(IWICBitmapSource source, BitmapTransformOptions options)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
        _options = options;
    }

    public override void GetSize(out int width, out int height)
    {
        SourceOrThrow().GetSize(out width, out height);
        if (((int)_options & 1) != 0)
        {
            (width, height) = (height, width);
        }
    }

    internal override Image<Rgba32> Render()
    {
        Image<Rgba32> image = SourceOrThrow().Render();
        var rotate = (RotateMode)(((int)_options & 3) * 90);
        FlipMode flip = (_options & BitmapTransformOptions.FlipHorizontal) != 0 ? FlipMode.Horizontal : FlipMode.None;
        image.Mutate(context =>
        {
            // The flips first, then the rotation.
            if (flip != FlipMode.None)
            {
                context.Flip(flip);
            }

            if ((_options & BitmapTransformOptions.FlipVertical) != 0)
            {
                context.Flip(FlipMode.Vertical);
            }

            context.Rotate(rotate);
        });
        return image;
    }

    private IWICBitmapSource SourceOrThrow()
        => _source ?? throw new InvalidOperationException("The flip-rotator is not initialized.");
}
