// Stand-in for the WIC part of the Vortice.Direct2D1 package (not available from the package feed).
// The image work is handed to SixLabors.ImageSharp; only the members SyveTor calls exist.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Vortice.WIC;

/// <summary>
/// Pixels come out as stored in the file: the EXIF orientation is reported through the metadata
/// but not applied.
/// </summary>
public sealed class IWICBitmapFrameDecode : IWICBitmapSource
{
    private readonly IImageInfo _info;
    private readonly Func<Image<Rgba32>> _load;

    internal IWICBitmapFrameDecode(IImageInfo info, Func<Image<Rgba32>> load)
    {
        _info = info;
        _load = load;
    }

    public IWICMetadataQueryReader MetadataQueryReader => new(_info.Metadata.ExifProfile);

    public override void GetSize(out int width, out int height)
    {
        width = _info.Width;
        height = _info.Height;
    }

    internal override Image<Rgba32> Render() => _load();
}
