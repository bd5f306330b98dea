// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

/// <summary>
/// Re-applies the Windows theme when a watched window is told that a system setting, the theme or
/// the accent colour changed.
/// </summary>
public static class SystemThemeWatcher
{
    private const int WmSettingChange = 0x001A;
    private const int WmDwmColorizationColorChanged = 0x0320;
    private const int WmThemeChanged = 0x031A;

    private static readonly Dictionary<Window, HwndSourceHook> Hooks = [];

    public static void Watch(Window? window, WindowBackdropType backdrop = WindowBackdropType.Mica, bool updateAccents = true)
    {
        if (window is null)
        {
            return;
        }

        if (window is FluentWindow fluentWindow)
        {
            fluentWindow.WindowBackdropType = backdrop;
        }

        if (Hooks.ContainsKey(window))
        {
            return;
        }

        HwndSourceHook hook = (nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) =>
        {
            if (msg is WmSettingChange or WmDwmColorizationColorChanged or WmThemeChanged)
            {
                ApplicationThemeManager.ApplySystemTheme(updateAccents);
            }

            return 0;
        };
        Hooks[window] = hook;
        HwndSource.FromHwnd(new WindowInteropHelper(window).EnsureHandle())?.AddHook(hook);
    }

    public static void UnWatch(Window? window)
    {
        if (window is null || !Hooks.Remove(window, out HwndSourceHook? hook))
        {
            return;
        }

        nint handle = new WindowInteropHelper(window).Handle;
        if (handle != 0)
        {
            HwndSource.FromHwnd(handle)?.RemoveHook(hook);
        }
    }
}
