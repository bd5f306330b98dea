/*
 * Shows a badge window on each monitor with its display index, friendly name and bounds size,
 * placed at an anchor computed by DisplayTopologyLayout. A static list tracks the live badges so
 * that ShowForScreens can clear the previous set before showing a new one. Each badge fades in
 * when loaded and starts its dismiss timer at the same moment. On the timer tick it fades out and
 * then closes, and OnClosed unhooks its handlers and removes the badge from the list. The
 * _isClosing flag stops CloseImmediately and the fade-out from both starting a close.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SyveTor.App.Services;
using SyveTor.Core.Display;
using WpfWindow = System.Windows.Window;
using WpfEasingMode = System.Windows.Media.Animation.EasingMode;

namespace SyveTor.App.Windows;

/// <summary>
/// Short-lived per-monitor identification badge that fades in and closes itself.
/// </summary>
public sealed partial class ScreenIdentifyOverlayWindow : WpfWindow
{
    public static readonly TimeSpan DefaultDisplayDuration = TimeSpan.FromMilliseconds(2500);

    // Static so every badge can be closed with one call.
    private static readonly List<ScreenIdentifyOverlayWindow> ActiveOverlays = new();

    /// <summary>
    /// The 180 ms fade-in always finishes within the 300 ms minimum display time, so it is never
    /// cut off by the fade-out.
    /// </summary>
    private static readonly Duration FadeInDuration = new(TimeSpan.FromMilliseconds(180));
    private static readonly Duration FadeOutDuration = new(TimeSpan.FromMilliseconds(260));

    private readonly DispatcherTimer _dismissTimer;
    /// <summary>
    /// Set before Close or the fade-out begins, so whichever closing path runs second does nothing.
    /// </summary>
    private bool _isClosing;

    public ScreenIdentifyOverlayWindow(ScreenInfo screen, TimeSpan? displayDuration = null)
    {
        ArgumentNullException.ThrowIfNull(screen);

        InitializeComponent();
        // Invariant culture keeps the index digits from being localized.
        IndexText.Text = screen.DisplayIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        NameText.Text = screen.FriendlyName;
        ResolutionText.Text = $"{screen.Bounds.Width} × {screen.Bounds.Height}";

        const double windowMarginDip = 36;
        // The badge sits 36 DIPs from the anchor edge that the layout helper computes for this
        // screen.
        var (left, top) = DisplayTopologyLayout.ComputeIdentifyBadgeAnchorDip(screen, windowMarginDip);
        Left = left;
        Top = top;

        var chosenDuration = displayDuration ?? DefaultDisplayDuration;
        // For example, a request of 100 ms becomes 300 ms, and null gives 2500 ms.
        if (chosenDuration < TimeSpan.FromMilliseconds(300))
        {
            chosenDuration = TimeSpan.FromMilliseconds(300);
        }

        // The timer is bound to this window's dispatcher, so Tick runs on the UI thread that owns
        // the static list.
        _dismissTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
        {
            Interval = chosenDuration
        };
        _dismissTimer.Tick += OnDismissTimerTick;

        Loaded += OnLoaded;
    }

    /// <summary>
    /// Shows one badge for every given screen. Dismisses any badges already on
    /// screen first, so repeated triggers never stack.
    /// </summary>
    /// <returns>The shown windows, for callers that want to track them.</returns>
    public static IReadOnlyList<ScreenIdentifyOverlayWindow> ShowForScreens(
        IReadOnlyList<ScreenInfo> screens,
        TimeSpan? displayDuration = null)
    {
        ArgumentNullException.ThrowIfNull(screens);

        CloseAllActive();

        var shown = new List<ScreenIdentifyOverlayWindow>(screens.Count);
        foreach (var screen in screens)
        {
            var window = new ScreenIdentifyOverlayWindow(screen, displayDuration);
            // Registered before Show so a CloseAllActive call that comes in while the badge is
            // showing still reaches it.
            ActiveOverlays.Add(window);
            shown.Add(window);
            window.Show();
        }

        return shown;
    }

    /// <summary>Closes every `Screen Identify` badge still on screen.</summary>
    public static void CloseAllActive()
    {
        // A snapshot is needed because each close runs OnClosed, which removes the window from
        // ActiveOverlays during the loop.
        foreach (var window in ActiveOverlays.ToArray())
        {
            try
            {
                window.CloseImmediately();
            }
            catch
            {
                // Already gone.
            }
        }

        // Clearing also drops any entries whose close threw.
        ActiveOverlays.Clear();
    }

    public void CloseImmediately()
    {
        // Stopping the timer first means a pending tick cannot start a fade-out on a window that
        // is closing.
        _dismissTimer.Stop();
        if (!_isClosing)
        {
            _isClosing = true;
            Close();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _dismissTimer.Stop();
        // Unhooking the handlers releases the window's references to its own timer and Loaded
        // callbacks.
        _dismissTimer.Tick -= OnDismissTimerTick;
        Loaded -= OnLoaded;
        ActiveOverlays.Remove(this);
        base.OnClosed(e);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var fadeIn = new DoubleAnimation(0, 1, FadeInDuration)
        {
            EasingFunction = new CubicEase { EasingMode = WpfEasingMode.EaseOut }
        };
        BadgeRoot.BeginAnimation(OpacityProperty, fadeIn);

        // The display time counts from load with the fade-in included. With the 2500 ms default
        // the badge closes at about 2760 ms, after the 260 ms fade-out.
        _dismissTimer.Start();
    }

    private void OnDismissTimerTick(object? sender, EventArgs e)
    {
        // The timer is one-shot, and it is stopped at once so it never ticks a second time.
        _dismissTimer.Stop();
        if (_isClosing)
        {
            return;
        }

        _isClosing = true;

        var fadeOut = new DoubleAnimation(1, 0, FadeOutDuration)
        {
            EasingFunction = new CubicEase { EasingMode = WpfEasingMode.EaseIn }
        };
        // The close waits until the fade-out has completed, so the badge reaches zero opacity
        // before the window disappears.
        fadeOut.Completed += (_, _) =>
        {
            try
            {
                Close();
            }
            catch
            {
                // Window may have been closed externally.
            }
        };
        BadgeRoot.BeginAnimation(OpacityProperty, fadeOut);
    }
}
