/*
 * Exercises the slideshow rendering pieces that run without a GPU: transition type resolution, the
 * TransitionEngine clock with its stay and transition phases, easing and Ken Burns maths, the
 * RenderLoop thread, UV fitting, particle counts and the overlay's text and watermark layout. Each
 * TransitionEngine test feeds time in through Advance and reads the phase, wake delay and flags it
 * returns. Leases are built by Lease over one shared TextureCache.
 */
using System.Runtime.CompilerServices;
using SyveTor.App.Rendering;
using SyveTor.App.Rendering.Particles;
using SyveTor.App.Rendering.Transitions;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Media;
using Vortice.DXGI;
using Xunit;

namespace SyveTor.App.Tests;

/// <summary>
/// The frame clock, transitions and the pure helpers of the GPU classes. Leases come from a
/// TextureCache over a device that was never created (no GPU on the test machine).
/// </summary>
public class RenderingTests
{
    /// <summary>
    /// GetUninitializedObject yields a D3D11Device whose constructor never ran, which is all the
    /// cache needs to hand out leases here.
    /// </summary>
    private readonly TextureCache _cache =
        new((D3D11Device)RuntimeHelpers.GetUninitializedObject(typeof(D3D11Device)));

    /// <summary>
    /// Each lease wraps a 64 x 48 entry with null GPU resources, keyed and named by the given
    /// string.
    /// </summary>
    private TextureLease Lease(string key) => new(_cache, new TextureCache.CacheEntry(
        key, null!, null!, 64, 48, Format.B8G8R8A8_UNorm, 0,
        new PhotoMetadata { FilePath = key, RawWidth = 64, RawHeight = 48, Width = 64, Height = 48 }));

    [Fact]
    public void Registry_EveryTransitionTypeIsMetaOrConcrete_AndMetaResolvesInsideItsFamily()
    {
        // XOR: each type must be exactly one of a random meta type or a concrete transition, never
        // both and never neither.
        Assert.All(Enum.GetValues<TransitionType>(), t =>
            Assert.True(TransitionRegistry.IsRandomMetaType(t) ^ TransitionRegistry.ConcreteTransitions.Contains(t), t.ToString()));

        var rng = new Random(7);
        // 200 draws make it unlikely that a resolution outside the family goes unseen.
        for (int i = 0; i < 200; i++)
        {
            Assert.StartsWith("Push", TransitionRegistry.Resolve(TransitionType.PushRandom, rng).ToString());
            Assert.StartsWith("Wipe", TransitionRegistry.Resolve(TransitionType.WipeRandom, rng).ToString());
            Assert.NotEqual(TransitionType.CrossFade, TransitionRegistry.Resolve(TransitionType.Random, rng));
        }

        Assert.Equal(TransitionType.Glitch, TransitionRegistry.Resolve(TransitionType.Glitch, rng));
        Assert.Equal(TransitionType.OverUp, TransitionRegistry.GetDescriptor(TransitionType.OverRandom).ConcreteType);
    }

    [Fact]
    public void Engine_StaysThenTransitionsThenStaysAgain()
    {
        using var engine = new TransitionEngine(new TransitionOptions { StayDurationSeconds = 3, TransitionType = TransitionType.CrossFade });
        engine.ShowImmediate(Lease("a"));
        // A 3 s stay minus 1 s elapsed leaves 2 s until the next wake.
        Assert.Equal(TimeSpan.FromSeconds(2), engine.Advance(TimeSpan.FromSeconds(1)).NextWakeDelay);
        Assert.True(engine.Advance(TimeSpan.FromSeconds(2)).StayExpired);

        engine.BeginTransition(Lease("b"), overrideDurationSeconds: 1);
        // With the 1 s override, half a second in gives a raw progress of 0.5 and a zero wake
        // delay, so frames are requested continuously while transitioning.
        var mid = engine.Advance(TimeSpan.FromSeconds(0.5));
        Assert.Equal((SlidePlaybackPhase.Transitioning, true, TimeSpan.Zero), (mid.Phase, mid.NeedsRender, mid.NextWakeDelay));
        Assert.Equal(0.5f, engine.RawTransitionProgress, 3);

        engine.Pause();
        // While paused the engine asks for no wake at all.
        Assert.Equal(Timeout.InfiniteTimeSpan, engine.Advance(TimeSpan.FromSeconds(5)).NextWakeDelay);
        engine.Resume();
        // 0.5 s before the pause plus 0.6 s passes the 1 s length, so the transition completes,
        // the stay restarts at its full 3 s and PreviousLease is cleared.
        var done = engine.Advance(TimeSpan.FromSeconds(0.6));
        Assert.Equal((SlidePlaybackPhase.Staying, true, TimeSpan.FromSeconds(3)), (done.Phase, done.TransitionCompleted, done.NextWakeDelay));
        Assert.Null(engine.PreviousLease);

        // Neighbour leases that swap sides stay alive in their new slots.
        TextureLease left = Lease("l"), right = Lease("r");
        engine.SetAdjacentLeases(left, right);
        engine.SetAdjacentLeases(right, left);
        Assert.False(left.IsDisposed || right.IsDisposed);
    }

