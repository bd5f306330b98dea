/*
 * Wraps a flip-model DXGI swap chain created for a window handle, along with the back buffer's
 * render target view and an optional depth-stencil texture and view and an optional Direct2D
 * bitmap built on it. The constructor creates the swap chain and then the back-buffer resources.
 * Resize tears those resources down under the device context lock, resizes the buffers and
 * rebuilds them. Present maps DXGI results to PresentResult. Dispose releases dependent views
 * first and the swap chain last.
 */
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

using static Vortice.DXGI.DXGI;

namespace SyveTor.App.Rendering;

/// <summary>
/// HWND に紐づくフリップモデル SwapChain と、そのバックバッファ群を表す低レベルターゲット。
///
/// D3D11Device が所有する子リソースであり、RenderTargetView / DepthStencilView（任意）/
/// D2D1 Bitmap1（任意）をフレームワーク内部で生成・破棄する。呼出し側から直接 Vortice SwapChain
/// API を叩いて所有権を奪うことはない。
///
/// 描画は ImmediateContext に直列化した上で行う。
/// </summary>
public sealed class SwapChainTarget : IDisposable
{
    public const uint DefaultBufferCount = 2;

    /// <summary>
    /// Compared against Present's raw code before the Success check: the value has its high bit
    /// clear, so it counts as success and would otherwise be reported as Presented.
    /// </summary>
    private const int DxgiStatusOccluded = 0x087A0001;

    private readonly D3D11Device _device;
    private IDXGISwapChain1? _swapChain;
    private ID3D11RenderTargetView? _renderTargetView;
    private ID3D11Texture2D? _depthTexture;
    private ID3D11DepthStencilView? _depthStencilView;
    private ID2D1Bitmap1? _d2dBackBuffer;
    /// <summary>
    /// 0 while live and 1 after Dispose; it is swapped with Interlocked so only the first Dispose
    /// call releases anything.
    /// </summary>
    private int _disposed;

    internal SwapChainTarget(
        D3D11Device device,
        nint hwnd,
        int width,
        int height,
        bool includeDepthStencil,
        bool enableD2DTarget,
        float dpiX,
        float dpiY)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (hwnd == nint.Zero)
        {
            throw new ArgumentException("Window handle (HWND) must be non-zero.", nameof(hwnd));
        }

        ValidateDimensions(width, height, dpiX, dpiY);

        _device = device;
        WindowHandle = hwnd;
        IncludeDepthStencil = includeDepthStencil;
        EnableD2DTarget = enableD2DTarget;

        SwapChainDescription1 desc = new()
        {
            Width = (uint)width,
            Height = (uint)height,
            Format = Format.B8G8R8A8_UNorm,
            Stereo = false,
            SampleDescription = new SampleDescription(1, 0),
            // BACK_BUFFER は要求しない。レンダーターゲットとして使うには RENDER_TARGET_OUTPUT のみで足りる。
            BufferUsage = Usage.RenderTargetOutput,
            BufferCount = DefaultBufferCount,
            Scaling = Scaling.Stretch,
            SwapEffect = SwapEffect.FlipSequential,
            AlphaMode = AlphaMode.Ignore,
            Flags = SwapChainFlags.None
        };

        IDXGISwapChain1? swapChain = null;
        try
        {
            // The swap chain takes its device from _device, and the two nulls request no
            // fullscreen description and no output restriction.
            swapChain = _device.DxgiFactory.CreateSwapChainForHwnd(_device.Device, hwnd, desc, null, null);

            // Alt+Enter / PrintScreen 由来の DXGI フレームワーク既定の WindowAssociation を無効化する
            // （本フレームワークは自前の DisplayMode 管理を行うため、DXGI 側に設定変更させない）。
            _device.DxgiFactory.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAll);

