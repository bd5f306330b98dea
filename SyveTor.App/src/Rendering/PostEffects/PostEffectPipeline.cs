using System;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Styles;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace SyveTor.App.Rendering.PostEffects;

/// <summary>
/// Owns and executes the HLSL-based blurred-backdrop prep pass, the two Pass-1 Gaussian-blur
/// sub-passes (ping-pong), and the compositing Pass 2 (optional 3D LUT color grading, vignette,
/// and film grain).
///
/// <para>All Direct3D-11 draw/resource calls made here run on the owning <see cref="D3D11SlideRenderer"/>'s
/// render thread, strictly inside its render lock (device/context member functions are not
/// thread-safe individually).</para>
/// </summary>
public sealed class PostEffectPipeline : IDisposable
{
    // Shaders are compiled lazily, only when GPU work is actually about to run, so neither app
    // startup nor idle time pays for shader compilation.
    private const string ResourcePrefix = "SyveTor.App.Rendering.Shaders.";
    private const string BlurShaderResource = ResourcePrefix + "GaussianBlur.hlsl";
    private const string PostProcessShaderResource = ResourcePrefix + "PostProcess.hlsl";

    /// <summary>
    /// These shared arrays of nulls unbind input slots without allocating on every frame.
    /// </summary>
    private static readonly ID3D11ShaderResourceView[] EmptyTwoSrvs = new ID3D11ShaderResourceView[2];
    private static readonly ID3D11ShaderResourceView[] EmptyOneSrv = new ID3D11ShaderResourceView[1];

    // Every HLSL entry point in this pipeline is compiled on first GPU use, then cached.
    private static readonly Lazy<CompiledPostBytecodes> CachedBytecodes =
        new(CompileAllBytecodes, LazyThreadSafetyMode.ExecutionAndPublication);

    private sealed record CompiledPostBytecodes(
        ReadOnlyMemory<byte> BlurPrepPs,
        ReadOnlyMemory<byte> GaussianBlurPs,
        ReadOnlyMemory<byte> PostProcessPs);

