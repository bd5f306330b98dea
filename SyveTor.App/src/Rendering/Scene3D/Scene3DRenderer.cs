/*
 * Draws the 3D gallery stages (cover flow, photo wall, and the flip and cube transitions between
 * two slides) into the Pass-1 offscreen target using Direct3D 11 through Vortice. RenderLocked
 * binds and clears the target, may draw a fullscreen backdrop triangle, then binds one shared
 * unit-quad pipeline. It then calls a mode method that places each card with a world matrix and
 * passes it to DrawCardLocked. Every draw rewrites the same constant buffer and the same two-slot
 * resource array before issuing, so draws run strictly in order on one context. Shader bytecode is
 * compiled once per process from an embedded HLSL resource, while each instance owns GPU objects
 * created in the constructor and released once in Dispose.
 */
using System.Runtime.InteropServices;
using System.IO;
using System.Numerics;
using SyveTor.App.Rendering.Transitions;
using SyveTor.Core.Config.Models;
using SharpGen.Runtime;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace SyveTor.App.Rendering.Scene3D;

/// <summary>
/// Renders the true 3D gallery stages on top of already-decoded GPU textures.
///
/// This renderer deliberately sits after the Pass-1 blur/backdrop work and
/// before the later Direct2D UI pass. It reuses the existing decode cache,
/// cross-fade state and <see cref="TextureLease"/> ownership model, while
/// swapping the 2D textured quad for a perspective-projected card mesh.
/// </summary>
public sealed class Scene3DRenderer : IDisposable
{
    private const string ShaderResourceName = "SyveTor.App.Rendering.Shaders.Scene3D.hlsl";

    /// <summary>
    /// Compiled on first use and shared by every instance; each instance still creates its own
    /// shader objects from these bytes. A Lazy&lt;T&gt; built from a factory caches a thrown
    /// exception, so a failed compile makes every later construction fail too.
    /// </summary>
    private static readonly Lazy<CompiledScene3DBytecodes> CachedBytecodes = new(CompileBytecodes);

    /// <summary>
    /// RenderLocked derives the camera distance from this angle for all four modes, so card sizes
    /// on screen depend on it.
    /// </summary>
    private const float VerticalFovRadians = MathF.PI / 3f;
    /// <summary>
    /// Clip range given to CreatePerspectiveFieldOfViewLeftHanded for every camera built by
    /// CreateCameraViewProjection.
    /// </summary>
    private const float NearPlane = 0.05f;
    private const float FarPlane = 40.0f;

    private readonly D3D11Device _device;
    /// <summary>
    /// One entry per cover-flow card position, filled each cover-flow frame and cleared at the end
    /// of RenderLocked.
    /// </summary>
    private readonly Scene3DRenderer.CoverFlowSlot[] _coverFlowSlots = new Scene3DRenderer.CoverFlowSlot[5];
    /// <summary>
    /// Reused for the two pixel-shader resource slots, slot 0 for the card texture and slot 1 for
    /// the blurred backdrop, so binding needs no allocation per draw.
    /// </summary>
    private readonly ID3D11ShaderResourceView[] _twoSrvScratch = new ID3D11ShaderResourceView[2];
    /// <summary>
    /// Pool of four leases that the photo wall cycles through for its eight neighbour cards.
    /// </summary>
    private readonly TextureLease[] _wallPoolScratch = new TextureLease[4];

    private ID3D11VertexShader? _stageBgVs;
    private ID3D11PixelShader? _stageBgPs;
    private ID3D11VertexShader? _cardVs;
    private ID3D11PixelShader? _cardPs;
    private ID3D11InputLayout? _cardInputLayout;
    private ID3D11Buffer? _quadVertexBuffer;
    private ID3D11Buffer? _quadIndexBuffer;
    private ID3D11Buffer? _constantBuffer;
    private ID3D11DepthStencilState? _depthWriteState;
    private ID3D11DepthStencilState? _depthReadOnlyState;
    private ID3D11DepthStencilState? _depthDisabledState;
    private ID3D11RasterizerState? _cullBackRasterizer;
    private ID3D11RasterizerState? _noCullRasterizer;
    private ID3D11BlendState? _opaqueBlendState;
    private ID3D11BlendState? _alphaBlendState;
    /// <summary>
    /// 0 while alive and 1 once disposed; an int so Dispose can flip it with Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Unit square centred on the origin in the z = 0 plane, with UV (0,0) at the top-left corner.
    /// Every card is this quad stretched by a scale matrix to its width and height.
    /// </summary>
    private static readonly CardVertex[] UnitQuadVertices =
    {
        new(new Vector3(-0.5f,  0.5f, 0f), new Vector2(0f, 0f)),
        new(new Vector3( 0.5f,  0.5f, 0f), new Vector2(1f, 0f)),
        new(new Vector3( 0.5f, -0.5f, 0f), new Vector2(1f, 1f)),
        new(new Vector3(-0.5f, -0.5f, 0f), new Vector2(0f, 1f))
    };

    /// <summary>
    /// Both triangles wind clockwise as seen from the camera side (negative z). The back-culling
    /// rasterizer treats that winding as front-facing, so a card turned more than 90° away is not
    /// drawn.
    /// </summary>
    private static readonly ushort[] UnitQuadIndices =
    {
        0, 1, 2,
        0, 2, 3
    };

    /// <summary>
    /// Two null views, passed at the end of the pass to unbind both pixel-shader slots.
    /// </summary>
    private static readonly ID3D11ShaderResourceView[] EmptyTwoSrvs =
    {
        null!,
        null!
    };

    public Scene3DRenderer(D3D11Device device)
    {
        // A null device fails before any GPU object is created.
        _device = device ?? throw new ArgumentNullException(nameof(device));
        // Throws if compilation or object creation fails; CreateResources releases what it already
        // built before rethrowing.
        CreateResources();
    }

    /// <summary>
    /// Volatile read, so the next RenderLocked check sees a Dispose made on another thread.
    /// </summary>
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// Reset at the start of each RenderLocked. Counts the backdrop draw plus every card draw,
    /// including untextured and reflection cards.
    /// </summary>
    public int LastDrawCallCount { get; private set; }

