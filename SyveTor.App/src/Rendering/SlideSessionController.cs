/*
 * Runs a per-screen photo slideshow. Load tasks pick photos from a PhotoQueue and get GPU textures
 * from a TextureCache, decoding and uploading on a cache miss. Each load publishes its lease
 * through the single _pendingPhoto slot. On the render thread, OnRenderTick takes that lease and
 * either shows it at once or starts a transition in the TransitionEngine. It then draws through
 * the renderer into the swap chain and returns how long the loop should sleep. _renderLock guards
 * the device and swap chain that UI-side calls replace while the render thread draws, and
 * _sessionCts cancels loads and prefetches on ResetDevice or Dispose.
 */
using SyveTor.Core.Media;
using SharpGen.Runtime;

namespace SyveTor.App.Rendering;

/// <summary>
/// Owns the render loop, transition engine and session token and disposes them; the device, queue,
/// cache, renderer and overlay come from the caller and are not disposed here.
/// </summary>
public sealed class SlideSessionController : IDisposable
{
    /// <summary>
    /// Wake delay used while Present reports the window occluded, so a hidden window is polled at
    /// 100 ms instead of every frame.
    /// </summary>
    private static readonly TimeSpan OccludedThrottleDelay = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Default cap on the wait between ticks while the progress bar is counting down; the
    /// ProgressBarRefreshInterval setter keeps later values at 16 ms or more.
    /// </summary>
    private static readonly TimeSpan DefaultProgressBarRefreshInterval = TimeSpan.FromMilliseconds(100);

    private readonly PhotoQueue _photoQueue;
    private readonly TextureCache _textureCache;
    private readonly ISlideRenderer _renderer;
    private readonly D2DOverlay? _overlay;
    private readonly TransitionEngine _transitionEngine;
    private readonly RenderLoop _renderLoop;
    /// <summary>
    /// Held by the render thread while it draws, and by the calls that replace or dispose _device
    /// and _swapChain, so the two never overlap.
    /// </summary>
    private readonly Lock _renderLock = new();
    private readonly string _screenLabel;

    private D3D11Device _device;
    private SwapChainTarget? _swapChain;
    private CancellationTokenSource _sessionCts;
    /// <summary>
    /// Single-slot hand-off from load tasks to the render thread: a newer photo replaces an
    /// unapplied one, and the replaced lease is disposed.
    /// </summary>
    private PendingPhoto? _pendingPhoto;
    private int _maxDecodeDimension;
    /// <summary>
    /// 1 while a background auto-advance runs. TriggerAdvanceInBackground skips new requests until
    /// that task's finally block resets it to 0.
    /// </summary>
    private int _loadInFlight;
    /// <summary>
    /// Passed to RenderFrame on every present, and accessed with Volatile because the render thread
    /// reads it while UI code may set it.
    /// </summary>
    private uint _syncInterval = 1;
    /// <summary>
    /// Flipped to 1 once with Interlocked.Exchange, so the first-frame log line is written at most
    /// once per controller.
    /// </summary>
    private int _firstFrameLogged;
    /// <summary>
    /// Kept as ticks in a long so Volatile can read and write it across the UI and render threads.
    /// </summary>
    private long _progressBarRefreshTicks = DefaultProgressBarRefreshInterval.Ticks;
    /// <summary>
    /// 0 while live and 1 after Dispose; only Dispose sets it, and only once.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Key of the last photo that was replaced by a different one; it becomes the left neighbour in
    /// display modes other than Standard2D.
    /// </summary>
    private string? _lastOutgoingPhotoKey;

