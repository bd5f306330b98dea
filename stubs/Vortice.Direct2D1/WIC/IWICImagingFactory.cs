// Stand-in for the WIC part of the Vortice.Direct2D1 package (not available from the package feed).
// The image work is handed to SixLabors.ImageSharp; only the members SyveTor calls exist.
namespace Vortice.WIC;

public sealed class IWICImagingFactory : IDisposable
{
    public IWICBitmapDecoder CreateDecoderFromFileName(
        string fileName,
        FileAccess desiredAccess = FileAccess.Read,
        DecodeOptions metadataOptions = DecodeOptions.CacheOnDemand)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        return new IWICBitmapDecoder(fileName, null);
    }

    /// <summary>
    /// The stream is read to its end here, so it may be disposed once the decoder exists.
    /// </summary>
    public IWICBitmapDecoder CreateDecoderFromStream(
        Stream stream,
        DecodeOptions metadataOptions = DecodeOptions.CacheOnDemand)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return new IWICBitmapDecoder(null, copy.ToArray());
    }

    public IWICBitmapFlipRotator CreateBitmapFlipRotator() => new();

    public IWICBitmapScaler CreateBitmapScaler() => new();

    public IWICFormatConverter CreateFormatConverter() => new();

    public void Dispose()
    {
    }
}
