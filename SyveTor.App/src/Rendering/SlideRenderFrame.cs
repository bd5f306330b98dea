/*
 * Immutable snapshot of one slide frame: up to four texture leases, display, scale and transition
 * settings, progress values, Ken Burns zoom for the current and previous images, a clear color and
 * post-effect settings.
 */
namespace SyveTor.App.Rendering;

using Vortice.Mathematics;

using SyveTor.App.Rendering.Transitions;
using SyveTor.Core.Config.Models;

public readonly record struct SlideRenderFrame
{
    /// <summary>
    /// The explicit parameterless constructor makes the initializers below run on new().
    /// default(SlideRenderFrame) skips them, leaving progress at 0 and zoom at 0, which IsIdentity
    /// still treats as identity.
    /// </summary>
    public SlideRenderFrame()
    {
    }

    public TextureLease? CurrentTexture { get; init; }

    public TextureLease? PreviousTexture { get; init; }

    public TextureLease? AdjacentPreviousTexture { get; init; }

    public TextureLease? AdjacentNextTexture { get; init; }

    public GalleryDisplayMode DisplayMode { get; init; }

    public TransitionType TransitionType { get; init; }

    public TransitionDescriptor? TransitionDescriptor { get; init; }

    public float TransitionProgress { get; init; } = 1f;

    public float RawTransitionProgress { get; init; } = 1f;

    public ScaleMode ScaleMode { get; init; }

    public ContainBackgroundMode ContainBackground { get; init; }

    public float StayProgress { get; init; }

    public bool IsTransitioning { get; init; }

    public KenBurnsState KenBurnsCurrent { get; init; } = KenBurnsState.Identity;

    public KenBurnsState KenBurnsPrevious { get; init; } = KenBurnsState.Identity;

    public Color4 ClearColor { get; init; } = new(0f, 0f, 0f, 1f);

    public PostEffectFrameSettings PostEffects { get; init; } = PostEffectFrameSettings.Default;
}
