/*
 * Compiles the embedded HLSL sources to bytecode once per process, through a lazily built static
 * set, then creates Direct3D 11 shader objects from that bytecode for each instance's device. The
 * common source compiles alone into the fullscreen vertex shader and the composite pixel shader.
 * It is also prepended to each transition file before that file's entry point is compiled, and
 * several kinds share one file with different entry points. An instance hands out its shaders
 * until Dispose, which releases them once even when called concurrently. A failed construction
 * releases whatever it had already created before rethrowing.
 */
using System.Collections.Frozen;
using System.Reflection;
using SharpGen.Runtime;
using Vortice.D3DCompiler;
using ShaderFlags = Vortice.D3DCompiler.ShaderFlags;

namespace SyveTor.App.Rendering.Transitions;

/// <summary>
/// Compiles every transition HLSL source (shared header prepended) once and owns the resulting
/// pixel-shader pool (one shader per <see cref="TransitionShaderKind"/>) plus the shared fullscreen
/// vertex shader and final composite pixel shader. This is how a transition's shader is resolved:
/// <see cref="GetTransitionPixelShader"/>.
/// </summary>
public sealed class TransitionShaderLibrary : IDisposable
{
    /// <summary>
    /// Resource names are this prefix plus the file name, so Push.hlsl is looked up as
    /// SyveTor.App.Rendering.Shaders.Push.hlsl.
    /// </summary>
    private const string ResourcePrefix = "SyveTor.App.Rendering.Shaders.";
    private const string CommonResourceName = ResourcePrefix + "Common.hlsl";

    /// <summary>Bytecode is a deterministic function of the embedded, immutable sources — compile once per process.</summary>
    private static readonly Lazy<CompiledBytecodeSet> CachedBytecodes =
        new(CompileAllBytecodes, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// These are nullable because ReleaseShaders sets them to null; the getters apply ! only after
    /// the disposed check.
    /// </summary>
    private Vortice.Direct3D11.ID3D11VertexShader? _fullscreenVs;
    private Vortice.Direct3D11.ID3D11PixelShader? _compositePs;
    private readonly Dictionary<TransitionShaderKind, Vortice.Direct3D11.ID3D11PixelShader> _transitionShaders = new();
    /// <summary>
    /// This is 0 while live and 1 after Dispose; it is an int so that Interlocked.Exchange and
    /// Volatile.Read can act on it.
    /// </summary>
    private int _disposed;

    public TransitionShaderLibrary(D3D11Device device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // The first instance pays the compile cost; Lazy in this mode also caches a compile or
        // load exception and rethrows it for every later instance.
        var bytecodes = CachedBytecodes.Value;
        var d3dDevice = device.Device;
        try
        {
            // Shader objects belong to one device, so each instance creates its own from the
            // shared bytecode.
            _fullscreenVs = d3dDevice.CreateVertexShader(bytecodes.FullscreenVs.Span);
            _compositePs = d3dDevice.CreatePixelShader(bytecodes.CompositePs.Span);
            foreach (var (kind, blob) in bytecodes.TransitionPs)
            {
                _transitionShaders[kind] = d3dDevice.CreatePixelShader(blob.Span);
            }
        }
        catch
        {
            // No instance is returned to the caller to dispose, so shaders created before the
            // failure are released here; throw; keeps the original exception.
            ReleaseShaders();
            throw;
        }
    }

    /// <summary>
    /// Volatile.Read pairs with the Interlocked.Exchange in Dispose, so a Dispose on another thread
    /// is observed.
    /// </summary>
    public bool IsDisposed => Volatile.Read(in _disposed) != 0;

    public Vortice.Direct3D11.ID3D11VertexShader FullscreenVertexShader
    {
        get
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            return _fullscreenVs!;
        }
    }

