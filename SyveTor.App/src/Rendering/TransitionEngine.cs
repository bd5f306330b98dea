/*
 * Keeps one screen's slideshow state: the shown texture lease, the outgoing one during a
 * transition, two adjacent strip leases, a phase (Idle, Transitioning or Staying) and the clocks
 * that time it. Callers hand in leases through ShowImmediate or BeginTransition and drive time
 * through Advance. Advance ends a transition into a stay and reports whether to render and when to
 * wake next. Callers then read a snapshot through CreateRenderFrame. One lock guards playback
 * state, and leases that drop out are disposed after it is released. Ken Burns motion uses an
 * anchor plus a rate, so option changes alter camera speed without a jump.
 */
using System.Threading;
using SyveTor.Core.Config.Models;
using SyveTor.App.Rendering.Transitions;
using Vortice.Mathematics;

namespace SyveTor.App.Rendering;

/// <summary>
/// Deterministic playback state for one screen.
/// </summary>
public sealed class TransitionEngine : IDisposable
{
    /// <summary>
    /// Guards all playback state; _disposed alone is handled with Volatile and Interlocked instead.
    /// Helpers whose names end in Locked expect the caller to hold it.
    /// </summary>
    private readonly Lock _syncLock = new();
    /// <summary>
    /// Feeds random transition selection, random stay lengths and random Ken Burns direction. It
    /// defaults to Random.Shared, and a seeded instance passed in makes those choices repeatable.
    /// </summary>
    private readonly Random _random;
    /// <summary>
    /// Replaced whole by UpdateOptions under the lock, so one CreateRenderFrame call reads a single
    /// consistent option set.
    /// </summary>
    private TransitionOptions _options;

    /// <summary>
    /// Set to Staying by ShowImmediate, by BeginTransition on an empty engine and by Advance when a
    /// transition ends. BeginTransition sets Transitioning otherwise, and Clear sets Idle.
    /// </summary>
    private SlidePlaybackPhase _phase;
    private TextureLease? _currentLease;
    /// <summary>
    /// Set by BeginTransition and cleared by the Advance tick that ends the transition, by
    /// ShowImmediate or by Clear; that Advance tick also disposes it.
    /// </summary>
    private TextureLease? _previousLease;
    /// <summary>
    /// Owned by the engine once passed to SetAdjacentLeases; transitions never move these two
    /// leases, and frames carry them as they are.
    /// </summary>
    private TextureLease? _adjacentPreviousLease;
    private TextureLease? _adjacentNextLease;

    /// <summary>
    /// Type, descriptor, easing and duration are chosen together in the constructor and in
    /// BeginTransition, so a frame never pairs one effect's descriptor with another's easing.
    /// UpdateOptions leaves them alone until the next transition.
    /// </summary>
    private TransitionType _activeTransitionType;
    private TransitionDescriptor _activeTransitionDescriptor;
    private EasingType _activeTransitionEasingType;
    /// <summary>
    /// Besides timing the running transition, this duration is used as the estimate of the next
    /// outgoing transition when planning the Ken Burns cycle.
    /// </summary>
    private double _activeTransitionDurationSeconds;
    private double _activeStayDurationSeconds;
    /// <summary>
    /// Stay length drawn when a transition starts, so the arriving image's Ken Burns cycle can
    /// include it; Advance copies it into _activeStayDurationSeconds when the transition ends.
    /// </summary>
    private double _pendingStayDurationSeconds;
    /// <summary>
    /// Clock of the current phase: seconds into the transition, then reset to zero and counted as
    /// seconds into the stay.
    /// </summary>
    private double _elapsedSeconds;
    /// <summary>
    /// Advances only while particles are enabled and the engine is neither idle nor paused, and
    /// wraps so it stays below 36,000 s.
    /// </summary>
    private double _particleClockSeconds;
    private KenBurnsMotionMode _currentKenBurnsDirection;
    private KenBurnsMotionMode _previousKenBurnsDirection;
    /// <summary>
    /// Ken Burns progress is the anchor progress plus (Ken Burns elapsed minus anchor elapsed)
    /// times the rate, clamped to 0–1. Example: anchor 0.4 at 10 s, rate 0.1 per second and 12 s
    /// elapsed give 0.6.
    /// </summary>
    private double _currentKenBurnsElapsedSeconds;
    private double _currentKenBurnsRateAnchorElapsedSeconds;
    private float _currentKenBurnsRateAnchorProgress;
    private double _currentKenBurnsProgressPerSecond;
    /// <summary>
    /// Where the outgoing image's camera stood when its transition began; CreateRenderFrame carries
    /// it from there to 1 over that transition.
    /// </summary>
    private float _previousKenBurnsExitStartProgress;
    private bool _isPaused;
    /// <summary>
    /// Set by state changes and consumed by Advance, which clears it and returns it as the render
    /// request.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// An int rather than a bool so Dispose can flip it exactly once with Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Picks the first concrete transition and stay length up front, so an empty engine already has
    /// a transition duration to use as the outgoing estimate when its first image is shown.
    /// </summary>
    public TransitionEngine(TransitionOptions? options = null, Random? random = null)
    {
        _options = options ?? new TransitionOptions();
        _random = random ?? Random.Shared;
        // Resolve turns the configured setting into the concrete type stored here, using _random
        // for any choice it makes.
        _activeTransitionType = TransitionRegistry.Resolve(_options.TransitionType, _random);
        TransitionTuningProfile profile = ResolveTransitionProfile(_activeTransitionType);
        _activeTransitionDescriptor = TransitionRegistry.GetDescriptor(_activeTransitionType, profile);
        _activeTransitionEasingType = profile.EasingType;
        _activeTransitionDurationSeconds = ClampTransitionDuration(profile.DurationSeconds);
        _activeStayDurationSeconds = SelectStayDurationLocked();
        _pendingStayDurationSeconds = _activeStayDurationSeconds;
    }

