/*
 * Plays one audio file at a time through NAudio. Play opens a decoder (NVorbis for .ogg files,
 * Media Foundation for anything else), optionally wraps it in a fade-in, then a volume stage, and
 * starts a WASAPI output, falling back to WaveOutEvent if WASAPI cannot be created. Every field is
 * read and written under _sync. Play, Stop and Dispose each bump a session counter, and each
 * device's stop callback carries the counter value it started with, so only the current session's
 * natural end or error tears down playback and raises PlaybackEnded.
 */
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NVorbis;
using System;
using System.Threading;

namespace SyveTor.App.Audio;

public sealed class NaudioPlaybackEngine : IBackgroundAudioEngine
{
    /// <summary>
    /// Buffer latency in milliseconds, passed to whichever output device is created.
    /// </summary>
    private const int OutputLatencyMs = 150;

    /// <summary>
    /// Guards all mutable state below; the stop callback takes it too, since devices raise
    /// PlaybackStopped on their own threads.
    /// </summary>
    private readonly Lock _sync = new();
    private IWavePlayer? _outputDevice;
    private IDisposable? _activeReader;
    /// <summary>
    /// Kept so SetOutputGain can change the level of the running chain without rebuilding it.
    /// </summary>
    private VolumeSampleProvider? _volumeProvider;

    private float _volume = 0.5f;
    /// <summary>
    /// Changes on every Play, Stop and Dispose; a callback whose captured value differs is from a
    /// replaced session and is ignored.
    /// </summary>
    private long _sessionId;
    private bool _muted;
    private bool _disposed;

    public event EventHandler<AudioPlaybackEndedEventArgs>? PlaybackEnded;

    public bool IsPlaying
    {
        get
        {
            using var _ = _sync.EnterScope();
            return _outputDevice?.PlaybackState == PlaybackState.Playing;
        }
    }

    public bool IsPaused
    {
        get
        {
            using var _ = _sync.EnterScope();
            return _outputDevice?.PlaybackState == PlaybackState.Paused;
        }
    }

    public void Play(string filePath, float volume, bool muted, double fadeInSeconds)
    {
        // Checked before taking the lock, so a bad path leaves the current track playing.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        long currentSession;

        using (_sync.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            StopAndDisposeCurrentLocked();

            // Captured by the stop handler below, so a later Play or Stop makes any callback from
            // this device stale.
            currentSession = ++_sessionId;

            // Out-of-range input is clamped, e.g. 1.4 becomes 1 and -0.2 becomes 0.
            _volume = Math.Clamp(volume, 0f, 1f);
            _muted = muted;

            IDisposable? reader = null;
            IWavePlayer? device = null;

            try
            {
                (ISampleProvider provider, IDisposable disposable) = OpenAudioStream(filePath);
                reader = disposable;

                // Fades of 0.05 s or less are skipped; e.g. 2.5 s calls BeginFadeIn(2500) in
                // milliseconds.
                if (fadeInSeconds > 0.05)
                {
                    var fadeIn = new FadeInOutSampleProvider(provider, true);
                    fadeIn.BeginFadeIn(fadeInSeconds * 1000.0);
                    provider = fadeIn;
                }

                // Muting sets gain to 0 rather than pausing, so the track keeps advancing.
                var volumeProvider = new VolumeSampleProvider(provider)
                {
                    Volume = _muted ? 0f : _volume,
                };

                device = CreateOutputDevice();
                device.PlaybackStopped += (_, args) => OnDevicePlaybackStopped(currentSession, args);
                device.Init(volumeProvider);
                device.Play();

                // Fields are stored only once Play succeeded; the old session was already cleared,
                // so a failure leaves the engine empty.
                _activeReader = reader;
                _volumeProvider = volumeProvider;
                _outputDevice = device;
            }
            catch
            {
                // Disposal errors during cleanup are swallowed so the original exception is the
                // one rethrown.
                try
                {
                    device?.Dispose();
                }
                catch
                {
                }

                try
                {
                    reader?.Dispose();
                }
                catch
                {
                }

                throw;
            }
        }
    }

    public void Pause()
    {
        using var _ = _sync.EnterScope();
        // Unlike Play, this silently does nothing when disposed or idle.
        if (_disposed || _outputDevice == null)
        {
            return;
        }

        // Only a playing device is paused; device exceptions are swallowed.
        if (_outputDevice.PlaybackState == PlaybackState.Playing)
        {
            try
            {
                _outputDevice.Pause();
            }
            catch
            {
            }
        }
    }

