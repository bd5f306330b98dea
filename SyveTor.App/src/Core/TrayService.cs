using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using SyveTor.App.Services;

namespace SyveTor.App.Core
{
    /// <summary>
    /// Provides the system-tray(notification area) icon and context menu for quick access to common
    /// runtime actions. Subscribes to <see cref="AppStateManager"/> events so the displayed menu
    /// state always reflects the current application state.
    /// </summary>
    /// <remarks>
    /// This service does not own the window pipeline and does not directly manipulate windows;
    /// it only raises intent events (e.g. <see cref="PlayPauseRequested"/>) that the shell
    /// orchestrator should subscribe to and act upon. Menu strings are sourced from
    /// <see cref="LocalizationService"/> and recomputed whenever the app mode, window visibility
    /// or language changes.
    /// </remarks>
    public sealed class TrayService : IDisposable
    {
        private readonly AppStateManager _stateManager;
        private readonly LocalizationService _localization;

        private readonly Lock _stateLock = new();
        private TrayMenuState _currentMenuState;
        private TaskbarIcon? _taskbarIcon;
        private System.Drawing.Icon? _trayIcon;
        private MenuItem? _playPauseItem;
        private MenuItem? _screensaverItem;
        private MenuItem? _toggleHideItem;
        private MenuItem? _openSettingsItem;
        private MenuItem? _exportDiagnosticsItem;
        private MenuItem? _exitItem;
        /// <summary>
        /// This is an int so Interlocked.Exchange can flip it 0→1 exactly once.
        /// </summary>
        private int _disposed;
        private string? _updateAvailableVersion;

