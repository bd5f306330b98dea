/*
 * Tests HotKeyManager without a window: the default and music binding tables, the mapping of
 * virtual keys to local actions, and a manager whose enable and rebind calls only update its
 * state. A recording backend counts every call to register or unregister, to show that nothing
 * reaches the system.
 */
using SyveTor.App.Core;
using Xunit;

namespace SyveTor.App.Tests;

/// <summary>
/// Attaching a window touches WPF's HwndSource, which does not load on Linux, so these tests stay
/// on the binding tables, the key mapping and the manager before a window is attached.
/// </summary>
public class HotKeyManagerTests
{
    [Fact]
    public void BindingTables_MapActionsToKeys()
    {
        // The default table is expected in exactly this order and these key values, and all
        // entries share the single modifier value checked on the next line.
        Assert.Equal(
            [(HotKeyAction.TogglePlayPause, 0x20u), (HotKeyAction.PreviousPhoto, 0x25u), (HotKeyAction.NextPhoto, 0x27u),
             (HotKeyAction.ToggleExif, 0x49u), (HotKeyAction.ToggleProgressBar, 0x46u), (HotKeyAction.ToggleBossKeyHide, 0x48u),
             (HotKeyAction.Escape, 0x1Bu)],
            HotKeyManager.CreateDefaultBindings().Select(b => (b.Action, b.VirtualKey)));
        Assert.All(HotKeyManager.CreateDefaultBindings(), b => Assert.Equal((HotKeyModifiers)0x4003, b.Modifiers));
        // The music bindings take the modifiers the caller passes and use them unchanged.
        Assert.Equal(
            [new HotKeyBinding(HotKeyAction.ToggleMusicMute, 0x4D, HotKeyModifiers.Shift), new HotKeyBinding(HotKeyAction.NextMusicTrack, 0x4E, HotKeyModifiers.Shift)],
            HotKeyManager.CreateMusicBindings(HotKeyModifiers.Shift));
    }

    /// <summary>
    /// 0x48, the hide key in the global table, is not a local key, while 0x09 maps to hide locally.
    /// Unmapped keys return false and the default action.
    /// </summary>
    [Theory]
    [InlineData(0x09u, true, HotKeyAction.ToggleBossKeyHide)]
    [InlineData(0x48u, false, default(HotKeyAction))]
    [InlineData(0x1Bu, true, HotKeyAction.Escape)]
    [InlineData(0x4Du, true, HotKeyAction.ToggleMusicMute)]
    [InlineData(0x41u, false, default(HotKeyAction))]
    public void TryMapVirtualKeyToLocalAction_UsesTabForHideAndKnowsMusicKeys(uint vk, bool mapped, HotKeyAction action)
    {
        Assert.Equal(mapped, HotKeyManager.TryMapVirtualKeyToLocalAction(vk, out var result));
        Assert.Equal(action, result);
    }

    [Fact]
    public void WithoutWindow_EnableAndRebindRegisterNothing()
    {
        var backend = new RecordingBackend();
        // The manager copies the list it is given: clearing the caller's list afterwards still
        // leaves two bindings.
        var callerBindings = HotKeyManager.CreateMusicBindings().ToList();
        var manager = new HotKeyManager(callerBindings, backend);
        callerBindings.Clear();
        Assert.Equal(2, manager.Bindings.Count);

        // Both calls return the number of keys registered, which is 0 without a window. Still, the
        // enabled flag and the new seven bindings are stored.
        Assert.Equal(0, manager.SetEnabled(true));
        Assert.Equal(0, manager.UpdateBindings(HotKeyManager.CreateDefaultBindings()));

        Assert.True(manager.IsEnabled);
        Assert.Equal(7, manager.Bindings.Count);
        Assert.Empty(manager.RegisteredActions);
        Assert.Empty(backend.Calls);
        bool handled = false;
        // A hot-key message is left unhandled, because no key was ever registered.
        manager.ProcessWindowMessage(0, HotKeyManager.WmHotKey, 0x4C46, 0, ref handled);
        Assert.False(handled);
    }

    /// <summary>
    /// Records the id of each register and unregister call and reports success with error 0.
    /// </summary>
    private sealed class RecordingBackend : IWin32HotKeyBackend
    {
        public List<int> Calls { get; } = [];

        public bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk)
        {
            Calls.Add(id);
            return true;
        }

        public bool UnregisterHotKey(IntPtr hWnd, int id)
        {
            Calls.Add(id);
            return true;
        }

        public int GetLastError() => 0;
    }
}
