using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using SyveTor.App.Core;
using SyveTor.App.Rendering;
using SyveTor.Core.Display;

namespace SyveTor.App.Windows;

/// <summary>
/// The borderless full-screen window of one screen. A child HWND fills it and carries the swap
/// chain of the <see cref="SlideSessionController"/>; the window turns keys, clicks and display
/// changes into the events the screen pipeline subscribes to.
/// </summary>
public sealed partial class SlideWindow : Window, IScreenPlaybackTarget
{
    private const int WmDisplayChange = 0x007E;
    private const int WmDpiChanged = 0x02E0;
    private const int WmMouseMove = 0x0200;
    private const int WmLButtonUp = 0x0202;
    private const int WmRButtonDown = 0x0204;
    private const int WmMButtonDown = 0x0207;
    private const int WmLButtonDown = 0x0201;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;

    /// <summary>
    /// In screensaver mode the pointer must move this many pixels from where it was first seen
    /// before it counts as input, so a jittering mouse does not end the screensaver.
    /// </summary>
    private const int ScreensaverMouseThresholdPixels = 8;

    private readonly SlideSessionController _session;
    private readonly SurfaceHost _surfaceHost;
    private ScreenInfo _screen;
    private HwndSource? _hwndSource;
    private volatile bool _isScreensaverMode;
    private (int X, int Y)? _screensaverMouseOrigin;
    private bool _isClickPressed;

    public SlideWindow(ScreenInfo screen, SlideSessionController session)
    {
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(session);

        _screen = screen;
        _session = session;
        _surfaceHost = new SurfaceHost(this);

        Title = screen.FriendlyName;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowInTaskbar = false;
        Background = Brushes.Black;
        Content = _surfaceHost;

        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        _surfaceHost.SizeChanged += OnSurfaceSizeChanged;
    }

    /// <summary>Raised on WM_DISPLAYCHANGE and WM_DPICHANGED.</summary>
    public event EventHandler? DisplaySettingsChanged;

    /// <summary>Raised when this screen's window is closed or <see cref="CloseScreen"/> is called.</summary>
    public event EventHandler? CloseScreenRequested;

    /// <summary>Raised by a left click on the slide outside screensaver mode.</summary>
    public event EventHandler? PlayPauseButtonClicked;

    /// <summary>Raised in screensaver mode by any key, any click or a mouse move past the threshold.</summary>
    public event EventHandler? ScreensaverInputDetected;

    /// <summary>Raised outside screensaver mode for the keys HotKeyManager maps to local actions.</summary>
    public event EventHandler<HotKeyAction>? LocalShortcutTriggered;

    public string ScreenKey => _screen.ScreenKey;

    public bool IsPaused => _session.TransitionEngine.IsPaused;

    public bool IsWindowVisible => Dispatcher.Invoke(() => IsVisible);

    public void Pause() => _session.Pause();

    public void Resume() => _session.Resume();

    public Task<bool> NextPhotoAsync(bool immediate = false, CancellationToken cancellationToken = default)
        => _session.NextPhotoAsync(immediate, cancellationToken);

    public Task<bool> PreviousPhotoAsync(bool immediate = false, CancellationToken cancellationToken = default)
        => _session.PreviousPhotoAsync(immediate, cancellationToken);

    public bool ToggleExifOverlay() => _session.ToggleExifOverlay();

    public bool ToggleProgressBar() => _session.ToggleProgressBar();

    public void SetWindowVisible(bool visible)
    {
        Dispatcher.Invoke(() =>
        {
            if (visible)
            {
                Show();
            }
            else
            {
                Hide();
            }
        });
    }

    public void SetScreensaverMode(bool active)
    {
        _isScreensaverMode = active;
        _screensaverMouseOrigin = null;
        Topmost = active;
    }

    /// <summary>
    /// The pipeline owns the window, so closing goes through it: the request is raised and the
    /// pipeline closes the window when it is disposed.
    /// </summary>
    public void CloseScreen() => CloseScreenRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Moves the window onto the screen's physical bounds (virtual-desktop pixels).
    /// </summary>
    public void ApplyPhysicalBounds(ScreenInfo screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        Dispatcher.Invoke(() =>
        {
            _screen = screen;
            MoveToScreenBounds();
        });
    }

    /// <summary>
    /// Attaches the swap chain again to the child window, after a device reset detached it.
    /// </summary>
    public void ReattachSurface()
    {
        Dispatcher.Invoke(AttachSurfaceIfReady);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (_isScreensaverMode)
        {
            e.Handled = true;
            ScreensaverInputDetected?.Invoke(this, EventArgs.Empty);
            return;
        }

        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (HotKeyManager.TryMapVirtualKeyToLocalAction((uint)KeyInterop.VirtualKeyFromKey(key), out HotKeyAction action))
        {
            e.Handled = true;
            LocalShortcutTriggered?.Invoke(this, action);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _surfaceHost.SizeChanged -= OnSurfaceSizeChanged;
        _hwndSource?.RemoveHook(WindowHook);
        _hwndSource = null;
        if (!_session.IsDisposed)
        {
            _session.DetachSurface();
        }

        base.OnClosed(e);
        CloseScreenRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _hwndSource = (HwndSource)PresentationSource.FromVisual(this);
        _hwndSource.AddHook(WindowHook);
        MoveToScreenBounds();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        AttachSurfaceIfReady();
        Activate();
    }

    private void OnSurfaceSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (TryGetSurfacePixels(out int width, out int height, out float dpiX, out float dpiY))
        {
            _session.ResizeSurface(width, height, dpiX, dpiY);
        }
    }