        /// <summary>
        /// Initializes a new instance of the <see cref="TrayService"/> class and subscribes to
        /// the supplied state manager for live menu updates.
        /// </summary>
        /// <param name="stateManager">The application state authority used to derive menu state.</param>
        /// <param name="localization">The localization service used for menu strings; defaults to <see cref="LocalizationService.Shared"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="stateManager"/> is <see langword="null"/>.</exception>
        public TrayService(AppStateManager stateManager, LocalizationService? localization = null)
        {
            ArgumentNullException.ThrowIfNull(stateManager);

            _stateManager = stateManager;
            _localization = localization ?? LocalizationService.Shared;
            // Computed before the subscriptions below, when no update version has been set yet, so
            // the first state never carries the update marker.
            _currentMenuState = BuildMenuState(_stateManager.Mode, _stateManager.AreWindowsHidden);

            // These subscriptions keep this instance reachable from the state manager and
            // localization service until Dispose removes them.
            _stateManager.ModeChanged += OnAppModeChanged;
            _stateManager.WindowsHiddenChanged += OnWindowsHiddenChanged;
            _localization.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// Raised whenever the computed menu state changes (either externally-driven mode/visibility
        /// updates or an explicit <see cref="RefreshMenuState"/> call). The event arguments carry
        /// the new <see cref="TrayMenuState"/>.
        /// </summary>
        public event EventHandler<TrayMenuState>? MenuStateChanged;

        /// <summary>
        /// Raised when the user selects the play/pause menu item.
        /// </summary>
        public event EventHandler? PlayPauseRequested;

        /// <summary>
        /// Raised when the user selects the start-screensaver menu item.
        /// </summary>
        public event EventHandler? StartScreensaverRequested;

        /// <summary>
        /// Raised when the user selects the hide/show-all-windows menu item.
        /// </summary>
        public event EventHandler? ToggleHideAllRequested;

        /// <summary>
        /// Raised when the user selects the open-settings menu item, or left-clicks the tray icon.
        /// </summary>
        public event EventHandler? OpenSettingsRequested;

        /// <summary>
        /// Raised when the user selects the export-diagnostics menu item.
        /// </summary>
        public event EventHandler? ExportDiagnosticsRequested;

        /// <summary>
        /// Raised when the user selects the exit menu item.
        /// </summary>
        public event EventHandler? ExitRequested;

        /// <summary>
        /// Gets a value indicating whether this instance has been disposed.
        /// </summary>
        public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

        /// <summary>
        /// Gets a value indicating whether the tray icon has been created and shown.
        /// </summary>
        public bool IsIconCreated
        {
            get
            {
                using Lock.Scope scope = _stateLock.EnterScope();
                // IsDisposed is checked as well because Dispose marks the instance disposed before
                // it clears _taskbarIcon.
                return _taskbarIcon is not null && !IsDisposed;
            }
        }

        /// <summary>
        /// Gets a snapshot of the current menu state. The value is replaced (never mutated) on
        /// each change, so the returned instance is safe to read without further synchronization.
        /// </summary>
        public TrayMenuState CurrentMenuState
        {
            get
            {
                using Lock.Scope scope = _stateLock.EnterScope();
                return _currentMenuState;
            }
        }

        /// <summary>
        /// Creates the tray icon and attaches a context menu reflecting current application state.
        /// </summary>
        /// <remarks>
        /// This is a best-effort operation — if the shell cannot create a tray icon (e.g. in
        /// restricted or headless sessions), the failure is traced and the application continues
        /// without a tray icon rather than surfacing an unhandled exception.
        /// </remarks>
        /// <exception cref="ObjectDisposedException">The instance has already been disposed.</exception>
        public void InitializeIcon()
        {
            ThrowIfDisposed();

            using (Lock.Scope scope = _stateLock.EnterScope())
            {
                // A second call while the icon exists does nothing.
                if (_taskbarIcon is not null)
                {
                    return;
                }
            }

            TrayMenuState menuState = CurrentMenuState;

            MenuItem playPauseItem = new()
            {
                Header = menuState.PlayPauseLabel,
                IsEnabled = menuState.IsPlayPauseEnabled
            };
            playPauseItem.Click += (_, _) => TriggerAction(TrayAction.PlayPause);

            MenuItem startScreensaverItem = new()
            {
                Header = menuState.StartScreensaverLabel,
                IsEnabled = menuState.IsStartScreensaverEnabled
            };
            startScreensaverItem.Click += (_, _) => TriggerAction(TrayAction.StartScreensaver);

            MenuItem toggleHideItem = new()
            {
                Header = menuState.ToggleVisibilityLabel
            };
            toggleHideItem.Click += (_, _) => TriggerAction(TrayAction.ToggleHideAll);

            MenuItem openSettingsItem = new()
            {
                Header = menuState.OpenSettingsLabel,
                FontWeight = FontWeights.SemiBold
            };
            openSettingsItem.Click += (_, _) => TriggerAction(TrayAction.OpenSettings);

            MenuItem exportDiagnosticsItem = new()
            {
                Header = menuState.ExportDiagnosticsLabel
            };
            exportDiagnosticsItem.Click += (_, _) => TriggerAction(TrayAction.ExportDiagnostics);

            MenuItem exitItem = new()
            {
                Header = menuState.ExitLabel
            };
            exitItem.Click += (_, _) => TriggerAction(TrayAction.Exit);

            ContextMenu contextMenu = new();
            contextMenu.Items.Add(playPauseItem);
            contextMenu.Items.Add(startScreensaverItem);
            contextMenu.Items.Add(toggleHideItem);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(openSettingsItem);
            contextMenu.Items.Add(exportDiagnosticsItem);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(exitItem);

            System.Drawing.Icon trayIcon = CreateTrayIcon();
            // Right-click alone opens the menu. NoLeftClickDelay fires the left-click handler at
            // once instead of waiting to rule out a double-click.
            TaskbarIcon taskbarIcon = new()
            {
                ToolTipText = menuState.Tooltip,
                Icon = trayIcon,
                ContextMenu = contextMenu,
                MenuActivation = PopupActivationMode.RightClick,
                NoLeftClickDelay = true
            };
            // A left click on the icon does the same thing as the open-settings item.
            taskbarIcon.TrayLeftMouseDown += (_, _) => TriggerAction(TrayAction.OpenSettings);

            try
            {
                // The icon is not part of any visual tree, so it has to be created explicitly.
                // Failure here means there is no tray icon, and IsIconCreated stays false.
                taskbarIcon.ForceCreate(false);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"SyveTor tray icon registration failed (shell may be unavailable): {ex.Message}");
                try
                {
                    taskbarIcon.Dispose();
                }
                catch
                {
                    // Best-effort cleanup of a partially created tray icon.
                }
                // This icon is owned only on success; on failure it is disposed together with the
                // TaskbarIcon.
                trayIcon.Dispose();
                return;
            }

            using (Lock.Scope scope = _stateLock.EnterScope())
            {
                // Dispose may have run while the icon was being built. It would then have found no
                // fields to clean up, so the new objects are disposed here instead of stored.
                if (IsDisposed)
                {
                    taskbarIcon.Dispose();
                    trayIcon.Dispose();
                    return;
                }

                _playPauseItem = playPauseItem;
                _screensaverItem = startScreensaverItem;
                _toggleHideItem = toggleHideItem;
                _openSettingsItem = openSettingsItem;
                _exportDiagnosticsItem = exportDiagnosticsItem;
                _exitItem = exitItem;
                _trayIcon = trayIcon;
                _taskbarIcon = taskbarIcon;
            }
        }