    [StructLayout(LayoutKind.Sequential)]
    private struct BlurBackdropPrepConstants
    {
        public Vector4 PrevCoverUvTransform;
        public Vector4 CurrCoverUvTransform;
        public Vector4 BackdropClearColor;
        public float BlendProgress;
        public float HasPrevTex;
        public float HasCurrTex;
        /// <summary>
        /// This pads the struct to 64 bytes: three Vector4 values make 48, plus four floats. A
        /// constant buffer's size must be a multiple of 16, and this layout must match the shader's
        /// cbuffer field order.
        /// </summary>
        public float ReservedPrep;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GaussianBlurConstants
    {
        /// <summary>
        /// These fields total 16 bytes, the minimum constant-buffer size.
        /// </summary>
        public Vector2 TexelStep;
        public float BrightnessScale;
        public float SaturationBoost;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PostProcessConstants
    {
        /// <summary>
        /// These fields total 32 bytes. The float order inside each vector is the contract with the
        /// post-process shader.
        /// </summary>
        public Vector4 EffectParams;
        public Vector4 FrameParams;
    }

    private D3D11Device _device;

    private ID3D11PixelShader? _blurPrepPs;
    private ID3D11PixelShader? _gaussianBlurPs;
    private ID3D11PixelShader? _postProcessPs;

    private ID3D11Buffer? _blurPrepCb;
    private ID3D11Buffer? _gaussianBlurCb;
    private ID3D11Buffer? _postProcessCb;

    private OffscreenTarget? _blurTargetA;
    private OffscreenTarget? _blurTargetB;

    // ---- Blur-result memoization (GPU-side idle savings) ------------------------------------
    //
    // The prep+blur output depends only on (source texture identity, target surface size, blur
    // strength, blur brightness), so for a static frame the blurred backdrop of an earlier tick is
    // kept and both passes are skipped whenever none of these has changed. Invalidated by Resize(),
    // Reset(), and Dispose().
    private nint _cachedBlurTexturePtr;
    private int _cachedBlurTargetWidth;
    private int _cachedBlurTargetHeight;
    private float _cachedBlurStrength;
    private float _cachedBlurBrightness;
    private bool _hasValidStaticBlurCache;

    // ---- Custom style + LUT support --------------------------------------------------------
    // Read at LUT-generation time so a style preset derives its LUT from the resolved style
    // recipe via GenerateFromStyle.
    private readonly UserStyleStore _userStyleStore;

    // ---- 3D LUT (lazily regenerated when the color-grade preset changes) ----
    private ID3D11Texture3D? _lutTexture;
    private ID3D11ShaderResourceView? _lutSrv;
    private ColorLutPreset _loadedLutPreset = ColorLutPreset.None;
    private string? _loadedStylePresetId;
    private long _loadedStyleRevision = -1;
    private string? _loadedCustomLutPath;
    private long _loadedCustomLutWriteTicks;
    private int _loadedLutSize;

    private int _disposed;

    public PostEffectPipeline(D3D11Device device, UserStyleStore? userStyleStore = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _userStyleStore = userStyleStore ?? UserStyleStore.Default;
        CreateDeviceResources();
    }

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;
    /// <summary>
    /// This is 0 until the first blurred frame creates the targets.
    /// </summary>
    public int BlurWidth => _blurTargetA?.Width ?? 0;
    public int BlurHeight => _blurTargetA?.Height ?? 0;

    /// <summary>Size (voxels per axis) of the LUT actually bound to the GPU right now, or 0 when no
    /// LUT is loaded (preset None, or a CustomCube preset with no valid file yet). Exposed for
    /// diagnostics/tests; unrelated to <see cref="CubeLutData.Size"/> of a *freshly parsed* .cube
    /// file, which may legitimately differ from the 17 default used for built-in/style LUTs.</summary>
    public int ActiveLutSize => _loadedLutSize;

    /// <summary>
    /// Whether <paramref name="effects"/> requests at least one Pass-2 full-resolution effect
    /// (visible LUT grading, vignette, or film grain), so callers can skip opening the intermediate
    /// target at all when no such effect is active.
    /// </summary>
    public static bool HasActivePass2Effects(in PostEffectFrameSettings effects)
    {
        // Values at or below 0.0005 count as off. TryExecutePass2Locked repeats the same
        // threshold, so the two must stay in sync.
        bool lutActive = effects.LutPreset != ColorLutPreset.None && effects.LutIntensity > 0.0005f;
        bool vignetteActive = effects.VignetteStrength > 0.0005f;
        bool grainActive = effects.FilmGrainStrength > 0.0005f;
        return lutActive || vignetteActive || grainActive;
    }

    /// <summary>
    /// Executes the "Geometry" path of Pass 1: prepares a downsampled, cover-fit, blended backdrop and
    /// runs the two separable Gaussian blur sub-passes (A→B, B→A ping-pong), returning the blurred
    /// result's shader-resource view. Returns <c>null</c> whenever the current frame state does not
    /// call for a visible blurred backdrop (not BlurredGlass with Contain or a 3D mode, or neither slot is
    /// visible) — the caller falls back to its direct, unblurred draw path.
    /// </summary>
    public ID3D11ShaderResourceView? PrepareBlurredBackdropLocked(
        ID3D11DeviceContext context,
        ID3D11VertexShader fullscreenVs,
        ID3D11SamplerState linearClampSampler,
        ID3D11RasterizerState rasterizerState,
        ID3D11DepthStencilState depthDisabledState,
        ID3D11BlendState opaqueBlendState,
        int targetWidth,
        int targetHeight,
        in SlideRenderFrame frame)
    {
        ThrowIfDisposed();

        // A blurred backdrop is drawn only when the background mode is BlurredGlass and either the
        // scale mode is Contain or the display mode is a 3D one.
        if (frame.ContainBackground != ContainBackgroundMode.BlurredGlass
            || (frame.ScaleMode != ScaleMode.Contain && frame.DisplayMode == GalleryDisplayMode.Standard2D))
        {
            return null;
        }

        TextureLease? prev = frame.PreviousTexture;
        TextureLease? curr = frame.CurrentTexture;
        // A disposed lease counts as an absent slot.
        bool hasPrev = prev is { IsDisposed: false };
        bool hasCurr = curr is { IsDisposed: false };
        if (!hasPrev && !hasCurr)
        {
            return null;
        }

        // Downsample the blur target to roughly a quarter of the surface resolution, since blur cost
        // scales with the number of pixels processed; the final composite pass draws this texture
        // stretched back up to full surface size.
        int passWidth = Math.Max(16, (targetWidth + 3) / 4);
        // This rounds up with a floor of 16. A 1920x1080 surface gives 480x270, and a 40-pixel
        // side gives 10, which is raised to 16.
        int passHeight = Math.Max(16, (targetHeight + 3) / 4);
        EnsureBlurTargets(passWidth, passHeight);

        // These clamped values are what the memo compares and stores, so out-of-range settings
        // that clamp to the same value still hit the cache.
        float blurStrength = Math.Clamp(frame.PostEffects.BlurStrength, PostEffectConfig.MinBlurStrength, PostEffectConfig.MaxBlurStrength);
        float blurBrightness = Math.Clamp(frame.PostEffects.BlurBrightness, PostEffectConfig.MinBlurBrightness, PostEffectConfig.MaxBlurBrightness);

        // ---- Blur-result memoization check (see class field doc) ----
        //
        // Only a static frame — no transition in progress, current texture valid — can be memoized.
        // A transitioning frame's source changes every tick, so it always goes through the real
        // prep+blur pipeline below.
        bool memoizableFrame = !frame.IsTransitioning && hasCurr;
        // The cache key is the native pointer of the current slide's view, so identity is by
        // address and not by content. It is zero when there is no current slide, but such frames
        // are never memoizable.
        nint currentTexturePtr = hasCurr ? curr!.ShaderResourceView.NativePointer : 0;
        if (memoizableFrame
            && _hasValidStaticBlurCache
            && _cachedBlurTexturePtr == currentTexturePtr
            && _cachedBlurTargetWidth == passWidth
            && _cachedBlurTargetHeight == passHeight
            && MathF.Abs(_cachedBlurStrength - blurStrength) < 0.001f
            && MathF.Abs(_cachedBlurBrightness - blurBrightness) < 0.001f)
        {
            // The vertical sub-pass writes its result into A, so A holds the finished blur from
            // the tick that filled the cache.
            return _blurTargetA!.ShaderResourceView;
        }

        // ---- Geometry Path, prep: cover-fit + slot-blended backdrop → target A ----
        context.IASetInputLayout(null);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.RSSetState(rasterizerState);
        context.OMSetDepthStencilState(depthDisabledState, 0);
        context.OMSetBlendState(opaqueBlendState);
        context.VSSetShader(fullscreenVs);
        context.PSSetSampler(0, linearClampSampler);
        // A view cannot be bound as a shader input and as the render target at once. Clearing the
        // input slots before binding A as the target keeps the runtime from silently unbinding one
        // of them.
        context.PSSetShaderResources(0, EmptyTwoSrvs);

        _blurTargetA!.Bind(context);
        _blurTargetA.Clear(context, frame.ClearColor);

        BlurBackdropPrepConstants prepConstants = default;
        prepConstants.PrevCoverUvTransform = hasPrev
            ? D3D11SlideRenderer.ComputeUvTransform(prev!.Width, prev.Height, targetWidth, targetHeight, ScaleMode.Cover)
            : new Vector4(1, 1, 0.5f, 0.5f);
        prepConstants.CurrCoverUvTransform = hasCurr
            ? D3D11SlideRenderer.ComputeUvTransform(curr!.Width, curr.Height, targetWidth, targetHeight, ScaleMode.Cover)
            : new Vector4(1, 1, 0.5f, 0.5f);
        prepConstants.BackdropClearColor = new Vector4(
            frame.ClearColor.R,
            frame.ClearColor.G,
            frame.ClearColor.B,
            frame.ClearColor.A);
        // Progress outside 0 to 1 is clamped before the shader blends the two slots.
        prepConstants.BlendProgress = Math.Clamp(frame.TransitionProgress, 0f, 1f);
        prepConstants.HasPrevTex = hasPrev ? 1f : 0f;
        prepConstants.HasCurrTex = hasCurr ? 1f : 0f;
        prepConstants.ReservedPrep = 0f;

        context.UpdateSubresource(ref prepConstants, _blurPrepCb!);
        context.PSSetShader(_blurPrepPs);
        context.PSSetConstantBuffer(0, _blurPrepCb);
        // Absent slots are bound as null entries, so slot 0 stays the previous slide and slot 1
        // the current one.
        context.PSSetShaderResources(0, new ID3D11ShaderResourceView[] { hasPrev ? prev!.ShaderResourceView : null!, hasCurr ? curr!.ShaderResourceView : null! });
        context.Draw(3, 0);
        // Unbind the inputs and A's render target so A can be sampled as the source of the next
        // sub-pass.
        context.PSSetShaderResources(0, EmptyTwoSrvs);
        context.OMSetRenderTargets(ReadOnlySpan<ID3D11RenderTargetView>.Empty, null);

        // ---- Geometry Path, sub-pass 1 (horizontal): A → B ----
        _blurTargetB!.Bind(context);

        GaussianBlurConstants horizontalBlur = default;
        // The step is in UV units scaled by strength. At a pass width of 480 and strength 1 it is
        // 1/480, one texel. At strength 2.5 it spans 2.5 texels.
        horizontalBlur.TexelStep = new Vector2(1f / passWidth * blurStrength, 0f);
        // The horizontal pass leaves brightness and saturation at identity. Grading then happens
        // once, in the vertical pass, and is not applied twice.
        horizontalBlur.BrightnessScale = 1f;
        horizontalBlur.SaturationBoost = 1f;
        context.UpdateSubresource(ref horizontalBlur, _gaussianBlurCb!);
        context.PSSetShader(_gaussianBlurPs);
        // The blur buffer goes in slot 1, while the prep and post-process buffers use slot 0. The
        // index must match the register the blur shader declares.
        context.PSSetConstantBuffer(1, _gaussianBlurCb);
        context.PSSetShaderResource(0, _blurTargetA.ShaderResourceView);
        context.Draw(3, 0);
        context.PSSetShaderResources(0, EmptyOneSrv);
        context.OMSetRenderTargets(ReadOnlySpan<ID3D11RenderTargetView>.Empty, null);

        // ---- Geometry Path, sub-pass 2 (vertical + color grade): B → A ----
        _blurTargetA.Bind(context);

        GaussianBlurConstants verticalBlur = default;
        verticalBlur.TexelStep = new Vector2(0f, 1f / passHeight * blurStrength);
        verticalBlur.BrightnessScale = blurBrightness;
        verticalBlur.SaturationBoost = 1.12f;
        // This pass reuses the blur shader and the slot-1 buffer binding from the horizontal pass,
        // so only the buffer contents change here.
        context.UpdateSubresource(ref verticalBlur, _gaussianBlurCb!);
        context.PSSetShaderResource(0, _blurTargetB.ShaderResourceView);
        context.Draw(3, 0);
        context.PSSetShaderResources(0, EmptyOneSrv);
        context.OMSetRenderTargets(ReadOnlySpan<ID3D11RenderTargetView>.Empty, null);

        if (memoizableFrame)
        {
            _cachedBlurTexturePtr = currentTexturePtr;
            _cachedBlurTargetWidth = passWidth;
            _cachedBlurTargetHeight = passHeight;
            _cachedBlurStrength = blurStrength;
            _cachedBlurBrightness = blurBrightness;
            _hasValidStaticBlurCache = true;
        }
        else
        {
            // Target A now holds a transitional blend, so a later static frame must not reuse it
            // even if its key fields happen to match.
            _hasValidStaticBlurCache = false;
        }

        return _blurTargetA.ShaderResourceView;
    }

    /// <summary>
    /// Pass 2 — composites the already-rendered full-color scene (<paramref name="pass1Target"/>)
    /// into <paramref name="finalRtv"/> with optional 3D LUT color grading, vignette, and film
    /// grain. Returns <c>false</c> without touching the GPU when no Pass-2 effect is active for
    /// this frame (defense-in-depth — callers should already check
    /// <see cref="HasActivePass2Effects"/> before opening the intermediate target).
    /// </summary>
    public bool TryExecutePass2Locked(
        ID3D11DeviceContext context,
        ID3D11VertexShader fullscreenVs,
        ID3D11SamplerState linearClampSampler,
        ID3D11RasterizerState rasterizerState,
        ID3D11DepthStencilState depthDisabledState,
        ID3D11BlendState opaqueBlendState,
        OffscreenTarget pass1Target,
        ID3D11RenderTargetView finalRtv,
        Viewport finalViewport,
        in SlideRenderFrame frame)
    {
        ThrowIfDisposed();

        PostEffectFrameSettings fx = frame.PostEffects;
        if (!HasActivePass2Effects(in fx))
        {
            return false;
        }

        float lutIntensity = 0f;
        float lutSizeF = 0f;
        ID3D11ShaderResourceView? lutSrv = null;
        if (fx.LutPreset != ColorLutPreset.None && fx.LutIntensity > 0.0005f)
        {
            EnsureLutLoaded(fx.LutPreset, fx.StylePresetId, fx.CustomLutPath);
            // A LUT counts as usable only with at least 2 voxels per axis. ActiveLutSize is 0 when
            // nothing is loaded.
            if (_lutSrv is not null && _loadedLutSize >= CubeLutData.MinSize)
            {
                lutSrv = _lutSrv;
                lutIntensity = Math.Clamp(fx.LutIntensity, 0f, 1f);
                lutSizeF = _loadedLutSize;
            }
        }

        bool vignetteActive = fx.VignetteStrength > 0.0005f;
        bool grainActive = fx.FilmGrainStrength > 0.0005f;
        if (lutSrv is null && !vignetteActive && !grainActive)
        {
            // The only LUT this frame asked for failed to load and nothing else is active —
            // nothing useful left for Pass 2 to draw. Signal "not executed" so the caller can
            // fall back to its direct present path rather than presenting a cleared frame.
            return false;
        }

        context.OMSetRenderTargets(finalRtv);
        context.RSSetViewport(finalViewport);
        // The clear runs before the draw so the target starts from the frame's clear colour.
        context.ClearRenderTargetView(finalRtv, frame.ClearColor);
        context.IASetInputLayout(null);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.RSSetState(rasterizerState);
        context.OMSetDepthStencilState(depthDisabledState, 0);
        context.OMSetBlendState(opaqueBlendState);

        // The clamp to 1 keeps the reciprocals and the aspect ratio finite for an empty viewport.
        // A 1920x1080 view gives an aspect of about 1.778.
        float viewWidth = Math.Max(1f, finalViewport.Width);
        float viewHeight = Math.Max(1f, finalViewport.Height);
        PostProcessConstants postConstants = new()
        {
            EffectParams = new Vector4(
                lutIntensity,
                lutSizeF,
                Math.Clamp(fx.VignetteStrength, 0f, 1f),
                Math.Clamp(fx.FilmGrainStrength, 0f, 1f)),
            FrameParams = new Vector4(
                1f / viewWidth,
                1f / viewHeight,
                fx.GrainSeed,
                viewWidth / viewHeight),
        };
        context.UpdateSubresource(ref postConstants, _postProcessCb!);

        context.VSSetShader(fullscreenVs);
        context.PSSetShader(_postProcessPs);
        context.PSSetConstantBuffer(0, _postProcessCb);
        context.PSSetSampler(0, linearClampSampler);
        context.PSSetShaderResources(
            0,
            new ID3D11ShaderResourceView[] { pass1Target.ShaderResourceView, lutSrv! });

        context.Draw(3, 0);

        // Unbind pass1Target as an input so it can be rendered into again on the next frame.
        context.PSSetShaderResources(0, EmptyTwoSrvs);
        context.OMSetRenderTargets(ReadOnlySpan<ID3D11RenderTargetView>.Empty, null);
        return true;
    }

    /// <summary>
    /// Invalidates the blur cache and resizes the intermediate blur targets when the display surface
    /// changes size. The backdrop is downsampled to ~1/4 of surface size (see
    /// <see cref="PrepareBlurredBackdropLocked"/>).
    /// </summary>
    public void Resize(int targetWidth, int targetHeight)
    {
        ThrowIfDisposed();
        _hasValidStaticBlurCache = false;
        // The memo is dropped even on an early return. Targets that don't exist yet are created at
        // the right size on the first blurred frame, and a non-positive size is ignored.
        if (_blurTargetA is null || targetWidth <= 0 || targetHeight <= 0)
        {
            return;
        }

        int passWidth = Math.Max(16, (targetWidth + 3) / 4);
        int passHeight = Math.Max(16, (targetHeight + 3) / 4);
        EnsureBlurTargets(passWidth, passHeight);
    }

    /// <summary>
    /// Recreates all device-bound resources against <paramref name="newDevice"/> — used after a
    /// device-lost recovery.
    /// </summary>
    public void Reset(D3D11Device newDevice)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(newDevice);

        // Capture the selection before ReleaseDeviceResources wipes the loaded-LUT fields. The
        // revision and write time are left out because EnsureLutLoaded reads them fresh.
        ColorLutPreset preservedLutPreset = _loadedLutPreset;
        string? preservedStylePresetId = _loadedStylePresetId;
        string? preservedCustomLutPath = _loadedCustomLutPath;
        ReleaseDeviceResources();
        _device = newDevice;
        CreateDeviceResources();
        // With no selection, no LUT is built until a frame asks for one.
        if (preservedLutPreset != ColorLutPreset.None)
        {
            EnsureLutLoaded(preservedLutPreset, preservedStylePresetId, preservedCustomLutPath);
        }
    }

