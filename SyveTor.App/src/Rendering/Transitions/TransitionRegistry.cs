using System.Collections.Frozen;
using SyveTor.Core.Config.Models;

namespace SyveTor.App.Rendering.Transitions;

/// <summary>
/// Stateless authority over the built-in wallpaper transitions: enum → shader + default direction,
/// descriptor lookup, "Random" resolution and the concrete candidate pool. All state is immutable and
/// initialized once; safe to read from any thread.
/// </summary>
public static class TransitionRegistry
{
    /// <summary>Parallax factor for the "over" family — the previous image slides this fraction of the way out.</summary>
    private const float OverParallaxFactor = 0.25f;

    /// <summary>Edge shadow width (normalized) for the "over" family.</summary>
    private const float OverEdgeShadowWidth = 0.06f;

    /// <summary>Soft-feather width (normalized) along the wipe line. Fixed, deterministic look.</summary>
    private const float WipeSoftFeather = 0.08f;

    // --- Random meta-types → their directional variants ----------------------------------------------

    private static readonly TransitionType[] PushDirections =
    {
        TransitionType.PushUp, TransitionType.PushDown, TransitionType.PushLeft, TransitionType.PushRight,
    };

    /// <summary>
    /// Each direction array backs one "Random..." meta type in Resolve. Every member must have a
    /// descriptor.
    /// </summary>
    private static readonly TransitionType[] OverDirections =
    {
        TransitionType.OverUp, TransitionType.OverDown, TransitionType.OverLeft, TransitionType.OverRight,
    };

    private static readonly TransitionType[] WipeDirections =
    {
        TransitionType.WipeUp, TransitionType.WipeDown, TransitionType.WipeLeft, TransitionType.WipeRight,
    };

    /// <summary>
    /// Candidates for Random. CrossFade is not in this pool, so Random never yields it, but the
    /// two 3D kinds can be chosen. An entry without a descriptor would be given the CrossFade descriptor
    /// by GetDescriptor.
    /// </summary>
    private static readonly TransitionType[] ProConcretePool =
    {
        TransitionType.PushUp, TransitionType.PushDown, TransitionType.PushLeft, TransitionType.PushRight,
        TransitionType.OverUp, TransitionType.OverDown, TransitionType.OverLeft, TransitionType.OverRight,
        TransitionType.ZoomIn, TransitionType.ZoomOut,
        TransitionType.WipeUp, TransitionType.WipeDown, TransitionType.WipeLeft, TransitionType.WipeRight,
        TransitionType.FilmBurn, TransitionType.LightLeak, TransitionType.CameraShutter,
        TransitionType.WhipPan, TransitionType.OpticalZoom, TransitionType.Ripple,
        TransitionType.PixelDissolve, TransitionType.GlassRefraction, TransitionType.Glitch,
        TransitionType.Flip3D, TransitionType.Cube3D,
    };

    /// <summary>
    /// 26 entries: CrossFade at index 0, then the 25 pro entries in the same order, as
    /// ConcreteTransitions promises.
    /// </summary>
    private static readonly TransitionType[] AllConcretePool = [TransitionType.CrossFade, .. ProConcretePool];