        internal static ImageSource CreateTrayIconSource()
        {
            // OnLoad decodes the PNG now, because the stream is disposed when this method returns.
            using var pngStream = new MemoryStream(CreateTrayIconPngBytes(), writable: false);
            var frame = BitmapFrame.Create(
                pngStream,
                BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad);
            // Freezing makes the image usable from threads other than the one that built it.
            frame.Freeze();
            return frame;
        }

        internal static System.Drawing.Icon CreateTrayIcon()
        {
            byte[] pngBytes = CreateTrayIconPngBytes();
            // Capacity is the 22 header bytes plus the PNG, so the stream never has to grow.
            using var iconStream = new MemoryStream(22 + pngBytes.Length);

            using (var writer = new BinaryWriter(iconStream, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                // The bytes below form an ICO file holding one PNG image: a 6-byte header
                // (reserved 0, type 1 = icon, image count 1), then one 16-byte directory entry.
                // BinaryWriter writes them little-endian as ICO expects, and the encoding argument
                // has no effect because no strings are written.
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)1);
                // Width and height must match the 32×32 bitmap rendered in CreateTrayIconPngBytes.
                // A colour count of 0 means there is no palette.
                writer.Write((byte)32);
                writer.Write((byte)32);
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((ushort)1);
                writer.Write((ushort)32);
                writer.Write((uint)pngBytes.Length);
                // The image data starts right after the header and the one directory entry, so the
                // offset is 6 + 16 = 22. This must change if more images are added.
                writer.Write((uint)22);
                writer.Write(pngBytes);
            }

            // The writer leaves the stream at its end, and the Icon constructor reads from the
            // current position, so rewind first.
            iconStream.Position = 0;
            return new System.Drawing.Icon(iconStream);
        }

