/*
 * Owns a single-sample color texture on a D3D11Device, with render-target and shader-resource
 * views over it. It can also hold a D24S8 depth-stencil texture and a Direct2D bitmap created for
 * the color texture, each enabled by a constructor flag. The constructor and Resize both validate
 * size and DPI, then build everything through CreateResources, which writes the new objects to the
 * fields only once all of them exist. Resize and Dispose call the device's
 * ClearRenderTargetsAndFlush before ReleaseResources frees the objects. After Dispose, every
 * accessor throws ObjectDisposedException.
 */
namespace SyveTor.App.Rendering;

using System.Threading;

using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

public sealed class OffscreenTarget : IDisposable
{
    private readonly D3D11Device _device;
    private ID3D11Texture2D? _colorTexture;
    private ID3D11RenderTargetView? _renderTargetView;
    private ID3D11ShaderResourceView? _shaderResourceView;
    private ID3D11Texture2D? _depthTexture;
    private ID3D11DepthStencilView? _depthStencilView;
    private ID2D1Bitmap1? _d2dTargetBitmap;
    /// <summary>
    /// Holds 0 or 1. It is read with Volatile and set with Interlocked.Exchange, so only the first
    /// Dispose call releases resources.
    /// </summary>
    private int _disposed;

    internal OffscreenTarget(
        D3D11Device device,
        int width,
        int height,
        bool includeDepthStencil,
        bool enableD2DTarget,
        Format colorFormat,
        float dpiX,
        float dpiY)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Validation comes before any allocation, so bad arguments throw before any texture is
        // created.
        ValidateDimensions(width, height, dpiX, dpiY);

        _device = device;
        IncludeDepthStencil = includeDepthStencil;
        EnableD2DTarget = enableD2DTarget;
        ColorFormat = colorFormat;