    public SlideSessionController(
        D3D11Device device,
        PhotoQueue photoQueue,
        TextureCache textureCache,
        ISlideRenderer renderer,
        TransitionOptions? options = null,
        int maxDecodeDimension = SyveTor.Core.Config.Models.GlobalConfig.DefaultDecodeDimension,
        string? screenLabel = null,
        D2DOverlay? overlay = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(photoQueue);
        ArgumentNullException.ThrowIfNull(textureCache);
        ArgumentNullException.ThrowIfNull(renderer);

        _device = device;
        _photoQueue = photoQueue;
        _textureCache = textureCache;
        _renderer = renderer;
        _overlay = overlay;
        if (_overlay is not null)
        {
            // Hooks overlay drawing into the renderer. ResetDevice and Dispose unhook it only if
            // the renderer still holds this same delegate.
            _renderer.OverlayCallback = new SlideOverlayRenderCallback(_overlay.Render);
        }
        _sessionCts = new CancellationTokenSource();
        // Out-of-range decode sizes are clamped to the configured bounds rather than rejected, as
        // UpdateMaxDecodeDimension also does.
        _maxDecodeDimension = Math.Clamp(maxDecodeDimension, SyveTor.Core.Config.Models.GlobalConfig.MinAllowedDecodeDimension, SyveTor.Core.Config.Models.GlobalConfig.MaxAllowedDecodeDimension);
        _transitionEngine = new TransitionEngine(options);
        // A blank or whitespace label becomes "Default" in log lines; other labels are trimmed,
        // while the thread name below uses the untrimmed text.
        _screenLabel = string.IsNullOrWhiteSpace(screenLabel) ? "Default" : screenLabel.Trim();
        var threadName = string.IsNullOrWhiteSpace(screenLabel)
            ? "SyveTor.RenderLoop"
            : $"SyveTor.RenderLoop[{screenLabel}]";
        _renderLoop = new RenderLoop(OnRenderTick, threadName);
        // An exception that escapes the render thread is logged with the screen label and then
        // forwarded to RenderError subscribers.
        _renderLoop.UnhandledError += (_, ex) =>
        {
            Services.RuntimeLog.Error("Render", $"Screen '{_screenLabel}' render thread exception", ex);
            RenderError?.Invoke(this, ex);
        };
    }

    public event EventHandler? DeviceLost;

    public event EventHandler<Exception>? RenderError;

    public event EventHandler<PhotoMetadata>? PhotoChanged;

    public TransitionEngine TransitionEngine => _transitionEngine;

    public RenderLoop RenderLoop => _renderLoop;

    public D2DOverlay? Overlay => _overlay;

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// Read under the lock so the check cannot interleave with AttachSurface or DetachSurface
    /// replacing or disposing the swap chain.
    /// </summary>
    public bool HasAttachedSurface
    {
        get
        {
            using var _ = _renderLock.EnterScope();
            return _swapChain is not null && !_swapChain.IsDisposed;
        }
    }

    internal D3D11Device CurrentDevice
    {
        get
        {
            using var _ = _renderLock.EnterScope();
            return _device;
        }
    }

    public TimeSpan ProgressBarRefreshInterval
    {
        get => TimeSpan.FromTicks(Volatile.Read(ref _progressBarRefreshTicks));
        set
        {
            // Only a lower bound is applied: 5 ms becomes 16 ms, while 250 ms is kept as is.
            var clamped = value < TimeSpan.FromMilliseconds(16)
                ? TimeSpan.FromMilliseconds(16)
                : value;

            Volatile.Write(ref _progressBarRefreshTicks, clamped.Ticks);
        }
    }

    public uint SyncInterval
    {
        get => Volatile.Read(ref _syncInterval);
        set => Volatile.Write(ref _syncInterval, value);
    }

    /// <summary>
    /// Replaces any current swap chain, restarts the render loop and, if nothing has been shown
    /// yet, starts loading a photo. A width or height below 1 is raised to 1.
    /// </summary>
    public void AttachSurface(nint hwnd, int pixelWidth, int pixelHeight, float dpiX = 96, float dpiY = 96)
    {
        ThrowIfDisposed();

        if (hwnd == nint.Zero)
        {
            throw new ArgumentException("Window handle must be non-zero.", nameof(hwnd));
        }

        // Stops the loop and disposes the old chain before a new one is created; the lock is taken
        // afterwards for the creation.
        DetachSurface();

        using (_renderLock.EnterScope())
        {
            // Checked again inside the lock because Dispose can run between the first check and
            // taking the lock.
            ThrowIfDisposed();

            _swapChain = _device.CreateSwapChainTarget(
                hwnd,
                Math.Max(1, pixelWidth),
                Math.Max(1, pixelHeight),
                includeDepthStencil: false,
                enableD2DTarget: true,
                dpiX,
                dpiY);
            // The renderer is sized from the chain it got back rather than from the raw arguments,
            // which may have been raised to 1.
            _renderer.Resize(_swapChain.Width, _swapChain.Height, dpiX, dpiY);
            // Forces the next tick to redraw onto the new surface.
            _transitionEngine.MarkDirty();
        }

        _renderLoop.Start();
        _renderLoop.RequestFrame();

        // Idle means nothing is on screen. preferCurrentItem is true when the queue already has a
        // current item, so the first load shows that item instead of skipping past it.
        if (_transitionEngine.Phase == SlidePlaybackPhase.Idle && _photoQueue.Count > 0)
        {
            TriggerAdvanceInBackground(forward: true, immediate: true, preferCurrentItem: _photoQueue.Current is not null);
        }
    }

