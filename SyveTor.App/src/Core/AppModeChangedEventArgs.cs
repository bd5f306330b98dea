/*
 * Event data that pairs the playback mode before a change with the mode after it; both are fixed
 * at construction.
 */
namespace SyveTor.App.Core;

public sealed class AppModeChangedEventArgs : EventArgs
{
    public AppModeChangedEventArgs(AppPlaybackMode previousMode, AppPlaybackMode currentMode)
    {
        PreviousMode = previousMode;
        CurrentMode = currentMode;
    }

    public AppPlaybackMode PreviousMode { get; }

    public AppPlaybackMode CurrentMode { get; }
}
