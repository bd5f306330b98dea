/*
 * Holds a decoded image as 32-bit BGRA pixel rows in a byte array rented from an ArrayPool, after
 * checking that the size, stride and byte length fit together. The instance takes ownership of the
 * array and exposes it as read-only memory or a span until Dispose. Dispose hands the array back
 * to its pool, and the array field doubles as the disposed flag.
 */
using System.Buffers;
using System.Threading;

namespace SyveTor.Core.Media;

public sealed class DecodedImage : IDisposable
{
    public const int BytesPerPixel = 4;

    /// <summary>
    /// Set to null by Dispose, which is how IsDisposed and the pixel accessors detect disposal.
    /// </summary>
    private byte[]? _rentedBuffer;
    private readonly ArrayPool<byte> _pool;

    public DecodedImage(
        byte[] rentedBuffer,
        int byteLength,
        int width,
        int height,
        int stride,
        PhotoMetadata metadata,
        ArrayPool<byte>? pool = null)
    {
        ArgumentNullException.ThrowIfNull(rentedBuffer);
        ArgumentNullException.ThrowIfNull(metadata);

        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Decoded width must be positive.");
        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height), "Decoded height must be positive.");
        // Rows may be padded, so the stride can exceed the packed row size; a width of 100 needs a
        // stride of at least 400.
        if (stride < width * BytesPerPixel)
            throw new ArgumentOutOfRangeException(nameof(stride), "Stride must be at least Width * 4 bytes.");
        // Pooled arrays can be longer than requested, so byteLength marks the valid prefix: stride
        // 400 and height 50 need at least 20000 bytes, and no more than the array holds.
        if (byteLength < stride * height || byteLength > rentedBuffer.Length)
            throw new ArgumentOutOfRangeException(nameof(byteLength), "Byte length does not fit the buffer or image stride.");

        _rentedBuffer = rentedBuffer;
        // Dispose returns the array here, so a buffer rented from a custom pool must come with
        // that pool.
        _pool = pool ?? ArrayPool<byte>.Shared;
        ByteLength = byteLength;
        Width = width;
        Height = height;
        Stride = stride;
        Metadata = metadata;
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public int ByteLength { get; }

    public Vortice.DXGI.Format DxgiFormat => Vortice.DXGI.Format.B8G8R8A8_UNorm;
    public PhotoMetadata Metadata { get; }
    /// <summary>
    /// True when either decoded side is smaller than the size recorded in Metadata.
    /// </summary>
    public bool WasDownscaled => Width < Metadata.Width || Height < Metadata.Height;
    public bool IsDisposed => Volatile.Read(ref _rentedBuffer) is null;

    public ReadOnlyMemory<byte> Pixels
    {
        get
        {
            var buffer = Volatile.Read(ref _rentedBuffer);
            ObjectDisposedException.ThrowIf(buffer is null, this);
            // Sliced to ByteLength to hide pool slack; the memory still points at the pooled
            // array, so it must not be used after Dispose.
            return new ReadOnlyMemory<byte>(buffer, 0, ByteLength);
        }
    }

    public ReadOnlySpan<byte> PixelSpan
    {
        get
        {
            var buffer = Volatile.Read(ref _rentedBuffer);
            ObjectDisposedException.ThrowIf(buffer is null, this);
            return buffer.AsSpan(0, ByteLength);
        }
    }

    public void Dispose()
    {
        // Exchange lets only the first of several or concurrent Dispose calls get the array, so it
        // returns to the pool at most once.
        var buffer = Interlocked.Exchange(ref _rentedBuffer, null);
        if (buffer is not null)
            _pool.Return(buffer);
    }
}