    /// <summary>
    /// Zero or negative sizes are ignored, as is a call with no live swap chain attached.
    /// </summary>
    public void ResizeSurface(int pixelWidth, int pixelHeight, float dpiX = 96, float dpiY = 96)
    {
        if (IsDisposed || pixelWidth <= 0 || pixelHeight <= 0)
        {
            return;
        }

        // Flags carried out of the lock, so the DeviceLost handlers and RequestFrame run after
        // _renderLock is released.
        var resized = false;
        var deviceLost = false;

        using (_renderLock.EnterScope())
        {
            if (IsDisposed || _swapChain is null || _swapChain.IsDisposed)
            {
                return;
            }

            try
            {
                // A false result from Resize skips the renderer resize and the redraw request.
                if (_swapChain.Resize(pixelWidth, pixelHeight, dpiX, dpiY))
                {
                    // Uses the chain's stored size and DPI, so the renderer matches what the chain
                    // actually holds.
                    _renderer.Resize(_swapChain.Width, _swapChain.Height, _swapChain.DpiX, _swapChain.DpiY);
                    _transitionEngine.MarkDirty();
                    resized = true;
                }
            }
            catch (Exception ex) when (D3D11Device.IsDeviceLostException(ex))
            {
                NotifyDeviceLostFromException(ex);
                deviceLost = true;
            }
        }

        if (deviceLost)
        {
            DeviceLost?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (resized)
        {
            _renderLoop.RequestFrame();
        }
    }

    /// <summary>
    /// Stops the loop, then disposes the chain under the lock, so disposal cannot overlap a
    /// RenderFrame call on the render thread. With no surface attached, only the loop is stopped.
    /// </summary>
    public void DetachSurface()
    {
        _renderLoop.Stop();

        using (_renderLock.EnterScope())
        {
            _swapChain?.Dispose();
            _swapChain = null;
        }
    }

    public void UpdateOptions(TransitionOptions options)
    {
        ThrowIfDisposed();
        _transitionEngine.UpdateOptions(options);
        // The new options may switch into or out of Standard2D, so the neighbour leases are
        // rebuilt for the new display mode.
        RefreshSpatialAdjacentLeases(options.DisplayMode, _lastOutgoingPhotoKey);
        _renderLoop.RequestFrame();
    }

    public void UpdateOsdConfig(SyveTor.Core.Config.Models.OsdConfig config)
    {
        ThrowIfDisposed();

        ArgumentNullException.ThrowIfNull(config);

        if (_overlay is null || _overlay.IsDisposed)
        {
            return;
        }

        _overlay.UpdateConfig(config);
        // Marks the engine dirty and wakes the loop, so the changed overlay is drawn even while a
        // slide is standing still.
        _transitionEngine.MarkDirty();
        _renderLoop.RequestFrame();
    }

    /// <summary>Shows a transient track title above the progress bar (e.g. when playback stops and the next file may differ).</summary>
    public void ShowMusicTrackToast(string? trackDisplayLabel, TimeSpan? displayDuration = null)
    {
        if (IsDisposed)
        {
            return;
        }

        if (_overlay is null || _overlay.IsDisposed)
        {
            return;
        }

        // The label and duration go to the overlay unchanged, including a null label.
        _overlay.SetMusicTrackToast(trackDisplayLabel, displayDuration);
        _transitionEngine.MarkDirty();
        _renderLoop.RequestFrame();
    }

    public void UpdateMaxDecodeDimension(int maxDecodeDimension)
    {
        ThrowIfDisposed();
        var clamped = Math.Clamp(maxDecodeDimension, SyveTor.Core.Config.Models.GlobalConfig.MinAllowedDecodeDimension, SyveTor.Core.Config.Models.GlobalConfig.MaxAllowedDecodeDimension);
        // Affects only later decodes; textures already cached under a file path are reused at
        // whatever size they were uploaded.
        Volatile.Write(ref _maxDecodeDimension, clamped);
    }

    /// <summary>
    /// AddFolder/Remove 后让 renderer 重新评估是否需要触发推进。
    /// </summary>
    public void NotifyQueueUpdated(bool currentPhotoRemoved = false)
    {
        if (IsDisposed)
        {
            return;
        }

        // With an empty queue there is nothing to advance to.
        if (_photoQueue.Count == 0)
        {
            return;
        }

        // The shown photo is gone, so the slideshow moves forward with a normal transition rather
        // than a cut.
        if (currentPhotoRemoved)
        {
            TriggerAdvanceInBackground(forward: true, immediate: false);
            return;
        }

        // Otherwise a load starts only when nothing is on screen, so adding folders does not
        // interrupt the current slide.
        if (_transitionEngine.Phase == SlidePlaybackPhase.Idle)
        {
            TriggerAdvanceInBackground(forward: true, immediate: true);
        }
    }

    /// <summary>
    /// 切换 OSD EXIF 贴层可见性并刷新渲染。
    /// </summary>
    public bool ToggleExifOverlay()
    {
        ThrowIfDisposed();
        if (_overlay is null || _overlay.IsDisposed)
        {
            return false;
        }

        // Returns the new visibility; false also means no usable overlay.
        var enabled = _overlay.ToggleExif();
        _transitionEngine.MarkDirty();
        _renderLoop.RequestFrame();
        return enabled;
    }

    /// <summary>
    /// 切换底部读图进度条可见性并刷新渲染。
    /// </summary>
    public bool ToggleProgressBar()
    {
        ThrowIfDisposed();
        if (_overlay is null || _overlay.IsDisposed)
        {
            return false;
        }

        var enabled = _overlay.ToggleProgressBar();
        _transitionEngine.MarkDirty();
        _renderLoop.RequestFrame();
        return enabled;
    }

    public void Pause()
    {
        ThrowIfDisposed();
        // Pauses the engine's timing and then the loop itself; Resume undoes both in the same
        // order.
        _transitionEngine.Pause();
        _renderLoop.Pause();
    }

    public void Resume()
    {
        ThrowIfDisposed();
        _transitionEngine.Resume();
        _renderLoop.Resume();
    }

    /// <summary>
    /// Manual navigation does not take _loadInFlight, so it can run alongside a background advance;
    /// whichever lease is published last wins the pending slot.
    /// </summary>
    public Task<bool> NextPhotoAsync(bool immediate = false, CancellationToken cancellationToken = default)
        => LoadAdjacentPhotoAsync(forward: true, immediate, cancellationToken);

    public Task<bool> PreviousPhotoAsync(bool immediate = false, CancellationToken cancellationToken = default)
        => LoadAdjacentPhotoAsync(forward: false, immediate, cancellationToken);

    /// <summary>
    /// Rebinds the session to a new device. It cancels the session token so loads and prefetches
    /// tied to it stop, then drops the surface, the pending photo and the engine contents, and
    /// resets the renderer and overlay onto the new device. The loop stays stopped, so
    /// AttachSurface must be called again to resume drawing.
    /// </summary>
    public void ResetDevice(D3D11Device newDevice)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(newDevice);

        // Pause state is captured before Clear so it can be reapplied at the end.
        var pausedBeforeReset = _transitionEngine.IsPaused;
        // The new token is swapped in first, so loads started after this point use it while the
        // old token is cancelled and disposed.
        var previousCts = Interlocked.Exchange(ref _sessionCts, new CancellationTokenSource());

        try
        {
            previousCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            previousCts.Dispose();
        }

        // Cleared here because the cancelled background task may not have reached its finally
        // block yet; without this, the next auto-advance would be skipped until that task ends.
        Interlocked.Exchange(ref _loadInFlight, 0);
        DetachSurface();
        // Delegate equality compares target and method, so only this overlay's Render hook is
        // removed.
        if (_overlay is not null && _renderer.OverlayCallback == (SlideOverlayRenderCallback)_overlay.Render)
        {
            _renderer.OverlayCallback = null;
        }
        // A lease published before the reset is disposed instead of being shown after it.
        DisposePendingPhoto();
        _transitionEngine.Clear();

        using (_renderLock.EnterScope())
        {
            // Written under the lock because CurrentDevice and NotifyDeviceLostFromException read
            // it from other threads.
            _device = newDevice;
        }

        _renderer.Reset(newDevice);
        if (_overlay is not null && !_overlay.IsDisposed)
        {
            _overlay.Reset(newDevice);
            // Rehooked only when the overlay is still usable.
            _renderer.OverlayCallback = _overlay.Render;
        }

        if (pausedBeforeReset)
        {
            _transitionEngine.Pause();
            _renderLoop.Pause();
        }
    }

