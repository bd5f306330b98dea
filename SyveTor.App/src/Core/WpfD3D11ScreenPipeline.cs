/*
 * Runs the slideshow for one screen. It builds a photo queue, renderer, overlay and session
 * controller around a device and texture cache supplied by the caller, and shows them in a window.
 * A folder watcher and a background scan keep the queue filled. Screen-bound and config changes
 * can restart that scan: under one lock the old watcher is replaced, the earlier scan is cancelled
 * and the queue may be cleared. Window and session events are forwarded to the supplied callbacks,
 * and every Apply and device-reset method does nothing once the pipeline is disposed.
 */
using SyveTor.App.Rendering;
using SyveTor.App.Windows;
using SyveTor.App.ViewModels;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using SyveTor.Core.Media;

namespace SyveTor.App.Core;

internal sealed class WpfD3D11ScreenPipeline : IScreenPipeline, IGpuRecoverableTarget
{
    private readonly TextureCache _textureCache;
    private readonly IPhotoProvider _photoProvider;
    private readonly PhotoQueue _photoQueue;
    private readonly D3D11SlideRenderer _renderer;
    private readonly D2DOverlay _overlay;
    private readonly SlideSessionController _session;
    private readonly SlideWindow _window;
    private readonly ScreenPipelineCallbacks _callbacks;
    /// <summary>
    /// Used only in Dispose, to run the window close through the caller's delegate.
    /// </summary>
    private readonly Action<Action> _uiDispatcher;
    /// <summary>
    /// Guards the watcher, its queue subscription and the scan token source, which
    /// StartFolderScanAndWatch and Dispose replace or tear down.
    /// </summary>
    private readonly Lock _scanLock = new();
    private ScreenInfo _screen;
    private ScreenConfig _screenConfig;
    /// <summary>
    /// The orientation mode and square tolerance last applied to the queue. ApplyConfigChange
    /// compares new values against these to decide whether a Playback change needs a rescan.
    /// </summary>
    private OrientationMatchMode _lastOrientationMatch;
    private double _lastSquareAspectTolerance;
    private IPhotoFolderWatcher? _watcher;
    private IDisposable? _watcherSubscription;
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// 0 while live, 1 once Dispose has started. It is set with Interlocked and read with Volatile
    /// so watcher and scan threads see it.
    /// </summary>
    private int _disposed;

    public WpfD3D11ScreenPipeline(
        ScreenInfo screen,
        ScreenConfig screenConfig,
        int maxDecodeDimension,
        D3D11Device device,
        IImageLoader imageLoader,
        TextureCache textureCache,
        IPhotoProvider photoProvider,
        ScreenPipelineCallbacks callbacks,
        Action<Action> uiDispatcher,
        Func<string, string?>? onlineAttributionLookup = null,
        bool showOnlineAttribution = true)
    {
        _screen = screen;
        _screenConfig = screenConfig;
        _textureCache = textureCache;
        _photoProvider = photoProvider;
        _callbacks = callbacks;
        _uiDispatcher = uiDispatcher;
        _lastOrientationMatch = screenConfig.OrientationMatch;
        _lastSquareAspectTolerance = screenConfig.SquareAspectTolerance;

        _photoQueue = new PhotoQueue(screenConfig.PlayOrder, imageLoader);
        _renderer = new D3D11SlideRenderer(device);
        _overlay = new D2DOverlay(device, screenConfig.Osd, imageLoader, onlineAttributionLookup, showOnlineAttribution);
        // The session gets the queue, cache, renderer and overlay, and drives the slides from
        // them; the window below is built on top of it.
        _session = new SlideSessionController(
            device,
            _photoQueue,
            textureCache,
            _renderer,
            TransitionOptions.FromScreenConfig(screenConfig),
            maxDecodeDimension,
            screen.FriendlyName,
            _overlay);
        _session.DeviceLost += OnSessionDeviceLost;
        _window = new SlideWindow(screen, _session);
        _window.DisplaySettingsChanged += OnWindowDisplaySettingsChanged;
        _window.CloseScreenRequested += OnWindowCloseScreenRequested;
        _window.PlayPauseButtonClicked += OnWindowPlayPauseButtonClicked;
        _window.ScreensaverInputDetected += OnWindowScreensaverInputDetected;
        _window.LocalShortcutTriggered += OnWindowLocalShortcutTriggered;

        // The first scan and watcher start before the window is shown. Nothing is cleared because
        // the queue is new.
        StartFolderScanAndWatch(clearExistingQueue: false);
        _window.Show();
    }

