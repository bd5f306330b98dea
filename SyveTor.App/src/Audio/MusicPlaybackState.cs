/*
 * Three playback states for music: stopped, playing or paused.
 */
namespace SyveTor.App.Audio;

public enum MusicPlaybackState
{
    Stopped,
    Playing,
    Paused,
}