    public Vortice.Direct3D11.ID3D11PixelShader CompositePixelShader
    {
        get
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            return _compositePs!;
        }
    }

    /// <summary>
    /// This has no disposed check. It is 14 after construction, one per compiled unit, and 0 after
    /// Dispose because ReleaseShaders clears the dictionary.
    /// </summary>
    public int LoadedTransitionShaderCount => _transitionShaders.Count;

    /// <summary>
    /// Resolves the pixel shader for a transition kind. Falls back to the CrossFade shader for any kind
    /// without one.
    /// </summary>
    public Vortice.Direct3D11.ID3D11PixelShader GetTransitionPixelShader(TransitionShaderKind kind)
    {
        // The CrossFade entry is always compiled and created, so the indexer finds it on a live
        // instance.
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        return _transitionShaders.TryGetValue(kind, out var shader)
            ? shader
            : _transitionShaders[TransitionShaderKind.CrossFade];
    }

    private static CompiledBytecodeSet CompileAllBytecodes()
    {
        var common = LoadEmbeddedResource(CommonResourceName);
        // The common source is passed as the source name so that compiler messages point at
        // Common.hlsl.
        var vs = CompileShader(common, "VSMain", "vs_5_0", CommonResourceName);
        var composite = CompileShader(common, "PSComposite", "ps_5_0", CommonResourceName);

        (TransitionShaderKind Kind, string File, string EntryPoint)[] units =
        [
            (TransitionShaderKind.CrossFade, "CrossFade.hlsl", "PSCrossFade"),
            (TransitionShaderKind.Push, "Push.hlsl", "PSPush"),
            (TransitionShaderKind.Over, "Over.hlsl", "PSOver"),
            (TransitionShaderKind.Zoom, "Zoom.hlsl", "PSZoom"),
            (TransitionShaderKind.Wipe, "Wipe.hlsl", "PSWipe"),
            (TransitionShaderKind.FilmBurn, "FilmBurn.hlsl", "PSFilmBurn"),
            (TransitionShaderKind.LightLeak, "Signature.hlsl", "PSLightLeak"),
            (TransitionShaderKind.CameraShutter, "Signature.hlsl", "PSCameraShutter"),
            (TransitionShaderKind.WhipPan, "Signature.hlsl", "PSWhipPan"),
            (TransitionShaderKind.OpticalZoom, "Signature.hlsl", "PSOpticalZoom"),
            (TransitionShaderKind.Ripple, "Signature.hlsl", "PSRipple"),
            (TransitionShaderKind.PixelDissolve, "Stylized.hlsl", "PSPixelDissolve"),
            (TransitionShaderKind.GlassRefraction, "Stylized.hlsl", "PSGlassRefraction"),
            (TransitionShaderKind.Glitch, "Stylized.hlsl", "PSGlitch"),
        ];

        var transitionPs = new Dictionary<TransitionShaderKind, ReadOnlyMemory<byte>>(units.Length);
        foreach (var (kind, file, entryPoint) in units)
        {
            var resourceName = ResourcePrefix + file;
            var source = LoadEmbeddedResource(resourceName);
            // The newline keeps the last line of the common source from merging with the file's
            // first line. Signature.hlsl is compiled five times, once per entry point, and errors
            // name that file.
            transitionPs[kind] = CompileShader(common + "\n" + source, entryPoint, "ps_5_0", resourceName);
        }

        return new CompiledBytecodeSet(vs, composite, transitionPs.ToFrozenDictionary());
    }

    private static ReadOnlyMemory<byte> CompileShader(string source, string entryPoint, string profile, string sourceName)
    {
        // WarningsAreErrors turns any HLSL warning into a failure of the whole set, and so of
        // every constructor.
        const ShaderFlags flags = ShaderFlags.OptimizationLevel3 | ShaderFlags.WarningsAreErrors;
        var result = Compiler.Compile(source, null, null, entryPoint, sourceName, profile, flags, out var blob, out var errorBlob);
        using (blob)
        using (errorBlob)
        {
            if (result.Failure || blob is null)
            {
                // The compiler's error text is used when present; otherwise the failing result
                // code is shown.
                var details = errorBlob?.AsString() ?? result.ToString();
                throw new InvalidOperationException(
                    $"Failed to compile HLSL shader '{entryPoint}' ({profile}) from '{sourceName}': {details}");
            }
            // ToArray copies the bytes out before the using blocks release the blob.
            return blob.AsBytes().ToArray();
        }
    }

    private static string LoadEmbeddedResource(string resourceName)
    {
        // GetExecutingAssembly is the assembly containing this code, so the shaders must be
        // embedded in it.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded HLSL shader resource '{resourceName}' was not found.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// This is shared by the constructor's failure path and Dispose; the null-conditional calls
    /// cover a partly built instance.
    /// </summary>
    private void ReleaseShaders()
    {
        foreach (var shader in _transitionShaders.Values)
        {
            shader.Dispose();
        }
        _transitionShaders.Clear();
        _compositePs?.Dispose();
        _compositePs = null;
        _fullscreenVs?.Dispose();
        _fullscreenVs = null;
    }

    public void Dispose()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and releases the
        // shaders.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        ReleaseShaders();
    }

    /// <summary>
    /// Bytecode for the fullscreen vertex shader, the composite pixel shader and every transition pixel
    /// shader, compiled once per process from the embedded sources.
    /// </summary>
    private sealed record CompiledBytecodeSet(
        ReadOnlyMemory<byte> FullscreenVs,
        ReadOnlyMemory<byte> CompositePs,
        FrozenDictionary<TransitionShaderKind, ReadOnlyMemory<byte>> TransitionPs);
}