    public string ScreenKey => _screen.ScreenKey;

    public ScreenInfo Screen => _screen;

    public IScreenPlaybackTarget PlaybackTarget => _window;

    public SlideSessionController Session => _session;

    public void ApplyScreenBounds(ScreenInfo updatedScreen)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // The orientation is compared before _screen is overwritten, since afterwards the old
        // value is gone.
        bool orientationChanged = _screen.Orientation != updatedScreen.Orientation;
        _screen = updatedScreen;
        _window.ApplyPhysicalBounds(updatedScreen);
        // A rotation rebuilds the queue only in AutoMatch mode, and the new orientation and bounds
        // then feed the scan options. A size change with the same orientation only moves the
        // window.
        if (orientationChanged
            && _screenConfig.OrientationMatch == OrientationMatchMode.AutoMatch)
        {
            StartFolderScanAndWatch(clearExistingQueue: true);
        }
    }

    public void ApplyConfigChange(
        ScreenConfig updatedConfig,
        ScreenConfigChangeKind changeKind)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        _screenConfig = updatedConfig;
        // A folder change always reloads. A Playback change can also set this below, so at most
        // one rescan runs per call however many flags are set.
        bool reloadQueue = changeKind.HasFlag(ScreenConfigChangeKind.Folders);

        if (changeKind.HasFlag(ScreenConfigChangeKind.Playback))
        {
            _photoQueue.SetPlayOrder(updatedConfig.PlayOrder);
            _session.UpdateOptions(TransitionOptions.FromScreenConfig(updatedConfig));
            // Orientation mode and square tolerance feed the scan options, so a change forces a
            // reload. Tolerances within 0.0001 count as equal: going from 0.05 to 0.05005 differs
            // by 0.00005 and keeps the queue.
            if (_lastOrientationMatch != updatedConfig.OrientationMatch
                || Math.Abs(_lastSquareAspectTolerance - updatedConfig.SquareAspectTolerance) > 0.0001)
            {
                _lastOrientationMatch = updatedConfig.OrientationMatch;
                _lastSquareAspectTolerance = updatedConfig.SquareAspectTolerance;
                reloadQueue = true;
            }
        }

        if (changeKind.HasFlag(ScreenConfigChangeKind.Osd))
        {
            _session.UpdateOsdConfig(updatedConfig.Osd);
        }

        if (reloadQueue)
        {
            StartFolderScanAndWatch(clearExistingQueue: true);
        }
    }

    public void ApplyGlobalPerformance(int maxDecodeDimension)
    {
        // The session can already be disposed while this pipeline is not, so both are checked
        // before the session is touched.
        if (Volatile.Read(ref _disposed) == 0 && !_session.IsDisposed)
        {
            _session.UpdateMaxDecodeDimension(maxDecodeDimension);
        }
    }

    public void ApplyOnlineAttributionVisibility(bool show)
    {
        if (Volatile.Read(ref _disposed) == 0 && !_overlay.IsDisposed)
        {
            _overlay.SetShowOnlineAttribution(show);
        }
    }

    /// <summary>
    /// Asks the session to drop its surface. ResetForNewDevice and ReattachAfterDeviceReset below
    /// follow the same disposed checks.
    /// </summary>
    public void DetachForDeviceReset()
    {
        if (Volatile.Read(ref _disposed) == 0 && !_session.IsDisposed)
        {
            _session.DetachSurface();
        }
    }

    public void ResetForNewDevice(D3D11Device newDevice)
    {
        if (Volatile.Read(ref _disposed) == 0 && !_session.IsDisposed)
        {
            // The session is switched to the new device; the window and overlay are not given it
            // here.
            _session.ResetDevice(newDevice);
        }
    }

    public void ReattachAfterDeviceReset()
    {
        if (Volatile.Read(ref _disposed) == 0 && !_session.IsDisposed)
        {
            _window.ReattachSurface();
        }
    }

    private void StartFolderScanAndWatch(bool clearExistingQueue)
    {
        PhotoScanOptions scanOptions;
        CancellationToken token;

        // Held while the watcher and token are swapped, so Dispose and concurrent restarts (from a
        // rotation, a config change or a watcher rescan) cannot interleave.
        lock (_scanLock)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // The old watcher and scan are stopped before the queue is cleared. The earlier scan
            // then sees its cancelled token at its next batch and stops adding.
            StopWatcherLocked();
            CancelScanLocked();
            if (clearExistingQueue)
            {
                _photoQueue.Clear();
            }

            // Each scan gets its own token source, so cancelling a later restart never touches a
            // scan that is already finished.
            _scanCts = new CancellationTokenSource();
            token = _scanCts.Token;
            // Options come from the current config and screen, with the bounds passed as the
            // viewport size in pixels.
            scanOptions = PhotoScanOptions.FromScreenConfig(
                _screenConfig,
                _screen.Orientation,
                viewportWidthPixels: _screen.Bounds.Width,
                viewportHeightPixels: _screen.Bounds.Height);

            IPhotoFolderWatcher watcher = _photoProvider.CreateWatcher(scanOptions);
            watcher.ChangesDetected += OnWatcherChangesDetected;
            watcher.RescanRequested += OnWatcherRescanRequested;
            // Watcher changes reach the queue through AttachWatcher. Afterwards the session is
            // told whether the shown photo was removed, unless the pipeline was disposed in the
            // meantime.
            _watcherSubscription = _photoQueue.AttachWatcher(watcher, syncResult =>
            {
                if (Volatile.Read(ref _disposed) == 0)
                {
                    _session.NotifyQueueUpdated(syncResult.CurrentPhotoRemoved);
                }
            });
            _watcher = watcher;
            watcher.Start();
        }

        // The scan runs on the thread pool, outside the lock, and nothing awaits it. Passing the
        // token means a scan cancelled before it starts never runs.
        _ = Task.Run(
            () => RunBackgroundScanAsync(scanOptions, token),
            token);
    }

    private async Task RunBackgroundScanAsync(
        PhotoScanOptions scanOptions,
        CancellationToken cancellationToken)
    {
        try
        {
            await foreach (PhotoScanBatch batch in _photoProvider
                .ScanBatchesAsync(scanOptions, cancellationToken)
                .ConfigureAwait(false))
            {
                // Disposal and cancellation are checked once per batch, so a stopped scan can
                // still finish the batch in progress but adds nothing after it.
                if (Volatile.Read(ref _disposed) != 0 || cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (batch.Items.Count == 0)
                {
                    continue;
                }

                // The session is notified only when AddItems reports more than zero new items; a
                // batch made entirely of items already queued causes no refresh.
                if (_photoQueue.AddItems(batch.Items) > 0)
                {
                    _session.NotifyQueueUpdated(currentPhotoRemoved: false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch
        {
        }
    }

    /// <summary>
    /// Drops cached textures for removed and changed paths so a file rewritten on disk is decoded
    /// again rather than served stale. The cache comes from outside, so its own disposed state is
    /// checked too.
    /// </summary>
    private void OnWatcherChangesDetected(object? sender, PhotoLibraryChangeBatch batch)
    {
        if (Volatile.Read(ref _disposed) != 0 || _textureCache.IsDisposed)
        {
            return;
        }

        foreach (string path in batch.RemovedPaths)
        {
            _textureCache.Invalidate(path);
        }

        foreach (PhotoItem item in batch.AddedOrUpdated)
        {
            _textureCache.Invalidate(item.FilePath);
        }
    }

    /// <summary>
    /// The error itself is not inspected; any rescan request rebuilds the queue from scratch with a
    /// fresh watcher.
    /// </summary>
    private void OnWatcherRescanRequested(object? sender, Exception error)
    {
        if (Volatile.Read(ref _disposed) == 0)
        {
            StartFolderScanAndWatch(clearExistingQueue: true);
        }
    }

    /// <summary>
    /// The window handlers below only forward to the callbacks; the close request adds this
    /// screen's key so the receiver knows which screen to close.
    /// </summary>
    private void OnWindowDisplaySettingsChanged(object? sender, EventArgs e)
    {
        _callbacks.OnDisplaySettingsChanged();
    }

    private void OnWindowCloseScreenRequested(object? sender, EventArgs e)
    {
        _callbacks.OnCloseScreenRequested(ScreenKey);
    }

    private void OnWindowPlayPauseButtonClicked(object? sender, EventArgs e)
    {
        _callbacks.OnPlayPauseRequested();
    }

    private void OnWindowScreensaverInputDetected(object? sender, EventArgs e)
    {
        _callbacks.OnScreensaverInputDetected();
    }

    private void OnWindowLocalShortcutTriggered(object? sender, HotKeyAction action)
    {
        // The shortcut and device-lost callbacks are optional and are skipped when null.
        _callbacks.OnLocalShortcutTriggered?.Invoke(action);
    }

    private void OnSessionDeviceLost(object? sender, EventArgs e)
    {
        _callbacks.OnDeviceLost?.Invoke();
    }

    /// <summary>
    /// Callers must hold _scanLock. The queue subscription is disposed first so the queue stops
    /// taking changes, then the handlers are removed and the watcher is disposed.
    /// </summary>
    private void StopWatcherLocked()
    {
        _watcherSubscription?.Dispose();
        _watcherSubscription = null;

        if (_watcher != null)
        {
            _watcher.ChangesDetected -= OnWatcherChangesDetected;
            _watcher.RescanRequested -= OnWatcherRescanRequested;
            _watcher.Dispose();
            _watcher = null;
        }
    }

    private void CancelScanLocked()
    {
        if (_scanCts != null)
        {
            try
            {
                // An ObjectDisposedException from Cancel is ignored, and the source is disposed
                // and cleared either way.
                _scanCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            _scanCts.Dispose();
            _scanCts = null;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Only the first call gets past this exchange; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // StartFolderScanAndWatch rechecks _disposed under this same lock, so once this block runs
        // no new watcher or scan can start.
        lock (_scanLock)
        {
            StopWatcherLocked();
            CancelScanLocked();
        }

        _session.DeviceLost -= OnSessionDeviceLost;
        _window.DisplaySettingsChanged -= OnWindowDisplaySettingsChanged;
        _window.CloseScreenRequested -= OnWindowCloseScreenRequested;
        _window.PlayPauseButtonClicked -= OnWindowPlayPauseButtonClicked;
        _window.ScreensaverInputDetected -= OnWindowScreensaverInputDetected;
        _window.LocalShortcutTriggered -= OnWindowLocalShortcutTriggered;
        // Closing the window goes through the dispatcher delegate, and any exception from Close is
        // swallowed so the disposals below still run.
        _uiDispatcher(() =>
        {
            try
            {
                _window.Close();
            }
            catch
            {
            }
        });
        // The texture cache is not disposed here because it is passed in from outside; only the
        // objects built in the constructor are released.
        _session.Dispose();
        _overlay.Dispose();
        _renderer.Dispose();
        _photoQueue.Dispose();
    }
}