            // Stored before CreateBackBufferResources because that method reads the buffer through
            // the SwapChain property, which throws while the field is null.
            _swapChain = swapChain;
            // 成功時の所有権は _swapChain に移譲する。
            CreateBackBufferResources(width, height, dpiX, dpiY);
        }
        catch
        {
            // CreateBackBufferResources disposes its own partial objects and leaves the fields
            // null when it fails, so this release is then a no-op. The local swap chain is
            // disposed here because the object never finished construction.
            ReleaseBackBufferResources();
            swapChain?.Dispose();
            _swapChain = null;
            throw;
        }
    }

    public nint WindowHandle { get; }

    public int Width { get; private set; }

    public int Height { get; private set; }

    public float DpiX { get; private set; }

    public float DpiY { get; private set; }

    public bool IncludeDepthStencil { get; }

    public bool EnableD2DTarget { get; }

    /// <summary>
    /// Fixed at the creation value; Resize passes it back to ResizeBuffers, so the count never
    /// changes.
    /// </summary>
    public uint BufferCount => DefaultBufferCount;

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// Covers the whole back buffer from the origin with depth range 0 to 1, and is recomputed from
    /// the current Width and Height on each read.
    /// </summary>
    public Viewport Viewport => new(
        0,
        0,
        Width,
        Height,
        0,
        1);

    /// <summary>
    /// Unlike the two optional properties below, a null field here is reported as
    /// ObjectDisposedException, since these resources exist whenever the target is usable.
    /// </summary>
    public IDXGISwapChain1 SwapChain =>
        GetOrThrow(_swapChain);

    public ID3D11RenderTargetView RenderTargetView =>
        GetOrThrow(_renderTargetView);

    /// <summary>
    /// Null when depth-stencil was not requested, but it still throws once the target is disposed.
    /// </summary>
    public ID3D11DepthStencilView? DepthStencilView
    {
        get
        {
            ThrowIfDisposed();
            return _depthStencilView;
        }
    }

    public ID2D1Bitmap1? D2DBackBuffer
    {
        get
        {
            ThrowIfDisposed();
            return _d2dBackBuffer;
        }
    }

    /// <summary>
    /// リサイズ要求を適用する。width/height のいずれかが 0 以下の場合は
    /// <see cref="ArgumentOutOfRangeException"/>（最小化由来のゼロサイズは呼出し側で抑止する）。
    ///
    /// DXGI / D3D11 は ResizeBuffers 中に古い RenderTargetView / DepthStencilView への参照が
    /// 残っているとエラーを返すため、必ず先に unbind し、子リソースを解放してから
    /// ResizeBuffers を呼ぶ。
    ///
    /// 戻り値は実際にバッファが再作成されたかどうか。同サイズ・同 DPI に対する
    /// ResizeBuffers 呼出しを抑止するために <c>false</c> を返す。
    /// </summary>
    public bool Resize(int width, int height, float? dpiX = null, float? dpiY = null)
    {
        ThrowIfDisposed();

        // Omitted DPI values keep the current ones, so a size-only resize reuses the last DPI.
        var newDpiX = dpiX ?? DpiX;
        var newDpiY = dpiY ?? DpiY;
        ValidateDimensions(width, height, newDpiX, newDpiY);

        // DPI is compared with a 0.01 tolerance. At 800x600 and 96 DPI, Resize(800, 600, 96.005f)
        // returns false without touching the buffers, while Resize(800, 601) proceeds.
        if (width == Width && height == Height
            && MathF.Abs(newDpiX - DpiX) < 0.01f
            && MathF.Abs(newDpiY - DpiY) < 0.01f)
        {
            return false;
        }

        // Held for the rest of the method so no other renderer can bind or use the views while
        // they are released and recreated.
        using var _ = _device.ContextLock.EnterScope();

        // Called both before and after the release so the context holds no reference to the old
        // views when ResizeBuffers runs.
        _device.ClearRenderTargetsAndFlush();
        ReleaseBackBufferResources();
        _device.ClearRenderTargetsAndFlush();

        // Buffer count, format and flags are repeated from the constructor's description so only
        // the size changes.
        var result = SwapChain.ResizeBuffers(
            BufferCount,
            (uint)width,
            (uint)height,
            Format.B8G8R8A8_UNorm,
            SwapChainFlags.None);
        if (result.Failure)
        {
            // A device-lost failure is reported to the device before CheckError throws, so
            // listeners are notified even though the caller sees an exception.
            if (D3D11Device.IsDeviceLostResult(result))
            {
                _device.NotifyDeviceLost(result);
            }

            result.CheckError();
        }

        // Width, Height and DPI are updated inside this call, only after the new views exist.
        CreateBackBufferResources(width, height, newDpiX, newDpiY);
        return true;
    }

    /// <summary>
    /// フレーム描画開始時に呼ぶ。RenderTargetView / DepthStencilView / Viewport を OM にバインドする。
    /// 必ず ImmediateContext の所有権（<see cref="D3D11Device.ContextLock"/>）取得中に呼ぶこと。
    /// </summary>
    public void Bind(ID3D11DeviceContext context)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(context);

        // Passes the possibly null depth-stencil view, which binds the render target without depth
        // when none was created.
        context.OMSetRenderTargets(RenderTargetView, _depthStencilView);
        context.RSSetViewport(Viewport);
    }

    /// <summary>
    /// RenderTargetView と（存在する場合）DepthStencilView をクリアする。
    /// BeginFrame 相当の処理で呼び出す前提。
    /// </summary>
    public void Clear(ID3D11DeviceContext context, Color4 clearColor, float clearDepth = 1.0f, byte clearStencil = 0)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(context);

        context.ClearRenderTargetView(RenderTargetView, clearColor);

        // Read once into a local. Depth and stencil are cleared together because the depth format
        // carries both.
        var dsv = _depthStencilView;
        if (dsv is not null)
        {
            context.ClearDepthStencilView(dsv, DepthStencilClearFlags.Depth | DepthStencilClearFlags.Stencil,
                clearDepth, clearStencil);
        }
    }

    /// <summary>
    /// SwapChain::Present を呼び、DXGI_STATUS_OCCLUDED / DXGI_ERROR_DEVICE_REMOVED / DXGI_ERROR_DEVICE_RESET を
    /// <see cref="PresentResult"/> に変換して返す。DeviceLost 系はハンドラを呼び出してから戻る。
    /// </summary>
    public PresentResult Present(uint syncInterval = 1, PresentFlags flags = PresentFlags.None)
    {
        ThrowIfDisposed();

        var result = SwapChain.Present(syncInterval, flags);

        // Checked first because the occluded status is a success code and would otherwise fall
        // into the Presented branch.
        if (result.Code == DxgiStatusOccluded)
        {
            return PresentResult.Occluded;
        }

        if (result.Success)
        {
            return PresentResult.Presented;
        }

        // Device removal or reset is not thrown: the device is notified and DeviceLost is returned
        // instead.
        if (D3D11Device.IsDeviceLostResult(result))
        {
            _device.NotifyDeviceLost(result);
            return PresentResult.DeviceLost;
        }

        // Any other failure throws here.
        result.CheckError();
        return PresentResult.Presented;
    }

    /// <summary>
    /// Builds into locals and assigns fields only when every step has succeeded. On failure the
    /// fields stay unchanged and whatever was already made is disposed.
    /// </summary>
    private void CreateBackBufferResources(int width, int height, float dpiX, float dpiY)
    {
        ID3D11RenderTargetView? renderTargetView = null;
        ID3D11Texture2D? depthTexture = null;
        ID3D11DepthStencilView? depthStencilView = null;
        ID2D1Bitmap1? d2dBackBuffer = null;

        try
        {
            // The back-buffer texture reference is disposed at the end of this block, while the
            // render target view and Direct2D bitmap created from it hold their own references to
            // the buffer.
            using (var backBufferTexture = SwapChain.GetBuffer<ID3D11Texture2D>(0))
            {
                renderTargetView = _device.Device.CreateRenderTargetView(backBufferTexture);

                if (EnableD2DTarget)
                {
                    d2dBackBuffer = _device.CreateD2DBitmapForTexture(
                        backBufferTexture,
                        Format.B8G8R8A8_UNorm,
                        isTarget: false,
                        dpiX,
                        dpiY);
                }
            }

            // The depth texture matches the back buffer's size, with one sample, one mip level and
            // a 24-bit depth plus 8-bit stencil format, so it is rebuilt on every resize.
            if (IncludeDepthStencil)
            {
                var depthTextureDesc = new Texture2DDescription(
                    Format.D24_UNorm_S8_UInt,
                    (uint)width,
                    (uint)height,
                    arraySize: 1,
                    mipLevels: 1,
                    BindFlags.DepthStencil)
                {
                    MiscFlags = ResourceOptionFlags.None,
                    Usage = ResourceUsage.Default,
                    CPUAccessFlags = CpuAccessFlags.None
                };

                depthTexture = _device.Device.CreateTexture2D(depthTextureDesc);
                depthStencilView = _device.Device.CreateDepthStencilView(depthTexture);
            }

            _renderTargetView = renderTargetView;
            _depthTexture = depthTexture;
            _depthStencilView = depthStencilView;
            _d2dBackBuffer = d2dBackBuffer;

            Width = width;
            Height = height;
            DpiX = dpiX;
            DpiY = dpiY;
        }
        catch
        {
            // Disposed in reverse order of dependency, each view before the resource it was
            // created from.
            d2dBackBuffer?.Dispose();
            depthStencilView?.Dispose();
            depthTexture?.Dispose();
            renderTargetView?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Disposes dependents before what they depend on and nulls each field, so repeat calls do
    /// nothing. The swap chain itself is left alone.
    /// </summary>
    private void ReleaseBackBufferResources()
    {
        _d2dBackBuffer?.Dispose();
        _d2dBackBuffer = null;

        _depthStencilView?.Dispose();
        _depthStencilView = null;

        _depthTexture?.Dispose();
        _depthTexture = null;

        _renderTargetView?.Dispose();
        _renderTargetView = null;
    }

    /// <summary>
    /// Rejects zero and negative sizes and any DPI that is zero, negative, NaN or infinite. For
    /// example, a 0x0 size from a minimized window throws here instead of reaching ResizeBuffers.
    /// </summary>
    private static void ValidateDimensions(int width, int height, float dpiX, float dpiY)
    {
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "SwapChain width must be positive.");
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height), "SwapChain height must be positive.");
        }

        if (!float.IsFinite(dpiX) || dpiX <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dpiX), "DPI X must be a positive finite value.");
        }

        if (!float.IsFinite(dpiY) || dpiY <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dpiY), "DPI Y must be a positive finite value.");
        }
    }

    /// <summary>
    /// Treats a missing resource the same as disposal, so callers of the non-optional properties
    /// get either a non-null object or an ObjectDisposedException.
    /// </summary>
    private T GetOrThrow<T>(T? resource)
        where T : class
    {
        if (IsDisposed || resource is null)
        {
            throw new ObjectDisposedException(nameof(SwapChainTarget));
        }

        return resource;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    public void Dispose()
    {
        // Only the first call proceeds; later or concurrent calls return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Unbinds the context before disposing the views, then releases the swap chain after
        // everything created from its buffer is gone.
        _device.ClearRenderTargetsAndFlush();

        ReleaseBackBufferResources();

        _swapChain?.Dispose();
        _swapChain = null;
    }
}
