using System.Buffers;
using System.Globalization;
using SyveTor.Core.Config.Models;
using Vortice.WIC;

namespace SyveTor.Core.Media;

/// <summary>
/// Decodes photos through WIC: reads the EXIF orientation, date taken, GPS position and camera,
/// turns the pixels upright, downscales so the longest side fits maxDimension and converts to
/// premultiplied 32bpp BGRA in a buffer rented from the pool.
/// </summary>
public sealed class WicImageLoader : IImageLoader
{
    /// <summary>
    /// JPEG keeps EXIF in the APP1 segment, TIFF in its first IFD.
    /// </summary>
    private static readonly string[] IfdRoots = ["/app1/ifd", "/ifd"];

    private readonly IWICImagingFactory _factory;
    private readonly ArrayPool<byte> _pool;
    private int _disposed;

    public WicImageLoader(ArrayPool<byte>? pool = null)
    {
        _factory = new IWICImagingFactory();
        _pool = pool ?? ArrayPool<byte>.Shared;
    }

    /// <summary>
    /// Reads only the header and metadata; null when the file cannot be read as an image.
    /// </summary>
    public PhotoMetadata? TryProbeMetadata(string filePath)
    {
        ThrowIfDisposed();
        try
        {
            using IWICBitmapDecoder decoder = _factory.CreateDecoderFromFileName(filePath, FileAccess.Read, DecodeOptions.CacheOnDemand);
            using IWICBitmapFrameDecode frame = decoder.GetFrame(0);
            return ReadMetadata(filePath, frame);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    public Task<PhotoMetadata?> TryProbeMetadataAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() => TryProbeMetadata(filePath), cancellationToken);
    }

    public DecodedImage Decode(string filePath, int maxDimension = GlobalConfig.DefaultDecodeDimension)
    {
        ThrowIfDisposed();
        try
        {
            using IWICBitmapDecoder decoder = _factory.CreateDecoderFromFileName(filePath, FileAccess.Read, DecodeOptions.CacheOnDemand);
            using IWICBitmapFrameDecode frame = decoder.GetFrame(0);
            return DecodeFrame(filePath, frame, maxDimension);
        }
        catch (Exception ex) when (ex is not ImageDecodeException and not OutOfMemoryException)
        {
            throw new ImageDecodeException(filePath, $"Could not decode image: {ex.Message}", ex);
        }
    }

    public DecodedImage Decode(ReadOnlyMemory<byte> encodedImage, string sourceName, int maxDimension = GlobalConfig.DefaultDecodeDimension)
    {
        ThrowIfDisposed();
        try
        {
            using var stream = new MemoryStream(encodedImage.ToArray(), writable: false);
            using IWICBitmapDecoder decoder = _factory.CreateDecoderFromStream(stream, DecodeOptions.CacheOnDemand);
            using IWICBitmapFrameDecode frame = decoder.GetFrame(0);
            return DecodeFrame(sourceName, frame, maxDimension);
        }
        catch (Exception ex) when (ex is not ImageDecodeException and not OutOfMemoryException)
        {
            throw new ImageDecodeException(sourceName, $"Could not decode image: {ex.Message}", ex);
        }
    }

    public DecodedImage? TryDecode(string filePath, int maxDimension = GlobalConfig.DefaultDecodeDimension)
    {
        try
        {
            return Decode(filePath, maxDimension);
        }
        catch (ImageDecodeException)
        {
            return null;
        }
    }