    private void EnsureBlurTargets(int width, int height)
    {
        // The code treats A and B as a pair: they are created and resized together and are both
        // null or both set.
        if (_blurTargetA is null)
        {
            _blurTargetA = _device.CreateOffscreenTarget(width, height);
            _blurTargetB = _device.CreateOffscreenTarget(width, height);
            _hasValidStaticBlurCache = false;
        }
        else if (_blurTargetA.Width != width || _blurTargetA.Height != height)
        {
            _blurTargetA.Resize(width, height);
            _blurTargetB!.Resize(width, height);
            _hasValidStaticBlurCache = false;
        }
    }

    // ---------------- LUT loading ----------------

    private void EnsureLutLoaded(ColorLutPreset preset, string? stylePresetId, string? customPath)
    {
        // A blank id becomes null and others are trimmed. The cache check compares ids
        // case-insensitively.
        string? normalizedStyleId = string.IsNullOrWhiteSpace(stylePresetId) ? null : stylePresetId.Trim();
        long currentStyleRevision = _userStyleStore.Revision;

        long customWriteTicks = 0;
        if (preset == ColorLutPreset.CustomCube)
        {
            // A missing file leaves no LUT bound and records the selection, so Pass 2 then draws
            // without grading.
            if (string.IsNullOrWhiteSpace(customPath) || !System.IO.File.Exists(customPath))
            {
                ReleaseLutResource();
                _loadedLutPreset = preset;
                _loadedStylePresetId = normalizedStyleId;
                _loadedStyleRevision = currentStyleRevision;
                _loadedCustomLutPath = customPath;
                _loadedCustomLutWriteTicks = 0;
                return;
            }

            // The write time lets an in-place edit of the same path trigger a reload.
            customWriteTicks = System.IO.File.GetLastWriteTimeUtc(customPath).Ticks;
        }

        if (_lutSrv is not null
            && _loadedLutPreset == preset
            && string.Equals(_loadedStylePresetId, normalizedStyleId, StringComparison.OrdinalIgnoreCase)
            && (preset == ColorLutPreset.CustomCube || _loadedStyleRevision == currentStyleRevision)
            && string.Equals(_loadedCustomLutPath, customPath, StringComparison.OrdinalIgnoreCase)
            && _loadedCustomLutWriteTicks == customWriteTicks)
        {
            return;
        }

        // The old LUT is released before loading, so after any failure no stale grading remains
        // bound.
        ReleaseLutResource();

        CubeLutData? lutData = null;
        try
        {
            if (preset == ColorLutPreset.CustomCube)
            {
                lutData = CubeLutParser.LoadFromFile(customPath!);
            }
            else if (UserStyleStore.TryResolveAny(normalizedStyleId, out ColorStyleRecipe styleRecipe, _userStyleStore))
            {
                // A resolvable style preset derives its LUT from the same recipe that themes the UI,
                // so color-grading stays visually consistent with the rest of the app.
                lutData = CubeLutParser.GenerateFromStyle(styleRecipe);
            }
            else
            {
                if (preset == ColorLutPreset.StyleRecipe)
                {
                    // StyleRecipe but no resolvable recipe id → never fall back to an unrelated
                    // neutral LUT silently; just record the "handled, still none" state below.
                    _loadedLutPreset = preset;
                    _loadedStylePresetId = normalizedStyleId;
                    _loadedStyleRevision = currentStyleRevision;
                    _loadedCustomLutPath = customPath;
                    _loadedCustomLutWriteTicks = customWriteTicks;
                    return;
                }

                lutData = CubeLutParser.GenerateBuiltIn(preset);
            }
        }
        catch
        {
            // A corrupt/unreadable .cube file must never take down the render loop — just record
            // the "handled, still none" state so a broken file doesn't retry the full load on every
            // single frame while Pass 2 is active.
            _loadedLutPreset = preset;
            _loadedStylePresetId = normalizedStyleId;
            _loadedStyleRevision = currentStyleRevision;
            _loadedCustomLutPath = customPath;
            _loadedCustomLutWriteTicks = customWriteTicks;
            return;
        }

        // Texture creation happens outside the try, so an upload failure reaches the caller and is
        // not recorded.
        UploadLutTexture(lutData);
        _loadedLutPreset = preset;
        _loadedStylePresetId = normalizedStyleId;
        _loadedStyleRevision = currentStyleRevision;
        _loadedCustomLutPath = customPath;
        _loadedCustomLutWriteTicks = customWriteTicks;
    }

