/*
 * Tests BackgroundMusicController against a fake audio engine, with real empty track files in a
 * temporary folder and a local licence. ApplyConfig loads the music settings, and
 * SyncWithSlideshowState then starts, pauses, resumes, mutes or stops playback from the slideshow
 * state. The licence decides whether the configured screensaver behaviour is used or replaced by
 * muting.
 */
using SyveTor.App.Audio;
using SyveTor.Core.Audio;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;
using Xunit;

namespace SyveTor.App.Tests;

public sealed class MusicControllerTests : IDisposable
{
    /// <summary>
    /// A per-instance temporary folder that holds both the music folders and the licence state.
    /// Dispose deletes it after disposing the controller and the licence.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("syvetor-music-").FullName;
    private readonly FakeEngine _engine = new();
    private readonly LicenseManager _license;
    private readonly BackgroundMusicController _music;

    public MusicControllerTests()
    {
        _license = new LicenseManager(
            new StaticMachineFingerprintProvider("music-test-device"),
            NullStoreLicenseProvider.Instance,
            NullOnlineActivationClient.Instance,
            Path.Combine(_folder, "licence"));
        _music = new BackgroundMusicController(_license, _engine);
    }

    public void Dispose()
    {
        _music.Dispose();
        _license.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Each folder argument becomes a new "musicN" directory, where N is the number of folders
    /// added so far, filled with empty files. With no argument, one folder with two tracks is used.
    /// </summary>
    private BackgroundMusicConfig Config(MusicScreensaverBehavior behavior = MusicScreensaverBehavior.Mute, params string[][] folders)
    {
        // Crossfade is 3 s, so the 0 fade-in checked below shows that the first track starts
        // without a fade.
        var config = new BackgroundMusicConfig { Enabled = true, CrossfadeSeconds = 3, ScreensaverBehavior = behavior };
        foreach (var files in folders.Length == 0 ? [["a.mp3", "b.mp3"]] : folders)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_folder, "music" + config.Folders.Count)).FullName;
            foreach (var file in files)
            {
                File.WriteAllBytes(Path.Combine(folder, file), []);
            }

            config.Folders.Add(new FolderSource { Path = folder });
        }

        return config;
    }

    [Fact]
    public void Music_FollowsTheSlideshow()
    {
        _music.ApplyConfig(Config());
        // Applying the config alone does not start playback; the first sync with a playing screen
        // does.
        Assert.Equal(MusicPlaybackState.Stopped, _music.PlaybackState);

        _music.SyncWithSlideshowState(anyScreenPlaying: true, allScreensPaused: false, isScreensaverMode: false);
        Assert.Equal(MusicPlaybackState.Playing, _music.PlaybackState);
        Assert.Equal(0d, _engine.LastFadeIn);
        Assert.NotNull(_music.CurrentTrack);

        // When all screens are paused, the music pauses too, and a later sync with a playing
        // screen resumes it.
        _music.SyncWithSlideshowState(true, allScreensPaused: true, false);
        Assert.Equal(MusicPlaybackState.Paused, _music.PlaybackState);
        Assert.True(_engine.IsPaused);

        _music.SyncWithSlideshowState(true, false, false);
        Assert.Equal(MusicPlaybackState.Playing, _music.PlaybackState);

        // With no screen playing, the music stops and the current track is cleared.
        _music.SyncWithSlideshowState(anyScreenPlaying: false, false, false);
        Assert.Equal(MusicPlaybackState.Stopped, _music.PlaybackState);
        Assert.Null(_music.CurrentTrack);
    }

    [Fact]
    public void Screensaver_OnFree_MutesEvenWhenPauseIsConfigured()
    {
        _music.ApplyConfig(Config(MusicScreensaverBehavior.Pause));

        // On the free licence, the Pause behaviour is replaced by muting: playback goes on with
        // the engine muted, and leaving the screensaver unmutes it.
        _music.SyncWithSlideshowState(true, false, isScreensaverMode: true);

        Assert.Equal(MusicPlaybackState.Playing, _music.PlaybackState);
        Assert.True(_music.IsMuted);
        Assert.True(_engine.Muted);

        _music.SyncWithSlideshowState(true, false, isScreensaverMode: false);
        Assert.False(_engine.Muted);
    }

    [Fact]
    public void Screensaver_DuringTheProTrial_PausesAsConfigured()
    {
        // The trial must be started before ApplyConfig and the first sync, so the controller sees
        // Pro when it enters the screensaver.
        _license.StartProTrial();
        _music.ApplyConfig(Config(MusicScreensaverBehavior.Pause));
        _music.SyncWithSlideshowState(true, false, false);

        _music.SyncWithSlideshowState(true, false, isScreensaverMode: true);

        Assert.Equal(MusicPlaybackState.Paused, _music.PlaybackState);
        Assert.False(_engine.Muted);
    }

    [Fact]
    public void UnplayableTracks_StopPlaybackWithTheError()
    {
        // The engine fails on every Play. Both tracks are tried once each (two calls), then
        // playback stops and keeps the exception message.
        _engine.PlayError = new IOException("no device");
        _music.ApplyConfig(Config());

        _music.SyncWithSlideshowState(true, false, false);

        Assert.Equal(MusicPlaybackState.Stopped, _music.PlaybackState);
        Assert.Equal("no device", _music.LastErrorMessage);
        Assert.Equal(2, _engine.PlayCalls);
    }

    private sealed class FakeEngine : IBackgroundAudioEngine
    {
        /// <summary>
        /// The event accessors are empty, so a track never ends by itself during these tests.
        /// </summary>
        public event EventHandler<AudioPlaybackEndedEventArgs>? PlaybackEnded { add { } remove { } }

        public bool IsPlaying { get; private set; }
        public bool IsPaused { get; private set; }
        public bool Muted { get; private set; }
        /// <summary>
        /// -1 until Play runs, so a value of 0 proves that Play was called with no fade-in.
        /// </summary>
        public double LastFadeIn { get; private set; } = -1;
        public int PlayCalls { get; private set; }
        public Exception? PlayError { get; set; }

        public void Play(string filePath, float volume, bool muted, double fadeInSeconds)
        {
            PlayCalls++;
            // Throwing before the state changes leaves the fake stopped, as a failed start would.
            if (PlayError is not null) throw PlayError;
            (IsPlaying, IsPaused, Muted, LastFadeIn) = (true, false, muted, fadeInSeconds);
        }

        public void Pause() => (IsPlaying, IsPaused) = (false, true);
        public void Resume() => (IsPlaying, IsPaused) = (true, false);
        public void Stop() => (IsPlaying, IsPaused) = (false, false);
        public void SetOutputGain(float volume, bool muted) => Muted = muted;
        public void Dispose() { }
    }
}
