namespace SyveTor.App.Core;

/// <summary>
/// One global hotkey: the action it triggers, its Win32 virtual-key code and its MOD_* modifiers.
/// </summary>
public sealed record HotKeyBinding(HotKeyAction Action, uint VirtualKey, HotKeyModifiers Modifiers);
