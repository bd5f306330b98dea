namespace SyveTor.App.Core;

/// <summary>
/// Holds the app-wide playback mode and the boss-key hidden flag, and fans hotkey actions out to
/// every registered screen. State is read and written under _syncLock; targets are called and
/// events raised after it is released.
/// </summary>
public sealed class AppStateManager : IDisposable
{
    private readonly Lock _syncLock = new();
    /// <summary>
    /// Keys differing only in case name one screen, as in the host's pipeline table.
    /// </summary>
    private readonly Dictionary<string, IScreenPlaybackTarget> _screens = new(StringComparer.OrdinalIgnoreCase);
    private HotKeyManager? _hotKeyManager;
    private AppPlaybackMode _mode = AppPlaybackMode.Normal;
    private bool _areWindowsHidden;
    private bool _disposed;

    public event EventHandler<AppModeChangedEventArgs>? ModeChanged;
    public event EventHandler<bool>? WindowsHiddenChanged;
    /// <summary>
    /// Escape outside screensaver mode: the host closes every fullscreen slideshow.
    /// </summary>
    public event EventHandler? CloseFullscreenRequested;
    public event EventHandler? ScreensaverExited;
    public event EventHandler? MusicToggleMuteRequested;
    public event EventHandler? MusicNextTrackRequested;

    public AppPlaybackMode Mode
    {
        get { using (_syncLock.EnterScope()) return _mode; }
    }

    public bool AreWindowsHidden
    {
        get { using (_syncLock.EnterScope()) return _areWindowsHidden; }
    }

    /// <summary>
    /// Adds or replaces the screen under its key and brings it to the current mode and visibility.
    /// </summary>
    public void RegisterScreen(IScreenPlaybackTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        AppPlaybackMode mode;
        bool hidden;
        using (_syncLock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _screens[target.ScreenKey] = target;
            mode = _mode;
            hidden = _areWindowsHidden;
        }

        if (mode == AppPlaybackMode.Paused)
        {
            target.Pause();
        }
        else if (mode == AppPlaybackMode.Screensaver)
        {
            target.SetScreensaverMode(true);
        }

        if (hidden)
        {
            target.SetWindowVisible(false);
        }
    }

    public void UnregisterScreen(string screenKey)
    {
        using (_syncLock.EnterScope())
        {
            _screens.Remove(screenKey);
        }
    }

    /// <summary>
    /// Routes the manager's hotkeys to <see cref="HandleHotKeyAsync"/>, replacing any manager
    /// attached before.
    /// </summary>
    public void AttachHotKeyManager(HotKeyManager hotKeyManager)
    {
        ArgumentNullException.ThrowIfNull(hotKeyManager);
        using (_syncLock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            if (_hotKeyManager is not null)
            {
                _hotKeyManager.HotKeyPressed -= OnHotKeyPressed;
            }

            _hotKeyManager = hotKeyManager;
            _hotKeyManager.HotKeyPressed += OnHotKeyPressed;
        }
    }

    /// <summary>
    /// Shows hidden windows, resumes paused screens and switches every screen to screensaver mode.
    /// </summary>
    public void EnterScreensaver()
    {
        AppPlaybackMode previous;
        bool wasHidden;
        IScreenPlaybackTarget[] targets;
        using (_syncLock.EnterScope())
        {
            if (_disposed || _mode == AppPlaybackMode.Screensaver)
            {
                return;
            }

            previous = _mode;
            wasHidden = _areWindowsHidden;
            _mode = AppPlaybackMode.Screensaver;
            _areWindowsHidden = false;
            targets = [.. _screens.Values];
        }

        foreach (var target in targets)
        {
            if (wasHidden)
            {
                target.SetWindowVisible(true);
            }

            if (target.IsPaused)
            {
                target.Resume();
            }

            target.SetScreensaverMode(true);
        }

        if (wasHidden)
        {
            WindowsHiddenChanged?.Invoke(this, false);
        }

        ModeChanged?.Invoke(this, new AppModeChangedEventArgs(previous, AppPlaybackMode.Screensaver));
    }

