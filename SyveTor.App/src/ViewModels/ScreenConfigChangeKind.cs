/*
 * Bit flags naming which parts of a screen configuration changed; All combines four.
 */
using System;

namespace SyveTor.App.ViewModels;

[Flags]
public enum ScreenConfigChangeKind
{
    None = 0,
    Enabled = 1 << 0,
    Folders = 1 << 1,
    Playback = 1 << 2,
    Osd = 1 << 3,
    All = Enabled | Folders | Playback | Osd,
}