    /// <summary>
    /// Runs on the render thread at each wake. It applies any pending photo, advances the engine by
    /// the elapsed time, draws if anything changed or is animating, and returns the next wake. For
    /// example, in Staying with particles on and a 5 s stay left, it draws and asks to wake in 33
    /// ms.
    /// </summary>
    private RenderTickOutcome OnRenderTick(RenderTickContext context)
    {
        if (IsDisposed)
        {
            return RenderTickOutcome.SleepIndefinitely();
        }

        ApplyPendingPhoto();
        var tick = _transitionEngine.Advance(context.Elapsed);

        // Stay time is used up: a background load of the next photo starts, and its lease arrives
        // through _pendingPhoto on a later tick.
        if (tick.StayExpired)
        {
            TriggerAdvanceInBackground(forward: true, immediate: false);
        }

        // The bar only moves while a timed stay is counting down; an infinite wake delay means
        // there is no timer to show.
        var renderProgressBar = _overlay is not null
            && !_overlay.IsDisposed
            && _overlay.IsProgressBarVisible
            && tick.Phase == SlidePlaybackPhase.Staying
            && !_transitionEngine.IsPaused
            && !tick.StayExpired
            && tick.NextWakeDelay != Timeout.InfiniteTimeSpan;

        // 粒子叠加：仅在 Staying 且非暂停时刷新动画。
        var particlesEnabled = _transitionEngine.Options.PostEffects.ParticleMode != SyveTor.Core.Config.Models.ParticleEffectMode.None;
        var renderParticles = particlesEnabled
            && tick.Phase == SlidePlaybackPhase.Staying
            && !_transitionEngine.IsPaused
            && !tick.StayExpired
            && tick.NextWakeDelay != Timeout.InfiniteTimeSpan;

        // 图片本体：Ken Burns 镜头运动仅用于 Standard2D 模式。
        var renderKenBurns = _transitionEngine.Options.EnableKenBurnsMotion
            && _transitionEngine.Options.DisplayMode == SyveTor.Core.Config.Models.GalleryDisplayMode.Standard2D
            && tick.Phase == SlidePlaybackPhase.Staying
            && !_transitionEngine.IsPaused
            && !tick.StayExpired
            && tick.NextWakeDelay != Timeout.InfiniteTimeSpan;

        // Unlike the other animations, the EXIF entrance keeps drawing while paused.
        var renderExifEffects = _overlay is not null
            && !_overlay.IsDisposed
            && _overlay.HasActiveExifEntrance
            && tick.Phase == SlidePlaybackPhase.Staying
            && !tick.StayExpired;

        // WasExplicitWake means a RequestFrame call woke the loop, so it draws even if the engine
        // reports nothing new.
        var shouldRender = tick.NeedsRender || context.WasExplicitWake || renderProgressBar || renderParticles || renderKenBurns || renderExifEffects;
        var presented = false;
        if (shouldRender)
        {
            PresentResult? result = null;
            using (_renderLock.EnterScope())
            {
                // Without a live surface nothing is drawn, but the tick still schedules its next
                // wake below.
                if (_swapChain is not null && !_swapChain.IsDisposed)
                {
                    var frame = _transitionEngine.CreateRenderFrame();
                    try
                    {
                        result = _renderer.RenderFrame(_swapChain, in frame, SyncInterval);
                    }
                    catch (Exception ex) when (D3D11Device.IsDeviceLostException(ex))
                    {
                        NotifyDeviceLostFromException(ex);
                        // Handled like a DeviceLost present result, so both paths share the code
                        // below.
                        result = PresentResult.DeviceLost;
                    }
                }
            }

            // After device loss the loop sleeps until it is explicitly woken again.
            if (result == PresentResult.DeviceLost)
            {
                DeviceLost?.Invoke(this, EventArgs.Empty);
                return RenderTickOutcome.SleepIndefinitely();
            }

            // While occluded, the 100 ms throttle applies regardless of the playback phase.
            if (result == PresentResult.Occluded)
            {
                return RenderTickOutcome.WaitFor(OccludedThrottleDelay);
            }

            presented = result == PresentResult.Presented;
            if (presented
                && Interlocked.Exchange(ref _firstFrameLogged, 1) == 0)
            {
                var w = _swapChain?.Width ?? 0;
                var h = _swapChain?.Height ?? 0;
                Services.RuntimeLog.Info("Render", $"Screen '{_screenLabel}': first frame presented ({w}x{h}, syncInterval={SyncInterval}).");
            }
        }

        if (tick.Phase == SlidePlaybackPhase.Transitioning)
        {
            // Transitions animate every frame, so the loop runs again without waiting.
            return RenderTickOutcome.ContinueImmediately(presented);
        }

        var exifEffectsVisible = _overlay is not null
            && !_overlay.IsDisposed
            && _overlay.HasActiveExifEntrance
            && tick.Phase == SlidePlaybackPhase.Staying
            && !tick.StayExpired;

        if (exifEffectsVisible)
        {
            // The wait is capped at 16 ms: a 2 s or infinite delay gives 16 ms, while a 10 ms
            // delay stays 10 ms.
            var maxExifWait = TimeSpan.FromMilliseconds(16);
            return RenderTickOutcome.WaitFor(
                tick.NextWakeDelay == Timeout.InfiniteTimeSpan || maxExifWait < tick.NextWakeDelay ? maxExifWait : tick.NextWakeDelay,
                presented);
        }

        if (tick.NextWakeDelay == Timeout.InfiniteTimeSpan)
        {
            return RenderTickOutcome.SleepIndefinitely(presented);
        }

        // The wait is capped at 33 ms: a 5 s stay left gives 33 ms, while a 20 ms delay stays 20
        // ms.
        if (renderKenBurns || renderParticles)
        {
            var maxParticleWait = TimeSpan.FromMilliseconds(33); // ~30 fps 节奏刷新；静止下降不抢读图进度条的帧预算
            return RenderTickOutcome.WaitFor(
                tick.NextWakeDelay < maxParticleWait ? tick.NextWakeDelay : maxParticleWait,
                presented);
        }

        if (renderProgressBar)
        {
            // The same capping with ProgressBarRefreshInterval, which is 100 ms unless changed.
            var boundedWake = ProgressBarRefreshInterval;
            return RenderTickOutcome.WaitFor(
                tick.NextWakeDelay < boundedWake ? tick.NextWakeDelay : boundedWake,
                presented);
        }

        return RenderTickOutcome.WaitFor(tick.NextWakeDelay, presented);
    }

