/*
 * Overall app playback modes: normal, paused or running as screensaver.
 */
namespace SyveTor.App.Core;

public enum AppPlaybackMode
{
    Normal,
    Paused,
    Screensaver,
}