    /// <summary>
    /// Every 3D mode is drawn here. Standard2D comes here only during a 3D transition that has a
    /// previous frame.
    /// </summary>
    public static bool ShouldHandleFrame(in SlideRenderFrame frame, bool hasPrev, in TransitionDescriptor descriptor)
    {
        if (frame.DisplayMode != GalleryDisplayMode.Standard2D)
        {
            return true;
        }

        return hasPrev && TransitionRegistry.Is3DTransition(descriptor.ShaderKind);
    }

    /// <summary>
    /// Order within a frame: bind and clear the target, backdrop, card pipeline, mode draws, then
    /// unbind and clear the scratch arrays. Width and height go to the mode methods separately
    /// because the transitions fit UVs to the real target size.
    /// </summary>
    public void RenderLocked(
        ID3D11DeviceContext context,
        OffscreenTarget pass1Target,
        ID3D11ShaderResourceView? blurredBgSrv,
        ID3D11SamplerState linearClampSampler,
        in SlideRenderFrame frame,
        in TransitionDescriptor descriptor)
    {
        // Checked before any GPU call, since after Dispose every resource field is null.
        ObjectDisposedException.ThrowIf(IsDisposed, this);

        LastDrawCallCount = 0;
        pass1Target.Bind(context);
        // Depth is cleared to 1, the far value, so the LessEqual tests in the card passes accept
        // the first card drawn at any pixel.
        pass1Target.Clear(context, frame.ClearColor, 1f, 0);

        // Pixel aspect, e.g. 1920×1080 gives 1.78. Raising both sides to at least 1 avoids a
        // division by zero for an empty target.
        float aspect = MathF.Max(1, pass1Target.Width) / MathF.Max(1, pass1Target.Height);
        // Distance at which the 60° frustum is exactly 2 units tall at z = 0: 1 / tan(30°) ≈
        // 1.732.
        float camDist = 1.0f / MathF.Tan(VerticalFovRadians * 0.5f);

        // Drawn before the card pipeline is bound, because it changes the input layout and
        // shaders; the lines below rebind them. stageLift is 1 for cover flow and photo wall, and
        // 0 for Standard2D transitions.
        DrawStageBackdropLocked(
            context,
            blurredBgSrv,
            linearClampSampler,
            frame.ClearColor,
            frame.DisplayMode != GalleryDisplayMode.Standard2D ? 1f : 0f);

        // Card pipeline: the shared unit quad, the card shaders and the one constant buffer on
        // both stages. Each mode method sets its own rasterizer, depth and blend states, since the
        // backdrop left culling off and depth disabled.
        context.IASetInputLayout(_cardInputLayout);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        // Stride is 20 bytes, a 12-byte Vector3 plus an 8-byte Vector2, and must match the element
        // offsets in CreateResources.
        context.IASetVertexBuffer(0, _quadVertexBuffer, (uint)Marshal.SizeOf<CardVertex>(), 0);
        context.IASetIndexBuffer(_quadIndexBuffer, Format.R16_UInt, 0);
        context.VSSetShader(_cardVs);
        context.PSSetShader(_cardPs);
        context.VSSetConstantBuffer(0, _constantBuffer);
        context.PSSetConstantBuffer(0, _constantBuffer);
        context.PSSetSampler(0, linearClampSampler);

        // Cover flow and photo wall ignore the descriptor. Any other mode reaching here is a
        // transition, and any transition kind other than Cube3D is drawn as a flip.
        switch (frame.DisplayMode)
        {
            case GalleryDisplayMode.CoverFlow3D:
                RenderCoverFlow3DLocked(context, pass1Target.Width, pass1Target.Height, aspect, camDist, frame);
                break;
            case GalleryDisplayMode.PhotoWall3D:
                RenderPhotoWall3DLocked(context, pass1Target.Width, pass1Target.Height, aspect, camDist, frame);
                break;
            default:
                if (descriptor.ShaderKind == TransitionShaderKind.Cube3D)
                {
                    RenderCube3DTransitionLocked(context, pass1Target.Width, pass1Target.Height, aspect, camDist, frame);
                }
                else
                {
                    RenderFlip3DTransitionLocked(context, pass1Target.Width, pass1Target.Height, aspect, camDist, frame);
                }
                break;
        }

        // Ends the pass with no shader view and no render target left bound to the context.
        context.PSSetShaderResources(0, EmptyTwoSrvs);
        context.OMSetRenderTargets(ReadOnlySpan<ID3D11RenderTargetView>.Empty, null);
        // The scratch arrays are fields; clearing them drops this frame's leases and views instead
        // of holding them until the next frame.
        Array.Clear(_coverFlowSlots);
        Array.Clear(_wallPoolScratch);
        Array.Clear(_twoSrvScratch);
    }

    /// <summary>
    /// Backdrop for the 3D stage pass.
    ///
    /// When <paramref name="blurredBgSrv"/> is supplied, this draws a fullscreen
    /// triangle that samples the shared Pass-1 blurred backdrop and layers a
    /// slightly stronger top-corner falloff (more anisotropic tilt-shift haze)
    /// with a contrast boost. Sampling the existing ping-pong result keeps 3D
    /// modes visually consistent with 2D modes while staying zero-doubled-blur.
    ///
    /// When <paramref name="blurredBgSrv"/> is null, falls back to the baseline
    /// inverse-exponential radial vignette so the 3D stage still gets depth.
    /// Final opaque layer for the 3D gallery modes.
    /// </summary>
    private void DrawStageBackdropLocked(
        ID3D11DeviceContext context,
        ID3D11ShaderResourceView? blurredBgSrv,
        ID3D11SamplerState linearClampSampler,
        Color4 clearColor,
        float stageLift)
    {
        // With no blurred backdrop and no lift, as in Standard2D transitions, nothing is drawn and the
        // clear colour stays.
        if (blurredBgSrv == null && stageLift <= 0.0001f)
        {
            return;
        }

        // Identity transform and the default UV transform (1, 1, 0.5, 0.5). TintAndFade.w tells
        // the backdrop shader whether slot 1 holds a texture, BorderAndFlags.w carries stageLift
        // and FallbackColor the opaque clear colour.
        var bgConstants = new Card3DConstants
        {
            WorldViewProj = Matrix4x4.Identity,
            UvTransform = new Vector4(1f, 1f, 0.5f, 0.5f),
            TintAndFade = new Vector4(0.85f, 1.0f, 0f, blurredBgSrv != null ? 1f : 0f),
            BorderAndFlags = new Vector4(0f, 0f, 0f, stageLift),
            FallbackColor = new Vector4(clearColor.R, clearColor.G, clearColor.B, 1f)
        };

        context.UpdateSubresource(ref bgConstants, _constantBuffer!);
        // No input layout is bound, so the three vertices of the Draw below carry no vertex data.
        // This is why RenderLocked binds the card layout only after this call.
        context.IASetInputLayout(null);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.RSSetState(_noCullRasterizer);
        // Depth is disabled, so the backdrop writes no depth for the card passes to test against;
        // the opaque blend replaces the clear colour.
        context.OMSetDepthStencilState(_depthDisabledState, 0);
        context.OMSetBlendState(_opaqueBlendState);
        context.VSSetShader(_stageBgVs);
        context.PSSetShader(_stageBgPs);
        context.PSSetConstantBuffer(0, _constantBuffer);
        context.PSSetSampler(0, linearClampSampler);
        // The blurred backdrop goes in slot 1 and slot 0 is emptied; DrawCardLocked later puts the
        // card texture in slot 0 and nulls slot 1.
        _twoSrvScratch[0] = null!;
        _twoSrvScratch[1] = blurredBgSrv!;
        context.PSSetShaderResources(0, _twoSrvScratch);
        // One triangle covering the target.
        context.Draw(3, 0);
        LastDrawCallCount++;
    }

