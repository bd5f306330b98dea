/*
 * Draws a deterministic overlay of ambient particles (bokeh orbs, dust motes or snow) into an
 * offscreen target as instanced, indexed quads. A fixed, seeded table of per-particle blueprints
 * is built once, and each frame every particle's position, size, tint and brightness is computed
 * purely from that blueprint, the effect mode and a time value. RenderLocked sizes the frame with
 * ComputeParticleCount, fills a CPU scratch array through FillInstances and EvaluateParticle,
 * copies it into a dynamic instance buffer, sets the pipeline state and issues one
 * DrawIndexedInstanced call. Shader bytecode is compiled once per process and shared by all
 * instances, while the GPU objects are created in the constructor and released by Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SyveTor.Core.Config.Models;
using SharpGen.Runtime;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace SyveTor.App.Rendering.Particles;

/// <summary>
/// Deterministic ambient particle overlay drawn as instanced, indexed quads.
/// </summary>
public sealed class AmbientParticleRenderer : IDisposable
{
    /// <summary>
    /// Capacity of the instance buffer and the blueprint table; every mode's cap (at most 1500)
    /// fits inside it.
    /// </summary>
    public const int MaxParticles = 1600;

    private const string ShaderResourceName =
        "SyveTor.App.Rendering.Shaders.Particles.hlsl";

    /// <summary>
    /// Fixed seed for Random, so the same blueprint sequence is produced on every run and identical
    /// time values give identical frames.
    /// </summary>
    private const int ParticleSeedSalt = 20261202;

    private readonly D3D11Device _device;
    private ID3D11VertexShader? _vertexShader;
    private ID3D11PixelShader? _pixelShader;
    private ID3D11InputLayout? _inputLayout;
    private ID3D11Buffer? _quadVertexBuffer;
    private ID3D11Buffer? _quadIndexBuffer;
    private ID3D11Buffer? _instanceBuffer;
    private ID3D11Buffer? _constantBuffer;
    private ID3D11RasterizerState? _rasterizerState;
    private ID3D11DepthStencilState? _depthDisabledState;
    private ID3D11BlendState? _alphaBlendState;
    /// <summary>
    /// 0 while live and 1 once disposed, switched atomically in Dispose.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// CPU copy of the instance data, 1600 × 32 bytes, reused on every call; because this and the
    /// other scratch arrays belong to the instance, calls on one renderer must not overlap.
    /// </summary>
    private readonly byte[] _instanceByteScratch = new byte[MaxParticles * Marshal.SizeOf<ParticleInstance>()];
    private readonly ID3D11Buffer[] _vertexBuffersScratch = new ID3D11Buffer[2];
    /// <summary>
    /// Strides for the two vertex-buffer slots: 8 bytes per quad corner in slot 0 and 32 bytes per
    /// instance in slot 1.
    /// </summary>
    private readonly uint[] _stridesScratch =
    [
        (uint)Marshal.SizeOf<System.Numerics.Vector2>(),
        (uint)Marshal.SizeOf<ParticleInstance>()
    ];
    private readonly uint[] _offsetsScratch = new uint[2];

    /// <summary>
    /// ExecutionAndPublication makes concurrent first users share a single compile; in this mode
    /// Lazy also caches an exception thrown by the factory.
    /// </summary>
    private static readonly Lazy<CompiledParticleBytecodes> CachedBytecodes = new(
        CompileBytecodes,
        LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Corners of a square spanning -1..1 on both axes; QuadIndices splits it into the triangles
    /// 0-1-2 and 0-2-3.
    /// </summary>
    private static readonly System.Numerics.Vector2[] QuadCorners =
    [
        new(-1, 1),
        new(1, 1),
        new(1, -1),
        new(-1, -1)
    ];

    private static readonly ushort[] QuadIndices = [0, 1, 2, 0, 2, 3];

    private static readonly ParticleBlueprint[] Blueprints = GenerateBlueprints(MaxParticles);

    /// <summary>
    /// Volatile.Read pairs with the Interlocked.Exchange in Dispose, so a disposal done on another
    /// thread is seen here.
    /// </summary>
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public int LastRenderedParticleCount
    {
        get;
        private set;
    }

    public AmbientParticleRenderer(D3D11Device device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        CreateResources();
    }

    public void RenderLocked(ID3D11DeviceContext context, OffscreenTarget pass1Target, in SlideRenderFrame frame)
    {
        // The early exits below run only after this check, so a disposed renderer throws even when
        // it would draw nothing.
        ObjectDisposedException.ThrowIf(IsDisposed, this);

        var post = frame.PostEffects;
        var count = ComputeParticleCount(post.ParticleMode, post.ParticleDensity, post.ParticleCount);
        var sizeScale = Math.Clamp(post.ParticleSizeScale, PostEffectConfig.MinParticleSizeScale, PostEffectConfig.MaxParticleSizeScale);
        var opacity = Math.Clamp(post.ParticleOpacity, 0f, 1f);

        // An empty or nearly invisible frame skips the GPU work entirely, and the reported count
        // drops to 0.
        if (count <= 0 || opacity <= 0.001f)
        {
            LastRenderedParticleCount = 0;
            return;
        }

        // A NaN or infinite time falls back to 0, which keeps Wrap and the sine terms producing
        // finite positions.
        var t = float.IsFinite(post.ParticleTimeSeconds) ? post.ParticleTimeSeconds : 0f;
        FillInstances(post.ParticleMode, t, count, sizeScale);

        var instanceBytes = count * Marshal.SizeOf<ParticleInstance>();
        // WriteDiscard drops the buffer's previous contents, so only the first count instances are
        // written and drawn.
        var mapped = context.Map(_instanceBuffer!, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        try
        {
            Marshal.Copy(_instanceByteScratch, 0, mapped.DataPointer, instanceBytes);
        }
        finally
        {
            context.Unmap(_instanceBuffer!, 0);
        }

        // Height over width, for example 1080 / 1920 = 0.5625; a degenerate target uses 1. It goes
        // in x of the constants and the clamped opacity goes in y.
        var aspect = pass1Target.Height <= 0 || pass1Target.Width <= 0
            ? 1f
            : pass1Target.Height / (float)pass1Target.Width;
        var constants = new ParticleConstants
        {
            ViewportParams = new System.Numerics.Vector4(aspect, opacity, 0f, 0f)
        };
        // The constant buffer is created with Default usage and no CPU access, so it is updated
        // through UpdateSubresource rather than Map.
        context.UpdateSubresource(ref constants, _constantBuffer!);

        context.OMSetRenderTargets(pass1Target.RenderTargetView);
        context.RSSetViewport(pass1Target.Viewport);
        context.RSSetState(_rasterizerState!);
        context.OMSetDepthStencilState(_depthDisabledState!);
        context.OMSetBlendState(_alphaBlendState!);
        context.IASetInputLayout(_inputLayout!);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);

        _vertexBuffersScratch[0] = _quadVertexBuffer!;
        _vertexBuffersScratch[1] = _instanceBuffer!;
        // Slot 0 supplies the shared quad corners per vertex and slot 1 the per-instance data,
        // matching the layout built in CreateResources.
        context.IASetVertexBuffers(0, 2, _vertexBuffersScratch, _stridesScratch, _offsetsScratch);
        context.IASetIndexBuffer(_quadIndexBuffer!, Format.R16_UInt, 0);

        context.VSSetShader(_vertexShader!);
        context.PSSetShader(_pixelShader!);
        context.VSSetConstantBuffer(0, _constantBuffer!);

        // Six indices per quad, repeated once per particle.
        context.DrawIndexedInstanced((uint)QuadIndices.Length, (uint)count, 0, 0, 0);
        LastRenderedParticleCount = count;

        // Unbinds the render target once drawing ends, so the context no longer refers to
        // pass1Target's view after this call.
        context.OMSetRenderTargets(ReadOnlySpan<ID3D11RenderTargetView?>.Empty, depthStencilView: null);
    }

    /// <summary>
    /// Upper bound for an explicitly requested particle count, per effect.
    /// </summary>
    public static int GetMaxParticleCountForMode(ParticleEffectMode mode)
    {
        return mode switch
        {
            ParticleEffectMode.BokehOrbs => 1100,
            ParticleEffectMode.DustMotes => 420,
            ParticleEffectMode.Snowfall => 1500,
            _ => 0
        };
    }

    /// <summary>
    /// Baseline particle count used when the count is derived from density.
    /// </summary>
    private static int GetLegacyMaxParticleCountForMode(ParticleEffectMode mode)
    {
        return mode switch
        {
            ParticleEffectMode.BokehOrbs => 110,
            ParticleEffectMode.DustMotes => 42,
            ParticleEffectMode.Snowfall => 150,
            _ => 0
        };
    }

    /// <summary>
    /// Returns 0 for any mode without a cap. An explicit count is clamped to the mode's cap, for
    /// example 2000 Snowfall particles becomes 1500. Without one, density scales the smaller
    /// baseline and the result never exceeds that baseline.
    /// </summary>
    public static int ComputeParticleCount(ParticleEffectMode mode, float density, int? explicitCount = null)
    {
        var maxForMode = GetMaxParticleCountForMode(mode);
        if (maxForMode <= 0)
        {
            return 0;
        }

        if (explicitCount is { } requestedCount)
        {
            return Math.Clamp(requestedCount, PostEffectConfig.MinParticleCount, maxForMode);
        }

        var clampedDensity = Math.Clamp(density, PostEffectConfig.MinParticleDensity, PostEffectConfig.MaxParticleDensity);
        var baseline = GetLegacyMaxParticleCountForMode(mode);
        // Example: BokehOrbs at density 0.5 gives round(110 × 0.5) = 55. DustMotes at density 0.1
        // gives 4, which is raised to 6.
        var scaled = (int)MathF.Round(baseline * clampedDensity);
        return Math.Clamp(scaled, PostEffectConfig.MinParticleCount, baseline);
    }

    private void FillInstances(ParticleEffectMode mode, float timeSeconds, int count, float sizeScale)
    {
        // Reinterprets the byte scratch in place as ParticleInstance entries, so the filled bytes
        // can be copied straight into the GPU buffer.
        var span = MemoryMarshal.Cast<byte, ParticleInstance>(_instanceByteScratch.AsSpan());
        for (var i = 0; i < count; i++)
        {
            // Particle i always uses blueprint i, so each particle keeps its identity from frame
            // to frame, and raising the count only adds particles.
            ref readonly var bp = ref Blueprints[i];
            span[i] = EvaluateParticle(in bp, mode, timeSeconds, sizeScale);
        }
    }

    /// <summary>
    /// A pure function of the blueprint, the mode and the time, with no per-frame state. Any mode
    /// other than the first two takes the snow branch, which in practice is only Snowfall because
    /// other modes get a count of 0.
    /// </summary>
    private static ParticleInstance EvaluateParticle(
        in ParticleBlueprint bp,
        ParticleEffectMode mode,
        float t,
        float sizeScale)
    {
        float px, py, size, type, brightness;
        System.Numerics.Vector3 tint;

        switch (mode)
        {
            case ParticleEffectMode.BokehOrbs:
            {
                var driftX = t * (0.018f * bp.DriftSign + 0.012f * bp.Speed);
                var driftY = t * (0.025f + 0.03f * bp.Speed);
                var swayX = MathF.Sin(t * (0.45f + bp.Speed * 0.35f) + bp.Phase) * 0.05f;
                // Wrap keeps positions in [-1.14, 1.14), slightly wider than the blueprint range
                // of ±1.12, so drifting particles leave one edge and come back at the other.
                px = Wrap(bp.BaseX + driftX + swayX, -1.14f, 2.28f);
                py = Wrap(bp.BaseY + driftY, -1.14f, 2.28f);
                size = 0.012f + bp.SizeFactor * 0.022f;
                type = 0f;
                // Ranges from 0.1 to 1.0, and each particle's phase keeps them from pulsing
                // together.
                var flicker = 0.55f + 0.45f * MathF.Sin(t * (0.8f + bp.Speed * 0.9f) + bp.Phase * 2.1f);
                tint = System.Numerics.Vector3.Lerp(
                    new System.Numerics.Vector3(1f, 0.95f, 0.84f),
                    new System.Numerics.Vector3(1f, 0.86f, 0.68f),
                    bp.TintMix);
                brightness = (0.35f + 0.55f * bp.DepthFactor) * flicker;
                break;
            }

            case ParticleEffectMode.DustMotes:
            {
                var driftX = t * (0.012f * bp.DriftSign);
                var driftY = t * (0.016f + 0.018f * bp.Speed);
                var swayX = MathF.Cos(t * (0.22f + bp.Speed * 0.18f) + bp.Phase) * 0.08f;
                px = Wrap(bp.BaseX + driftX + swayX, -1.14f, 2.28f);
                py = Wrap(bp.BaseY + driftY, -1.14f, 2.28f);
                size = 0.065f + bp.SizeFactor * 0.095f;
                type = 1f;
                var flicker = 0.65f + 0.35f * MathF.Sin(t * (0.38f + bp.Speed * 0.35f) + bp.Phase);
                var warm = new System.Numerics.Vector3(1f, 0.84f, 0.58f);
                var cool = new System.Numerics.Vector3(0.76f, 0.9f, 1f);
                var rose = new System.Numerics.Vector3(1f, 0.78f, 0.86f);
                // Three-stop gradient: TintMix 0 gives warm, 0.5 gives cool and 1 gives rose. For
                // example 0.75 lands halfway between cool and rose.
                tint = bp.TintMix < 0.5f
                    ? System.Numerics.Vector3.Lerp(warm, cool, bp.TintMix * 2f)
                    : System.Numerics.Vector3.Lerp(cool, rose, (bp.TintMix - 0.5f) * 2f);
                brightness = (0.22f + 0.3f * bp.DepthFactor) * flicker;
                break;
            }

            default:
            {
                var fallSpeed = 0.11f + bp.Speed * 0.14f;
                var swayAmount = 0.045f + 0.035f * bp.DepthFactor;
                var driftX = bp.BaseX + t * (0.024f + 0.018f * bp.Speed) + MathF.Sin(t * (0.85f + bp.Speed * 0.75f) + bp.Phase) * swayAmount;
                // Y decreases over time, so flakes move toward negative y, while the sine term
                // sways them sideways.
                var driftY = bp.BaseY - t * fallSpeed;
                px = Wrap(driftX, -1.14f, 2.28f);
                py = Wrap(driftY, -1.14f, 2.28f);
                size = 0.015f + bp.SizeFactor * 0.026f;
                // The type tag rides in the w component next to the centre and size.
                type = 2f;
                tint = System.Numerics.Vector3.Lerp(
                    new System.Numerics.Vector3(0.94f, 0.97f, 1f),
                    new System.Numerics.Vector3(1f, 1f, 1f),
                    bp.TintMix);
                brightness = 0.45f + 0.5f * bp.DepthFactor;
                break;
            }
        }

        size *= sizeScale;

        // Full brightness while |coordinate| ≤ 0.95, zero at 1.12 and beyond. For example |px| =
        // 1.035 gives a step of 0.5, so the fade is 0.5.
        var fadeX = 1f - SmoothStep(0.95f, 1.12f, MathF.Abs(px));
        var fadeY = 1f - SmoothStep(0.95f, 1.12f, MathF.Abs(py));
        brightness *= Math.Clamp(fadeX * fadeY, 0f, 1f);

        return new ParticleInstance
        {
            CenterAndMeta = new System.Numerics.Vector4(px, py, size, type),
            ColorAndAlpha = new System.Numerics.Vector4(tint.X, tint.Y, tint.Z, brightness)
        };
    }

    /// <summary>
    /// Maps value into [min, min + span). The C# remainder keeps the dividend's sign, so negatives
    /// are shifted up. For example -1.3 with min -1.14 gives -0.16 + 2.28 = 2.12, which maps to
    /// 0.98.
    /// </summary>
    private static float Wrap(float value, float min, float span)
    {
        var wrapped = (value - min) % span;
        if (wrapped < 0f)
        {
            wrapped += span;
        }

        return min + wrapped;
    }

    private static float SmoothStep(float edge0, float edge1, float x)
    {
        // Hermite smoothstep of x between the two edges, clamped so values outside the edges give
        // 0 or 1.
        var t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    private static ParticleBlueprint[] GenerateBlueprints(int count)
    {
        // Blueprint fields are drawn in a fixed order from one seeded generator, so reordering the
        // arguments below changes every particle.
        var rng = new Random(ParticleSeedSalt);
        var result = new ParticleBlueprint[count];
        for (var i = 0; i < count; i++)
        {
            result[i] = new ParticleBlueprint(
                BaseX: (float)(rng.NextDouble() * 2.24 - 1.12),
                BaseY: (float)(rng.NextDouble() * 2.24 - 1.12),
                Speed: (float)rng.NextDouble(),
                SizeFactor: (float)rng.NextDouble(),
                DepthFactor: (float)rng.NextDouble(),
                Phase: (float)(rng.NextDouble() * MathF.PI * 2),
                TintMix: (float)rng.NextDouble(),
                DriftSign: rng.Next(2) == 0 ? -1f : 1f);
        }

        return result;
    }

    private void CreateResources()
    {
        var device = _device.Device;
        // The first renderer to get here triggers the shared compile, and any compile error
        // surfaces from this constructor.
        var bytecodes = CachedBytecodes.Value;

        try
        {
            _vertexShader = device.CreateVertexShader(bytecodes.VertexShader.Span);
            _pixelShader = device.CreatePixelShader(bytecodes.PixelShader.Span);

            var elements = new[]
            {
                new InputElementDescription(
                    "POSITION",
                    0,
                    Format.R32G32_Float,
                    0,
                    0,
                    InputClassification.PerVertexData,
                    0),
                new InputElementDescription(
                    "INSTANCE_POS",
                    0,
                    Format.R32G32B32A32_Float,
                    0,
                    1,
                    InputClassification.PerInstanceData,
                    1),
                new InputElementDescription(
                    "INSTANCE_COLOR",
                    0,
                    Format.R32G32B32A32_Float,
                    16,
                    1,
                    InputClassification.PerInstanceData,
                    1)
            };
            _inputLayout = device.CreateInputLayout(elements, bytecodes.VertexShader.Span);

            _quadVertexBuffer = device.CreateBuffer(QuadCorners, BindFlags.VertexBuffer, ResourceUsage.Immutable);
            _quadIndexBuffer = device.CreateBuffer(QuadIndices, BindFlags.IndexBuffer, ResourceUsage.Immutable);
            // Sized for MaxParticles, and written from the CPU each frame through Map.
            _instanceBuffer = device.CreateBuffer(new BufferDescription(
                (uint)(MaxParticles * Marshal.SizeOf<ParticleInstance>()),
                BindFlags.VertexBuffer,
                ResourceUsage.Dynamic,
                CpuAccessFlags.Write));
            // One Vector4 of 16 bytes, which meets the D3D11 rule that constant-buffer sizes are
            // multiples of 16.
            _constantBuffer = device.CreateBuffer(new BufferDescription(
                (uint)Marshal.SizeOf<ParticleConstants>(),
                BindFlags.ConstantBuffer,
                ResourceUsage.Default,
                CpuAccessFlags.None));

            // No culling, so quads draw whatever their winding; depth testing and writing are also
            // off, and blending is non-premultiplied source-alpha.
            _rasterizerState = device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid)
            {
                DepthClipEnable = false
            });
            _depthDisabledState = device.CreateDepthStencilState(new DepthStencilDescription(
                depthEnable: false,
                depthWriteMask: DepthWriteMask.Zero,
                depthFunc: ComparisonFunction.Always));
            _alphaBlendState = device.CreateBlendState(BlendDescription.NonPremultiplied);
        }
        catch
        {
            // Frees whatever was created before the failure, so a failed constructor leaves no GPU
            // objects behind.
            ReleaseResources();
            throw;
        }
    }

    private void ReleaseResources()
    {
        // Clears the cached buffer references so the scratch array holds none of the disposed
        // buffers.
        Array.Clear(_vertexBuffersScratch);
        _alphaBlendState?.Dispose();
        _alphaBlendState = null;
        _depthDisabledState?.Dispose();
        _depthDisabledState = null;
        _rasterizerState?.Dispose();
        _rasterizerState = null;
        _constantBuffer?.Dispose();
        _constantBuffer = null;
        _instanceBuffer?.Dispose();
        _instanceBuffer = null;
        _quadIndexBuffer?.Dispose();
        _quadIndexBuffer = null;
        _quadVertexBuffer?.Dispose();
        _quadVertexBuffer = null;
        _inputLayout?.Dispose();
        _inputLayout = null;
        _pixelShader?.Dispose();
        _pixelShader = null;
        _vertexShader?.Dispose();
        _vertexShader = null;
    }

    public void Dispose()
    {
        // Only the first call releases resources; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        ReleaseResources();
    }

    private static CompiledParticleBytecodes CompileBytecodes()
    {
        var source = LoadEmbeddedShader(ShaderResourceName);
        return new CompiledParticleBytecodes(
            CompileShader(source, "VSParticles", "vs_5_0"),
            CompileShader(source, "PSParticles", "ps_5_0"));
    }

    private static string LoadEmbeddedShader(string resourceName)
    {
        // Missing resources throw rather than returning null, so CompileBytecodes fails with a
        // clear message.
        using var stream = typeof(AmbientParticleRenderer).Assembly
            .GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                $"Embedded HLSL shader resource '{resourceName}' was not found.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static ReadOnlyMemory<byte> CompileShader(string source, string entryPoint, string profile)
    {
        // ShaderResourceName is passed as the source name, so compiler messages point at the
        // embedded resource.
        var result = Compiler.Compile(source, entryPoint, ShaderResourceName, profile, out var code, out var errors);
        using (code)
        using (errors)
        {
            if (result.Failure || code is null)
            {
                // Uses the compiler's error text when there is some, otherwise the HRESULT in hex.
                var message = errors is not null
                    ? errors.AsString()
                    : $"D3DCompile failed with HRESULT 0x{result.Code:X8}.";
                throw new InvalidOperationException(
                    $"Failed to compile particle HLSL shader '{ShaderResourceName}' ({entryPoint} / {profile}): {message}");
            }

            // Copies the bytecode into a managed array before the blob is disposed at the end of
            // the using block.
            return code.AsBytes().ToArray();
        }
    }

    private readonly record struct CompiledParticleBytecodes(
        ReadOnlyMemory<byte> VertexShader,
        ReadOnlyMemory<byte> PixelShader);

    private readonly record struct ParticleBlueprint(
        float BaseX,
        float BaseY,
        float Speed,
        float SizeFactor,
        float DepthFactor,
        float Phase,
        float TintMix,
        float DriftSign);

    [StructLayout(LayoutKind.Sequential)]
    internal struct ParticleConstants
    {
        public System.Numerics.Vector4 ViewportParams;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ParticleInstance
    {
        /// <summary>
        /// xy is the position in the wrapped coordinate range, z the scaled size and w the mode tag
        /// (0, 1 or 2).
        /// </summary>
        public System.Numerics.Vector4 CenterAndMeta;
        /// <summary>
        /// RGB tint, with the faded brightness in the alpha component.
        /// </summary>
        public System.Numerics.Vector4 ColorAndAlpha;
    }
}