    private void UploadLutTexture(CubeLutData lutData)
    {
        // An immutable texture gets its contents only at creation. Any LUT change therefore
        // recreates the texture rather than updating it.
        var texDesc = new Texture3DDescription(
            Format.R8G8B8A8_UNorm,
            (uint)lutData.Size,
            (uint)lutData.Size,
            (uint)lutData.Size,
            mipLevels: 1,
            BindFlags.ShaderResource,
            ResourceUsage.Immutable);

        // Pinning keeps the garbage collector from moving the array while the runtime copies it
        // during creation. Freeing it afterwards is fine because an immutable resource keeps its
        // own copy.
        GCHandle pinnedData = GCHandle.Alloc(lutData.RgbaBytes, GCHandleType.Pinned);
        try
        {
            var initialData = new SubresourceData(
                pinnedData.AddrOfPinnedObject(),
                (uint)lutData.RowPitch,
                (uint)lutData.SlicePitch);
            _lutTexture = _device.Device.CreateTexture3D(ref texDesc, [initialData]);
        }
        finally
        {
            pinnedData.Free();
        }

        _lutSrv = _device.Device.CreateShaderResourceView(_lutTexture);
        _loadedLutSize = lutData.Size;
    }

    // ---------------- Resource lifetime ----------------

    private void CreateDeviceResources()
    {
        ID3D11Device d3d = _device.Device;
        // The first access compiles all three shaders, so the first construction pays for
        // compilation. A Lazy built with a factory in ExecutionAndPublication mode caches a thrown
        // exception. A failed compile is therefore rethrown on every later construction and never
        // retried.
        CompiledPostBytecodes bytecodes = CachedBytecodes.Value;
        // If any creation step fails, the resources made so far are released before the exception
        // propagates.
        try
        {
            _blurPrepPs = d3d.CreatePixelShader(bytecodes.BlurPrepPs.Span);
            _gaussianBlurPs = d3d.CreatePixelShader(bytecodes.GaussianBlurPs.Span);
            _postProcessPs = d3d.CreatePixelShader(bytecodes.PostProcessPs.Span);

            _blurPrepCb = CreateConstantBuffer(d3d, Marshal.SizeOf<BlurBackdropPrepConstants>());
            _gaussianBlurCb = CreateConstantBuffer(d3d, Marshal.SizeOf<GaussianBlurConstants>());
            _postProcessCb = CreateConstantBuffer(d3d, Marshal.SizeOf<PostProcessConstants>());
        }
        catch
        {
            ReleaseDeviceResources();
            throw;
        }
    }