    private void RenderFlip3DTransitionLocked(
        ID3D11DeviceContext context,
        int targetWidth,
        int targetHeight,
        float aspect,
        float camDist,
        in SlideRenderFrame frame)
    {
        // Clamping pins out-of-range progress to the start or end pose.
        float t = Math.Clamp(frame.TransitionProgress, 0f, 1f);
        // Both faces share one rotation. The incoming face is offset by π, so it starts facing
        // away and culled and ends facing the camera at t = 1.
        float angle = t * MathF.PI;
        // Pushes the card away from the camera, peaking at t = 0.5 when it is edge-on. With aspect
        // 16/9 the edges then sit at z = ±1.78 while the eye is at -1.73, so without the lift of
        // 1.16 the near edge would lie behind the eye; with it, that edge is at -0.62.
        float airyLift = MathF.Sin(t * MathF.PI) * (0.65f * aspect);
        Matrix4x4 camVp = CreateCameraViewProjection(new Vector3(0f, 0f, -camDist), Vector3.Zero, aspect);

        // At camDist the 60° frustum is 2 units tall at z = 0, so a 2·aspect by 2 card fills the
        // target exactly.
        float cardWidth = 2f * aspect;
        float cardHeight = 2f;

        // Lighting
        float previousBrightness = 0.58f + 0.42f * MathF.Max(0f, MathF.Cos(angle));
        // The incoming card mirrors the outgoing one: 0.58 at t = 0.5 and 1 at t = 1. The Max
        // holds a card turned away at 0.58 instead of letting the cosine drop below zero.
        float currentBrightness = 0.58f + 0.42f * MathF.Max(0f, MathF.Cos(angle + MathF.PI));

        // System.Numerics multiplies row vectors, so the world matrix applies the scale first,
        // then the rotation about the card centre, then the lift.
        Matrix4x4 cardScale = Matrix4x4.CreateScale(cardWidth, cardHeight, 1f);
        Matrix4x4 pivotTransform = Matrix4x4.CreateTranslation(0f, 0f, airyLift);

        context.RSSetState(_cullBackRasterizer);
        context.OMSetDepthStencilState(_depthWriteState, 0);
        // Back-face culling plus depth write let both cards be drawn every frame while only the
        // one facing the camera shows.
        context.OMSetBlendState(_opaqueBlendState);

        // Each face is skipped when its lease is missing or disposed, leaving the backdrop or
        // clear colour in its place.
        if (frame.PreviousTexture != null && IsUsable(frame.PreviousTexture))
        {
            Matrix4x4 world = cardScale * Matrix4x4.CreateRotationY(angle) * pivotTransform;
            DrawCardLocked(
                context,
                frame.PreviousTexture,
                world * camVp,
                D3D11SlideRenderer.ComputeUvTransform(frame.PreviousTexture.Width, frame.PreviousTexture.Height, targetWidth, targetHeight, frame.ScaleMode),
                brightness: previousBrightness,
                opacity: 1f,
                borderWidth: 0f,
                borderBrightness: 0f,
                isReflection: false,
                reflectionPower: 1f,
                fallbackColor: frame.ClearColor);
        }

        if (frame.CurrentTexture != null && IsUsable(frame.CurrentTexture))
        {
            Matrix4x4 world = cardScale * Matrix4x4.CreateRotationY(angle + MathF.PI) * pivotTransform;
            DrawCardLocked(
                context,
                frame.CurrentTexture,
                world * camVp,
                D3D11SlideRenderer.ComputeUvTransform(frame.CurrentTexture.Width, frame.CurrentTexture.Height, targetWidth, targetHeight, frame.ScaleMode),
                brightness: currentBrightness,
                opacity: 1f,
                borderWidth: 0f,
                borderBrightness: 0f,
                isReflection: false,
                reflectionPower: 1f,
                fallbackColor: frame.ClearColor);
        }
    }