    public void Resume()
    {
        using var _ = _sync.EnterScope();
        if (_disposed || _outputDevice == null)
        {
            return;
        }

        // Only a paused device is resumed; a stopped one is left alone.
        if (_outputDevice.PlaybackState == PlaybackState.Paused)
        {
            try
            {
                _outputDevice.Play();
            }
            catch
            {
            }
        }
    }

    public void Stop()
    {
        using var _ = _sync.EnterScope();
        if (_disposed)
        {
            return;
        }

        unchecked
        {
            // Invalidates the pending callback, so a manual Stop never raises PlaybackEnded.
            _sessionId++;
        }

        StopAndDisposeCurrentLocked();
    }

    /// <summary>
    /// Has no disposed check; with no current chain only the stored fields change.
    /// </summary>
    public void SetOutputGain(float volume, bool muted)
    {
        using var _ = _sync.EnterScope();
        _volume = Math.Clamp(volume, 0f, 1f);
        _muted = muted;

        if (_volumeProvider != null)
        {
            _volumeProvider.Volume = _muted ? 0f : _volume;
        }
    }

    public void Dispose()
    {
        using var _ = _sync.EnterScope();
        if (_disposed)
        {
            return;
        }

        // Set before teardown so any stop callback that arrives later returns early.
        _disposed = true;
        unchecked
        {
            _sessionId++;
        }

        StopAndDisposeCurrentLocked();
    }

    private void OnDevicePlaybackStopped(long callbackSessionId, StoppedEventArgs args)
    {
        bool notifyCompletion = false;

        using (_sync.EnterScope())
        {
            // Ignores callbacks after Dispose or from a superseded session.
            if (_disposed || callbackSessionId != _sessionId)
            {
                return;
            }

            notifyCompletion = true;
            // Releases the finished device and reader so IsPlaying reads false before handlers
            // run.
            StopAndDisposeCurrentLocked();
        }

        // Raised after the lock is released, so threads waiting on _sync are not held up while the
        // handler runs.
        if (notifyCompletion)
        {
            // Success is true only when the device reported no exception.
            PlaybackEnded?.Invoke(this, new AudioPlaybackEndedEventArgs(args.Exception == null, args.Exception));
        }
    }

    /// <summary>
    /// Caller must hold _sync. Fields are cleared first so state is empty even if Stop or Dispose
    /// throw, and the device stops before its reader is disposed.
    /// </summary>
    private void StopAndDisposeCurrentLocked()
    {
        var device = _outputDevice;
        var reader = _activeReader;
        _outputDevice = null;
        _activeReader = null;
        _volumeProvider = null;

        if (device != null)
        {
            try
            {
                device.Stop();
            }
            catch
            {
            }

            try
            {
                device.Dispose();
            }
            catch
            {
            }
        }

        if (reader != null)
        {
            try
            {
                reader.Dispose();
            }
            catch
            {
            }
        }
    }

    private static (ISampleProvider Provider, IDisposable Disposable) OpenAudioStream(string filePath)
    {
        var extension = System.IO.Path.GetExtension(filePath);

        // Case-insensitive, so "Track.OGG" also goes to NVorbis; MP3, WAV and the rest go to Media
        // Foundation.
        if (extension.Equals(".ogg", StringComparison.OrdinalIgnoreCase))
        {
            var provider = new NVorbisSampleProvider(filePath);
            // The same object is both the sample source and what must be disposed.
            return (provider, provider);
        }
        else
        {
            var reader = new MediaFoundationReader(filePath);
            // The reader is returned separately because the sample-provider wrapper does not
            // dispose it.
            return (reader.ToSampleProvider(), reader);
        }
    }

    private static IWavePlayer CreateOutputDevice()
    {
        // Only a constructor exception triggers the fallback; failures in Init propagate out of
        // Play.
        try
        {
            return new WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, OutputLatencyMs);
        }
        catch
        {
            return new WaveOutEvent
            {
                DesiredLatency = OutputLatencyMs,
            };
        }
    }

    /// <summary>
    /// Exposes VorbisReader as a float sample provider whose format follows the stream's sample
    /// rate and channel count.
    /// </summary>
    private sealed class NVorbisSampleProvider : ISampleProvider, IDisposable
    {
        private readonly VorbisReader _reader;
        private bool _disposed;

        public NVorbisSampleProvider(string filePath)
        {
            _reader = new VorbisReader(filePath);
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // Returning 0 after disposal reads as end of stream to the output device.
            if (_disposed)
            {
                return 0;
            }

            return _reader.ReadSamples(buffer, offset, count);
        }

        public void Dispose()
        {
            // Repeated calls are no-ops, so the reader is disposed once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _reader.Dispose();
        }
    }
}
