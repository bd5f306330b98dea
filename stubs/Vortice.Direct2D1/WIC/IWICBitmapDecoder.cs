// Stand-in for the WIC part of the Vortice.Direct2D1 package (not available from the package feed).
// The image work is handed to SixLabors.ImageSharp; only the members SyveTor calls exist.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Vortice.WIC;

public sealed class IWICBitmapDecoder : IDisposable
{
    private readonly string? _fileName;
    private readonly byte[]? _data;
    private readonly IImageInfo _info;

    /// <summary>
    /// Only the header and metadata are read here, as WIC does; pixels are decoded by CopyPixels.
    /// </summary>
    internal IWICBitmapDecoder(string? fileName, byte[]? data)
    {
        _fileName = fileName;
        _data = data;
        _info = (fileName is not null ? Image.Identify(fileName) : Image.Identify(data!))
            ?? throw new NotSupportedException("No decoder was found for this image format.");
    }

    public IWICBitmapFrameDecode GetFrame(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(index, 0);
        return new IWICBitmapFrameDecode(_info, Load);
    }

    private Image<Rgba32> Load()
        => _fileName is not null ? Image.Load<Rgba32>(_fileName) : Image.Load<Rgba32>(_data!);

    public void Dispose()
    {
    }
}
