using System.Runtime.InteropServices;

namespace SyveTor.App.Core;

/// <summary>
/// Registers hotkeys through user32. The error code is the one saved by the runtime right after
/// the last failed call.
/// </summary>
public sealed partial class Win32HotKeyBackend : IWin32HotKeyBackend
{
    public static Win32HotKeyBackend Shared { get; } = new();

    public bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk) => NativeRegisterHotKey(hWnd, id, fsModifiers, vk);

    public bool UnregisterHotKey(IntPtr hWnd, int id) => NativeUnregisterHotKey(hWnd, id);

    public int GetLastError() => Marshal.GetLastPInvokeError();

    [LibraryImport("user32.dll", EntryPoint = "RegisterHotKey", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool NativeRegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [LibraryImport("user32.dll", EntryPoint = "UnregisterHotKey", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool NativeUnregisterHotKey(IntPtr hWnd, int id);
}
