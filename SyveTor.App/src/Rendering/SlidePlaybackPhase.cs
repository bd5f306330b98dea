/*
 * Phases of slide playback: idle, staying on a slide, or transitioning.
 */
namespace SyveTor.App.Rendering;

public enum SlidePlaybackPhase
{
    Idle,
    Staying,
    Transitioning,
}