    private static ID3D11Buffer CreateConstantBuffer(ID3D11Device d3d, int sizeBytes)
    {
        var desc = new BufferDescription(
            (uint)sizeBytes,
            BindFlags.ConstantBuffer,
            ResourceUsage.Default);
        return d3d.CreateBuffer(ref desc);
    }

    private void ReleaseLutResource()
    {
        _lutSrv?.Dispose();
        _lutSrv = null;
        _lutTexture?.Dispose();
        _lutTexture = null;
        _loadedLutSize = 0;
    }

    private void ReleaseDeviceResources()
    {
        // The blur targets are about to be destroyed, so the memo cannot survive.
        _hasValidStaticBlurCache = false;
        _cachedBlurTexturePtr = 0;
        ReleaseLutResource();
        // Resetting the loaded-LUT fields forces the next EnsureLutLoaded to rebuild, even for the
        // same selection.
        _loadedLutPreset = ColorLutPreset.None;
        _loadedStylePresetId = null;
        _loadedStyleRevision = -1;
        _loadedCustomLutPath = null;
        _loadedCustomLutWriteTicks = 0;

        _blurTargetA?.Dispose();
        _blurTargetA = null;
        _blurTargetB?.Dispose();
        _blurTargetB = null;

        _postProcessCb?.Dispose();
        _postProcessCb = null;
        _gaussianBlurCb?.Dispose();
        _gaussianBlurCb = null;
        _blurPrepCb?.Dispose();
        _blurPrepCb = null;

        _postProcessPs?.Dispose();
        _postProcessPs = null;
        _gaussianBlurPs?.Dispose();
        _gaussianBlurPs = null;
        _blurPrepPs?.Dispose();
        _blurPrepPs = null;
    }

