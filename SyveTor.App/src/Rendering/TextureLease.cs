/*
 * Gives a caller access to one TextureCache entry's texture, shader resource view and descriptive
 * values until it is disposed. Dispose hands the entry back through the cache's ReleaseLease
 * exactly once. After that, Texture and ShaderResourceView throw ObjectDisposedException, while
 * plain values such as Key and Width stay readable.
 */
using SyveTor.Core.Media;

using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace SyveTor.App.Rendering;

/// <summary>
/// <see cref="TextureCache"/> が返すリース。dispose 不記述による参照リークを減らすため
/// <see cref="IDisposable"/> を実装し、<c>using</c> 構文での確実な解放を推奨する。
///
/// リース自体は ID3D11Texture2D / ID3D11ShaderResourceView への参照の保持のみであり、
/// D3D11 デバイス所有権は持たない。
/// </summary>
public sealed class TextureLease : IDisposable
{
    private readonly TextureCache _cache;
    private readonly TextureCache.CacheEntry _entry;
    private int _disposed;

    internal TextureLease(TextureCache cache, TextureCache.CacheEntry entry)
    {
        _cache = cache;
        _entry = entry;
    }

    public string Key => _entry.Key;

    public int Width => _entry.Width;

    public int Height => _entry.Height;

    public Format Format => _entry.Format;

    public long VramBytes => _entry.VramBytes;

    public PhotoMetadata Metadata => _entry.Metadata;

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public ID3D11Texture2D Texture
    {
        get
        {
            ThrowIfDisposed();
            return _entry.Texture;
        }
    }

    public ID3D11ShaderResourceView ShaderResourceView
    {
        get
        {
            ThrowIfDisposed();
            return _entry.ShaderResourceView;
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    /// <summary>
    /// Interlocked.Exchange makes repeated or concurrent calls release the entry only once.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _cache.ReleaseLease(_entry);
    }
}