    /// <summary>
    /// Runs on the render thread. The exchange takes ownership of the pending lease and passes it
    /// to the engine, so each published photo is applied at most once.
    /// </summary>
    private void ApplyPendingPhoto()
    {
        var pending = Interlocked.Exchange(ref _pendingPhoto, null);

        if (pending is null)
        {
            return;
        }

        // The outgoing key is kept only when it differs (ignoring case), so reloading the same
        // photo never makes it its own left neighbour.
        var outgoingKey = _transitionEngine.CurrentLease?.Key;
        if (!string.IsNullOrWhiteSpace(outgoingKey) &&
            !string.Equals(outgoingKey, pending.Lease.Key, StringComparison.OrdinalIgnoreCase))
        {
            _lastOutgoingPhotoKey = outgoingKey;
        }

        // In Idle there is nothing to transition from, so the photo is shown directly even if a
        // transition was requested.
        if (pending.Immediate || _transitionEngine.Phase == SlidePlaybackPhase.Idle)
        {
            _transitionEngine.ShowImmediate(pending.Lease);
            Services.RuntimeLog.Info("Render", $"Screen '{_screenLabel}': showing initial/immediate photo ({pending.Lease.Width}x{pending.Lease.Height}).");
        }
        else
        {
            _transitionEngine.BeginTransition(pending.Lease);
            // The frame is built only to log the chosen transition type and display mode.
            var frame = _transitionEngine.CreateRenderFrame();
            Services.RuntimeLog.Info("Render", $"Screen '{_screenLabel}': transition started ({frame.TransitionType}, displayMode={frame.DisplayMode}, duration={_transitionEngine.Options.TransitionDurationSeconds:F2}s, next={pending.Lease.Width}x{pending.Lease.Height}).");
        }

        RefreshSpatialAdjacentLeases(_transitionEngine.Options.DisplayMode, _lastOutgoingPhotoKey);
        // PhotoChanged is raised on the render thread.
        PhotoChanged?.Invoke(this, pending.Lease.Metadata);
    }