    /// <summary>Gets a value indicating whether this engine has been disposed.</summary>
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>Gets the current playback phase.</summary>
    public SlidePlaybackPhase Phase
    {
        get
        {
            // Each getter takes the lock so its value comes from a whole update, never one
            // half-applied.
            lock (_syncLock)
            {
                return _phase;
            }
        }
    }

    /// <summary>Gets a value indicating whether the engine is paused.</summary>
    public bool IsPaused
    {
        get
        {
            lock (_syncLock)
            {
                return _isPaused;
            }
        }
    }

    /// <summary>Gets a snapshot of the current transition options.</summary>
    public TransitionOptions Options
    {
        get
        {
            lock (_syncLock)
            {
                return _options;
            }
        }
    }

    /// <summary>Gets the concrete transition selected for the current pair of slides.</summary>
    public TransitionType ActiveTransitionType
    {
        get
        {
            lock (_syncLock)
            {
                return _activeTransitionType;
            }
        }
    }

    /// <summary>Gets the current texture lease, or <see langword="null"/> when empty.</summary>
    public TextureLease? CurrentLease
    {
        get
        {
            lock (_syncLock)
            {
                return _currentLease;
            }
        }
    }

    /// <summary>Gets the outgoing texture lease during transitions, or <see langword="null"/>.</summary>
    public TextureLease? PreviousLease
    {
        get
        {
            lock (_syncLock)
            {
                return _previousLease;
            }
        }
    }

    /// <summary>Gets the clamped raw transition progress based on internal elapsed time.</summary>
    public float RawTransitionProgress
    {
        get
        {
            lock (_syncLock)
            {
                return ComputeRawTransitionProgressLocked();
            }
        }
    }

    /// <summary>Gets the eased transition progress when transitioning.</summary>
    public float EasedTransitionProgress
    {
        get
        {
            lock (_syncLock)
            {
                // Outside a transition the eased value is 1, matching the fully arrived state that
                // CreateRenderFrame reports.
                return _phase == SlidePlaybackPhase.Transitioning
                    ? EvaluateEasing(_activeTransitionEasingType, ComputeRawTransitionProgressLocked())
                    : 1f;
            }
        }
    }

    /// <summary>Gets the active-stay Ken Burns progress, or zero outside of the stay phase.</summary>
    public float StayProgress
    {
        get
        {
            lock (_syncLock)
            {
                return ComputeStayProgressLocked();
            }
        }
    }

    /// <summary>
    /// Applies hot settings without changing the current image or transition timeline.
    /// The next transition consumes the latest effect selection and tuning profile atomically.
    /// </summary>
    public void UpdateOptions(TransitionOptions options)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(options);