    private void RenderCube3DTransitionLocked(
        ID3D11DeviceContext context,
        int targetWidth,
        int targetHeight,
        float aspect,
        float camDist,
        in SlideRenderFrame frame)
    {
        float t = Math.Clamp(frame.TransitionProgress, 0f, 1f);
        // A quarter turn over the whole transition: 0 at t = 0 and π/2 at t = 1.
        float angle = t * (MathF.PI * 0.5f);
        // The cube is 2·aspect on each side, so its centre sits halfWidth behind each face.
        float halfWidth = aspect;
        float cardWidth = 2f * aspect;
        float cardHeight = 2f;
        // Extra push-back peaking at t = 0.5 at 0.55·halfWidth, e.g. 0.98 for aspect 16/9, when
        // the cube's leading edge is nearest the camera.
        float cinematicLift = MathF.Sin(t * MathF.PI) * (halfWidth * 0.55f);

        Matrix4x4 camVp = CreateCameraViewProjection(new Vector3(0f, 0f, -camDist), Vector3.Zero, aspect);
        Matrix4x4 scale = Matrix4x4.CreateScale(cardWidth, cardHeight, 1f);
        Matrix4x4 baseRotation = Matrix4x4.CreateRotationY(angle);
        // Moves the cube centre back by halfWidth, so at t = 0 the front face lies in the z = 0
        // plane and fills the target like the flip card.
        Matrix4x4 cinematicOffset = Matrix4x4.CreateTranslation(0f, 0f, halfWidth + cinematicLift);

        // The outgoing face dims from 1 to 0.62 and the incoming one brightens from 0.62 to 1; at
        // t = 0.5 both are 0.62 + 0.38·0.707 ≈ 0.89.
        float prevBrightness = 0.62f + 0.38f * MathF.Cos(angle);
        float nextBrightness = 0.62f + 0.38f * MathF.Sin(angle);

        context.RSSetState(_cullBackRasterizer);
        context.OMSetDepthStencilState(_depthWriteState, 0);
        context.OMSetBlendState(_opaqueBlendState);

        // Outgoing slide is the front face of the rotating cube.
        if (frame.PreviousTexture != null && IsUsable(frame.PreviousTexture))
        {
            // The quad is moved to the front face at -halfWidth, then the cube turns about its
            // centre; at t = 1 this face has swung to x = -halfWidth.
            Matrix4x4 world = scale * Matrix4x4.CreateTranslation(0f, 0f, -halfWidth) * baseRotation * cinematicOffset;
            DrawCardLocked(
                context,
                frame.PreviousTexture,
                world * camVp,
                D3D11SlideRenderer.ComputeUvTransform(frame.PreviousTexture.Width, frame.PreviousTexture.Height, targetWidth, targetHeight, frame.ScaleMode),
                brightness: prevBrightness,
                opacity: 1f,
                borderWidth: 0f,
                borderBrightness: 0f,
                isReflection: false,
                reflectionPower: 1f,
                fallbackColor: frame.ClearColor);
        }

        // Incoming slide is the side face, turned a quarter rotation.
        if (frame.CurrentTexture != null && IsUsable(frame.CurrentTexture))
        {
            // The quad is turned -90° and moved to the right face at x = +halfWidth. The quarter
            // turn of baseRotation carries (halfWidth, 0, 0) to (0, 0, -halfWidth), the front
            // face, at t = 1.
            Matrix4x4 world = scale * Matrix4x4.CreateRotationY(-MathF.PI * 0.5f) * Matrix4x4.CreateTranslation(halfWidth, 0f, 0f) * baseRotation * cinematicOffset;
            DrawCardLocked(
                context,
                frame.CurrentTexture,
                world * camVp,
                D3D11SlideRenderer.ComputeUvTransform(frame.CurrentTexture.Width, frame.CurrentTexture.Height, targetWidth, targetHeight, frame.ScaleMode),
                brightness: nextBrightness,
                opacity: 1f,
                borderWidth: 0f,
                borderBrightness: 0f,
                isReflection: false,
                reflectionPower: 1f,
                fallbackColor: frame.ClearColor);
        }
    }