    private void AttachSurfaceIfReady()
    {
        if (_session.IsDisposed
            || _surfaceHost.Handle == IntPtr.Zero
            || !TryGetSurfacePixels(out int width, out int height, out float dpiX, out float dpiY))
        {
            return;
        }

        _session.AttachSurface(_surfaceHost.Handle, width, height, dpiX, dpiY);
    }

    /// <summary>
    /// The child's size in device pixels, from its layout size and the window's device transform.
    /// </summary>
    private bool TryGetSurfacePixels(out int width, out int height, out float dpiX, out float dpiY)
    {
        Matrix toDevice = _hwndSource?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        width = (int)Math.Round(_surfaceHost.ActualWidth * toDevice.M11);
        height = (int)Math.Round(_surfaceHost.ActualHeight * toDevice.M22);
        dpiX = (float)(ScreenInfo.StandardDpi * toDevice.M11);
        dpiY = (float)(ScreenInfo.StandardDpi * toDevice.M22);
        return width > 0 && height > 0;
    }

    private void MoveToScreenBounds()
    {
        if (_hwndSource is null)
        {
            return;
        }

        PixelRect bounds = _screen.Bounds;
        SetWindowPos(
            _hwndSource.Handle,
            IntPtr.Zero,
            bounds.Left,
            bounds.Top,
            bounds.Width,
            bounds.Height,
            SwpNoZOrder | SwpNoActivate);
    }

    private IntPtr WindowHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmDisplayChange || msg == WmDpiChanged)
        {
            DisplaySettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Mouse input reaches the child window, not WPF, so it is read from the child's messages.
    /// </summary>
    private void OnSurfaceMouseMessage(int msg, IntPtr lParam)
    {
        if (!_isScreensaverMode)
        {
            // A click counts only when its press also came outside screensaver mode, so the
            // release of the press that ended the screensaver does not pause the slideshow.
            if (msg == WmLButtonDown)
            {
                _isClickPressed = true;
            }
            else if (msg == WmLButtonUp && _isClickPressed)
            {
                _isClickPressed = false;
                PlayPauseButtonClicked?.Invoke(this, EventArgs.Empty);
            }

            return;
        }

        _isClickPressed = false;

        if (msg != WmMouseMove)
        {
            if (msg is WmLButtonDown or WmRButtonDown or WmMButtonDown)
            {
                ScreensaverInputDetected?.Invoke(this, EventArgs.Empty);
            }

            return;
        }

        // The client coordinates are the signed low and high words of lParam.
        int x = (short)(lParam.ToInt64() & 0xFFFF);
        int y = (short)((lParam.ToInt64() >> 16) & 0xFFFF);
        if (_screensaverMouseOrigin is not { } origin)
        {
            _screensaverMouseOrigin = (x, y);
            return;
        }

        if (Math.Abs(x - origin.X) > ScreensaverMouseThresholdPixels
            || Math.Abs(y - origin.Y) > ScreensaverMouseThresholdPixels)
        {
            ScreensaverInputDetected?.Invoke(this, EventArgs.Empty);
        }
    }

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    [LibraryImport("user32.dll", EntryPoint = "CreateWindowExW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial IntPtr CreateWindowEx(
        uint exStyle,
        string className,
        string windowName,
        uint style,
        int x,
        int y,
        int width,
        int height,
        IntPtr parent,
        IntPtr menu,
        IntPtr instance,
        IntPtr param);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DestroyWindow(IntPtr hWnd);

    /// <summary>
    /// A plain child window for the swap chain. WPF draws nothing over it.
    /// </summary>
    private sealed class SurfaceHost : HwndHost
    {
        private const uint WsChild = 0x40000000;
        private const uint WsVisible = 0x10000000;
        private const uint WsClipSiblings = 0x04000000;
        private const uint WsClipChildren = 0x02000000;
        private const uint SsNotify = 0x00000100;

        private readonly SlideWindow _owner;

        public SurfaceHost(SlideWindow owner)
        {
            _owner = owner;
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            IntPtr hwnd = CreateWindowEx(
                0,
                "Static",
                string.Empty,
                WsChild | WsVisible | WsClipSiblings | WsClipChildren | SsNotify,
                0,
                0,
                1,
                1,
                hwndParent.Handle,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero);
            if (hwnd == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    $"Creating the slide surface window failed (error {Marshal.GetLastPInvokeError()}).");
            }

            return new HandleRef(this, hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            DestroyWindow(hwnd.Handle);
        }

        protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg is WmMouseMove or WmLButtonDown or WmLButtonUp or WmRButtonDown or WmMButtonDown)
            {
                _owner.OnSurfaceMouseMessage(msg, lParam);
            }

            return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
        }
    }
}
