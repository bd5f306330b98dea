using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using SyveTor.Core.Config.Models;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace SyveTor.App.Services;

/// <summary>
/// Owns the process-wide Light/Dark/System policy and bridges it to WPF-UI.
/// </summary>
public sealed class ThemeService
{
    /// <summary>Process-wide shared instance.</summary>
    public static ThemeService Shared => SharedInstance.Value;

    private readonly Lock _syncRoot = new();
    private readonly HashSet<Window> _watchedWindows = [];
    /// <summary>
    /// Starts at the enum's default value, so a first ApplyTheme with that same value raises no
    /// ThemeChanged.
    /// </summary>
    private AppTheme _currentTheme;

    /// <summary>Raised only after an actual change has been published to WPF or WPF-UI.</summary>
    public event EventHandler<ThemeChangedEventArgs>? ThemeChanged;

    /// <summary>Snapshot of the currently applied user theme preference.</summary>
    public AppTheme CurrentTheme
    {
        get { using var scope = _syncRoot.EnterScope(); return _currentTheme; }
    }

    /// <summary>
    /// Applies a theme with WPF-UI and publishes the result. Invalid enum values fall back to
    /// <see cref="AppTheme.System"/>. Explicitly reapplying the active theme still performs UI
    /// synchronization but raises <see cref="ThemeChanged"/> only when the theme actually changed.
    /// </summary>
    public void ApplyTheme(AppTheme theme, WindowBackdropType backdrop = WindowBackdropType.Mica)
    {
        if (!Enum.IsDefined(theme))
        {
            theme = AppTheme.System;
        }

        AppTheme previousTheme;
        Window[] windows;
        bool themeChanged;

        using (_syncRoot.EnterScope())
        {
            previousTheme = _currentTheme;
            _currentTheme = theme;
            themeChanged = previousTheme != theme;
            // Windows are snapshotted under the lock, so UI work runs outside it and attach/detach
            // during an apply cannot change the set being iterated.
            windows = _watchedWindows.ToArray();
        }

        // Runs even when the theme is unchanged, so reapplying resynchronizes WPF-UI and window
        // chrome.
        ApplyToWpfUiSafe(theme, backdrop, windows);

        if (themeChanged)
        {
            ThemeChanged?.Invoke(this, new ThemeChangedEventArgs(previousTheme, theme));
        }
    }

    /// <summary>
    /// Watches a WPF-UI FluentWindow. System also starts WPF-UI's system theme watcher.
    /// </summary>
    public void AttachWindow(Window window, WindowBackdropType backdrop = WindowBackdropType.Mica)
    {
        ArgumentNullException.ThrowIfNull(window);

        AppTheme currentTheme;
        using (_syncRoot.EnterScope())
        {
            _watchedWindows.Add(window);
            currentTheme = _currentTheme;
        }

        // Closing detaches the window, so closed windows are not kept in the watched set.
        window.Closed += OnWatchedWindowClosed;

        if (window.IsLoaded)
        {
            SyncWindowBackdropSafe(window, currentTheme, backdrop);
        }
        else
        {
            // This handler removes itself after one call. It reads CurrentTheme at load time, so a
            // theme change between attach and load is not lost.
            RoutedEventHandler? onLoaded = null;
            onLoaded = (_, _) =>
            {
                window.Loaded -= onLoaded;
                SyncWindowBackdropSafe(window, CurrentTheme, backdrop);
            };
            window.Loaded += onLoaded;
        }
    }

    /// <summary>Stops watching a window and stops WPF-UI's system theme watcher for it.</summary>
    public void DetachWindow(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        using (_syncRoot.EnterScope())
        {
            _watchedWindows.Remove(window);
        }

        // Unsubscribing a handler that is not attached is harmless, so a detach from the Closed
        // handler after a manual detach is fine.
        window.Closed -= OnWatchedWindowClosed;
        UnwatchWindowSafe(window);
    }

    /// <summary>Resolves the concrete WPF-UI light/dark theme for the chosen preference.</summary>
    public static ApplicationTheme ResolveWpfUiTheme(AppTheme theme) => theme switch
    {
        AppTheme.Light => ApplicationTheme.Light,
        AppTheme.Dark => ApplicationTheme.Dark,
        _ => ResolveSystemThemeSafe()
    };

    private void OnWatchedWindowClosed(object? sender, EventArgs e)
    {
        if (sender is Window window)
        {
            DetachWindow(window);
        }
    }

    private static ApplicationTheme ResolveSystemThemeSafe()
    {
        // High-contrast system themes map to WPF-UI's high-contrast theme; any other or
        // unreadable system theme resolves to Dark.
        try
        {
            var systemTheme = ApplicationThemeManager.GetSystemTheme();
            return systemTheme switch
            {
                SystemTheme.Light => ApplicationTheme.Light,
                SystemTheme.Dark => ApplicationTheme.Dark,
                SystemTheme.HCBlack or SystemTheme.HC1 or SystemTheme.HC2 => ApplicationTheme.HighContrast,
                _ => ApplicationTheme.Dark
            };
        }
        catch
        {
            return ApplicationTheme.Dark;
        }
    }

    private static void ApplyToWpfUiSafe(AppTheme theme, WindowBackdropType backdrop, Window[] windows)
    {
        // WPF-UI container controls require a started WPF application/resource environment.
        // Pure service/unit-test callers without an application therefore remain no-ops.
        if (Application.Current is null)
        {
            return;
        }

        try
        {
            if (theme == AppTheme.System)
            {
                ApplicationThemeManager.ApplySystemTheme(updateAccent: true);
            }
            else
            {
                ApplicationThemeManager.Apply(ResolveWpfUiTheme(theme), backdrop, updateAccent: true);
            }

            ApplicationAccentColorManager.ApplySystemAccent();
        }
        catch
        {
            // Non-UI/test applications may not expose WPF-UI resources; the service remains usable.
        }

        foreach (var window in windows)
        {
            SyncWindowBackdropSafe(window, theme, backdrop);
        }
    }

    private static void SyncWindowBackdropSafe(Window window, AppTheme theme, WindowBackdropType backdrop)
    {
        if (Application.Current is null)
        {
            return;
        }

        try
        {
            if (theme == AppTheme.System)
            {
                // System hands the window to WPF-UI's watcher so it tracks OS theme changes.
                SystemThemeWatcher.Watch(window, backdrop, true);
            }
            else
            {
                // Explicit themes unwatch first, so a later OS theme change cannot override the
                // chosen theme.
                SystemThemeWatcher.UnWatch(window);
                if (window is FluentWindow fluentWindow)
                {
                    // Only a FluentWindow gets the backdrop; other windows are just unwatched.
                    fluentWindow.WindowBackdropType = backdrop;
                }
            }
        }
        catch
        {
            // Chrome synchronization is a best-effort projection of already-applied theme state.
        }
    }

    private static void UnwatchWindowSafe(Window window)
    {
        try
        {
            SystemThemeWatcher.UnWatch(window);
        }
        catch
        {
            // Window may already be drained by WPF-UI; detach remains idempotent for callers.
        }
    }

    private static readonly Lazy<ThemeService> SharedInstance = new(() => new ThemeService());
}
