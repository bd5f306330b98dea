/*
 * Contract for a background music player: play a file with volume, mute and fade-in, pause,
 * resume, stop, adjust gain, and report when playback ends.
 */
using System;

namespace SyveTor.App.Audio;

public interface IBackgroundAudioEngine : IDisposable
{
    event EventHandler<AudioPlaybackEndedEventArgs>? PlaybackEnded;

    bool IsPlaying { get; }
    bool IsPaused { get; }

    void Play(string filePath, float volume, bool muted, double fadeInSeconds);
    void Pause();
    void Resume();
    void Stop();
    void SetOutputGain(float volume, bool muted);
}