    /// <summary>
    /// Leaves screensaver mode for Normal and asks for the fullscreen windows to close. Does
    /// nothing in other modes.
    /// </summary>
    public void ExitScreensaver()
    {
        IScreenPlaybackTarget[] targets;
        using (_syncLock.EnterScope())
        {
            if (_disposed || _mode != AppPlaybackMode.Screensaver)
            {
                return;
            }

            _mode = AppPlaybackMode.Normal;
            targets = [.. _screens.Values];
        }

        foreach (var target in targets)
        {
            target.SetScreensaverMode(false);
        }

        ModeChanged?.Invoke(this, new AppModeChangedEventArgs(AppPlaybackMode.Screensaver, AppPlaybackMode.Normal));
        ScreensaverExited?.Invoke(this, EventArgs.Empty);
        CloseFullscreenRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Pauses or resumes every screen. Screensaver mode has no paused state, so it is left as is.
    /// </summary>
    public void TogglePause()
    {
        AppPlaybackMode previous;
        AppPlaybackMode current;
        IScreenPlaybackTarget[] targets;
        using (_syncLock.EnterScope())
        {
            if (_disposed || _mode == AppPlaybackMode.Screensaver)
            {
                return;
            }

            previous = _mode;
            current = previous == AppPlaybackMode.Paused ? AppPlaybackMode.Normal : AppPlaybackMode.Paused;
            _mode = current;
            targets = [.. _screens.Values];
        }

        foreach (var target in targets)
        {
            if (current == AppPlaybackMode.Paused)
            {
                target.Pause();
            }
            else
            {
                target.Resume();
            }
        }

        ModeChanged?.Invoke(this, new AppModeChangedEventArgs(previous, current));
    }

    /// <summary>
    /// Hides every screen's window, or shows them again.
    /// </summary>
    public void ToggleBossKeyHide()
    {
        bool hidden;
        IScreenPlaybackTarget[] targets;
        using (_syncLock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _areWindowsHidden = !_areWindowsHidden;
            hidden = _areWindowsHidden;
            targets = [.. _screens.Values];
        }

        foreach (var target in targets)
        {
            target.SetWindowVisible(!hidden);
        }

        WindowsHiddenChanged?.Invoke(this, hidden);
    }

    /// <summary>
    /// Runs one hotkey action. Photo steps run on all screens at once and complete together.
    /// </summary>
    public async Task HandleHotKeyAsync(HotKeyAction action)
    {
        IScreenPlaybackTarget[] targets;
        using (_syncLock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            targets = [.. _screens.Values];
        }

        switch (action)
        {
            case HotKeyAction.TogglePlayPause:
                TogglePause();
                break;
            case HotKeyAction.PreviousPhoto:
                await Task.WhenAll(targets.Select(t => t.PreviousPhotoAsync())).ConfigureAwait(false);
                break;
            case HotKeyAction.NextPhoto:
                await Task.WhenAll(targets.Select(t => t.NextPhotoAsync())).ConfigureAwait(false);
                break;
            case HotKeyAction.ToggleExif:
                foreach (var target in targets)
                {
                    target.ToggleExifOverlay();
                }
                break;
            case HotKeyAction.ToggleProgressBar:
                foreach (var target in targets)
                {
                    target.ToggleProgressBar();
                }
                break;
            case HotKeyAction.ToggleBossKeyHide:
                ToggleBossKeyHide();
                break;
            case HotKeyAction.Escape:
                if (Mode == AppPlaybackMode.Screensaver)
                {
                    ExitScreensaver();
                }
                else
                {
                    CloseFullscreenRequested?.Invoke(this, EventArgs.Empty);
                }
                break;
            case HotKeyAction.ToggleMusicMute:
                MusicToggleMuteRequested?.Invoke(this, EventArgs.Empty);
                break;
            case HotKeyAction.NextMusicTrack:
                MusicNextTrackRequested?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    private void OnHotKeyPressed(object? sender, HotKeyPressedEventArgs e)
    {
        _ = HandleHotKeyAsync(e.Action);
    }

    public void Dispose()
    {
        using (_syncLock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_hotKeyManager is not null)
            {
                _hotKeyManager.HotKeyPressed -= OnHotKeyPressed;
                _hotKeyManager = null;
            }

            _screens.Clear();
        }
    }
}
