/*
 * Renders each slide frame with Direct3D 11 in two passes under the device's ContextLock. Pass 1
 * draws the previous and current slide textures into an owned offscreen target, using either the
 * 3D scene renderer or a fullscreen transition shader, then adds ambient particles. Pass 2 copies
 * that target into the swap chain or a caller's target, through the post-effect pipeline when it
 * accepts the frame and otherwise through a plain composite shader. An optional Direct2D overlay
 * callback then draws on top. GPU objects are built for the current device, rebuilt by Reset for a
 * new device, and released once by Dispose.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Styles;
using SyveTor.App.Rendering.Particles;
using SyveTor.App.Rendering.Scene3D;
using SyveTor.App.Rendering.Transitions;
using SyveTor.App.Rendering.PostEffects;

namespace SyveTor.App.Rendering;

public sealed class D3D11SlideRenderer : ISlideRenderer, IDisposable
{
    /// <summary>
    /// Arrays of null views used to clear shader-resource slots t0–t2 and t0. The code only reads
    /// them, so one shared instance serves every frame.
    /// </summary>
    private static readonly ID3D11ShaderResourceView[] EmptyThreeSrvs = new ID3D11ShaderResourceView[3];
    private static readonly ID3D11ShaderResourceView[] EmptyOneSrv = new ID3D11ShaderResourceView[1];
    private readonly UserStyleStore _userStyleStore;
    private D3D11Device _device;
    private TransitionShaderLibrary _shaderLibrary;
    private PostEffectPipeline _postEffects;
    private Scene3DRenderer _scene3DRenderer;
    private AmbientParticleRenderer _particles;
    private ID3D11Buffer _constantBuffer;
    private ID3D11SamplerState _linearClampSampler;
    private ID3D11RasterizerState _rasterizerState;
    private ID3D11DepthStencilState _depthDisabledState;
    private ID3D11BlendState _opaqueBlendState;
    /// <summary>
    /// The target pass 1 renders into and pass 2 samples as t0. It is created on first use by
    /// EnsureOffscreenTarget and released by ReleasePipelineResources.
    /// </summary>
    private OffscreenTarget _pass1Target;
    /// <summary>
    /// These hold the last requested size and DPI so that Reset can rebuild the offscreen target on
    /// a new device. A width of zero means no size has been requested yet.
    /// </summary>
    private int _targetWidth;
    private int _targetHeight;
    private float _dpiX = 96.0f;
    private float _dpiY = 96.0f;
    /// <summary>
    /// The value is 0 while the renderer is live and 1 after Dispose. It is read with Volatile and
    /// set with Interlocked, so the flag is checked correctly across threads.
    /// </summary>
    private int _disposed;

    public D3D11SlideRenderer(D3D11Device device, UserStyleStore userStyleStore = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _userStyleStore = userStyleStore ?? UserStyleStore.Default;
        // GPU objects are created right away. If any creation fails, the ones already made are
        // released and the exception propagates out of the constructor.
        CreatePipelineResources();
    }

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public SlideOverlayRenderCallback OverlayCallback { get; set; }

    /// <summary>
    /// Reports 0 until a resize or render has created the offscreen target.
    /// </summary>
    public int OffscreenWidth => _pass1Target?.Width ?? 0;

    public int OffscreenHeight => _pass1Target?.Height ?? 0;

    public int LoadedShaderFamilyCount => _shaderLibrary?.LoadedTransitionShaderCount ?? 0;

    public int ActiveLutSize => _postEffects?.ActiveLutSize ?? 0;

    public int BlurBackdropWidth => _postEffects?.BlurWidth ?? 0;

    public int BlurBackdropHeight => _postEffects?.BlurHeight ?? 0;

    /// <summary>
    /// Pass 1 sets this on every frame. It is 0 when the 2D transition path runs or when the frame
    /// has no textures.
    /// </summary>
    public int LastScene3DDrawCallCount { get; private set; }

    public int LastRenderedParticleCount { get; private set; }

    /// <summary>
    /// Validates the size and records it before resizing the offscreen target and post effects. The
    /// DPI values are stored as given, without checks.
    /// </summary>
    public void Resize(int width, int height, float dpiX = 96.0f, float dpiY = 96.0f)
    {
        ThrowIfDisposed();
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Renderer width must be positive.");
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height), "Renderer height must be positive.");
        }

        _targetWidth = width;
        _targetHeight = height;
        _dpiX = dpiX;
        _dpiY = dpiY;

        // The lock keeps a render on another thread from using the target or post effects while
        // they are resized.
        using var scope = _device.ContextLock.EnterScope();
        EnsureOffscreenTarget(width, height, dpiX, dpiY);
        _postEffects?.Resize(width, height);
    }

    public PresentResult RenderFrame(SwapChainTarget swapChain, in SlideRenderFrame frame, uint syncInterval = 1)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(swapChain);

        using (var scope = _device.ContextLock.EnterScope())
        {
            // The offscreen target follows the swap chain's size on every frame, so rendering does
            // not depend on an earlier Resize call.
            EnsureOffscreenTarget(swapChain.Width, swapChain.Height, swapChain.DpiX, swapChain.DpiY);
            var context = _device.ImmediateContext;
            ExecutePass1Locked(context, _pass1Target, frame);
            ExecutePass2Locked(context, _pass1Target, swapChain.RenderTargetView, swapChain.Viewport, frame);

            // The callback is read once into a local so that a concurrent set cannot change it
            // between the null check and the call.
            var overlay = OverlayCallback;
            if (overlay is not null && swapChain.D2DBackBuffer is not null)
            {
                // Direct3D render targets are unbound before Direct2D draws into the same back
                // buffer.
                context.OMSetRenderTargets(ReadOnlySpan<ID3D11RenderTargetView>.Empty, null);
                var d2dContext = _device.D2DContext;
                d2dContext.Target = swapChain.D2DBackBuffer;
                d2dContext.BeginDraw();
                // The finally block makes sure EndDraw runs and the Direct2D target is detached
                // even if the overlay throws.
                try
                {
                    overlay(d2dContext, swapChain.D2DBackBuffer, swapChain.Width, swapChain.Height, frame);
                }
                finally
                {
                    d2dContext.EndDraw();
                    d2dContext.Target = null;
                }
            }

            // Flush submits the queued commands before the lock is released. Present then runs
            // outside the lock.
            context.Flush();
        }

        return swapChain.Present(syncInterval);
    }

    /// <summary>
    /// Runs the same two passes and overlay as RenderFrame, but writes into the caller's target and
    /// presents nothing.
    /// </summary>
    public void RenderToOffscreen(OffscreenTarget finalTarget, in SlideRenderFrame frame)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(finalTarget);

        using (var scope = _device.ContextLock.EnterScope())
        {
            EnsureOffscreenTarget(finalTarget.Width, finalTarget.Height, finalTarget.DpiX, finalTarget.DpiY);
            var context = _device.ImmediateContext;
            ExecutePass1Locked(context, _pass1Target, frame);
            ExecutePass2Locked(context, _pass1Target, finalTarget.RenderTargetView, finalTarget.Viewport, frame);

            var overlay = OverlayCallback;
            if (overlay is not null && finalTarget.D2DTargetBitmap is not null)
            {
                context.OMSetRenderTargets(ReadOnlySpan<ID3D11RenderTargetView>.Empty, null);
                var d2dContext = _device.D2DContext;
                d2dContext.Target = finalTarget.D2DTargetBitmap;
                d2dContext.BeginDraw();
                try
                {
                    overlay(d2dContext, finalTarget.D2DTargetBitmap, finalTarget.Width, finalTarget.Height, frame);
                }
                finally
                {
                    d2dContext.EndDraw();
                    d2dContext.Target = null;
                }
            }

            context.Flush();
        }
    }

    /// <summary>
    /// Both devices' locks are held, old then new, so neither device is used for rendering while
    /// resources move between them.
    /// </summary>
    public void Reset(D3D11Device newDevice)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(newDevice);

        var oldDevice = _device;
        using (oldDevice.ContextLock.EnterScope())
        using (newDevice.ContextLock.EnterScope())
        {
            // This releases the offscreen target as well, so it must be recreated afterwards on
            // the new device.
            ReleasePipelineResources();
            _device = newDevice;
            CreatePipelineResources();

            // The target is rebuilt only if a size was recorded earlier by Resize or a render
            // call.
            if (_targetWidth > 0 && _targetHeight > 0)
            {
                EnsureOffscreenTarget(_targetWidth, _targetHeight, _dpiX, _dpiY);
            }
        }
    }

    /// <summary>
    /// Returns the UV scale in XY and the centre (0.5, 0.5) in ZW. Cover shrinks the sampled range
    /// on the axis where the texture is relatively wider, which crops it. Any other mode widens the
    /// range past 1 on the other axis, so the image fits with the texture's edges passed. Example:
    /// a 1920x1080 texture (aspect 1.778) into 1080x1080 (aspect 1.0). Under Cover, scaleX =
    /// 1/1.778 = 0.5625, so about 56% of the width is sampled. Otherwise, scaleY = 1.778.
    /// </summary>
    public static System.Numerics.Vector4 ComputeUvTransform(
        int textureWidth,
        int textureHeight,
        int targetWidth,
        int targetHeight,
        ScaleMode scaleMode)
    {
        if (textureWidth <= 0 || textureHeight <= 0 || targetWidth <= 0 || targetHeight <= 0)
        {
            // Any non-positive size gives the identity transform, which avoids division by zero in
            // the aspect ratios.
            return new System.Numerics.Vector4(1, 1, 0.5f, 0.5f);
        }

        var textureAspect = (float)textureWidth / textureHeight;
        var targetAspect = (float)targetWidth / targetHeight;
        var scaleX = 1.0f;
        var scaleY = 1.0f;

        if (scaleMode == ScaleMode.Cover)
        {
            if (textureAspect > targetAspect)
            {
                scaleX = targetAspect / textureAspect;
            }
            else if (textureAspect < targetAspect)
            {
                scaleY = textureAspect / targetAspect;
            }
        }
        else if (textureAspect > targetAspect)
        {
            scaleY = textureAspect / targetAspect;
        }
        else if (textureAspect < targetAspect)
        {
            scaleX = targetAspect / textureAspect;
        }

        return new System.Numerics.Vector4(scaleX, scaleY, 0.5f, 0.5f);
    }

    /// <summary>
    /// Chooses between the 3D and 2D paths, fills pass1Target, and draws particles over the result.
    /// The target is left unbound so that pass 2 can sample it.
    /// </summary>
    private void ExecutePass1Locked(ID3D11DeviceContext context, OffscreenTarget pass1Target, in SlideRenderFrame frame)
    {
        // Unbind the SRVs left by the previous frame before pass 1 binds its render target.
        context.PSSetShaderResources(0, EmptyThreeSrvs);

        var previousTexture = frame.PreviousTexture;
        var currentTexture = frame.CurrentTexture;

        // A frame with no textures only clears to the background. Particles are skipped and both
        // counters are reset.
        if (previousTexture is null && currentTexture is null)
        {
            LastScene3DDrawCallCount = 0;
            LastRenderedParticleCount = 0;
            pass1Target.Bind(context);
            pass1Target.Clear(context, frame.ClearColor, 1.0f, 0);
            context.OMSetRenderTargets(ReadOnlySpan<ID3D11RenderTargetView>.Empty, null);
            return;
        }

        var library = _shaderLibrary;
        // This is null when there are no post effects or when the pipeline returns no backdrop.
        // Both paths below accept null.
        var blurredBackdrop = _postEffects?.PrepareBlurredBackdropLocked(
            context,
            library.FullscreenVertexShader,
            _linearClampSampler,
            _rasterizerState,
            _depthDisabledState,
            _opaqueBlendState,
            pass1Target.Width,
            pass1Target.Height,
            frame);

        // A disposed texture is treated the same as a missing one.
        var hasPrevious = previousTexture is not null && !previousTexture.IsDisposed;
        var hasCurrent = currentTexture is not null && !currentTexture.IsDisposed;
        // A descriptor supplied with the frame takes precedence over the registry lookup by
        // transition type.
        var transitionDescriptor = frame.TransitionDescriptor
            ?? TransitionRegistry.GetDescriptor(frame.TransitionType);

        // 3D scene transitions draw through their own pipeline; the 2D constant-buffer path
        // below is used for every frame the 3D renderer does not handle.
        if (_scene3DRenderer is not null
            && Scene3DRenderer.ShouldHandleFrame(frame, hasPrevious, transitionDescriptor))
        {
            _scene3DRenderer.RenderLocked(
                context,
                pass1Target,
                blurredBackdrop,
                _linearClampSampler,
                frame,
                transitionDescriptor);
            LastScene3DDrawCallCount = _scene3DRenderer.LastDrawCallCount;
        }
        else
        {
            LastScene3DDrawCallCount = 0;
            pass1Target.Bind(context);
            pass1Target.Clear(context, frame.ClearColor, 1.0f, 0);

            // RawProgress is clamped to [0,1]; Progress may overshoot to [-0.25,1.25] only
            // for descriptors that support spatial overshoot.
            var rawProgress = Math.Clamp(frame.RawTransitionProgress, 0.0f, 1.0f);
            // For example, a TransitionProgress of 1.4 becomes 1.25 with overshoot support and 1.0
            // without it. RawProgress is always clamped to [0, 1].
            var progress = transitionDescriptor.SupportsSpatialOvershoot
                ? Math.Clamp(frame.TransitionProgress, -0.25f, 1.25f)
                : Math.Clamp(frame.TransitionProgress, 0.0f, 1.0f);
            // A missing texture gets the identity transform (1, 1, 0.5, 0.5), the same value
            // ComputeUvTransform returns for invalid sizes.
            var prevUvTransform = hasPrevious
                ? KenBurnsMotion.ApplyToUv(
                    ComputeUvTransform(
                        previousTexture.Width,
                        previousTexture.Height,
                        pass1Target.Width,
                        pass1Target.Height,
                        frame.ScaleMode),
                    frame.KenBurnsPrevious)
                : new System.Numerics.Vector4(1, 1, 0.5f, 0.5f);
            var currUvTransform = hasCurrent
                ? KenBurnsMotion.ApplyToUv(
                    ComputeUvTransform(
                        currentTexture.Width,
                        currentTexture.Height,
                        pass1Target.Width,
                        pass1Target.Height,
                        frame.ScaleMode),
                    frame.KenBurnsCurrent)
                : new System.Numerics.Vector4(1, 1, 0.5f, 0.5f);
            // HasPrev, HasCurr and the first component of GlassParams carry booleans to the shader
            // as 1.0 or 0.0.
            var constants = new TransitionConstants
            {
                PrevUvTransform = prevUvTransform,
                CurrUvTransform = currUvTransform,
                BackgroundColor = new System.Numerics.Vector4(
                    frame.ClearColor.R,
                    frame.ClearColor.G,
                    frame.ClearColor.B,
                    frame.ClearColor.A),
                DirectionAndParams = transitionDescriptor.DirectionAndParams,
                Progress = progress,
                RawProgress = rawProgress,
                HasPrev = hasPrevious ? 1.0f : 0.0f,
                HasCurr = hasCurrent ? 1.0f : 0.0f,
                GlassParams = new System.Numerics.Vector4(blurredBackdrop is not null ? 1.0f : 0.0f, 0.0f, 0.0f, 0.0f)
            };

            // The buffer uses Default usage with no CPU access, so it is refilled through
            // UpdateSubresource rather than Map.
            context.UpdateSubresource(ref constants, _constantBuffer);
            // No input layout or vertex buffer is bound. The three vertices drawn below come from
            // the fullscreen vertex shader alone.
            context.IASetInputLayout(null);
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            context.RSSetState(_rasterizerState);
            context.OMSetDepthStencilState(_depthDisabledState);
            context.OMSetBlendState(_opaqueBlendState);
            // Without a previous slide, the cross-fade shader is used whatever the descriptor's
            // ShaderKind.
            var pixelShader = hasPrevious
                ? library.GetTransitionPixelShader(transitionDescriptor.ShaderKind)
                : library.GetTransitionPixelShader(TransitionShaderKind.CrossFade);
            context.VSSetShader(library.FullscreenVertexShader);
            context.PSSetShader(pixelShader);
            context.PSSetConstantBuffer(0, _constantBuffer);
            context.PSSetSampler(0, _linearClampSampler);
            // t2 = blurred backdrop; always bound, shaders that do not use it ignore it.
            context.PSSetShaderResources(
                0,
                [
                    hasPrevious ? previousTexture.ShaderResourceView : null,
                    hasCurrent ? currentTexture.ShaderResourceView : null,
                    blurredBackdrop
                ]);
            context.Draw(3, 0);
            // Unbind SRVs before pass 2 re-binds pass1Target as its t0 input.
            context.PSSetShaderResources(0, EmptyThreeSrvs);
            context.OMSetRenderTargets(ReadOnlySpan<ID3D11RenderTargetView>.Empty, null);
        }

        // Particles are drawn into pass1Target after either the 3D or the 2D path.
        if (_particles is not null)
        {
            _particles.RenderLocked(context, pass1Target, frame);
            LastRenderedParticleCount = _particles.LastRenderedParticleCount;
        }
        else
        {
            LastRenderedParticleCount = 0;
        }
    }

    /// <summary>
    /// The post-effect pipeline gets the first chance to produce the final image. If it reports
    /// false, or there is none, pass1Target is drawn unchanged through the composite shader.
    /// </summary>
    private void ExecutePass2Locked(
        ID3D11DeviceContext context,
        OffscreenTarget pass1Target,
        ID3D11RenderTargetView finalRtv,
        Viewport finalViewport,
        in SlideRenderFrame frame)
    {
        var library = _shaderLibrary;
        if (_postEffects is not null && _postEffects.TryExecutePass2Locked(
                context,
                library.FullscreenVertexShader,
                _linearClampSampler,
                _rasterizerState,
                _depthDisabledState,
                _opaqueBlendState,
                pass1Target,
                finalRtv,
                finalViewport,
                frame))
        {
            return;
        }

        context.OMSetRenderTargets(finalRtv, null);
        context.RSSetViewport(finalViewport);
        // The final target is cleared to the frame's background before the composite draw covers
        // it.
        context.ClearRenderTargetView(finalRtv, frame.ClearColor);
        context.IASetInputLayout(null);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.RSSetState(_rasterizerState);
        context.OMSetDepthStencilState(_depthDisabledState);
        context.OMSetBlendState(_opaqueBlendState);
        context.VSSetShader(library.FullscreenVertexShader);
        context.PSSetShader(library.CompositePixelShader);
        context.PSSetSampler(0, _linearClampSampler);
        context.PSSetShaderResource(0, pass1Target.ShaderResourceView);
        context.Draw(3, 0);
        // Unbind t0 so the next frame's pass 1 RT bind has no SRV conflict.
        context.PSSetShaderResources(0, EmptyOneSrv);
        context.OMSetRenderTargets(ReadOnlySpan<ID3D11RenderTargetView>.Empty, null);
    }

    /// <summary>
    /// Records the size and DPI, then creates the target on the first call and resizes the existing
    /// target on later calls.
    /// </summary>
    private void EnsureOffscreenTarget(int width, int height, float dpiX, float dpiY)
    {
        _targetWidth = width;
        _targetHeight = height;
        _dpiX = dpiX;
        _dpiY = dpiY;

        if (_pass1Target is null)
        {
            _pass1Target = _device.CreateOffscreenTarget(
                width,
                height,
                true,
                true,
                Format.B8G8R8A8_UNorm,
                dpiX,
                dpiY);
            return;
        }

        _pass1Target.Resize(width, height, dpiX, dpiY);
    }

    /// <summary>
    /// Creation follows the field order, and the finished objects are assigned to fields as they
    /// go. The catch block can therefore release exactly what was made before rethrowing.
    /// </summary>
    private void CreatePipelineResources()
    {
        var device = _device.Device;

        try
        {
            _shaderLibrary = new TransitionShaderLibrary(_device);
            _postEffects = new PostEffectPipeline(_device, _userStyleStore);
            _scene3DRenderer = new Scene3DRenderer(_device);
            _particles = new AmbientParticleRenderer(_device);

            // The size comes from the TransitionConstants layout: five Vector4 fields plus four
            // floats, which is 96 bytes, a multiple of the 16-byte constant register size.
            var constantDescription = new BufferDescription(
                (uint)Marshal.SizeOf<TransitionConstants>(),
                BindFlags.ConstantBuffer,
                ResourceUsage.Default,
                CpuAccessFlags.None,
                ResourceOptionFlags.None,
                0);
            _constantBuffer = device.CreateBuffer(constantDescription);

            // The sampler uses linear filtering with clamp addressing on all axes and an unbounded
            // LOD range, so every mip level stays available.
            var samplerDescription = new SamplerDescription(
                Filter.MinMagMipLinear,
                TextureAddressMode.Clamp,
                TextureAddressMode.Clamp,
                TextureAddressMode.Clamp,
                0.0f,
                1,
                ComparisonFunction.Never,
                float.MinValue,
                float.MaxValue);
            _linearClampSampler = device.CreateSamplerState(samplerDescription);

            // Culling is off, so the fullscreen triangle draws whatever its winding.
            var rasterizerDescription = new RasterizerDescription(CullMode.None, FillMode.Solid)
            {
                DepthClipEnable = true
            };
            _rasterizerState = device.CreateRasterizerState(rasterizerDescription);

            // The depth test and depth writes are both disabled for the fullscreen passes.
            var depthDescription = new DepthStencilDescription(
                false,
                DepthWriteMask.Zero,
                ComparisonFunction.Always);
            _depthDisabledState = device.CreateDepthStencilState(depthDescription);
            _opaqueBlendState = device.CreateBlendState(BlendDescription.Opaque);
        }
        catch
        {
            ReleasePipelineResources();
            throw;
        }
    }

    /// <summary>
    /// Releases objects in roughly the reverse order of creation. Each field is nulled so that a
    /// repeated call, such as a later Dispose after Reset, does nothing.
    /// </summary>
    private void ReleasePipelineResources()
    {
        _pass1Target?.Dispose();
        _pass1Target = null;
        _opaqueBlendState?.Dispose();
        _opaqueBlendState = null;
        _depthDisabledState?.Dispose();
        _depthDisabledState = null;
        _rasterizerState?.Dispose();
        _rasterizerState = null;
        _linearClampSampler?.Dispose();
        _linearClampSampler = null;
        _constantBuffer?.Dispose();
        _constantBuffer = null;
        _particles?.Dispose();
        _particles = null;
        _scene3DRenderer?.Dispose();
        _scene3DRenderer = null;
        _postEffects?.Dispose();
        _postEffects = null;
        _shaderLibrary?.Dispose();
        _shaderLibrary = null;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    public void Dispose()
    {
        // Exchange lets only the first caller release resources, even when Dispose is called
        // concurrently.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        ReleasePipelineResources();
    }

    /// <summary>
    /// Explicit interface members forward to the public methods, which carry the checks.
    /// </summary>
    PresentResult ISlideRenderer.RenderFrame(SwapChainTarget swapChain, in SlideRenderFrame frame, uint syncInterval)
        => RenderFrame(swapChain, frame, syncInterval);

    void ISlideRenderer.RenderToOffscreen(OffscreenTarget finalTarget, in SlideRenderFrame frame)
        => RenderToOffscreen(finalTarget, frame);

    /// <summary>
    /// This mirrors the pixel shader's constant buffer, so field order and size must stay in step
    /// with the shaders. The four floats pack into one 16-byte register.
    /// </summary>
    internal struct TransitionConstants
    {
        public System.Numerics.Vector4 PrevUvTransform;
        public System.Numerics.Vector4 CurrUvTransform;
        public System.Numerics.Vector4 BackgroundColor;
        public System.Numerics.Vector4 DirectionAndParams;
        public float Progress;
        public float RawProgress;
        public float HasPrev;
        public float HasCurr;
        public System.Numerics.Vector4 GlassParams;
    }
}