    private void RefreshSpatialAdjacentLeases(SyveTor.Core.Config.Models.GalleryDisplayMode displayMode, string? previousKey)
    {
        // Standard2D mode shows no neighbours, and a disposed cache can supply none, so both sides are
        // cleared.
        if (displayMode == SyveTor.Core.Config.Models.GalleryDisplayMode.Standard2D || _textureCache.IsDisposed)
        {
            _transitionEngine.SetAdjacentLeases(null, null);
            return;
        }

        var currentKey = _transitionEngine.CurrentLease?.Key;
        TextureLease? left = null;
        TextureLease? right = null;

        // The left neighbour is the previously shown photo, but only if it is still cached; a
        // cache miss leaves that side null instead of loading.
        if (!string.IsNullOrWhiteSpace(previousKey) &&
            !string.Equals(previousKey, currentKey, StringComparison.OrdinalIgnoreCase) &&
            _textureCache.TryAcquire(previousKey, out var previous))
        {
            left = previous;
        }

        // The right neighbour is the queue's next item, peeked without moving the queue.
        var nextKey = _photoQueue.PeekNext()?.FilePath;
        if (!string.IsNullOrWhiteSpace(nextKey) &&
            !string.Equals(nextKey, currentKey, StringComparison.OrdinalIgnoreCase) &&
            _textureCache.TryAcquire(nextKey, out var next))
        {
            right = next;
        }

        _transitionEngine.SetAdjacentLeases(left, right);
    }