        private static byte[] CreateTrayIconPngBytes()
        {
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                var frameBrush = new LinearGradientBrush(
                    Color.FromRgb(34, 106, 255),
                    Color.FromRgb(123, 63, 228),
                    new Point(0, 0),
                    new Point(1, 1));
                var framePen = new Pen(new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)), 2);
                // The 2-unit pen is centred on the edge, so the frame covers x 1..31 and y 3..29
                // and stays inside the canvas.
                context.DrawRoundedRectangle(frameBrush, framePen, new Rect(2, 4, 28, 24), 5, 5);

                var screenBrush = new SolidColorBrush(Color.FromRgb(18, 22, 36));
                context.DrawRoundedRectangle(screenBrush, pen: null, new Rect(5, 7, 22, 18), 3, 3);

                var sunBrush = new SolidColorBrush(Color.FromRgb(255, 209, 102));
                context.DrawEllipse(sunBrush, pen: null, new Point(11.5, 12.5), 2.5, 2.5);

                var mountainGeometry = new StreamGeometry();
                using (StreamGeometryContext geometry = mountainGeometry.Open())
                {
                    // The figure is closed and filled but its segments are not stroked, so the
                    // mountains have no outline. It runs from (6,24) to (26,24) along the bottom
                    // of the screen rect (5..27, 7..25).
                    geometry.BeginFigure(new Point(6, 24), isFilled: true, isClosed: true);
                    geometry.LineTo(new Point(13, 15.5), isStroked: false, isSmoothJoin: false);
                    geometry.LineTo(new Point(17.5, 19.5), isStroked: false, isSmoothJoin: false);
                    geometry.LineTo(new Point(21.5, 14), isStroked: false, isSmoothJoin: false);
                    geometry.LineTo(new Point(26, 24), isStroked: false, isSmoothJoin: false);
                }
                mountainGeometry.Freeze();

                var mountainBrush = new LinearGradientBrush(
                    Color.FromRgb(92, 222, 255),
                    Color.FromRgb(72, 146, 255),
                    new Point(0, 0),
                    new Point(0, 1));
                context.DrawGeometry(mountainBrush, pen: null, mountainGeometry);
            }

            // At 96 DPI one device-independent unit is one pixel, so the drawing coordinates above
            // are pixel positions inside the 32×32 canvas.
            var bitmap = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            using var pngStream = new MemoryStream();
            encoder.Save(pngStream);
            return pngStream.ToArray();
        }

        /// <summary>
        /// Declares (or clears, when <paramref name="version"/> is <see langword="null"/> or empty)
        /// that an application update is available. When set, the tray tooltip and the
        /// open-settings menu item mention the update, and the menu is re-applied.
        /// </summary>
        /// <param name="version">The version of the published update, or <see langword="null"/> to clear.</param>
        public void SetUpdateAvailable(string? version)
        {
            // Whitespace-only input clears the update just like null. The volatile write is paired
            // with the read in BuildMenuState, which can run on another thread.
            Volatile.Write(ref _updateAvailableVersion, string.IsNullOrWhiteSpace(version) ? null : version);
            RefreshMenuState();
        }

        /// <summary>
        /// Recomputes the menu state from the current application state and applies it to the
        /// tray icon and context menu items (marshaling onto the dispatcher when needed).
        /// </summary>
        /// <returns>The newly computed menu state.</returns>
        /// <remarks>
        /// <see cref="MenuStateChanged"/> is only raised when the recomputed state differs from
        /// the previous one, preventing unnecessary notifications on repeated identical events.
        /// </remarks>
        public TrayMenuState RefreshMenuState()
        {
            // After disposal, return the last state without recomputing or touching the menu.
            if (IsDisposed)
            {
                return CurrentMenuState;
            }

            TrayMenuState newState = BuildMenuState(_stateManager.Mode, _stateManager.AreWindowsHidden);
            bool changed;

            using (Lock.Scope scope = _stateLock.EnterScope())
            {
                // Building happens outside the lock because it calls the localization service.
                // Only the compare-and-swap is locked.
                changed = !Equals(_currentMenuState, newState);
                _currentMenuState = newState;
            }

            // Applied even when unchanged, so the items get updated after InitializeIcon stores
            // them.
            ApplyStateToVisualMenu(newState);

            if (changed)
            {
                MenuStateChanged?.Invoke(this, newState);
            }

            return newState;
        }

        /// <summary>
        /// Manually triggers the event associated with a tray action.
        /// </summary>
        /// <remarks>
        /// Useful for exercising tray behavior in tests and for programmatic activation (for
        /// example, from a global hotkey) without simulating UI interaction with the tray icon.
        /// </remarks>
        /// <param name="action">The tray action to raise.</param>
        public void TriggerAction(TrayAction action)
        {
            // No events are raised after disposal, even from menu clicks still pending on the UI
            // thread.
            if (IsDisposed)
            {
                return;
            }

            // Values not listed here are ignored.
            switch (action)
            {
                case TrayAction.PlayPause:
                    PlayPauseRequested?.Invoke(this, EventArgs.Empty);
                    break;
                case TrayAction.StartScreensaver:
                    StartScreensaverRequested?.Invoke(this, EventArgs.Empty);
                    break;
                case TrayAction.ToggleHideAll:
                    ToggleHideAllRequested?.Invoke(this, EventArgs.Empty);
                    break;
                case TrayAction.OpenSettings:
                    OpenSettingsRequested?.Invoke(this, EventArgs.Empty);
                    break;
                case TrayAction.ExportDiagnostics:
                    ExportDiagnosticsRequested?.Invoke(this, EventArgs.Empty);
                    break;
                case TrayAction.Exit:
                    ExitRequested?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        private TrayMenuState BuildMenuState(AppPlaybackMode mode, bool areWindowsHidden)
        {
            // Labels name the action the click will take: a paused app offers "Play", any other
            // mode offers "Pause".
            string playLabelKey = mode == AppPlaybackMode.Paused ? "Loc.Tray.Play" : "Loc.Tray.Pause";
            string hideLabelKey = areWindowsHidden ? "Loc.Tray.ShowAll" : "Loc.Tray.HideAll";
            string? updateVersion = Volatile.Read(ref _updateAvailableVersion);

            string tooltip = _localization.GetString("Loc.Tray.Tooltip");
            string settingsLabel = _localization.GetString("Loc.Tray.OpenSettings");
            // A pending update adds a "● " marker to the settings label and a second tooltip line.
            // The format string gets the version as argument {0}.
            if (!string.IsNullOrEmpty(updateVersion))
            {
                settingsLabel = "● " + settingsLabel;
                tooltip = tooltip + "\n● " + string.Format(
                    CultureInfo.CurrentCulture,
                    _localization.GetString("Loc.Update.TrayHint"),
                    updateVersion);
            }

            return new TrayMenuState(
                tooltip: tooltip,
                playPauseLabel: _localization.GetString(playLabelKey),
                isPlayPauseEnabled: mode != AppPlaybackMode.Screensaver,
                startScreensaverLabel: _localization.GetString("Loc.Tray.StartScreensaver"),
                isStartScreensaverEnabled: mode != AppPlaybackMode.Screensaver,
                toggleVisibilityLabel: _localization.GetString(hideLabelKey),
                openSettingsLabel: settingsLabel,
                exportDiagnosticsLabel: _localization.GetString("Loc.Tray.ExportDiagnostics"),
                exitLabel: _localization.GetString("Loc.Tray.Exit"),
                mode: mode,
                areWindowsHidden: areWindowsHidden);
        }

        private void ApplyStateToVisualMenu(TrayMenuState state)
        {
            TaskbarIcon? icon;
            using (Lock.Scope scope = _stateLock.EnterScope())
            {
                icon = _taskbarIcon;
            }

            if (icon is null)
            {
                return;
            }

            // The TaskbarIcon and menu items belong to the dispatcher thread that created them, so
            // updates from other threads are posted there.
            if (icon.Dispatcher.CheckAccess())
            {
                ApplyStateOnUiThread();
            }
            else if (!icon.Dispatcher.HasShutdownStarted && !icon.Dispatcher.HasShutdownFinished)
            {
                // BeginInvoke does not block the caller. Posts run in order, so the last queued
                // state is the one left showing.
                icon.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(ApplyStateOnUiThread));
            }

            void ApplyStateOnUiThread()
            {
                // Dispose can run between posting and running, and it clears the item fields; the
                // null checks below cover that as well.
                if (IsDisposed)
                {
                    return;
                }

                icon.ToolTipText = state.Tooltip;

                if (_playPauseItem is not null)
                {
                    _playPauseItem.Header = state.PlayPauseLabel;
                    _playPauseItem.IsEnabled = state.IsPlayPauseEnabled;
                }

                if (_screensaverItem is not null)
                {
                    _screensaverItem.Header = state.StartScreensaverLabel;
                    _screensaverItem.IsEnabled = state.IsStartScreensaverEnabled;
                }

                if (_toggleHideItem is not null)
                {
                    _toggleHideItem.Header = state.ToggleVisibilityLabel;
                }

                if (_openSettingsItem is not null)
                {
                    _openSettingsItem.Header = state.OpenSettingsLabel;
                }

                if (_exportDiagnosticsItem is not null)
                {
                    _exportDiagnosticsItem.Header = state.ExportDiagnosticsLabel;
                }

                if (_exitItem is not null)
                {
                    _exitItem.Header = state.ExitLabel;
                }
            }
        }

        private void OnAppModeChanged(object? sender, AppModeChangedEventArgs e)
        {
            RefreshMenuState();
        }

        private void OnWindowsHiddenChanged(object? sender, bool hidden)
        {
            RefreshMenuState();
        }

        private void OnLanguageChanged(object? sender, LanguageChangedEventArgs e)
        {
            RefreshMenuState();
        }

        private void ThrowIfDisposed()
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
        }

        public void Dispose()
        {
            // Only the first call gets past this point, even when calls race across threads.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Unsubscribe first so no later state event can start a refresh against a
            // half-torn-down instance.
            _stateManager.ModeChanged -= OnAppModeChanged;
            _stateManager.WindowsHiddenChanged -= OnWindowsHiddenChanged;
            _localization.LanguageChanged -= OnLanguageChanged;

            TaskbarIcon? icon;
            System.Drawing.Icon? ownedTrayIcon;
            // Fields are detached under the lock, but the icons are disposed outside it. The
            // dispatcher Invoke below would otherwise block while holding the lock that UI-thread
            // code may also need.
            using (Lock.Scope scope = _stateLock.EnterScope())
            {
                icon = _taskbarIcon;
                ownedTrayIcon = _trayIcon;
                _taskbarIcon = null;
                _trayIcon = null;
                _playPauseItem = null;
                _screensaverItem = null;
                _toggleHideItem = null;
                _openSettingsItem = null;
                _exportDiagnosticsItem = null;
                _exitItem = null;
            }

            if (icon is not null)
            {
                try
                {
                    if (icon.Dispatcher.CheckAccess())
                    {
                        icon.Dispose();
                    }
                    else if (!icon.Dispatcher.HasShutdownStarted && !icon.Dispatcher.HasShutdownFinished)
                    {
                        // Invoke is synchronous, so the TaskbarIcon is gone before the
                        // System.Drawing.Icon it displays is disposed below.
                        icon.Dispatcher.Invoke(icon.Dispose);
                    }
                    else
                    {
                        // The dispatcher is shutting down and can no longer run work, so disposing
                        // directly is the only option left.
                        icon.Dispose();
                    }
                }
                catch
                {
                    // Best-effort tray icon teardown during application shutdown.
                }
            }

            // Disposed last because the TaskbarIcon holds a reference to it.
            ownedTrayIcon?.Dispose();
        }
    }
}