    private void RenderCoverFlow3DLocked(
        ID3D11DeviceContext context,
        int targetWidth,
        int targetHeight,
        float aspect,
        float camDist,
        in SlideRenderFrame frame)
    {
        // Missing or disposed leases become null here, so later code treats them as untextured
        // slots.
        TextureLease? current = IsUsable(frame.CurrentTexture) ? frame.CurrentTexture : null;
        TextureLease? previous = IsUsable(frame.PreviousTexture) ? frame.PreviousTexture : null;
        TextureLease? adjacentPrevious = IsUsable(frame.AdjacentPreviousTexture) ? frame.AdjacentPreviousTexture : null;
        TextureLease? adjacentNext = IsUsable(frame.AdjacentNextTexture) ? frame.AdjacentNextTexture : null;
        // Animates only when both ends of the transition are usable; otherwise progress is fixed
        // at 1 and the static layout below is used.
        bool transitioning = frame.IsTransitioning && previous != null && current != null;
        float progress = transitioning ? Math.Clamp(frame.TransitionProgress, 0f, 1f) : 1f;

        // The camera is pulled back 12% and raised slightly above a target just below the origin,
        // looking down onto the row of cards and their reflections.
        Matrix4x4 camVp = CreateCameraViewProjection(new Vector3(0f, 0.10f, -camDist * 1.12f), new Vector3(0f, -0.08f, 0f), aspect);
        float cardHeight = 1.24f;
        // Card aspect follows the target within a clamp; for aspect 16/9 it is 1.51, making the
        // card 1.24 tall and 1.87 wide.
        float cardAspect = Math.Clamp(aspect * 0.85f, 1.05f, 1.65f);
        float cardWidth = cardHeight * cardAspect;
        float reflectionGap = 0.08f;
        CoverFlowSlot[] slots = _coverFlowSlots;
        // While transitioning every slot slides left by progress, so the previous card moves from
        // 0 to -1 and the current from 1 to 0. The fifth slot is untextured and starts at -2; it
        // is drawn in the fixed fallback colour only until progress passes 0.35.
        if (transitioning)
        {
            slots[0] = new CoverFlowSlot(-1f - progress, adjacentPrevious);
            slots[1] = new CoverFlowSlot(0f - progress, previous);
            slots[2] = new CoverFlowSlot(1f - progress, current);
            slots[3] = new CoverFlowSlot(2f - progress, adjacentNext);
            slots[4] = new CoverFlowSlot(-2f - progress, null);
        }
        else
        {
            // Static layout: previous neighbour at -1, next at +1, current in the centre. The far
            // slots reuse these crosswise, the next lease at -2 and the previous at +2, so five
            // cards show from at most three leases.
            TextureLease? left = adjacentPrevious ?? previous;
            TextureLease? right = adjacentNext;
            slots[0] = new CoverFlowSlot(-2f, right);
            slots[1] = new CoverFlowSlot(-1f, left);
            slots[2] = new CoverFlowSlot(0f, current ?? previous);
            slots[3] = new CoverFlowSlot(1f, right);
            slots[4] = new CoverFlowSlot(2f, left);
        }

        // Fill colour for slots with no texture; textured slots pass the clear colour instead.
        Color4 fallback = new(0.11f, 0.13f, 0.17f, 1.0f);

        // First pass: opaque cards that write depth, which the reflection pass then tests against.
        context.RSSetState(_cullBackRasterizer);
        context.OMSetDepthStencilState(_depthWriteState, 0);
        context.OMSetBlendState(_opaqueBlendState);

        for (int i = 0; i < slots.Length; i++)
        {
            CoverFlowSlot slot = slots[i];
            // Offsets at rest stay within ±2, and during a transition only the fifth slot goes
            // past this limit.
            if (MathF.Abs(slot.Offset) > 2.35f)
            {
                continue;
            }

            // Main cards are centred at y = reflectionGap, 0.08 above the origin, passed in as the
            // pose's centre height.
            ComputeCoverFlowPose(slot.Offset, cardWidth, cardHeight, reflectionGap, out Matrix4x4 world, out float brightness, out float borderBrightness);
            Matrix4x4 wvp = world * camVp;
            // UV fitting uses the card's world size, not the target size, since cover-flow cards
            // do not fill the target.
            Vector4 uvTransform = ComputeCardUvTransform(slot.Texture, cardWidth, cardHeight, frame.ScaleMode);

            DrawCardLocked(
                context,
                slot.Texture,
                wvp,
                uvTransform,
                brightness: brightness,
                opacity: 1.0f,
                borderWidth: 0.012f,
                borderBrightness: borderBrightness,
                isReflection: false,
                reflectionPower: 1.0f,
                fallbackColor: slot.Texture != null ? frame.ClearColor : fallback);
        }

        // Second pass: a shorter quad under each card, alpha-blended and depth-tested without
        // writing. Cards in front hide it, while overlapping reflections do not hide one another
        // through depth.
        context.RSSetState(_cullBackRasterizer);
        context.OMSetDepthStencilState(_depthReadOnlyState, 0);
        context.OMSetBlendState(_alphaBlendState);

        for (int i = 0; i < slots.Length; i++)
        {
            CoverFlowSlot slot = slots[i];
            // A tighter limit than the card pass, so a card sliding out loses its reflection a
            // little before the card itself.
            if (MathF.Abs(slot.Offset) > 2.25f)
            {
                continue;
            }

            // With cardHeight 1.24 the reflection is 0.69 tall, centred at 0.08 − 0.62 − 0.35 −
            // 0.025 ≈ −0.91. Its top edge (−0.565) sits 0.025 below the card's bottom edge (−0.54)
            // before pose scaling.
            float reflectionHeight = cardHeight * 0.56f;
            float reflectionCenterY = reflectionGap - (cardHeight * 0.5f) - (reflectionHeight * 0.5f) - 0.025f;

            // Uses the card's pose with the shorter height and lower centre, so the reflection
            // follows the card's slide, yaw and shrink; the border output is discarded.
            ComputeCoverFlowPose(
                slot.Offset,
                cardWidth,
                reflectionHeight,
                reflectionCenterY,
                out Matrix4x4 world,
                out float brightness,
                out _);

            Matrix4x4 reflectionWvp = world * camVp;
            // Uses the full card height, not the reflection height, so the reflection samples the
            // same image crop as its card.
            Vector4 uvTransform = ComputeCardUvTransform(slot.Texture, cardWidth, cardHeight, frame.ScaleMode);
            // Fades with distance from the centre: 1 at offset 0, 0.68 at 1 and 0.36 at 2, never
            // below 0.25. The final opacity is 0.40 times this.
            float reflectionAlpha = Math.Clamp(1f - (MathF.Abs(slot.Offset) * 0.32f), 0.25f, 1f);

            DrawCardLocked(
                context,
                slot.Texture,
                reflectionWvp,
                uvTransform,
                brightness: brightness * 0.80f,
                opacity: 0.40f * reflectionAlpha,
                borderWidth: 0f,
                borderBrightness: 0f,
                isReflection: true,
                reflectionPower: 1.55f,
                fallbackColor: slot.Texture != null ? frame.ClearColor : fallback);
        }
    }

