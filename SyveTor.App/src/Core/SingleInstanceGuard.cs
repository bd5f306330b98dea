using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SyveTor.App.Core;

/// <summary>
/// Brings the app's window to the front when it is opened again.
/// </summary>
public static partial class SingleInstanceGuard
{
    /// <summary>
    /// Un-minimizes, shows and activates the window, then asks Windows to make it the
    /// foreground window.
    /// </summary>
    public static void RestoreAndFocusWindow(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Show();
        window.Activate();

        var handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero)
        {
            SetForegroundWindow(handle);
        }
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetForegroundWindow(IntPtr hWnd);
}