    [Theory]
    [InlineData(GalleryDisplayMode.Standard2D, true)]
    [InlineData(GalleryDisplayMode.CoverFlow3D, false)]
    public void Engine_KenBurnsZoomsOnlyIn2D(GalleryDisplayMode mode, bool zooms)
    {
        using var engine = new TransitionEngine(new TransitionOptions
        {
            EnableKenBurnsMotion = true, DisplayMode = mode, StayDurationSeconds = 4, TransitionType = TransitionType.CrossFade,
        });
        engine.ShowImmediate(Lease("k"));
        // Half of the 4 s stay has passed, so in 2D the Ken Burns transform has moved away from
        // identity.
        engine.Advance(TimeSpan.FromSeconds(2));

        SlideRenderFrame frame = engine.CreateRenderFrame();
        Assert.Equal(zooms, !frame.KenBurnsCurrent.IsIdentity);
        // The stay grain seed is a stable hash of the key ('k' = 107), the same in every process.
        Assert.Equal(107f, frame.PostEffects.GrainSeed);
    }

    [Fact]
    public void Easing_IsPinnedAtTheEnds_AndOptionsDefaultToOutCubic()
    {
        Assert.All(Enum.GetValues<EasingType>(), e =>
        {
            Assert.Equal(0f, TransitionEngine.EvaluateEasing(e, -1f));
            Assert.Equal(1f, TransitionEngine.EvaluateEasing(e, 2f));
        });
        // OutCubic at 0.5 is 1 - 0.5^3 = 0.875.
        Assert.Equal(0.875f, TransitionEngine.EvaluateEasing(EasingType.OutCubic, 0.5f), 4);
        Assert.Equal(EasingType.OutCubic, TransitionOptions.FromScreenConfig(new ScreenConfig()).EasingType);
    }

    [Theory]
    [InlineData(0.06f, 0.25f, KenBurnsMotionMode.ZoomIn, 1.015f)]
    [InlineData(0.06f, 0.25f, KenBurnsMotionMode.ZoomOut, 1.045f)]
    [InlineData(1f, 1f, KenBurnsMotionMode.ZoomIn, 1.12f)]
    [InlineData(float.NaN, float.PositiveInfinity, KenBurnsMotionMode.ZoomOut, 1.06f)]
    public void KenBurns_ZoomFollowsProgress(float intensity, float progress, KenBurnsMotionMode mode, float zoom)
    {
        // At intensity 0.06 and a quarter of the way in, zooming in gives 1.015 and zooming out
        // 1.045; NaN intensity and infinite progress must still yield the finite 1.06.
        Assert.Equal(zoom, KenBurnsMotion.Compute(intensity, progress, mode).Zoom, 4);
    }

    [Fact]
    public void RenderLoop_WakesOnRequest_StartsAtZeroElapsed_AndSurvivesAThrowingTick()
    {
        var ticks = new List<RenderTickContext>();
        var failed = new ManualResetEventSlim();
        // The callback runs on the loop's own thread, so the list is locked both when adding and
        // when asserting.
        using var loop = new RenderLoop(context =>
        {
            lock (ticks) { ticks.Add(context); }
            // TickCount reaches 1 after the first tick, so TickIndex 2 is the tick woken by
            // RequestFrame.
            if (context.TickIndex == 2)
            {
                throw new InvalidOperationException("tick");
            }

            return RenderTickOutcome.SleepIndefinitely();
        });
        loop.UnhandledError += (_, _) => failed.Set();
        loop.Start();
        // Waiting for the first tick lets ticks[1] be attributed to the explicit wake.
        SpinWait.SpinUntil(() => loop.TickCount == 1, 2000);
        loop.RequestFrame();
        Assert.True(failed.Wait(2000));
        SpinWait.SpinUntil(() => loop.TickCount == 3, 2000);
        loop.Stop();

        lock (ticks)
        {
            Assert.Equal(3, ticks.Count);
            Assert.Equal((TimeSpan.Zero, false), (ticks[0].Elapsed, ticks[0].WasExplicitWake));
            Assert.True(ticks[1].WasExplicitWake);
            // The retry after a throwing tick comes from the 16 ms fallback, not from a wake.
            Assert.False(ticks[2].WasExplicitWake);
        }
    }