    private void RenderPhotoWall3DLocked(
        ID3D11DeviceContext context,
        int targetWidth,
        int targetHeight,
        float aspect,
        float camDist,
        in SlideRenderFrame frame)
    {
        TextureLease? current = IsUsable(frame.CurrentTexture) ? frame.CurrentTexture : null;
        TextureLease? previous = IsUsable(frame.PreviousTexture) ? frame.PreviousTexture : null;
        TextureLease? adjacentPrevious = IsUsable(frame.AdjacentPreviousTexture) ? frame.AdjacentPreviousTexture : null;
        TextureLease? adjacentNext = IsUsable(frame.AdjacentNextTexture) ? frame.AdjacentNextTexture : null;
        bool transitioning = frame.IsTransitioning && previous != null && current != null;
        float progress = transitioning ? Math.Clamp(frame.TransitionProgress, 0f, 1f) : 1f;

        // The eye drifts sideways by up to 0.16 at mid-transition and is back at the end; it is
        // pulled back 18% and aimed 0.25 behind the origin.
        Matrix4x4 camVp = CreateCameraViewProjection(
            new Vector3(transitioning ? MathF.Sin(progress * MathF.PI) * 0.16f : 0f, 0.04f, -camDist * 1.18f),
            new Vector3(0f, 0f, 0.25f),
            aspect);

        // The wall tilts 0.07 rad about X and turns −0.22 rad about Y, then is pushed back 0.32.
        // Every wall card, the centre included, is composed with this root.
        Matrix4x4 wallRotation = Matrix4x4.CreateRotationX(0.07f) * Matrix4x4.CreateRotationY(-0.22f);
        Matrix4x4 wallTranslation = Matrix4x4.CreateTranslation(0f, 0f, 0.32f);
        Matrix4x4 wallRoot = wallRotation * wallTranslation;

        float cardHeight = 0.68f;
        // For aspect 16/9 the width factor is 1.56: cards are 1.06 × 0.68, columns 1.17 apart and
        // rows 0.76 apart.
        float cardWidth = cardHeight * Math.Clamp(aspect * 0.88f, 1.15f, 1.65f);
        float columnSpacing = cardWidth * 1.10f;
        float rowSpacing = cardHeight * 1.12f;
        Color4 fallback = new(0.10f, 0.12f, 0.16f, 1.0f);

        context.RSSetState(_cullBackRasterizer);
        context.OMSetDepthStencilState(_depthWriteState, 0);
        context.OMSetBlendState(_opaqueBlendState);

        // Run in a row-major ring around the current one
        _wallPoolScratch[0] = adjacentPrevious ?? previous!;
        _wallPoolScratch[1] = adjacentNext ?? current!;
        _wallPoolScratch[2] = previous ?? adjacentPrevious!;
        _wallPoolScratch[3] = current ?? adjacentNext!;

        // Entries can still be null when neither lease of a pair is usable; PickWallTexture skips
        // null and disposed entries.
        TextureLease?[] wallPool = _wallPoolScratch;
        int poolIndex = 0;
        // The eight neighbour cells of a 3×3 grid, with the centre skipped; poolIndex advances
        // once per neighbour, 0 to 7.
        for (int row = -1; row <= 1; row++)
        {
            for (int col = -1; col <= 1; col++)
            {
                if (row == 0 && col == 0)
                {
                    continue;
                }

                // With all four pool entries usable, the neighbours take entries 0,1,2,3,0,1,2,3
                // in row-major order; a null entry passes its cells on to the next usable one.
                TextureLease? texture = PickWallTexture(wallPool, poolIndex);
                poolIndex++;
                float x = col * columnSpacing;
                // row = -1 is the top row, since y grows upward.
                float y = -row * rowSpacing;
                // Edge cells sit 0.06 further back and corner cells 0.12, since positive z points
                // away from the camera.
                float zLift = 0.06f * (MathF.Abs(col) + MathF.Abs(row));

                Matrix4x4 neighborWorld = Matrix4x4.CreateScale(cardWidth, cardHeight, 1f)
                                    * Matrix4x4.CreateTranslation(x, y, zLift)
                                    * wallRoot;

                // Textured neighbours are dimmed to 0.52; an empty cell is drawn brighter, at
                // 0.75, in the fixed fallback colour.
                DrawCardLocked(
                    context,
                    texture,
                    neighborWorld * camVp,
                    ComputeCardUvTransform(texture, cardWidth, cardHeight, frame.ScaleMode),
                    brightness: texture != null ? 0.52f : 0.75f,
                    opacity: 1.0f,
                    borderWidth: 0.015f,
                    borderBrightness: 0.45f,
                    isReflection: false,
                    reflectionPower: 1.0f,
                    fallbackColor: texture != null ? frame.ClearColor : fallback);
            }
        }

        // Central card, lifted a fraction closer and brightly highlighted, drawn last.
        float focusScale = 1.48f;
        float centerWidth = cardWidth * focusScale;
        float centerHeight = cardHeight * focusScale;

        // The previous card slides left by 0.72 column spacing, moves back from z = −0.36 to
        // −0.02, shrinks to 72% and dims to 0.55. The current card runs the reverse path into the
        // centre. At progress 0.5 both are at 86% size, at x = ∓0.36 column spacing.
        if (transitioning)
        {
            float prevX = -columnSpacing * 0.72f * progress;
            float prevZ = -0.36f + 0.34f * progress;
            float prevFocus = 1f - 0.28f * progress;
            float prevBrightness = 1f - 0.45f * progress;

            Matrix4x4 prevWorld = Matrix4x4.CreateScale(centerWidth * prevFocus, centerHeight * prevFocus, 1f)
                                * Matrix4x4.CreateTranslation(prevX, 0f, prevZ)
                                * wallRoot;

            DrawCardLocked(
                context,
                previous,
                prevWorld * camVp,
                ComputeCardUvTransform(previous, centerWidth, centerHeight, frame.ScaleMode),
                brightness: prevBrightness,
                opacity: 1f,
                borderWidth: 0.012f,
                borderBrightness: 0.75f,
                isReflection: false,
                reflectionPower: 1f,
                fallbackColor: frame.ClearColor);

            float curX = columnSpacing * 0.72f * (1f - progress);
            float curZ = -0.02f - 0.36f * progress;
            float curFocus = 0.72f + 0.28f * progress;
            float curBrightness = 0.58f + 0.42f * progress;

            Matrix4x4 curWorld = Matrix4x4.CreateScale(centerWidth * curFocus, centerHeight * curFocus, 1f)
                              * Matrix4x4.CreateTranslation(curX, 0f, curZ)
                              * wallRoot;

            DrawCardLocked(
                context,
                current,
                curWorld * camVp,
                ComputeCardUvTransform(current, centerWidth, centerHeight, frame.ScaleMode),
                brightness: curBrightness,
                opacity: 1f,
                borderWidth: 0.012f,
                borderBrightness: 0.92f,
                isReflection: false,
                reflectionPower: 1f,
                fallbackColor: frame.ClearColor);
        }
        else
        {
            // At rest the centre shows the current lease, else the previous one, at 1.48×
            // neighbour size and z = −0.38, in front of the wall.
            TextureLease? hero = current ?? previous;

            Matrix4x4 centerWorld = Matrix4x4.CreateScale(centerWidth, centerHeight, 1f)
                                  * Matrix4x4.CreateTranslation(0f, 0f, -0.38f)
                                  * wallRoot;

            DrawCardLocked(
                context,
                hero,
                centerWorld * camVp,
                ComputeCardUvTransform(hero, centerWidth, centerHeight, frame.ScaleMode),
                brightness: 1.0f,
                opacity: 1.0f,
                borderWidth: 0.012f,
                borderBrightness: 0.95f,
                isReflection: false,
                reflectionPower: 1f,
                fallbackColor: hero != null ? frame.ClearColor : fallback);
        }
    }

    private static void ComputeCoverFlowPose(
        float slotOffset,
        float cardWidth,
        float cardHeight,
        float centerY,
        out Matrix4x4 world,
        out float brightness,
        out float borderBrightness)
    {
        // The offset is the slot's signed distance from the centre in slot units, negative to the
        // left. Only its first unit drives the eased turn; beyond 1, extra spacing, depth and
        // shrink grow linearly.
        float absOffset = MathF.Abs(slotOffset);
        float side = MathF.Sign(slotOffset);
        float angle = Math.Clamp(absOffset, 0f, 1f);
        // Smoothstep of the clamped offset: 0 at 0, 0.5 at 0.5 and 1 at 1, with zero slope at both
        // ends.
        float eased = angle * angle * (3f - 2f * angle);
        // At offset 1: eased is 1, so x = ±0.78·width, z = 0.58, yaw 0.92 rad, scale 0.84,
        // brightness 0.66 and border 0.47. At offset 2: x = ±1.22·width, z = 0.86, scale 0.78 and
        // brightness 0.48.
        float lateral = side * ((eased * (cardWidth * 0.78f)) + (MathF.Max(0f, absOffset - 1f) * (cardWidth * 0.44f)));
        float depth = (eased * 0.58f) + (MathF.Max(0f, absOffset - 1f) * 0.28f);
        // The sign of the side turns left and right cards in opposite directions.
        float yaw = side * eased * 0.92f;
        float scale = 1f - (eased * 0.16f) - (MathF.Max(0f, absOffset - 1f) * 0.06f);

        brightness = Math.Clamp(1f - (eased * 0.34f) - (MathF.Max(0f, absOffset - 1f) * 0.18f), 0.30f, 1f);
        borderBrightness = Math.Clamp(0.92f - (eased * 0.45f), 0.35f, 0.92f);

        // Applied in row-vector order: scale, then yaw about the card centre, then placement.
        world = Matrix4x4.CreateScale(cardWidth * scale, cardHeight * scale, 1f)
              * Matrix4x4.CreateRotationY(yaw)
              * Matrix4x4.CreateTranslation(lateral, centerY, depth);
    }