    /// <summary>
    /// Each key must equal the type stored in its own descriptor. Only concrete types are keys,
    /// never a "Random..." meta type. Up variants use y = -1 and Left uses x = -1. ZoomIn and
    /// ZoomOut share the Zoom shader and differ only in the sign of Param0 (1 vs -1). The
    /// dictionary is frozen once built, so concurrent reads need no lock.
    /// </summary>
    private static readonly FrozenDictionary<TransitionType, TransitionDescriptor> Descriptors =
        new Dictionary<TransitionType, TransitionDescriptor>
        {
            [TransitionType.CrossFade] =
                new(TransitionType.CrossFade, TransitionShaderKind.CrossFade, default, 0f, 0f, false, false),

            [TransitionType.PushUp] = new(TransitionType.PushUp, TransitionShaderKind.Push, new(0f, -1f), 0f, 0f, true, true),
            [TransitionType.PushDown] = new(TransitionType.PushDown, TransitionShaderKind.Push, new(0f, 1f), 0f, 0f, true, true),
            [TransitionType.PushLeft] = new(TransitionType.PushLeft, TransitionShaderKind.Push, new(-1f, 0f), 0f, 0f, true, true),
            [TransitionType.PushRight] = new(TransitionType.PushRight, TransitionShaderKind.Push, new(1f, 0f), 0f, 0f, true, true),

            [TransitionType.OverUp] = new(TransitionType.OverUp, TransitionShaderKind.Over, new(0f, -1f), OverParallaxFactor, OverEdgeShadowWidth, true, true),
            [TransitionType.OverDown] = new(TransitionType.OverDown, TransitionShaderKind.Over, new(0f, 1f), OverParallaxFactor, OverEdgeShadowWidth, true, true),
            [TransitionType.OverLeft] = new(TransitionType.OverLeft, TransitionShaderKind.Over, new(-1f, 0f), OverParallaxFactor, OverEdgeShadowWidth, true, true),
            [TransitionType.OverRight] = new(TransitionType.OverRight, TransitionShaderKind.Over, new(1f, 0f), OverParallaxFactor, OverEdgeShadowWidth, true, true),

            [TransitionType.ZoomIn] = new(TransitionType.ZoomIn, TransitionShaderKind.Zoom, default, 1f, 0f, true, true),
            [TransitionType.ZoomOut] = new(TransitionType.ZoomOut, TransitionShaderKind.Zoom, default, -1f, 0f, true, true),

            [TransitionType.WipeUp] = new(TransitionType.WipeUp, TransitionShaderKind.Wipe, new(0f, -1f), WipeSoftFeather, 0f, true, false),
            [TransitionType.WipeDown] = new(TransitionType.WipeDown, TransitionShaderKind.Wipe, new(0f, 1f), WipeSoftFeather, 0f, true, false),
            [TransitionType.WipeLeft] = new(TransitionType.WipeLeft, TransitionShaderKind.Wipe, new(-1f, 0f), WipeSoftFeather, 0f, true, false),
            [TransitionType.WipeRight] = new(TransitionType.WipeRight, TransitionShaderKind.Wipe, new(1f, 0f), WipeSoftFeather, 0f, true, false),

            [TransitionType.FilmBurn] = new(TransitionType.FilmBurn, TransitionShaderKind.FilmBurn, default, 0f, 0f, true, false),

            [TransitionType.LightLeak] = new(TransitionType.LightLeak, TransitionShaderKind.LightLeak, new(0, 0), 0f, 0f, true, false),
            [TransitionType.CameraShutter] = new(TransitionType.CameraShutter, TransitionShaderKind.CameraShutter, new(0, 0), 0f, 0f, true, false),

            [TransitionType.WhipPan] = new(TransitionType.WhipPan, TransitionShaderKind.WhipPan, new(-1f, 0f), 0.12f, 0f, true, false),
            [TransitionType.OpticalZoom] = new(TransitionType.OpticalZoom, TransitionShaderKind.OpticalZoom, new(0, 0), 0.9f, 0f, true, false),
            [TransitionType.Ripple] = new(TransitionType.Ripple, TransitionShaderKind.Ripple, new(0, 0), 0.03f, 4f, true, false),
            [TransitionType.PixelDissolve] = new(TransitionType.PixelDissolve, TransitionShaderKind.PixelDissolve, new(0, 0), 56f, 0f, true, false),
            [TransitionType.GlassRefraction] = new(TransitionType.GlassRefraction, TransitionShaderKind.GlassRefraction, new(1, 0), 1f, 0.045f, true, false),
            [TransitionType.Glitch] = new(TransitionType.Glitch, TransitionShaderKind.Glitch, new(0, 0), 1f, 0f, true, false),

            [TransitionType.Flip3D] = new(TransitionType.Flip3D, TransitionShaderKind.Flip3D, new(1, 0), 0f, 0f, true, false),
            [TransitionType.Cube3D] = new(TransitionType.Cube3D, TransitionShaderKind.Cube3D, new(1, 0), 0f, 0f, true, false),
        }.ToFrozenDictionary();

    /// <summary>All concrete improvisation candidates, fade first.</summary>
    public static IReadOnlyList<TransitionType> ConcreteTransitions => AllConcretePool;

    /// <summary>
    /// Same order as ConcreteTransitions without CrossFade. This is also the pool Random draws from.
    /// </summary>
    public static IReadOnlyList<TransitionType> ProConcreteTransitions => ProConcretePool;

    /// <summary>
    /// True only for Flip3D and Cube3D.
    /// </summary>
    public static bool Is3DTransition(TransitionShaderKind kind) =>
        kind is TransitionShaderKind.Flip3D or TransitionShaderKind.Cube3D;

