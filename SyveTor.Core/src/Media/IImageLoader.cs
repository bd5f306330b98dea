/*
 * Declares the image loading contract: probing metadata and decoding files, with synchronous, Try
 * and async forms and a cap on decoded size.
 */
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Media;

/// <summary>
/// Carries the file path or source name so callers can report which input failed.
/// </summary>
public sealed class ImageDecodeException : Exception
{
    public ImageDecodeException(string filePath, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }
}

public interface IImageLoader : IDisposable
{
    /// <summary>
    /// Probing reads metadata only and returns null rather than a decoded image.
    /// </summary>
    PhotoMetadata? TryProbeMetadata(string filePath);

    Task<PhotoMetadata?> TryProbeMetadataAsync(
        string filePath,
        CancellationToken cancellationToken = default);

    DecodedImage Decode(string filePath, int maxDimension = GlobalConfig.DefaultDecodeDimension);

    DecodedImage? TryDecode(string filePath, int maxDimension = GlobalConfig.DefaultDecodeDimension);

    Task<DecodedImage?> TryDecodeAsync(
        string filePath,
        int maxDimension = GlobalConfig.DefaultDecodeDimension,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Default interface body: loaders that do not override it always throw ImageDecodeException,
    /// naming sourceName, for in-memory input.
    /// </summary>
    DecodedImage Decode(ReadOnlyMemory<byte> encodedImage, string sourceName, int maxDimension = GlobalConfig.DefaultDecodeDimension)
    {
        throw new ImageDecodeException(sourceName, "This image loader does not support in-memory image decoding.");
    }
}