    private static Vector4 ComputeCardUvTransform(TextureLease? texture, float cardWidth, float cardHeight, ScaleMode scaleMode)
    {
        // Untextured or disposed: the default UV transform, since there is no image size to fit.
        if (texture == null || texture.IsDisposed)
        {
            return new Vector4(1f, 1f, 0.5f, 0.5f);
        }

        // ComputeUvTransform takes integer sizes, so world sizes are scaled by 1000 to keep the
        // aspect: a 1.874 × 1.24 card becomes 1874 × 1240. Max(1) guards against a zero size.
        int targetWidth = Math.Max(1, (int)MathF.Round(cardWidth * 1000f));
        int targetHeight = Math.Max(1, (int)MathF.Round(cardHeight * 1000f));
        return D3D11SlideRenderer.ComputeUvTransform(texture.Width, texture.Height, targetWidth, targetHeight, scaleMode);
    }

    private static TextureLease? PickWallTexture(TextureLease?[] pool, int index)
    {
        // Walks the pool once, starting at index modulo its length, and returns the first usable
        // lease, or null when none is usable.
        for (int i = 0; i < pool.Length; i++)
        {
            TextureLease? candidate = pool[(index + i) % pool.Length];
            if (candidate != null && !candidate.IsDisposed)
            {
                return candidate;
            }
        }

        return null;
    }

    private static bool IsUsable(TextureLease lease)
    {
        return lease != null && !lease.IsDisposed;
    }

    private static Matrix4x4 CreateCameraViewProjection(Vector3 eye, Vector3 target, float aspect)
    {
        // Left-handed, with +z pointing into the screen from an eye at negative z and Y up; in
        // row-vector order the view applies before the projection.
        Matrix4x4 view = Matrix4x4.CreateLookAtLeftHanded(eye, target, Vector3.UnitY);
        Matrix4x4 projection = Matrix4x4.CreatePerspectiveFieldOfViewLeftHanded(VerticalFovRadians, aspect, NearPlane, FarPlane);
        return view * projection;
    }

    private void DrawCardLocked(
        ID3D11DeviceContext context,
        TextureLease? texture,
        in Matrix4x4 worldViewProj,
        in Vector4 uvTransform,
        float brightness,
        float opacity,
        float borderWidth,
        float borderBrightness,
        bool isReflection,
        float reflectionPower,
        Color4 fallbackColor)
    {
        // A missing or disposed lease still produces a draw, with TintAndFade.w set to 0 and no
        // view in slot 0.
        bool hasTexture = texture != null && !texture.IsDisposed;

        var constants = new Card3DConstants
        {
            WorldViewProj = worldViewProj,
            UvTransform = uvTransform,
            TintAndFade = new Vector4(brightness, opacity, reflectionPower, hasTexture ? 1f : 0f),
            BorderAndFlags = new Vector4(borderWidth, borderBrightness, isReflection ? 1f : 0f, 0f),
            FallbackColor = new Vector4(fallbackColor.R, fallbackColor.G, fallbackColor.B, 1f)
        };

        // The single constant buffer is rewritten in full before every draw, so the draws must be
        // issued in order on this one context.
        context.UpdateSubresource(ref constants, _constantBuffer!);
        _twoSrvScratch[0] = hasTexture ? texture!.ShaderResourceView : null!;
        // Clears the backdrop view that DrawStageBackdropLocked left in slot 1.
        _twoSrvScratch[1] = null!;
        // do not alloc.
        context.PSSetShaderResources(0, _twoSrvScratch);
        // Six indices, two triangles.
        context.DrawIndexed((uint)UnitQuadIndices.Length, 0, 0);
        LastDrawCallCount++;
    }

