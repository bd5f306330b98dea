// Stand-in for the WIC part of the Vortice.Direct2D1 package (not available from the package feed).
// The image work is handed to SixLabors.ImageSharp; only the members SyveTor calls exist.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors.Transforms;

namespace Vortice.WIC;

public sealed class IWICBitmapScaler : IWICBitmapSource
{
    private IWICBitmapSource? _source;
    private int _width;
    private int _height;

    internal IWICBitmapScaler()
    {
    }

    public void Initialize(IWICBitmapSource source, int width, int height, BitmapInterpolationMode mode)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        _source = source;
        _width = width;
        _height = height;
    }

    public override void GetSize(out int width, out int height)
    {
        _ = SourceOrThrow();
        width = _width;
        height = _height;
    }

    internal override Image<Rgba32> Render()
    {
        Image<Rgba32> image = SourceOrThrow().Render();
        // Fant, the only mode SyveTor asks for, averages the covered pixels like a box filter.
        image.Mutate(context => context.Resize(_width, _height, KnownResamplers.Box));
        return image;
    }

    private IWICBitmapSource SourceOrThrow()
        => _source ?? throw new InvalidOperationException("The scaler is not initialized.");
}
