namespace SyveTor.App.Core;

/// <summary>
/// Carries the action and the binding of a hotkey whose WM_HOTKEY arrived.
/// </summary>
public sealed class HotKeyPressedEventArgs : EventArgs
{
    public HotKeyPressedEventArgs(HotKeyAction action, HotKeyBinding binding)
    {
        Action = action;
        Binding = binding;
    }

    public HotKeyAction Action { get; }

    public HotKeyBinding Binding { get; }
}