    private static CompiledPostBytecodes CompileAllBytecodes()
    {
        string blurSource = LoadEmbeddedResource(BlurShaderResource);
        string postSource = LoadEmbeddedResource(PostProcessShaderResource);

        ReadOnlyMemory<byte> blurPrep = CompilePixelShader(blurSource, "PSBlurBackdropPrep", BlurShaderResource);
        ReadOnlyMemory<byte> gaussian = CompilePixelShader(blurSource, "PSGaussianBlur", BlurShaderResource);
        ReadOnlyMemory<byte> postProcess = CompilePixelShader(postSource, "PSPostProcess", PostProcessShaderResource);

        return new CompiledPostBytecodes(blurPrep, gaussian, postProcess);
    }

    private static ReadOnlyMemory<byte> CompilePixelShader(string source, string entryPoint, string sourceName)
    {
        var flags = Vortice.D3DCompiler.ShaderFlags.OptimizationLevel3
            | Vortice.D3DCompiler.ShaderFlags.EnableStrictness;

        var result = Vortice.D3DCompiler.Compiler.Compile(
            source,
            defines: null,
            include: null,
            entryPoint,
            sourceName,
            "ps_5_0",
            flags,
            out Blob shaderBlob,
            out Blob errorBlob);

        using (shaderBlob)
        using (errorBlob)
        {
            if (result.Failure || shaderBlob is null)
            {
                // A failure may come without an error blob, in which case the result code is
                // reported instead.
                string compilerMessage = errorBlob is null ? result.ToString() : errorBlob.AsString();
                throw new InvalidOperationException(
                    $"Failed to compile HLSL shader '{entryPoint}' (ps_5_0) from '{sourceName}': {compilerMessage}");
            }

            // The bytes are copied into a managed array because the blob is disposed when the
            // using block ends.
            return shaderBlob.AsBytes().ToArray();
        }
    }

    private static string LoadEmbeddedResource(string resourceName)
    {
        System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
        using System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded HLSL shader resource '{resourceName}' was not found.");
        using var reader = new System.IO.StreamReader(stream);
        return reader.ReadToEnd();
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    public void Dispose()
    {
        // Exchange makes Dispose idempotent across threads: only the first caller releases
        // resources.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        ReleaseDeviceResources();
    }
}
