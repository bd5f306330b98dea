/*
 * Lists hotkey actions and modifier flags for registration; flag values match Win32 RegisterHotKey
 * MOD_ bits and combine with bitwise OR.
 */
using System;

namespace SyveTor.App.Core;

public enum HotKeyAction
{
    TogglePlayPause,
    PreviousPhoto,
    NextPhoto,
    ToggleExif,
    ToggleProgressBar,
    ToggleBossKeyHide,
    Escape,
    ToggleMusicMute,
    NextMusicTrack
}

[Flags]
public enum HotKeyModifiers : uint
{
    None = 0,
    Alt = 0x0001,
    Control = 0x0002,
    Shift = 0x0004,
    Win = 0x0008,
    NoRepeat = 0x4000
}