    /// <summary>
    /// Starts at most one background load at a time. The stay-expired, queue-update and attach
    /// paths all pass through here, and extra calls made while one is in flight are dropped.
    /// </summary>
    private void TriggerAdvanceInBackground(bool forward, bool immediate, bool preferCurrentItem = false)
    {
        if (IsDisposed)
        {
            return;
        }

        // 后台自动推进仅允许一个在途，避免 stayExpired、滚轮和 __BackgroundTick
        // 叠加推进后丢失已 publish 的纹理租约。前后台 API 仍可显式并发请求，交由租约队列顺序消费。
        if (Interlocked.CompareExchange(ref _loadInFlight, 1, 0) != 0)
        {
            return;
        }

        // The token is captured now, so a later ResetDevice cancels this task while newer tasks
        // get the new token.
        var token = _sessionCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await LoadAdjacentPhotoCoreAsync(forward, immediate, preferCurrentItem, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (D3D11Device.IsDeviceLostException(ex) || _textureCache.IsDeviceLost)
            {
                NotifyDeviceLostFromException(ex);
                DeviceLost?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Any other failure becomes a RenderError event, so the fire-and-forget task does
                // not fault unobserved.
                RenderError?.Invoke(this, ex);
            }
            finally
            {
                Interlocked.Exchange(ref _loadInFlight, 0);
            }
        }, token);
    }

    private async Task<bool> LoadAdjacentPhotoAsync(bool forward, bool immediate, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        // Linked so that either the caller's token or a session reset cancels the load; the linked
        // source is disposed once the await completes.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _sessionCts.Token);
        return await LoadAdjacentPhotoCoreAsync(forward, immediate, preferCurrentItem: false, linkedCts.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Tries up to min(max(1, Count), 5) queue items, moving on after each failed decode: 3 photos
    /// give 3 attempts, 20 give 5, and an empty queue gives 1. Returns true once a lease is
    /// published, and false on a null item, exhausted attempts, disposal or cancellation after
    /// decode, or device loss.
    /// </summary>
    private async Task<bool> LoadAdjacentPhotoCoreAsync(
        bool forward,
        bool immediate,
        bool preferCurrentItem,
        CancellationToken cancellationToken)
    {
        if (IsDisposed)
        {
            return false;
        }

        var maxAttempts = Math.Min(Math.Max(1, _photoQueue.Count), 5);
        var attempt = 0;

        while (attempt < maxAttempts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // preferCurrentItem applies only to the first attempt, and falls back to moving when
            // the queue has no current item.
            var item = attempt == 0 && preferCurrentItem
                ? _photoQueue.Current ?? (forward ? _photoQueue.MoveNext() : _photoQueue.MovePrevious())
                : forward
                    ? _photoQueue.MoveNext()
                    : _photoQueue.MovePrevious();
            if (item is null)
            {
                return false;
            }

            // A cache hit skips decoding entirely.
            if (_textureCache.TryAcquire(item.FilePath, out var lease))
            {
                EnqueueLeaseForRenderThread(lease, immediate);
                TriggerPrefetchNext(cancellationToken);
                return true;
            }

            var decoded = await _photoQueue.AcquireDecodedAsync(item, Volatile.Read(ref _maxDecodeDimension), cancellationToken).ConfigureAwait(false);
            if (decoded is null)
            {
                // A null decode counts as a failed attempt and moves to the next item.
                attempt++;
                continue;
            }

            if (IsDisposed || cancellationToken.IsCancellationRequested)
            {
                // The decoded image is released here because it will not be uploaded.
                decoded.Dispose();
                return false;
            }

            TextureLease uploaded;
            try
            {
                uploaded = _textureCache.GetOrUpload(item.FilePath, decoded);
            }
            catch (Exception ex) when (D3D11Device.IsDeviceLostException(ex) || _textureCache.IsDeviceLost)
            {
                NotifyDeviceLostFromException(ex);
                DeviceLost?.Invoke(this, EventArgs.Empty);
                return false;
            }

            EnqueueLeaseForRenderThread(uploaded, immediate);
            TriggerPrefetchNext(cancellationToken);
            return true;
        }

        return false;
    }

    private void NotifyDeviceLostFromException(Exception ex)
    {
        // Only SharpGen errors carrying a device-lost result code are forwarded to the device;
        // other exceptions leave the device untouched.
        if (ex is SharpGenException sharp && D3D11Device.IsDeviceLostResult(sharp.ResultCode))
        {
            D3D11Device device;
            // The device is read under the lock because ResetDevice may swap it at the same time.
            using (_renderLock.EnterScope())
            {
                device = _device;
            }

            if (!device.IsDisposed)
            {
                device.NotifyDeviceLost(sharp.ResultCode);
            }
        }
    }

    /// <summary>
    /// Publishes a lease for the render thread; after Dispose, the lease is released instead.
    /// </summary>
    private void EnqueueLeaseForRenderThread(TextureLease lease, bool immediate)
    {
        if (IsDisposed)
        {
            lease.Dispose();
            return;
        }

        // Latest wins: an older unapplied lease is disposed here, since nothing else will release
        // it.
        var replaced = Interlocked.Exchange(ref _pendingPhoto, new PendingPhoto(lease, immediate));
        replaced?.Lease.Dispose();
        // Wakes the loop so ApplyPendingPhoto runs on the next tick.
        _renderLoop.RequestFrame();
    }

    private void TriggerPrefetchNext(CancellationToken cancellationToken)
    {
        // fire-and-forget 沿用同一 token——SlideSession Dispose/ResetDevice 时连带
        // 取消「正在解码/上传的预取任务」，否则每次切图都默默地在背景一口气跑 1-3000 ms
        // 的解码（大图），浪费 CPU 与显存。
        if (IsDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _photoQueue.PrefetchNextAsync(Volatile.Read(ref _maxDecodeDimension), cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // 预取失败不影响主流程。
            }
        }, cancellationToken);
    }

    private void DisposePendingPhoto()
    {
        // The exchange makes sure that only one caller disposes a given pending lease.
        var pending = Interlocked.Exchange(ref _pendingPhoto, null);

        pending?.Lease.Dispose();
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    /// <summary>
    /// Cancels loads first, then stops the loop and drops the surface, unhooks the overlay, frees
    /// the pending lease, and finally disposes the loop, engine and token. A second call returns at
    /// once.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            _sessionCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        DetachSurface();
        if (_overlay is not null && _renderer.OverlayCallback == (SlideOverlayRenderCallback)_overlay.Render)
        {
            _renderer.OverlayCallback = null;
        }
        DisposePendingPhoto();

        _renderLoop.Dispose();
        _transitionEngine.Dispose();
        _sessionCts.Dispose();
    }

    /// <summary>
    /// When Immediate is true, the photo is shown without a transition.
    /// </summary>
    private sealed record PendingPhoto(TextureLease Lease, bool Immediate);
}