    /// <summary>
    /// A decode that finishes after cancellation frees its image and ends as cancelled.
    /// </summary>
    public Task<DecodedImage?> TryDecodeAsync(
        string filePath,
        int maxDimension = GlobalConfig.DefaultDecodeDimension,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            DecodedImage? image = TryDecode(filePath, maxDimension);
            if (cancellationToken.IsCancellationRequested)
            {
                image?.Dispose();
                cancellationToken.ThrowIfCancellationRequested();
            }

            return image;
        }, cancellationToken);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _factory.Dispose();
        }
    }

    private DecodedImage DecodeFrame(string filePath, IWICBitmapFrameDecode frame, int maxDimension)
    {
        PhotoMetadata metadata = ReadMetadata(filePath, frame);

        IWICBitmapFlipRotator? flipRotator = null;
        IWICBitmapScaler? scaler = null;
        try
        {
            IWICBitmapSource source = frame;
            if (metadata.Orientation != ExifOrientation.Normal)
            {
                flipRotator = _factory.CreateBitmapFlipRotator();
                flipRotator.Initialize(source, metadata.Orientation.ToWicTransform());
                source = flipRotator;
            }

            // Width and Height are already upright here, so the longest side is measured as shown.
            int width = metadata.Width;
            int height = metadata.Height;
            int longest = Math.Max(width, height);
            if (maxDimension > 0 && longest > maxDimension)
            {
                double scale = (double)maxDimension / longest;
                width = Math.Max(1, (int)Math.Round(width * scale));
                height = Math.Max(1, (int)Math.Round(height * scale));
                scaler = _factory.CreateBitmapScaler();
                scaler.Initialize(source, width, height, BitmapInterpolationMode.Fant);
                source = scaler;
            }

            using IWICFormatConverter converter = _factory.CreateFormatConverter();
            converter.Initialize(source, PixelFormat.Format32bppPBGRA, BitmapDitherType.None, null, 0.0, BitmapPaletteType.Custom);

            int stride = width * DecodedImage.BytesPerPixel;
            int byteLength = stride * height;
            byte[] buffer = _pool.Rent(byteLength);
            try
            {
                converter.CopyPixels(stride, buffer.AsSpan(0, byteLength));
                return new DecodedImage(buffer, byteLength, width, height, stride, metadata, _pool);
            }
            catch
            {
                _pool.Return(buffer);
                throw;
            }
        }
        finally
        {
            scaler?.Dispose();
            flipRotator?.Dispose();
        }
    }

    private static PhotoMetadata ReadMetadata(string filePath, IWICBitmapFrameDecode frame)
    {
        frame.GetSize(out int rawWidth, out int rawHeight);

        ExifOrientation orientation = ExifOrientation.Normal;
        DateTime? dateTaken = null;
        double? latitude = null;
        double? longitude = null;
        string? cameraModel = null;

        IWICMetadataQueryReader? reader = null;
        try
        {
            // Formats without a metadata block fail here; the photo then has size only.
            reader = frame.MetadataQueryReader;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }

        if (reader is not null)
        {
            using (reader)
            {
                if (Query(reader, "/{ushort=274}") is ushort rawOrientation)
                {
                    orientation = ExifOrientationHelper.FromRawValue(rawOrientation);
                }

                dateTaken = ParseExifDate(Query(reader, "/exif/{ushort=36867}") as string);
                latitude = ParseGpsCoordinate(Query(reader, "/gps/{ushort=2}"), Query(reader, "/gps/{ushort=1}") as string, "S");
                longitude = ParseGpsCoordinate(Query(reader, "/gps/{ushort=4}"), Query(reader, "/gps/{ushort=3}") as string, "W");
                cameraModel = FormatCamera(Query(reader, "/{ushort=271}") as string, Query(reader, "/{ushort=272}") as string);
            }
        }

        (int width, int height) = orientation.ApplyToDimensions(rawWidth, rawHeight);
        return new PhotoMetadata
        {
            FilePath = filePath,
            RawWidth = rawWidth,
            RawHeight = rawHeight,
            Width = width,
            Height = height,
            Orientation = orientation,
            DateTaken = dateTaken,
            GpsLatitude = latitude,
            GpsLongitude = longitude,
            CameraModel = cameraModel
        };
    }

    /// <summary>
    /// Missing items make WIC fail the query; they read as null here.
    /// </summary>
    private static object? Query(IWICMetadataQueryReader reader, string relativePath)
    {
        foreach (string root in IfdRoots)
        {
            try
            {
                object? value = reader.GetMetadataByName(root + relativePath);
                if (value is not null)
                {
                    return value;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// EXIF dates read "yyyy:MM:dd HH:mm:ss", e.g. "2021:07:04 18:30:00".
    /// </summary>
    private static DateTime? ParseExifDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return DateTime.TryParseExact(
            value.Trim().TrimEnd('\0'),
            "yyyy:MM:dd HH:mm:ss",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateTime parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// WIC returns the three rationals (degrees, minutes, seconds) as 64-bit values with the
    /// numerator in the low half and the denominator in the high half.
    /// </summary>
    private static double? ParseGpsCoordinate(object? value, string? reference, string negativeReference)
    {
        if (value is not ulong[] { Length: 3 } parts)
        {
            return null;
        }

        double total = 0;
        double divisor = 1;
        foreach (ulong part in parts)
        {
            uint numerator = (uint)(part & 0xFFFFFFFF);
            uint denominator = (uint)(part >> 32);
            if (denominator == 0)
            {
                return null;
            }

            total += numerator / (double)denominator / divisor;
            divisor *= 60;
        }

        return string.Equals(reference?.Trim(), negativeReference, StringComparison.OrdinalIgnoreCase) ? -total : total;
    }

    /// <summary>
    /// Many cameras repeat the make in the model ("Canon" and "Canon EOS R5"); it is shown once.
    /// </summary>
    private static string? FormatCamera(string? make, string? model)
    {
        make = string.IsNullOrWhiteSpace(make) ? null : make.Trim().TrimEnd('\0');
        model = string.IsNullOrWhiteSpace(model) ? null : model.Trim().TrimEnd('\0');
        if (make is null || model is null)
        {
            return model ?? make;
        }

        return model.StartsWith(make, StringComparison.OrdinalIgnoreCase) ? model : $"{make} {model}";
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }
}