    /// <summary>True for the "Random..." meta entries, which name a family rather than one transition.</summary>
    public static bool IsRandomMetaType(TransitionType type) => type is
        TransitionType.PushRandom or TransitionType.OverRandom or TransitionType.WipeRandom or TransitionType.Random;

    /// <summary>
    /// Resolves a requested <see cref="TransitionType"/> (possibly "Random...") to a concrete transition.
    /// <paramref name="random"/> is injectable for deterministic tests; defaults to
    /// <see cref="Random.Shared"/>. Concrete types resolve to themselves.
    /// </summary>
    public static TransitionType Resolve(TransitionType requested, Random? random = null)
    {
        // Random.Shared can be used from any thread. A caller-supplied Random cannot, so don't
        // share one across threads.
        var rng = random ?? Random.Shared;
        // Next(n) returns 0 to n-1, so the index is always in range; for example, Next(4) covers a
        // four-way family. A value that is neither a meta type nor registered falls back to CrossFade
        // instead of throwing.
        return requested switch
        {
            TransitionType.PushRandom => PushDirections[rng.Next(PushDirections.Length)],
            TransitionType.OverRandom => OverDirections[rng.Next(OverDirections.Length)],
            TransitionType.WipeRandom => WipeDirections[rng.Next(WipeDirections.Length)],
            TransitionType.Random => ProConcretePool[rng.Next(ProConcretePool.Length)],
            _ => Descriptors.ContainsKey(requested) ? requested : TransitionType.CrossFade,
        };
    }

    /// <summary>
    /// Returns the concrete transition's descriptor. A "Random..." name resolves to the first member of
    /// its family as a safe direct-render default.
    /// </summary>
    public static TransitionDescriptor GetDescriptor(
        TransitionType type,
        TransitionTuningProfile? profile = null)
    {
        // Random and any unregistered value map to CrossFade. The other meta types map to their Up
        // variant. The indexer cannot throw, because every fallback key is registered.
        var descriptor = Descriptors.TryGetValue(type, out var found)
            ? found
            : Descriptors[type switch
            {
                TransitionType.PushRandom => TransitionType.PushUp,
                TransitionType.OverRandom => TransitionType.OverUp,
                TransitionType.WipeRandom => TransitionType.WipeUp,
                _ => TransitionType.CrossFade,
            }];
        // Without a profile, the built-in constants above are returned unchanged.
        if (profile is null)
        {
            return descriptor;
        }

        // Degrees become radians, then a unit vector. 0° gives (1, 0), the built-in glass
        // direction, and 90° gives about (0, 1).
        var glassAngle = (float)(profile.GlassAngleDegrees * Math.PI / 180.0);
        var glassDir = new System.Numerics.Vector2(MathF.Cos(glassAngle), MathF.Sin(glassAngle));
        // 180° gives about (-1, 0), the built-in whip-pan direction.
        var panAngle = (float)(profile.WhipPanAngleDegrees * Math.PI / 180.0);
        var panDir = new System.Numerics.Vector2(MathF.Cos(panAngle), MathF.Sin(panAngle));
        // "with" copies the record, so the frozen defaults are never altered. The glass band width
        // percent is divided by 200: 9 gives 0.045, the built-in Param1. Kinds not listed here
        // ignore the profile. Both angles are computed even when the kind uses neither.
        return descriptor.ShaderKind switch
        {
            TransitionShaderKind.Wipe => descriptor with { Param0 = (float)profile.WipeFeather },
            TransitionShaderKind.WhipPan => descriptor with
            {
                Direction = panDir,
                Param0 = (float)profile.WhipPanBlurStrength,
            },
            TransitionShaderKind.OpticalZoom => descriptor with { Param0 = (float)profile.OpticalZoomAmount },
            TransitionShaderKind.Ripple => descriptor with
            {
                Param0 = (float)profile.RippleAmplitude,
                Param1 = (float)profile.RippleWaveCount,
            },
            TransitionShaderKind.PixelDissolve => descriptor with
            {
                Param0 = (float)profile.PixelDissolveBlockCount,
            },
            TransitionShaderKind.GlassRefraction => descriptor with
            {
                Direction = glassDir,
                Param0 = (float)profile.GlassRefractionIntensity,
                Param1 = (float)(profile.GlassBandWidthPercent / 200.0),
            },
            TransitionShaderKind.Glitch => descriptor with { Param0 = (float)profile.GlitchIntensity },
            _ => descriptor,
        };
    }
}