    [Theory]
    [InlineData(2000, 1000, ScaleMode.Cover, 0.5f, 1f)]
    [InlineData(2000, 1000, ScaleMode.Contain, 1f, 2f)]
    [InlineData(0, 1000, ScaleMode.Cover, 1f, 1f)]
    public void UvTransform_FitsTextureToTarget(int w, int h, ScaleMode mode, float scaleX, float scaleY)
    {
        // A 2000 x 1000 texture on a 1000 x 1000 target: Cover gives scale (0.5, 1), Contain gives
        // (1, 2), and a zero width falls back to (1, 1); the offsets are 0.5 in every case.
        var uv = D3D11SlideRenderer.ComputeUvTransform(w, h, 1000, 1000, mode);
        Assert.Equal((scaleX, scaleY, 0.5f, 0.5f), (uv.X, uv.Y, uv.Z, uv.W));
    }

    [Theory]
    [InlineData(ParticleEffectMode.BokehOrbs, 0.5f, null, 55)]
    [InlineData(ParticleEffectMode.DustMotes, 0.1f, null, 6)]
    [InlineData(ParticleEffectMode.Snowfall, 1f, 0, 6)]
    [InlineData(ParticleEffectMode.Snowfall, 1f, 9999, 1500)]
    [InlineData(ParticleEffectMode.None, 1f, 100, 0)]
    public void ParticleCount_FollowsDensityOrExplicitCount(ParticleEffectMode mode, float density, int? count, int expected)
    {
        // Density drives the count when none is given; an explicit 0 still yields 6 and 9999 is
        // held at 1500, while mode None gives 0 whatever the count.
        Assert.Equal(expected, AmbientParticleRenderer.ComputeParticleCount(mode, density, count));
    }

    [Fact]
    public void ExifText_ListsDateGpsAndFile_AndAttributionReplacesTheFileName()
    {
        var osd = new OsdConfig { ShowDate = true, ShowGps = false, ShowFileName = true };
        var photo = new PhotoMetadata
        {
            FilePath = "/p/IMG_1.jpg", RawWidth = 1, RawHeight = 1, Width = 1, Height = 1, DateTaken = new DateTime(2024, 5, 6, 7, 8, 0),
        };

        // Enabled lines are joined with a newline, the date before the file name, and the date is
        // formatted as year-month-day hour:minute.
        Assert.Equal("2024-05-06 07:08\nIMG_1.jpg", D2DOverlay.FormatExifText(photo, osd));
        // An attribution from the lookup takes the place of the file name line.
        Assert.Equal("2024-05-06 07:08\nby A", D2DOverlay.FormatExifText(photo, osd, onlineAttributionLookup: _ => "by A"));
        // A lookup that throws falls back to the file name instead of failing the whole text.
        Assert.Equal("2024-05-06 07:08\nIMG_1.jpg", D2DOverlay.FormatExifText(photo, osd, onlineAttributionLookup: _ => throw new IOException()));
        Assert.Null(D2DOverlay.FormatExifText(photo, new OsdConfig { ShowDate = false, ShowGps = false, ShowFileName = false }));
    }

    [Theory]
    [InlineData(WatermarkPosition.BottomRight, 1676f, 946f)]
    [InlineData(WatermarkPosition.MiddleLeft, 24f, 485f)]
    public void WatermarkBounds_KeepTheMarginAndPosition(WatermarkPosition position, float left, float top)
    {
        // With a 24 margin and a 220 x 110 box: 1920 - 220 - 24 = 1676 and 1080 - 110 - 24 = 946
        // for bottom right, and (1080 - 110) / 2 = 485 for the middle row.
        Assert.Equal((left, top, 220f, 110f), D2DOverlay.ComputeWatermarkBounds(1920, 1080, 512, 256, 1f, 1f, position, false));
        // A 40 x 40 target cannot hold the mark, so all four values are zero.
        Assert.Equal((0f, 0f, 0f, 0f), D2DOverlay.ComputeWatermarkBounds(40, 40, 512, 256, 1f, 1f, position, false));
    }
}