    private void CreateResources()
    {
        ID3D11Device device = _device.Device;

        try
        {
            CompiledScene3DBytecodes bytecodes = CachedBytecodes.Value;

            _stageBgVs = device.CreateVertexShader(bytecodes.StageBgVs.Span);
            _stageBgPs = device.CreatePixelShader(bytecodes.StageBgPs.Span);
            _cardVs = device.CreateVertexShader(bytecodes.CardVs.Span);
            _cardPs = device.CreatePixelShader(bytecodes.CardPs.Span);

            // Offsets match CardVertex: position at byte 0 and UV at byte 12, after the three
            // floats.
            InputElementDescription[] elements =
            {
                new InputElementDescription("POSITION", 0, Format.R32G32B32_Float, 0, 0),
                new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 12, 0)
            };

            // Checked against the card vertex shader's input signature.
            _cardInputLayout = device.CreateInputLayout(elements, bytecodes.CardVs.Span);

            _quadVertexBuffer = device.CreateBuffer(
                UnitQuadVertices,
                BindFlags.VertexBuffer,
                ResourceUsage.Immutable);

            _quadIndexBuffer = device.CreateBuffer(
                UnitQuadIndices,
                BindFlags.IndexBuffer,
                ResourceUsage.Immutable);

            // 128 bytes: a 64-byte matrix plus four 16-byte vectors, a multiple of 16 as D3D11
            // constant buffers require. Default usage allows UpdateSubresource each draw.
            BufferDescription constantBufferDescription = new((uint)Marshal.SizeOf<Card3DConstants>(), BindFlags.ConstantBuffer, ResourceUsage.Default);
            _constantBuffer = device.CreateBuffer(in constantBufferDescription, (SubresourceData?)null);

            // Used for opaque cards; LessEqual lets the nearer of two overlapping cards win. The
            // read-only state serves reflections and the disabled state the backdrop.
            _depthWriteState = device.CreateDepthStencilState(new DepthStencilDescription(
                depthEnable: true,
                depthWriteMask: DepthWriteMask.All,
                depthFunc: ComparisonFunction.LessEqual));

            _depthReadOnlyState = device.CreateDepthStencilState(new DepthStencilDescription(
                depthEnable: true,
                depthWriteMask: DepthWriteMask.Zero,
                depthFunc: ComparisonFunction.LessEqual));

            _depthDisabledState = device.CreateDepthStencilState(new DepthStencilDescription(
                depthEnable: false,
                depthWriteMask: DepthWriteMask.Zero,
                depthFunc: ComparisonFunction.Always));

            // Clockwise front faces match UnitQuadIndices, so cards turned away are culled.
            _cullBackRasterizer = device.CreateRasterizerState(new RasterizerDescription(CullMode.Back, FillMode.Solid)
            {
                FrontCounterClockwise = false,
                DepthClipEnable = true
            });

            // No culling for the backdrop triangle, whose winding then does not matter.
            _noCullRasterizer = device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid)
            {
                DepthClipEnable = true
            });

            _opaqueBlendState = device.CreateBlendState(BlendDescription.Opaque);
            // Non-premultiplied alpha blending for the semi-transparent reflections.
            _alphaBlendState = device.CreateBlendState(BlendDescription.NonPremultiplied);
        }
        catch
        {
            // Releases whatever was created before the failure; ReleaseResources tolerates null
            // fields.
            ReleaseResources();
            throw;
        }
    }

    private void ReleaseResources()
    {
        // Disposes in reverse creation order and nulls each field, so a second call does nothing.
        _alphaBlendState?.Dispose();
        _alphaBlendState = null;

        _opaqueBlendState?.Dispose();
        _opaqueBlendState = null;

        _noCullRasterizer?.Dispose();
        _noCullRasterizer = null;

        _cullBackRasterizer?.Dispose();
        _cullBackRasterizer = null;

        _depthDisabledState?.Dispose();
        _depthDisabledState = null;

        _depthReadOnlyState?.Dispose();
        _depthReadOnlyState = null;

        _depthWriteState?.Dispose();
        _depthWriteState = null;

        _constantBuffer?.Dispose();
        _constantBuffer = null;

        _quadIndexBuffer?.Dispose();
        _quadIndexBuffer = null;

        _quadVertexBuffer?.Dispose();
        _quadVertexBuffer = null;

        _cardInputLayout?.Dispose();
        _cardInputLayout = null;

        _cardPs?.Dispose();
        _cardPs = null;

        _cardVs?.Dispose();
        _cardVs = null;

        _stageBgPs?.Dispose();
        _stageBgPs = null;

        _stageBgVs?.Dispose();
        _stageBgVs = null;
    }

    public void Dispose()
    {
        // Only the first call releases resources; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        ReleaseResources();
    }

    private static CompiledScene3DBytecodes CompileBytecodes()
    {
        // Runs once through CachedBytecodes: four entry points from one source, all with shader
        // model 5.0 profiles.
        string source = LoadEmbeddedShader(ShaderResourceName);

        return new CompiledScene3DBytecodes(
            StageBgVs: CompileShader(source, "VSStageBg", "vs_5_0"),
            StageBgPs: CompileShader(source, "PSStageBg", "ps_5_0"),
            CardVs: CompileShader(source, "VSCard3D", "vs_5_0"),
            CardPs: CompileShader(source, "PSCard3D", "ps_5_0"));
    }

    private static string LoadEmbeddedShader(string resourceName)
    {
        using Stream? stream = typeof(Scene3DRenderer).Assembly.GetManifestResourceStream(resourceName);
        // The resource name must match the embedded manifest name exactly.
        if (stream == null)
        {
            throw new InvalidOperationException($"Embedded HLSL shader resource '{resourceName}' was not found.");
        }

        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    private static ReadOnlyMemory<byte> CompileShader(string source, string entryPoint, string profile)
    {
        // The resource name doubles as the source name shown in HLSL error messages.
        Result result = Compiler.Compile(
            source,
            entryPoint,
            ShaderResourceName,
            profile,
            out Blob? shaderBlob,
            out Blob? errorBlob);

        using (shaderBlob)
        using (errorBlob)
        {
            // The exception carries the HLSL error text when present, else the HRESULT in hex.
            if (result.Failure || shaderBlob is null)
            {
                string message = errorBlob is not null
                    ? errorBlob.AsString()
                    : $"D3DCompile failed with HRESULT 0x{result.Code:X8}.";

                throw new InvalidOperationException($"Failed to compile 3D HLSL shader '{ShaderResourceName}' ({entryPoint} / {profile}): {message}");
            }

            // The bytecode goes into a managed array that outlives the blobs disposed when the
            // using blocks end.
            return shaderBlob.AsBytes().ToArray();
        }
    }

    /// <summary>
    /// Field order gives the 20-byte layout that the input layout describes: position at 0, UV at
    /// 12.
    /// </summary>
    internal readonly struct CardVertex
    {
        public readonly Vector3 Position;
        public readonly Vector2 TexCoord;

        public CardVertex(Vector3 position, Vector2 texCoord)
        {
            Position = position;
            TexCoord = texCoord;
        }
    }

    /// <summary>
    /// Copied whole by UpdateSubresource, so this field order is the byte layout of the 128-byte
    /// constant buffer.
    /// </summary>
    internal struct Card3DConstants
    {
        public Matrix4x4 WorldViewProj;
        public Vector4 UvTransform;
        public Vector4 TintAndFade;
        public Vector4 BorderAndFlags;
        public Vector4 FallbackColor;
    }

    /// <summary>
    /// Offset is the signed slot distance from the centre; a null Texture draws a card in the
    /// fallback colour.
    /// </summary>
    private readonly record struct CoverFlowSlot(float Offset, TextureLease? Texture);

    /// <summary>
    /// Bytecode for the backdrop and card shaders, held for the process lifetime through
    /// CachedBytecodes.
    /// </summary>
    private readonly record struct CompiledScene3DBytecodes(
        ReadOnlyMemory<byte> StageBgVs,
        ReadOnlyMemory<byte> StageBgPs,
        ReadOnlyMemory<byte> CardVs,
        ReadOnlyMemory<byte> CardPs);
}
