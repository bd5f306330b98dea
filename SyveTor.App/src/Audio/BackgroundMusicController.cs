/*
 * Drives background music for a slideshow. It keeps a private copy of the music settings, scans
 * the enabled folders into a playlist queue, and starts, pauses, resumes or stops an audio engine
 * to follow both user commands and the slideshow's state. Each public method that changes state
 * does its work under one lock and collects any track or state change in local ref variables. It
 * raises TrackChanged and StateChanged only after releasing the lock. The license manager is asked
 * at each decision for play order, crossfade, screensaver behaviour and scan scope. Engine end
 * callbacks advance the queue, and a run of failures stops playback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SyveTor.Core.Audio;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;

namespace SyveTor.App.Audio;

public sealed class BackgroundMusicController : IDisposable
{
    /// <summary>
    /// Limits both the running count of failed plays before playback stops and the number of paths
    /// tried in one PlaySpecificOrSkipLocked call.
    /// </summary>
    public const int MaxConsecutiveFailures = 5;
    private readonly IBackgroundAudioEngine _engine;
    private readonly AudioFolderScanner _scanner;
    private readonly MusicPlaylistQueue _queue;
    private readonly LicenseManager _licenseManager;
    /// <summary>
    /// Turns a track path into the AudioTrack reported to listeners; it is called only after the
    /// engine has accepted that path.
    /// </summary>
    private readonly Func<string, AudioTrack> _metadataReader;
    /// <summary>
    /// Guards every mutable field below; engine and queue calls are also made while holding it.
    /// </summary>
    private readonly Lock _sync = new();

    private BackgroundMusicConfig _config = new();
    private MusicPlaybackState _playbackState = MusicPlaybackState.Stopped;
    private AudioTrack? _currentTrack;
    /// <summary>
    /// Starts as an empty result so LastScanResult has a value before the first scan.
    /// </summary>
    private AudioScanResult _lastScanResult = new([], 0, 0);
    /// <summary>
    /// Empty means the next EnsureScannedLocked call scans. BuildScanSignature always contains a
    /// '|', so its result never matches the empty string.
    /// </summary>
    private string _lastScanSignature = string.Empty;
    /// <summary>
    /// Message from the latest failed play or engine error; a successful play clears it.
    /// </summary>
    private string? _lastErrorMessage;
    /// <summary>
    /// Failures in a row across tracks. It is reset on success, on a user skip, and when
    /// reconciling from Stopped.
    /// </summary>
    private int _consecutiveFailures;

    /// <summary>
    /// Last slideshow state passed to SyncWithSlideshowState; ReconcilePlaybackLocked reads these
    /// flags to decide whether music should run.
    /// </summary>
    private bool _anyScreenPlaying;
    private bool _allScreensPaused;
    private bool _isScreensaverMode;
    /// <summary>
    /// Set by a user pause so that later slideshow syncs keep the music paused. It is cleared by
    /// play, skip or stop, and when no screen is playing.
    /// </summary>
    private bool _manualPauseOverride;
    private bool _disposed;

    /// <summary>
    /// Raised outside the lock, at most once per call. The argument is null when playback stops and
    /// the current track is cleared.
    /// </summary>
    public event EventHandler<AudioTrack?>? TrackChanged;
    public event EventHandler<MusicPlaybackState>? StateChanged;

    public MusicPlaybackState PlaybackState
    {
        get { lock (_sync) return _playbackState; }
    }

    public AudioTrack? CurrentTrack
    {
        get { lock (_sync) return _currentTrack; }
    }

    /// <summary>
    /// Read from the queue directly, without taking _sync.
    /// </summary>
    public int TrackCount => _queue.Count;

    public AudioScanResult LastScanResult
    {
        get { lock (_sync) return _lastScanResult; }
    }

    public bool IsEnabled
    {
        get { lock (_sync) return _config.Enabled; }
    }

    public bool IsMuted
    {
        // Effective mute: either the user's setting or a forced mute while screensaver mode uses
        // the Mute behaviour.
        get { lock (_sync) return _config.Muted || ShouldForceMuteForScreensaverLocked(); }
    }

    public string? LastErrorMessage
    {
        get { lock (_sync) return _lastErrorMessage; }
    }

    /// <summary>
    /// Only the license manager is required; each other dependency falls back to a default
    /// implementation. Dispose removes both subscriptions made here.
    /// </summary>
    public BackgroundMusicController(
        LicenseManager licenseManager,
        IBackgroundAudioEngine? engine = null,
        AudioFolderScanner? scanner = null,
        MusicPlaylistQueue? queue = null,
        Func<string, AudioTrack>? metadataReader = null)
    {
        _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
        _engine = engine ?? new NaudioPlaybackEngine();
        _scanner = scanner ?? new AudioFolderScanner();
        _queue = queue ?? new MusicPlaylistQueue();
        _metadataReader = metadataReader ?? AudioTrackMetadataReader.ReadMetadata;

        _engine.PlaybackEnded += OnEnginePlaybackEnded;
        _licenseManager.LicenseChanged += OnLicenseChanged;
    }

    /// <summary>
    /// Stores a sanitized copy of config, so later edits by the caller don't reach playback. When
    /// disabled, it stops and clears the scan signature. Otherwise it rescans if folders or the
    /// license tier changed, updates gain and reconciles playback.
    /// </summary>
    public void ApplyConfig(BackgroundMusicConfig config)
    {
        AudioTrack? trackToNotify = null;
        var trackChanged = false;
        MusicPlaybackState? stateToNotify = null;

        lock (_sync)
        {
            if (_disposed) return;
            _config = CloneConfig(config);
            var effectiveOrder = _licenseManager.ResolveEffectiveMusicPlayOrder(_config.PlayOrder);
            // The license may override the configured order, so the queue receives the resolved
            // order.
            _queue.SetPlayOrder(effectiveOrder);

            if (!_config.Enabled)
            {
                // Clearing the signature makes the next enable rescan even when the folders are
                // unchanged.
                _lastScanSignature = string.Empty;
                StopInternalLocked(ref trackToNotify, ref trackChanged, ref stateToNotify);
            }
            else
            {
                EnsureScannedLocked(forceRescan: false, effectiveOrder);
                UpdateEngineGainLocked();
                ReconcilePlaybackLocked(ref trackToNotify, ref trackChanged, ref stateToNotify);
            }
        }

        RaiseEvents(trackChanged, trackToNotify, stateToNotify);
    }

    /// <summary>
    /// Records the slideshow's state and brings the music in line with it. Example:
    /// anyScreenPlaying false clears a manual pause and stops music. True with allScreensPaused
    /// pauses a playing track. True with neither flag resumes a paused track, or starts the next
    /// one from Stopped.
    /// </summary>
    public void SyncWithSlideshowState(bool anyScreenPlaying, bool allScreensPaused, bool isScreensaverMode)
    {
        AudioTrack? trackToNotify = null;
        var trackChanged = false;
        MusicPlaybackState? stateToNotify = null;

        lock (_sync)
        {
            if (_disposed) return;
            _anyScreenPlaying = anyScreenPlaying;
            _allScreensPaused = allScreensPaused;
            _isScreensaverMode = isScreensaverMode;
            // A manual pause lasts only while some screen is playing; once none is, the next start
            // happens without user action.
            if (!anyScreenPlaying) _manualPauseOverride = false;

            if (!_config.Enabled)
            {
                StopInternalLocked(ref trackToNotify, ref trackChanged, ref stateToNotify);
            }
            else
            {
                EnsureScannedLocked(forceRescan: false, _licenseManager.ResolveEffectiveMusicPlayOrder(_config.PlayOrder));
                UpdateEngineGainLocked();
                ReconcilePlaybackLocked(ref trackToNotify, ref trackChanged, ref stateToNotify);
            }
        }
        RaiseEvents(trackChanged, trackToNotify, stateToNotify);
    }

    /// <summary>
    /// Forces a scan whatever the signature and returns its result, but reconciles playback only
    /// when enabled. After disposal it returns an empty result without calling the scanner.
    /// </summary>
    public AudioScanResult RescanFolders()
    {
        AudioTrack? trackToNotify = null;
        var trackChanged = false;
        MusicPlaybackState? stateToNotify = null;
        AudioScanResult result;

        lock (_sync)
        {
            if (_disposed) return new AudioScanResult(Array.Empty<string>(), 0, 0);
            EnsureScannedLocked(forceRescan: true, _licenseManager.ResolveEffectiveMusicPlayOrder(_config.PlayOrder));
            result = _lastScanResult;
            if (_config.Enabled) ReconcilePlaybackLocked(ref trackToNotify, ref trackChanged, ref stateToNotify);
        }
        RaiseEvents(trackChanged, trackToNotify, stateToNotify);
        return result;
    }

    /// <summary>
    /// Flips the stored mute flag and pushes the new gain. It returns the new flag, or false after
    /// disposal. The screensaver's forced mute is applied separately and stays unaffected.
    /// </summary>
    public bool ToggleMute()
    {
        bool newState;
        lock (_sync)
        {
            if (_disposed) return false;
            _config.Muted = !_config.Muted;
            newState = _config.Muted;
            UpdateEngineGainLocked();
        }
        return newState;
    }

    public void SetVolume(float volume)
    {
        lock (_sync)
        {
            if (_disposed) return;
            // Example: 1.4 is stored as 1 and -0.2 as 0 before the gain is pushed.
            _config.Volume = Math.Clamp(volume, 0f, 1f);
            UpdateEngineGainLocked();
        }
    }

    /// <summary>
    /// Returns whether music is playing afterwards. It returns true at once if already playing, and
    /// false when disposed, disabled or the scan finds no tracks. A paused track resumes in place;
    /// otherwise the queue advances and a new track starts.
    /// </summary>
    public bool Play()
    {
        AudioTrack? trackToNotify = null;
        var trackChanged = false;
        MusicPlaybackState? stateToNotify = null;
        bool isPlaying;

        lock (_sync)
        {
            if (_disposed || !_config.Enabled) return false;
            if (_playbackState == MusicPlaybackState.Playing) return true;
            EnsureScannedLocked(forceRescan: false, _licenseManager.ResolveEffectiveMusicPlayOrder(_config.PlayOrder));
            if (_queue.Count == 0) return false;
            // An explicit play cancels an earlier manual pause so later syncs don't pause again.
            _manualPauseOverride = false;
            if (_playbackState == MusicPlaybackState.Paused)
            {
                _engine.Resume();
                SetStateLocked(MusicPlaybackState.Playing, ref stateToNotify);
            }
            else StartNextTrackLocked(userInitiated: true, ref trackToNotify, ref trackChanged, ref stateToNotify);
            isPlaying = _playbackState == MusicPlaybackState.Playing;
        }
        RaiseEvents(trackChanged, trackToNotify, stateToNotify);
        return isPlaying;
    }

    /// <summary>
    /// Acts only while Playing; the manual flag keeps later SyncWithSlideshowState calls from
    /// resuming.
    /// </summary>
    public void Pause()
    {
        MusicPlaybackState? stateToNotify = null;
        lock (_sync)
        {
            if (_disposed || _playbackState != MusicPlaybackState.Playing) return;
            _manualPauseOverride = true;
            _engine.Pause();
            SetStateLocked(MusicPlaybackState.Paused, ref stateToNotify);
        }
        // Pausing never changes the track, so only a state event can be raised.
        RaiseEvents(false, null, stateToNotify);
    }

    /// <summary>
    /// Unlike Play and Pause, it rescans and needs at least one track before acting in any state.
    /// Without tracks it returns false and leaves the playback state as it is.
    /// </summary>
    public bool TogglePlayPause()
    {
        AudioTrack? trackToNotify = null;
        var trackChanged = false;
        MusicPlaybackState? stateToNotify = null;
        bool isPlaying;

        lock (_sync)
        {
            if (_disposed || !_config.Enabled) return false;
            EnsureScannedLocked(forceRescan: false, _licenseManager.ResolveEffectiveMusicPlayOrder(_config.PlayOrder));
            if (_queue.Count == 0) return false;
            if (_playbackState == MusicPlaybackState.Playing)
            {
                _manualPauseOverride = true;
                _engine.Pause();
                SetStateLocked(MusicPlaybackState.Paused, ref stateToNotify);
            }
            else if (_playbackState == MusicPlaybackState.Paused)
            {
                _manualPauseOverride = false;
                _engine.Resume();
                SetStateLocked(MusicPlaybackState.Playing, ref stateToNotify);
            }
            else
            {
                _manualPauseOverride = false;
                StartNextTrackLocked(userInitiated: true, ref trackToNotify, ref trackChanged, ref stateToNotify);
            }
            isPlaying = _playbackState == MusicPlaybackState.Playing;
        }
        RaiseEvents(trackChanged, trackToNotify, stateToNotify);
        return isPlaying;
    }

    /// <summary>
    /// A user skip resets the failure count so earlier errors don't shrink the budget for the new
    /// attempts.
    /// </summary>
    public void NextTrack()
    {
        AudioTrack? trackToNotify = null;
        var trackChanged = false;
        MusicPlaybackState? stateToNotify = null;

        lock (_sync)
        {
            if (_disposed || !_config.Enabled) return;
            EnsureScannedLocked(forceRescan: false, _licenseManager.ResolveEffectiveMusicPlayOrder(_config.PlayOrder));
            if (_queue.Count == 0) return;
            _manualPauseOverride = false;
            _consecutiveFailures = 0;
            StartNextTrackLocked(userInitiated: true, ref trackToNotify, ref trackChanged, ref stateToNotify);
        }
        RaiseEvents(trackChanged, trackToNotify, stateToNotify);
    }

    public void PreviousTrack()
    {
        AudioTrack? trackToNotify = null;
        var trackChanged = false;
        MusicPlaybackState? stateToNotify = null;

        lock (_sync)
        {
            if (_disposed || !_config.Enabled) return;
            EnsureScannedLocked(forceRescan: false, _licenseManager.ResolveEffectiveMusicPlayOrder(_config.PlayOrder));
            if (_queue.Count == 0) return;
            _manualPauseOverride = false;
            _consecutiveFailures = 0;
            // When MovePrevious returns an empty or whitespace path, nothing is played and the
            // current state stays.
            var path = _queue.MovePrevious();
            if (!string.IsNullOrWhiteSpace(path))
                PlaySpecificOrSkipLocked(path, userInitiated: true, ref trackToNotify, ref trackChanged, ref stateToNotify);
        }
        RaiseEvents(trackChanged, trackToNotify, stateToNotify);
    }

    /// <summary>
    /// Also clears a manual pause, so a later slideshow sync can start music again.
    /// </summary>
    public void Stop()
    {
        AudioTrack? trackToNotify = null;
        var trackChanged = false;
        MusicPlaybackState? stateToNotify = null;

        lock (_sync)
        {
            if (_disposed) return;
            _manualPauseOverride = false;
            StopInternalLocked(ref trackToNotify, ref trackChanged, ref stateToNotify);
        }
        RaiseEvents(trackChanged, trackToNotify, stateToNotify);
    }

    /// <summary>
    /// Unsubscribes from both event sources before disposing the engine. The state is reset
    /// directly and no events are raised. A handler already waiting on the lock sees _disposed and
    /// returns.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _engine.PlaybackEnded -= OnEnginePlaybackEnded;
            _licenseManager.LicenseChanged -= OnLicenseChanged;
            _engine.Dispose();
            _playbackState = MusicPlaybackState.Stopped;
            _currentTrack = null;
        }
    }

    /// <summary>
    /// A license change can alter play order, scan scope and screensaver behaviour. So the order is
    /// reapplied and a rescan forced before reconciling.
    /// </summary>
    private void OnLicenseChanged(object? sender, LicenseState state)
    {
        AudioTrack? trackToNotify = null;
        var trackChanged = false;
        MusicPlaybackState? stateToNotify = null;

        lock (_sync)
        {
            if (_disposed || !_config.Enabled) return;
            var order = _licenseManager.ResolveEffectiveMusicPlayOrder(_config.PlayOrder);
            _queue.SetPlayOrder(order);
            EnsureScannedLocked(forceRescan: true, order);
            UpdateEngineGainLocked();
            ReconcilePlaybackLocked(ref trackToNotify, ref trackChanged, ref stateToNotify);
        }
        RaiseEvents(trackChanged, trackToNotify, stateToNotify);
    }

    /// <summary>
    /// Moves to the next track after one ends or fails. It does nothing unless the state is
    /// Playing, so ends seen while Paused or Stopped are ignored.
    /// </summary>
    private void OnEnginePlaybackEnded(object? sender, AudioPlaybackEndedEventArgs e)
    {
        AudioTrack? trackToNotify = null;
        var trackChanged = false;
        MusicPlaybackState? stateToNotify = null;

        lock (_sync)
        {
            if (_disposed || !_config.Enabled || _playbackState != MusicPlaybackState.Playing) return;
            // Example: with four failures already counted, a fifth error reaches
            // MaxConsecutiveFailures and stops playback. The Stopped state then skips the advance
            // below.
            if (e.Error != null)
            {
                _lastErrorMessage = e.Error.Message;
                _consecutiveFailures++;
                if (_consecutiveFailures >= MaxConsecutiveFailures)
                {
                    StopInternalLocked(ref trackToNotify, ref trackChanged, ref stateToNotify);
                }
            }
            else
            {
                _consecutiveFailures = 0;
            }
            // Checked again because the error branch may have just stopped playback.
            if (_playbackState == MusicPlaybackState.Playing)
                StartNextTrackLocked(userInitiated: false, ref trackToNotify, ref trackChanged, ref stateToNotify);
        }
        RaiseEvents(trackChanged, trackToNotify, stateToNotify);
    }

    /// <summary>
    /// Picks the target state in priority order. It stops when disabled, when no screen is playing
    /// or when there are no tracks. It pauses when every screen is paused, when the screensaver
    /// Pause behaviour applies, or after a user pause. Otherwise it resumes a paused track or
    /// starts one from Stopped.
    /// </summary>
    private void ReconcilePlaybackLocked(
        ref AudioTrack? trackToNotify,
        ref bool trackChanged,
        ref MusicPlaybackState? stateToNotify)
    {
        if (!_config.Enabled || !_anyScreenPlaying || _queue.Count == 0)
        {
            if (_playbackState != MusicPlaybackState.Stopped)
                StopInternalLocked(ref trackToNotify, ref trackChanged, ref stateToNotify);
            return;
        }

        // The Pause behaviour pauses, so the same track resumes when screensaver mode ends.
        // The Mute behaviour is applied through gain instead, in
        // ShouldForceMuteForScreensaverLocked.
        var pauseForScreensaver = _isScreensaverMode &&
                        _licenseManager.ResolveEffectiveMusicScreensaverBehavior(_config.ScreensaverBehavior) ==
                        MusicScreensaverBehavior.Pause;
        if (_allScreensPaused || pauseForScreensaver || _manualPauseOverride)
        {
            if (_playbackState == MusicPlaybackState.Playing)
            {
                _engine.Pause();
                SetStateLocked(MusicPlaybackState.Paused, ref stateToNotify);
            }
            return;
        }

        if (_playbackState == MusicPlaybackState.Paused)
        {
            _engine.Resume();
            SetStateLocked(MusicPlaybackState.Playing, ref stateToNotify);
            return;
        }

        if (_playbackState == MusicPlaybackState.Stopped)
        {
            // Starting fresh from Stopped gives the new track a full failure budget.
            _consecutiveFailures = 0;
            StartNextTrackLocked(userInitiated: false, ref trackToNotify, ref trackChanged, ref stateToNotify);
        }
    }

    /// <summary>
    /// An empty path from the queue stops playback instead of reaching the engine.
    /// </summary>
    private void StartNextTrackLocked(
        bool userInitiated,
        ref AudioTrack? trackToNotify,
        ref bool trackChanged,
        ref MusicPlaybackState? stateToNotify)
    {
        var next = _queue.MoveNext(userInitiated);
        if (string.IsNullOrWhiteSpace(next))
        {
            StopInternalLocked(ref trackToNotify, ref trackChanged, ref stateToNotify);
            return;
        }
        PlaySpecificOrSkipLocked(next, userInitiated, ref trackToNotify, ref trackChanged, ref stateToNotify);
    }

    private void PlaySpecificOrSkipLocked(
        string initialTrackPath,
        bool userInitiated,
        ref AudioTrack? trackToNotify,
        ref bool trackChanged,
        ref MusicPlaybackState? stateToNotify)
    {
        var candidate = initialTrackPath;
        // Tries at most five paths, never more than the queue holds, and at least one. Example: 3
        // tracks give a budget of 3, 12 tracks give 5, and an empty queue still gives 1.
        var attemptBudget = Math.Min(MaxConsecutiveFailures, Math.Max(1, _queue.Count));
        var attempts = 0;

        while (!string.IsNullOrWhiteSpace(candidate) && attempts < attemptBudget)
        {
            attempts++;
            try
            {
                // Crossfade and mute are resolved on each attempt from config and license, so
                // every track starts with the current settings.
                var crossfade = _licenseManager.ResolveEffectiveMusicCrossfadeSeconds(_config.CrossfadeSeconds);
                var muted = _config.Muted || ShouldForceMuteForScreensaverLocked();
                _engine.Play(candidate, _config.Volume, muted, crossfade);
                _consecutiveFailures = 0;
                _lastErrorMessage = null;
                // Metadata is read only after the engine accepts the path. If reading it throws,
                // that counts as a failure just like a failed Play.
                var metadata = _metadataReader(candidate);
                // Comparing with Equals avoids a TrackChanged event when the same track value
                // plays again.
                if (!Equals(_currentTrack, metadata))
                {
                    _currentTrack = metadata;
                    trackToNotify = metadata;
                    trackChanged = true;
                }
                SetStateLocked(MusicPlaybackState.Playing, ref stateToNotify);
                return;
            }
            catch (Exception ex)
            {
                _lastErrorMessage = ex.Message;
                _consecutiveFailures++;
                // The shared failure count can end the loop before the budget does when earlier
                // failures are still counted.
                if (_consecutiveFailures >= MaxConsecutiveFailures) break;
                // Skips forward as a user-initiated move, whatever flag the caller passed.
                candidate = _queue.MoveNext(userInitiated: true);
            }
        }
        // Reached when the budget or failure limit runs out, or when the queue returns an empty
        // path.
        StopInternalLocked(ref trackToNotify, ref trackChanged, ref stateToNotify);
    }

    private void StopInternalLocked(
        ref AudioTrack? trackToNotify,
        ref bool trackChanged,
        ref MusicPlaybackState? stateToNotify)
    {
        // The engine is stopped even if the state is already Stopped. Events are recorded only
        // when the track or the state actually changes.
        _engine.Stop();
        if (_currentTrack != null)
        {
            _currentTrack = null;
            trackToNotify = null;
            trackChanged = true;
        }
        SetStateLocked(MusicPlaybackState.Stopped, ref stateToNotify);
    }

    /// <summary>
    /// Rescans only when forced, or when the enabled folders or the Pro license flag differ from
    /// the last scan. It then loads the found paths into the queue with the given order.
    /// </summary>
    private void EnsureScannedLocked(bool forceRescan, MusicPlayOrder effectiveOrder)
    {
        var isPro = _licenseManager.IsFeatureUnlocked(LicenseFeature.ProBackgroundMusic);
        var sig = BuildScanSignature(_config.Folders, isPro);
        if (!forceRescan && string.Equals(sig, _lastScanSignature, StringComparison.Ordinal)) return;
        _lastScanSignature = sig;
        _lastScanResult = _scanner.ScanFolders(_config.Folders, _licenseManager, CancellationToken.None);
        _queue.SetTracks(_lastScanResult.TrackPaths, effectiveOrder);
    }

    /// <summary>
    /// True only in screensaver mode when the license-resolved behaviour is Mute; the Pause
    /// behaviour is handled in ReconcilePlaybackLocked instead.
    /// </summary>
    private bool ShouldForceMuteForScreensaverLocked()
    {
        return _isScreensaverMode &&
               _licenseManager.ResolveEffectiveMusicScreensaverBehavior(_config.ScreensaverBehavior) ==
               MusicScreensaverBehavior.Mute;
    }

    private void UpdateEngineGainLocked()
    {
        _engine.SetOutputGain(_config.Volume, _config.Muted || ShouldForceMuteForScreensaverLocked());
    }

    /// <summary>
    /// Records a state for the caller to publish only when it differs from the current one, so
    /// repeated transitions raise no duplicate StateChanged.
    /// </summary>
    private void SetStateLocked(MusicPlaybackState next, ref MusicPlaybackState? stateToNotify)
    {
        if (_playbackState == next) return;
        _playbackState = next;
        stateToNotify = next;
    }

    /// <summary>
    /// Called after the lock is released, so handlers run without _sync held.
    /// </summary>
    private void RaiseEvents(bool trackChanged, AudioTrack? track, MusicPlaybackState? state)
    {
        if (trackChanged) TrackChanged?.Invoke(this, track);
        if (state.HasValue) StateChanged?.Invoke(this, state.Value);
    }

    /// <summary>
    /// Example: one enabled folder " C:\Music " with subdirectories and Pro on gives
    /// "True|c:\music|True". Disabled or blank folders are left out, several folders are joined by
    /// ';', and case or surrounding spaces don't change the result.
    /// </summary>
    private static string BuildScanSignature(IReadOnlyList<FolderSource> folders, bool isProMusic)
    {
        var enabledPaths = folders
            .Where(f => f != null && f.IsEnabled && !string.IsNullOrWhiteSpace(f.Path))
            .Select(f => $"{f.Path!.Trim().ToLowerInvariant()}|{f.IncludeSubdirectories}");
        return $"{isProMusic}|{string.Join(';', enabledPaths)}";
    }

    /// <summary>
    /// Copies the listed settings and each non-null folder into new objects, so the stored config
    /// shares no folder instances with the caller. A null source yields a default config; Sanitize
    /// then runs on the copy.
    /// </summary>
    private static BackgroundMusicConfig CloneConfig(BackgroundMusicConfig? source)
    {
        if (source == null) return new BackgroundMusicConfig();
        var clone = new BackgroundMusicConfig
        {
            Enabled = source.Enabled,
            PlayOrder = source.PlayOrder,
            Volume = source.Volume,
            Muted = source.Muted,
            CrossfadeSeconds = source.CrossfadeSeconds,
            ScreensaverBehavior = source.ScreensaverBehavior,
            ShowTrackOverlay = source.ShowTrackOverlay
        };
        clone.Folders = source.Folders
            .Where(f => f != null)
            .Select(f => new FolderSource
            {
                Path = f.Path,
                IncludeSubdirectories = f.IncludeSubdirectories,
                IsEnabled = f.IsEnabled
            })
            .ToList();
        clone.Sanitize();
        return clone;
    }
}

/// <summary>
/// Carries how the engine finished a track; a non-null Error makes the controller count a failure
/// and record its message.
/// </summary>
public sealed class AudioPlaybackEndedEventArgs : EventArgs
{
    public AudioPlaybackEndedEventArgs(bool reachedEndOfStream, Exception? error = null)
    {
        ReachedEndOfStream = reachedEndOfStream;
        Error = error;
    }

    public bool ReachedEndOfStream { get; }
    public Exception? Error { get; }
}
