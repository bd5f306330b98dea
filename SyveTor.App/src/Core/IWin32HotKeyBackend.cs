/*
 * Abstracts Win32 hotkey registration, unregistration and last-error retrieval behind an
 * interface.
 */
using System;

namespace SyveTor.App.Core;

public interface IWin32HotKeyBackend
{
    bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    bool UnregisterHotKey(IntPtr hWnd, int id);
    int GetLastError();
}