        lock (_syncLock)
        {
            // Checked again under the lock because Dispose may have run between the first check
            // and acquiring it.
            ThrowIfDisposed();
            // Only these four stay settings count. A change to effects, easing or Ken Burns
            // options alone leaves the running stay and camera speed as they are.
            bool stayDurationChanged =
                _options.UseRandomStayDuration != options.UseRandomStayDuration ||
                _options.StayDurationSeconds != options.StayDurationSeconds ||
                _options.StayDurationMinSeconds != options.StayDurationMinSeconds ||
                _options.StayDurationMaxSeconds != options.StayDurationMaxSeconds;

            _options = options;
            // In a stay, a new length is drawn and the camera is re-aimed to reach progress 1 at
            // the end of the remaining stay plus one transition. Example: new stay 5 s, 3 s
            // elapsed and transition 1 s give 2 + 1 = 3 s.
            if (stayDurationChanged && _phase == SlidePlaybackPhase.Staying)
            {
                _activeStayDurationSeconds = SelectStayDurationLocked();
                // If the new stay is shorter than the time already spent, remaining is 0 and the
                // next Advance reports the stay as finished.
                double remainingStay = Math.Max(0d, _activeStayDurationSeconds - _elapsedSeconds);
                ReplanCurrentKenBurnsMotionLocked(remainingStay + _activeTransitionDurationSeconds);
            }
            else if (stayDurationChanged && _phase == SlidePlaybackPhase.Transitioning)
            {
                // During a transition the running stay length is not in use yet, so only the
                // pending one is redrawn. The arriving image must still finish its incoming
                // transition, its stay and its own exit.
                _pendingStayDurationSeconds = SelectStayDurationLocked();
                double arrivingTransitionRemaining = Math.Max(0d, _activeTransitionDurationSeconds - _elapsedSeconds);
                ReplanCurrentKenBurnsMotionLocked(
                    arrivingTransitionRemaining +
                    _pendingStayDurationSeconds +
                    _activeTransitionDurationSeconds);
            }

            _dirty = true;
        }
    }

    /// <summary>Shows an already uploaded texture immediately with no visible transition.</summary>
    public void ShowImmediate(TextureLease lease)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(lease);

        TextureLease? oldCurrent;
        TextureLease? oldPrevious;
        lock (_syncLock)
        {
            ThrowIfDisposed();
            // Old leases are copied out so they can be disposed after the lock is released.
            oldCurrent = _currentLease;
            oldPrevious = _previousLease;

            _previousLease = null;
            _currentLease = lease;
            // No fade: the outgoing slot is emptied and the new image starts its stay at once.
            _phase = SlidePlaybackPhase.Staying;
            _elapsedSeconds = 0d;
            _activeStayDurationSeconds = SelectStayDurationLocked();
            _pendingStayDurationSeconds = _activeStayDurationSeconds;
            // Incoming time is 0 because nothing fades in. A 5 s stay and a 1 s transition give a
            // 6 s cycle, a rate of 1/6 per second.
            ResetCurrentKenBurnsMotionLocked(0d, _activeStayDurationSeconds, _activeTransitionDurationSeconds);
            _dirty = true;
        }

        // A lease passed in again must survive. Example: old current A, old previous B, new lease
        // A: B is disposed and A kept; with new lease B instead, B is kept and A disposed.
        if (!ReferenceEquals(oldPrevious, lease))
        {
            oldPrevious?.Dispose();
        }

        // The second test keeps one object from being disposed twice when current and previous
        // were the same lease.
        if (!ReferenceEquals(oldCurrent, lease) && !ReferenceEquals(oldCurrent, oldPrevious))
        {
            oldCurrent?.Dispose();
        }
    }

    /// <summary>
    /// Starts a transition to an already uploaded texture.  When the engine is empty,
    /// the new texture is shown immediately.
    /// </summary>
    /// <param name="nextLease">The incoming texture lease.</param>
    /// <param name="overrideType">
    /// Per-slide transition type.  <see langword="null"/> to use the engine's default options.
    /// </param>
    /// <param name="overrideDurationSeconds">
    /// Per-slide duration override, clamped to 0.01–10.0 s.
    /// <see langword="null"/> to use the engine's default options.
    /// </param>
    public void BeginTransition(
        TextureLease nextLease,
        TransitionType? overrideType = null,
        double? overrideDurationSeconds = null)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(nextLease);

        TextureLease? discardedPrevious = null;
        lock (_syncLock)
        {
            ThrowIfDisposed();
            // An empty engine has nothing to fade from, so the lease is shown as ShowImmediate
            // would show it. The override type and duration are not used on this path, and nothing
            // is disposed.
            if (_currentLease is null)
            {
                _currentLease = nextLease;
                _previousLease = null;
                _phase = SlidePlaybackPhase.Staying;
                _elapsedSeconds = 0d;
                _activeStayDurationSeconds = SelectStayDurationLocked();
                _pendingStayDurationSeconds = _activeStayDurationSeconds;
                ResetCurrentKenBurnsMotionLocked(0d, _activeStayDurationSeconds, _activeTransitionDurationSeconds);
                _dirty = true;
                return;
            }

            // An outgoing lease still fading from an interrupted transition is dropped at once,
            // since only one outgoing texture is kept.
            discardedPrevious = _previousLease;
            // Captured before ResetCurrentKenBurnsMotionLocked overwrites the direction and clock,
            // so the outgoing image keeps its own direction and continues from where its camera
            // stood.
            _previousKenBurnsDirection = _currentKenBurnsDirection;
            _previousKenBurnsExitStartProgress = ComputeCurrentKenBurnsProgressLocked();
            _previousLease = _currentLease;
            _currentLease = nextLease;
            // An override replaces only this transition's choice; _options.TransitionType stays as
            // it is for later transitions.
            _activeTransitionType = TransitionRegistry.Resolve(overrideType ?? _options.TransitionType, _random);
            TransitionTuningProfile profile = ResolveTransitionProfile(_activeTransitionType);
            _activeTransitionDescriptor = TransitionRegistry.GetDescriptor(_activeTransitionType, profile);
            _activeTransitionEasingType = profile.EasingType;
            // An override duration is clamped like a profile one, e.g. 0 becomes 0.01 s and 25
            // becomes 10 s.
            _activeTransitionDurationSeconds = ClampTransitionDuration(overrideDurationSeconds ?? profile.DurationSeconds);
            // Drawn now, not when the transition ends, so the new image's cycle can span incoming
            // transition, stay and estimated exit. Example: 1 + 5 + 1 = 7 s gives a rate of 1/7
            // per second.
            _pendingStayDurationSeconds = SelectStayDurationLocked();
            ResetCurrentKenBurnsMotionLocked(
                _activeTransitionDurationSeconds,
                _pendingStayDurationSeconds,
                _activeTransitionDurationSeconds);
            // Restarting the phase clock makes raw progress begin at 0 for this transition.
            _elapsedSeconds = 0d;
            _phase = SlidePlaybackPhase.Transitioning;
            _dirty = true;
        }

        // If a lease that is still fading out is begun again, it becomes current once more and
        // must stay alive.
        if (discardedPrevious is not null && !ReferenceEquals(discardedPrevious, nextLease))
        {
            // The older outgoing texture is no longer visible.
            discardedPrevious.Dispose();
        }
    }

    /// <summary>Pauses deterministic timeline advancement. Teardown can still complete.</summary>
    public void Pause()
    {
        ThrowIfDisposed();
        lock (_syncLock)
        {
            // Only a flag is set: Advance returns early while it is set, so no phase, Ken Burns or
            // particle clock moves and the remaining time is kept.
            _isPaused = true;
        }
    }

    /// <summary>Resumes deterministic timeline advancement using the same remaining phase time.</summary>
    public void Resume()
    {
        ThrowIfDisposed();
        lock (_syncLock)
        {
            _isPaused = false;
            // Marked dirty so the next Advance reports a render even during a stay.
            _dirty = true;
        }
    }

    /// <summary>Marks the full-screen renderer as dirty without advancing time.</summary>
    public void MarkDirty()
    {
        lock (_syncLock)
        {
            // Sets only the flag; the next Advance returns it as a render request and clears it.
            _dirty = true;
        }
    }

    /// <summary>
    /// Stores the adjacent strip textures.
    /// The engine takes ownership of both leases, including on repeated updates.
    /// </summary>
    public void SetAdjacentLeases(TextureLease? adjacentPrevious, TextureLease? adjacentNext)
    {
        ThrowIfDisposed();

        TextureLease? discardedPrevious = null;
        TextureLease? discardedNext = null;
        lock (_syncLock)
        {
            ThrowIfDisposed();
            // Only a lease that is actually replaced is disposed. Passing the same lease again,
            // in either slot, keeps it alive.
            discardedPrevious = ReferenceEquals(_adjacentPreviousLease, adjacentPrevious) ||
                ReferenceEquals(_adjacentPreviousLease, adjacentNext)
                ? null
                : _adjacentPreviousLease;
            discardedNext = ReferenceEquals(_adjacentNextLease, adjacentNext) ||
                ReferenceEquals(_adjacentNextLease, adjacentPrevious)
                ? null
                : _adjacentNextLease;

            // Fields and the dirty flag change only when a slot differs. Example: stored (A, B)
            // and new (B, A) dispose nothing but swap both slots; new (C, C) disposes A and B.
            if (!ReferenceEquals(_adjacentPreviousLease, adjacentPrevious) ||
                !ReferenceEquals(_adjacentNextLease, adjacentNext))
            {
                _adjacentPreviousLease = adjacentPrevious;
                _adjacentNextLease = adjacentNext;
                _dirty = true;
            }
        }

        discardedPrevious?.Dispose();
        // Both old slots can hold the same lease, which must then be disposed once.
        if (!ReferenceEquals(discardedNext, discardedPrevious))
        {
            discardedNext?.Dispose();
        }
    }

    /// <summary>
    /// Clears the screen to empty.
    /// Disposes all outgoing leases.
    /// </summary>
    public void Clear()
    {
        TextureLease? current;
        TextureLease? previous;
        TextureLease? adjacentPrevious;
        TextureLease? adjacentNext;
        lock (_syncLock)
        {
            // Everything is detached under the lock and disposed afterwards, so the engine is
            // already empty when lease disposal runs.
            current = _currentLease;
            previous = _previousLease;
            adjacentPrevious = _adjacentPreviousLease;
            adjacentNext = _adjacentNextLease;
            _currentLease = null;
            _previousLease = null;
            _adjacentPreviousLease = null;
            _adjacentNextLease = null;
            // Pause state, transition choice, Ken Burns directions and the particle clock are left
            // unchanged here.
            _phase = SlidePlaybackPhase.Idle;
            _elapsedSeconds = 0d;
            _currentKenBurnsElapsedSeconds = 0d;
            _currentKenBurnsProgressPerSecond = 0d;
            _currentKenBurnsRateAnchorElapsedSeconds = 0d;
            _currentKenBurnsRateAnchorProgress = 0f;
            _previousKenBurnsExitStartProgress = 0f;
            _dirty = true;
        }

        // When one object sits in several slots, DisposeDistinctLeases disposes it only once.
        DisposeDistinctLeases(previous, current, adjacentPrevious, adjacentNext);
    }

    /// <summary>
    /// Disposes each non-null lease at its first appearance and skips later repeats by reference.
    /// Example: (A, B, A, null) disposes A, then B.
    /// </summary>
    private static void DisposeDistinctLeases(params TextureLease?[] leases)
    {
        for (int i = 0; i < leases.Length; i++)
        {
            TextureLease? candidate = leases[i];
            if (candidate is null)
            {
                continue;
            }

            bool duplicate = false;
            for (int previous = 0; previous < i; previous++)
            {
                if (ReferenceEquals(leases[previous], candidate))
                {
                    duplicate = true;
                    break;
                }
            }

            if (!duplicate)
            {
                candidate.Dispose();
            }
        }
    }

    /// <summary>
    /// Advances the state machine using the elapsed wall-clock delta.
    /// Returns a <see cref="TransitionTickResult"/> describing whether rendering is needed
    /// and the next deterministic wakeup deadline.
    /// </summary>
    public TransitionTickResult Advance(TimeSpan elapsed)
    {
        ThrowIfDisposed();

        // A zero or negative delta counts as no time, so no clock is ever moved backwards.
        double deltaSeconds = elapsed > TimeSpan.Zero ? elapsed.TotalSeconds : 0d;

        TextureLease? discardedLease = null;
        try
        {
            // discardedLease is set inside the lock and disposed in finally, after the lock is
            // released, whichever way the block exits.
            lock (_syncLock)
            {
                ThrowIfDisposed();
                // Idle and paused ticks move no clock and return an infinite deadline, so no timed
                // wake-up is requested.
                if (_phase == SlidePlaybackPhase.Idle)
                {
                    bool needsRenderIdle = _dirty;
                    _dirty = false;
                    return new TransitionTickResult(SlidePlaybackPhase.Idle, needsRenderIdle, false, false, Timeout.InfiniteTimeSpan);
                }

                if (_isPaused)
                {
                    bool needsRenderPaused = _dirty;
                    _dirty = false;
                    return new TransitionTickResult(_phase, needsRenderPaused, false, false, Timeout.InfiniteTimeSpan);
                }

                // The Ken Burns clock runs in both phases, so the incoming image's camera is
                // already moving during its transition.
                if (deltaSeconds > 0d && _currentLease is not null)
                {
                    if (_phase == SlidePlaybackPhase.Transitioning || _phase == SlidePlaybackPhase.Staying)
                    {
                        _currentKenBurnsElapsedSeconds += deltaSeconds;
                    }
                }

                PostEffectFrameSettings effects = _options.PostEffects;
                if (effects.ParticleMode != ParticleEffectMode.None && deltaSeconds > 0d)
                {
                    // Example: 35,999.9 s plus a 0.2 s delta wraps to about 0.1 s.
                    _particleClockSeconds = (_particleClockSeconds + deltaSeconds) % 36_000d;
                }

                if (_phase == SlidePlaybackPhase.Transitioning)
                {
                    _elapsedSeconds += deltaSeconds;

                    // Reaching the duration ends the transition on this tick: the outgoing lease
                    // is released, the pending stay becomes active and any overshoot is dropped.
                    // Example: a 1 s transition reaching 1.2 s starts the stay at 0 s.
                    if (_elapsedSeconds >= _activeTransitionDurationSeconds)
                    {
                        discardedLease = _previousLease;
                        _previousLease = null;
                        _phase = SlidePlaybackPhase.Staying;
                        _elapsedSeconds = 0d;
                        _activeStayDurationSeconds = _pendingStayDurationSeconds;
                        _dirty = false;
                        // Requests a render and sets the fourth argument, which is true only on
                        // this completion tick, with the whole stay as the deadline.
                        return new TransitionTickResult(
                            SlidePlaybackPhase.Staying,
                            true,
                            false,
                            true,
                            TimeSpan.FromSeconds(_activeStayDurationSeconds));
                    }

                    _dirty = false;
                    // While transitioning, each tick requests a render and returns a zero
                    // deadline.
                    return new TransitionTickResult(
                        SlidePlaybackPhase.Transitioning,
                        true,
                        false,
                        false,
                        TimeSpan.Zero);
                }

                // Staying phase
                _elapsedSeconds += deltaSeconds;
                // In a stay a render is requested only when the dirty flag was set; the Ken Burns
                // clock still advances on these ticks.
                bool needsRender = _dirty;
                _dirty = false;

                // Once the stay runs out, the third argument is set and the deadline is infinite.
                // The phase stays Staying and _elapsedSeconds keeps growing until BeginTransition,
                // ShowImmediate or Clear.
                if (_elapsedSeconds >= _activeStayDurationSeconds)
                {
                    return new TransitionTickResult(
                        SlidePlaybackPhase.Staying,
                        needsRender,
                        true,
                        false,
                        Timeout.InfiniteTimeSpan);
                }

                // Example: a 5 s stay with 3.5 s elapsed gives a 1.5 s deadline.
                double remaining = Math.Max(0d, _activeStayDurationSeconds - _elapsedSeconds);
                return new TransitionTickResult(
                    SlidePlaybackPhase.Staying,
                    needsRender,
                    false,
                    false,
                    TimeSpan.FromSeconds(remaining));
            }
        }
        finally
        {
            discardedLease?.Dispose();
        }
    }

    // ------------------------------------------------------------------
    // Render frame creation
    // ------------------------------------------------------------------

    /// <summary>
    /// Creates an immutable render frame from the current engine state.
    /// </summary>
    public SlideRenderFrame CreateRenderFrame(Color4? clearColor = null)
    {
        lock (_syncLock)
        {
            // Reading everything under one lock keeps the frame's textures, progress and effect
            // values from the same moment.
            bool isTransitioning = _phase == SlidePlaybackPhase.Transitioning;
            float rawProgress = isTransitioning ? ComputeRawTransitionProgressLocked() : 1f;
            float easedProgress = isTransitioning
                ? EvaluateEasing(_activeTransitionEasingType, rawProgress)
                : 1f;
            // During a transition the seed changes 12 times per second, so 0.25 s gives 3. During
            // a stay it is fixed per image and comes from a stable hash of the texture key modulo 1024.
            float grainSeed = isTransitioning
                ? (float)Math.Floor(_elapsedSeconds * 12.0)
                : (_currentLease is null ? 0f : _currentLease.Key.Aggregate(0u, (hash, c) => hash * 31 + c) % 1024);

            KenBurnsState currentKenBurns = KenBurnsState.Identity;
            KenBurnsState previousKenBurns = KenBurnsState.Identity;
            // Ken Burns applies only in Standard2D with motion enabled; otherwise both states stay
            // Identity.
            if (_options.EnableKenBurnsMotion && _options.DisplayMode == GalleryDisplayMode.Standard2D)
            {
                float intensity = (float)_options.KenBurnsIntensity;
                if (_currentLease is not null)
                {
                    currentKenBurns = KenBurnsMotion.Compute(
                        intensity,
                        ComputeCurrentKenBurnsProgressLocked(),
                        _currentKenBurnsDirection);
                }

                if (isTransitioning && _previousLease is not null)
                {
                    // The outgoing camera finishes its path during the transition: exit start 0.8
                    // and raw progress 0.5 give 0.8 + 0.2 × 0.5 = 0.9. Raw progress is used, so
                    // easing overshoot never reaches the camera.
                    float previousProgress = _previousKenBurnsExitStartProgress +
                        (1f - _previousKenBurnsExitStartProgress) * rawProgress;
                    previousKenBurns = KenBurnsMotion.Compute(
                        intensity,
                        previousProgress,
                        _previousKenBurnsDirection);
                }
            }

            return new SlideRenderFrame
            {
                KenBurnsCurrent = currentKenBurns,
                KenBurnsPrevious = previousKenBurns,
                CurrentTexture = _currentLease,
                PreviousTexture = isTransitioning ? _previousLease : null,
                AdjacentPreviousTexture = _adjacentPreviousLease,
                AdjacentNextTexture = _adjacentNextLease,
                DisplayMode = _options.DisplayMode,
                TransitionType = _activeTransitionType,
                TransitionDescriptor = _activeTransitionDescriptor,
                TransitionProgress = easedProgress,
                RawTransitionProgress = rawProgress,
                ScaleMode = _options.ScaleMode,
                ContainBackground = _options.ContainBackground,
                StayProgress = ComputeStayProgressLocked(),
                IsTransitioning = isTransitioning,
                ClearColor = clearColor ?? new Color4(0f, 0f, 0f, 1f),
                PostEffects = _options.PostEffects with
                {
                    GrainSeed = grainSeed,
                    ParticleTimeSeconds = (float)_particleClockSeconds
                },
            };
        }
    }

    /// <summary>
    /// Evaluates the mathematical easing function used for visible transition movement.
    /// </summary>
    public static float EvaluateEasing(EasingType easing, float t)
    {
        // Input is clamped and the ends are pinned, so each curve gives exactly 0 and 1 there;
        // OutExpo alone would give 1 − 2^−10 ≈ 0.999 at 1. Unknown easing values fall back to
        // linear.
        float x = Math.Clamp(t, 0f, 1f);
        if (x <= 0f)
        {
            return 0f;
        }

        if (x >= 1f)
        {
            return 1f;
        }

        return easing switch
        {
            EasingType.Linear => x,
            EasingType.OutQuad => 1f - (1f - x) * (1f - x),
            EasingType.OutCubic => 1f - MathF.Pow(1f - x, 3f),
            EasingType.OutExpo => 1f - MathF.Pow(2f, -10f * x),
            EasingType.OutBack => EvaluateOutBack(x),
            EasingType.OutElastic => EvaluateOutElastic(x),
            _ => x
        };
    }

    /// <summary>
    /// Overshoots above 1 before settling. At x = 0.5, shifted is −0.5 and the result is 1 −
    /// 2.70158 × 0.125 + 1.70158 × 0.25 ≈ 1.088.
    /// </summary>
    private static float EvaluateOutBack(float x)
    {
        const float overshoot = 1.70158f;
        const float cubicFactor = overshoot + 1f;
        float shifted = x - 1f;
        return 1f + cubicFactor * shifted * shifted * shifted + overshoot * shifted * shifted;
    }

    /// <summary>
    /// A sine damped by 2^(−10x) that swings around 1 with shrinking amplitude; early values can
    /// exceed 1, e.g. about 1.25 at x = 0.1.
    /// </summary>
    private static float EvaluateOutElastic(float x)
    {
        const float angularStep = 2.0943952f;
        return MathF.Pow(2f, -10f * x) * MathF.Sin((x * 10f - 0.75f) * angularStep) + 1f;
    }

    // ------------------------------------------------------------------
    // Private helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// A new image always receives a fresh full-cycle Ken Burns timeline:
    /// incoming transition + stay + outgoing transition.  The direction is chosen
    /// once for this screen/image and does not change while the image remains visible.
    /// </summary>
    private void ResetCurrentKenBurnsMotionLocked(
        double incomingTransitionSeconds,
        double stayDurationSeconds,
        double outgoingTransitionEstimateSeconds)
    {
        // The anchor returns to progress 0, so each new image's camera starts its path from the
        // beginning.
        _currentKenBurnsElapsedSeconds = 0d;
        _currentKenBurnsRateAnchorElapsedSeconds = 0d;
        _currentKenBurnsRateAnchorProgress = 0f;
        _currentKenBurnsDirection = ResolveKenBurnsDirectionLocked();

        double cycleSeconds = incomingTransitionSeconds +
            stayDurationSeconds +
            outgoingTransitionEstimateSeconds;
        // A non-finite or non-positive total falls back to a 1 s cycle, keeping the rate finite.
        if (!double.IsFinite(cycleSeconds) || cycleSeconds <= 0d)
        {
            cycleSeconds = 1d;
        }

        _currentKenBurnsProgressPerSecond = 1d / cycleSeconds;
    }

    /// <summary>
    /// Preserves the visible camera position while changing only its future speed.
    /// This keeps automatic stay-duration changes smooth instead of snapping to a
    /// position implied by the previous cycle length.
    /// </summary>
    private void ReplanCurrentKenBurnsMotionLocked(double remainingDurationSeconds)
    {
        // Example: progress 0.4 with 3 s left gives (1 − 0.4) / 3 = 0.2 per second. 0.05 s is the
        // shortest span allowed, and a finished path gets rate 0, so it stays at 1.
        float currentProgress = ComputeCurrentKenBurnsProgressLocked();

        // Anchoring at the current elapsed time and progress is what keeps the camera from jumping
        // when the rate changes.
        _currentKenBurnsRateAnchorElapsedSeconds = _currentKenBurnsElapsedSeconds;
        _currentKenBurnsRateAnchorProgress = currentProgress;
        _currentKenBurnsProgressPerSecond = currentProgress >= 1f
            ? 0d
            : (1d - currentProgress) / Math.Max(0.05d, remainingDurationSeconds);
    }

    private KenBurnsMotionMode ResolveKenBurnsDirectionLocked()
    {
        // ZoomOut stays ZoomOut and Random picks zoom in or out with equal odds. Any other setting
        // gives ZoomIn.
        return _options.KenBurnsMode switch
        {
            KenBurnsMotionMode.ZoomOut => KenBurnsMotionMode.ZoomOut,
            KenBurnsMotionMode.Random => _random.Next(2) == 0
                ? KenBurnsMotionMode.ZoomIn
                : KenBurnsMotionMode.ZoomOut,
            _ => KenBurnsMotionMode.ZoomIn
        };
    }

    private float ComputeCurrentKenBurnsProgressLocked()
    {
        // Hot settings may alter the future speed, but never rewind the visible path.
        double activeElapsed = Math.Max(0d, _currentKenBurnsElapsedSeconds - _currentKenBurnsRateAnchorElapsedSeconds);
        // Clamping holds the camera at 1 once the planned cycle is over, for example while a
        // finished stay waits for the next transition.
        return (float)Math.Clamp(_currentKenBurnsRateAnchorProgress + activeElapsed * _currentKenBurnsProgressPerSecond, 0d, 1d);
    }

    private float ComputeRawTransitionProgressLocked()
    {
        // Outside a transition progress is 1. A non-positive duration also counts as finished, so
        // there is no division by zero.
        if (_phase != SlidePlaybackPhase.Transitioning)
        {
            return 1f;
        }

        if (_activeTransitionDurationSeconds <= 0d)
        {
            return 1f;
        }

        return (float)Math.Clamp(_elapsedSeconds / _activeTransitionDurationSeconds, 0d, 1d);
    }

    private float ComputeStayProgressLocked()
    {
        // Zero outside a stay, so it reads 0 during transitions and while idle.
        if (_phase != SlidePlaybackPhase.Staying || _activeStayDurationSeconds <= 0d)
        {
            return 0f;
        }

        return (float)Math.Clamp(_elapsedSeconds / _activeStayDurationSeconds, 0d, 1d);
    }

    private double SelectStayDurationLocked()
    {
        // Random mode draws uniformly between min and max, both kept within 0.05–60 s. The max is
        // clamped to at least the min, so min 8 and max 3 always give 8 s.
        if (_options.UseRandomStayDuration)
        {
            double clampedMin = Math.Clamp(_options.StayDurationMinSeconds, 0.05d, 60d);
            double clampedMax = Math.Clamp(_options.StayDurationMaxSeconds, clampedMin, 60d);

            return clampedMin + _random.NextDouble() * (clampedMax - clampedMin);
        }

        // Fixed mode uses the same range, e.g. 0 becomes 0.05 s and 90 becomes 60 s.
        return Math.Clamp(_options.StayDurationSeconds, 0.05d, 60d);
    }

    private TransitionTuningProfile ResolveTransitionProfile(TransitionType concreteType)
    {
        // A per-type profile from the options wins; a missing or null entry falls through to the
        // recommended profile for that type.
        if (_options.TransitionProfiles.TryGetValue(concreteType, out TransitionTuningProfile? profile) && profile is not null)
        {
            return profile;
        }

        // A legacy duration is passed on only when ScreenConfig recognises it as an override.
        // OutCubic counts as no easing override, so the recommended profile picks its own easing.
        double? duration = ScreenConfig.HasLegacyTransitionDurationOverride(_options.TransitionDurationSeconds)
            ? _options.TransitionDurationSeconds
            : null;
        EasingType? easing = _options.EasingType == EasingType.OutCubic
            ? null
            : _options.EasingType;
        return TransitionTuningProfile.CreateRecommended(concreteType, duration, easing);
    }

    private static double ClampTransitionDuration(double seconds)
    {
        // NaN or infinite input becomes ScreenConfig's default, which is returned unclamped;
        // finite input is clamped to 0.01–10 s.
        if (!double.IsFinite(seconds))
        {
            return ScreenConfig.DefaultTransitionDurationSeconds;
        }

        return Math.Clamp(seconds, 0.01d, 10d);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    // ------------------------------------------------------------------
    // IDisposable
    // ------------------------------------------------------------------

    /// <summary>Releases the current and previous texture leases.</summary>
    public void Dispose()
    {
        // Exchange lets only the first call proceed, and later or concurrent calls return at once.
        // The flag is set before Clear, so callers that check it throw while the leases are being
        // released.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        Clear();
    }
}