        CreateResources(width, height, dpiX, dpiY);
    }

    /// <summary>
    /// Width, Height and the DPI values are set only by CreateResources, after every resource is
    /// created. If a Resize fails, they keep their earlier values while the resource fields stay
    /// null.
    /// </summary>
    public int Width { get; private set; }

    public int Height { get; private set; }

    public float DpiX { get; private set; }

    public float DpiY { get; private set; }

    public bool IncludeDepthStencil { get; }

    public bool EnableD2DTarget { get; }

    public Format ColorFormat { get; }

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public Viewport Viewport => new(0f, 0f, Width, Height, 0f, 1f);

    /// <summary>
    /// GetOrThrow also reports a null field as disposed, which is the state left after a failed
    /// Resize.
    /// </summary>
    public ID3D11Texture2D ColorTexture => GetOrThrow(_colorTexture);

    public ID3D11RenderTargetView RenderTargetView => GetOrThrow(_renderTargetView);

    public ID3D11ShaderResourceView ShaderResourceView => GetOrThrow(_shaderResourceView);

    /// <summary>
    /// Null when IncludeDepthStencil is false; here null is a normal result, not an error.
    /// </summary>
    public ID3D11DepthStencilView? DepthStencilView
    {
        get
        {
            ThrowIfDisposed();
            return _depthStencilView;
        }
    }

    /// <summary>
    /// Null unless EnableD2DTarget was set.
    /// </summary>
    public ID2D1Bitmap1? D2DTargetBitmap
    {
        get
        {
            ThrowIfDisposed();
            return _d2dTargetBitmap;
        }
    }

    public bool Resize(int width, int height, float? dpiX = null, float? dpiY = null)
    {
        ThrowIfDisposed();

        // An omitted DPI keeps the current value, so Resize(800, 600) changes only the size.
        float newDpiX = dpiX ?? DpiX;
        float newDpiY = dpiY ?? DpiY;
        ValidateDimensions(width, height, newDpiX, newDpiY);

        // DPI differences under 0.01 count as equal. For example, 96 and 96.005 at the same size
        // return false and leave the resources untouched.
        if (width == Width && height == Height &&
            MathF.Abs(newDpiX - DpiX) < 0.01f && MathF.Abs(newDpiY - DpiY) < 0.01f)
        {
            return false;
        }

        // A true result means every texture, view or bitmap obtained before this call has been
        // disposed and replaced.
        _device.ClearRenderTargetsAndFlush();
        ReleaseResources();
        CreateResources(width, height, newDpiX, newDpiY);
        return true;
    }

    public void Bind(ID3D11DeviceContext context)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(context);
        // The depth field is passed as-is, so a target without depth binds no depth buffer.
        context.OMSetRenderTargets(RenderTargetView, _depthStencilView);
        context.RSSetViewport(Viewport);
    }

    public void Clear(
        ID3D11DeviceContext context,
        Color4 clearColor,
        float clearDepth = 1f,
        byte clearStencil = 0)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(context);
        context.ClearRenderTargetView(RenderTargetView, clearColor);

        // Depth and stencil are cleared together, and only when a depth-stencil view exists.
        if (_depthStencilView is not null)
        {
            context.ClearDepthStencilView(
                _depthStencilView,
                DepthStencilClearFlags.Depth | DepthStencilClearFlags.Stencil,
                clearDepth,
                clearStencil);
        }
    }

    private void CreateResources(int width, int height, float dpiX, float dpiY)
    {
        // New objects stay in locals until all of them are created, so a failure never leaves the
        // fields pointing at a half-built set.
        ID3D11Texture2D? colorTexture = null;
        ID3D11RenderTargetView? renderTargetView = null;
        ID3D11ShaderResourceView? shaderResourceView = null;
        ID3D11Texture2D? depthTexture = null;
        ID3D11DepthStencilView? depthStencilView = null;
        ID2D1Bitmap1? d2dTargetBitmap = null;

        try
        {
            var colorDescription = new Texture2DDescription(
                ColorFormat,
                (uint)width,
                (uint)height,
                arraySize: 1,
                mipLevels: 1,
                BindFlags.RenderTarget | BindFlags.ShaderResource,
                ResourceUsage.Default,
                CpuAccessFlags.None,
                sampleCount: 1,
                sampleQuality: 0,
                ResourceOptionFlags.None);
            // Both views use null descriptions, so each one covers the whole texture in
            // ColorFormat.
            colorTexture = _device.Device.CreateTexture2D(colorDescription);
            renderTargetView = _device.Device.CreateRenderTargetView(colorTexture, null);
            shaderResourceView = _device.Device.CreateShaderResourceView(colorTexture, null);

            if (IncludeDepthStencil)
            {
                var depthDescription = new Texture2DDescription(
                    Format.D24_UNorm_S8_UInt,
                    (uint)width,
                    (uint)height,
                    arraySize: 1,
                    mipLevels: 1,
                    BindFlags.DepthStencil,
                    ResourceUsage.Default,
                    CpuAccessFlags.None,
                    sampleCount: 1,
                    sampleQuality: 0,
                    ResourceOptionFlags.None);
                depthTexture = _device.Device.CreateTexture2D(depthDescription);
                depthStencilView = _device.Device.CreateDepthStencilView(depthTexture, null);
            }

            if (EnableD2DTarget)
            {
                // The bitmap is created for the same color texture, marked as a target and given
                // the requested DPI.
                d2dTargetBitmap = _device.CreateD2DBitmapForTexture(
                    colorTexture,
                    ColorFormat,
                    isTarget: true,
                    dpiX,
                    dpiY);
            }

            _colorTexture = colorTexture;
            _renderTargetView = renderTargetView;
            _shaderResourceView = shaderResourceView;
            _depthTexture = depthTexture;
            _depthStencilView = depthStencilView;
            _d2dTargetBitmap = d2dTargetBitmap;
            Width = width;
            Height = height;
            DpiX = dpiX;
            DpiY = dpiY;
        }
        catch
        {
            // Disposes whatever was created so far, in reverse order, then rethrows; the fields
            // are not touched here.
            d2dTargetBitmap?.Dispose();
            depthStencilView?.Dispose();
            depthTexture?.Dispose();
            shaderResourceView?.Dispose();
            renderTargetView?.Dispose();
            colorTexture?.Dispose();
            throw;
        }
    }

    private void ReleaseResources()
    {
        // Dependent views and the bitmap are disposed before their textures. Each field is nulled,
        // so a repeated call disposes nothing twice.
        _d2dTargetBitmap?.Dispose();
        _d2dTargetBitmap = null;
        _depthStencilView?.Dispose();
        _depthStencilView = null;
        _depthTexture?.Dispose();
        _depthTexture = null;
        _shaderResourceView?.Dispose();
        _shaderResourceView = null;
        _renderTargetView?.Dispose();
        _renderTargetView = null;
        _colorTexture?.Dispose();
        _colorTexture = null;
    }

    private static void ValidateDimensions(int width, int height, float dpiX, float dpiY)
    {
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Offscreen target width must be positive.");
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height), "Offscreen target height must be positive.");
        }

        // float.IsFinite rejects NaN, which would pass a plain <= 0 check, and rejects infinities.
        if (!float.IsFinite(dpiX) || dpiX <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(dpiX), "DPI X must be a positive finite value.");
        }

        if (!float.IsFinite(dpiY) || dpiY <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(dpiY), "DPI Y must be a positive finite value.");
        }
    }

    private T GetOrThrow<T>(T? resource) where T : class
    {
        if (IsDisposed || resource is null)
        {
            throw new ObjectDisposedException(nameof(OffscreenTarget));
        }

        return resource;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    public void Dispose()
    {
        // Exchange returns the old value, so only the first of repeated or concurrent calls sees 0
        // and goes on.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _device.ClearRenderTargetsAndFlush();
        ReleaseResources();
    }
}
