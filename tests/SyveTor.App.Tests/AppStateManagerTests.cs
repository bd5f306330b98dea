/*
 * Drives AppStateManager through fake screens that record every playback call as a short string,
 * and through handlers that log each state event into one shared list, so every test can compare
 * the exact order of calls and events. Screens are registered by key before or after a state
 * change to check that a late screen picks up the current mode and visibility when it joins. Hot
 * keys go through HandleHotKeyAsync, while other steps call TogglePause, ToggleBossKeyHide,
 * EnterScreensaver and ExitScreensaver directly, and the two paths are expected to behave the
 * same.
 */
using SyveTor.App.Core;
using Xunit;

namespace SyveTor.App.Tests;

public class AppStateManagerTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test method, so every test starts with its
    /// own manager and an empty event list.
    /// </summary>
    private readonly AppStateManager _state = new();
    private readonly List<string> _events = [];

    public AppStateManagerTests()
    {
        // Events are stored as strings in the order they fire, so assertions check both which
        // transitions happened and their sequence, for example "mode Normal->Paused".
        _state.ModeChanged += (_, e) => _events.Add($"mode {e.PreviousMode}->{e.CurrentMode}");
        _state.WindowsHiddenChanged += (_, hidden) => _events.Add($"hidden {hidden}");
        _state.CloseFullscreenRequested += (_, _) => _events.Add("close");
        _state.ScreensaverExited += (_, _) => _events.Add("exited");
        _state.MusicToggleMuteRequested += (_, _) => _events.Add("mute");
        _state.MusicNextTrackRequested += (_, _) => _events.Add("next track");
    }

    private FakeScreen Register(string key)
    {
        var screen = new FakeScreen(key);
        _state.RegisterScreen(screen);
        return screen;
    }

    [Fact]
    public async Task PhotoHotKeys_FanOutToEveryScreen()
    {
        var a = Register("A");
        var b = Register("B");

        await _state.HandleHotKeyAsync(HotKeyAction.NextPhoto);
        await _state.HandleHotKeyAsync(HotKeyAction.PreviousPhoto);
        await _state.HandleHotKeyAsync(HotKeyAction.ToggleExif);
        await _state.HandleHotKeyAsync(HotKeyAction.ToggleProgressBar);

        string[] expected = ["next", "previous", "exif", "progress"];
        Assert.Equal(expected, a.Calls);
        Assert.Equal(expected, b.Calls);
    }

    [Fact]
    public async Task TogglePause_SwitchesModeAndNewScreensFollowIt()
    {
        var a = Register("A");

        await _state.HandleHotKeyAsync(HotKeyAction.TogglePlayPause);
        // B joins while the manager is paused, and its calls are expected to begin with "pause",
        // so registration applies the current mode to the new screen.
        var late = Register("B");
        _state.TogglePause();

        Assert.Equal(AppPlaybackMode.Normal, _state.Mode);
        Assert.Equal(["pause", "resume"], a.Calls);
        Assert.Equal(["pause", "resume"], late.Calls);
        Assert.Equal(["mode Normal->Paused", "mode Paused->Normal"], _events);
    }

    [Fact]
    public async Task Screensaver_ResumesShowsAndEscapeExits()
    {
        var a = Register("A");
        // The setup pauses and hides the screen, then clears both logs so that only what the
        // screensaver steps cause is compared.
        _state.TogglePause();
        _state.ToggleBossKeyHide();
        a.Calls.Clear();
        _events.Clear();

        // The second call must change nothing: the expected lists show one mode event and one
        // "screensaver True" per screen. Entering also shows the hidden windows and resumes the
        // paused screen, which is why "visible True" and "resume" come before "screensaver True".
        _state.EnterScreensaver();
        _state.EnterScreensaver();
        // TogglePause during the screensaver raises no mode event and sends no pause, as the
        // expected lists show.
        _state.TogglePause();
        var late = Register("B");
        // In screensaver mode, Escape returns to Normal, raises the exited event and then the
        // close request, in that order.
        await _state.HandleHotKeyAsync(HotKeyAction.Escape);

        Assert.Equal(AppPlaybackMode.Normal, _state.Mode);
        Assert.False(_state.AreWindowsHidden);
        Assert.Equal(["visible True", "resume", "screensaver True", "screensaver False"], a.Calls);
        Assert.Equal(["screensaver True", "screensaver False"], late.Calls);
        Assert.Equal(["hidden False", "mode Paused->Screensaver", "mode Screensaver->Normal", "exited", "close"], _events);
    }

    [Fact]
    public async Task EscapeOutsideScreensaver_RequestsClose()
    {
        await _state.HandleHotKeyAsync(HotKeyAction.Escape);
        // ExitScreensaver outside screensaver mode raises nothing, so the only event left is the
        // close from Escape.
        _state.ExitScreensaver();

        Assert.Equal(["close"], _events);
    }

    [Fact]
    public async Task BossKey_HidesAllAndKeepsLateScreensHidden()
    {
        var a = Register("A");

        await _state.HandleHotKeyAsync(HotKeyAction.ToggleBossKeyHide);
        // B registers while the windows are hidden and is expected to be hidden at once ("visible
        // False"), then shown again by the second toggle.
        var late = Register("B");
        _state.ToggleBossKeyHide();

        Assert.Equal(["visible False", "visible True"], a.Calls);
        Assert.Equal(["visible False", "visible True"], late.Calls);
        Assert.Equal(["hidden True", "hidden False"], _events);
    }

    [Fact]
    public async Task MusicHotKeys_RaiseMusicRequestsOnly()
    {
        var a = Register("A");

        // Music hot keys only raise the music request events; the assertion on a.Calls checks that
        // no screen receives them.
        await _state.HandleHotKeyAsync(HotKeyAction.ToggleMusicMute);
        await _state.HandleHotKeyAsync(HotKeyAction.NextMusicTrack);

        Assert.Equal(["mute", "next track"], _events);
        Assert.Empty(a.Calls);
    }

    [Fact]
    public async Task UnregisteredOrReplacedScreens_GetNoCalls()
    {
        // Screen keys are compared without regard to case: "display1" replaces "DISPLAY1", so the
        // first fake stays silent, and "b" removes "B".
        var first = Register("DISPLAY1");
        var replacement = Register("display1");
        var gone = Register("B");
        _state.UnregisterScreen("b");

        await _state.HandleHotKeyAsync(HotKeyAction.NextPhoto);
        // After Dispose, no screen is reached, so the replacement records only the "next" from
        // before it.
        _state.Dispose();
        await _state.HandleHotKeyAsync(HotKeyAction.NextPhoto);

        Assert.Empty(first.Calls);
        Assert.Empty(gone.Calls);
        Assert.Equal(["next"], replacement.Calls);
    }

    /// <summary>
    /// A test screen that keeps its paused and visible flags and adds one entry to Calls for each
    /// method the manager invokes.
    /// </summary>
    private sealed class FakeScreen(string key) : IScreenPlaybackTarget
    {
        public List<string> Calls { get; } = [];

        public string ScreenKey => key;

        public bool IsPaused { get; private set; }

        public bool IsWindowVisible { get; private set; } = true;

        public void Pause()
        {
            IsPaused = true;
            Calls.Add("pause");
        }

        public void Resume()
        {
            IsPaused = false;
            Calls.Add("resume");
        }

        public Task<bool> NextPhotoAsync(bool immediate = false, CancellationToken cancellationToken = default)
        {
            Calls.Add("next");
            return Task.FromResult(true);
        }

        public Task<bool> PreviousPhotoAsync(bool immediate = false, CancellationToken cancellationToken = default)
        {
            Calls.Add("previous");
            return Task.FromResult(true);
        }

        public bool ToggleExifOverlay()
        {
            Calls.Add("exif");
            return true;
        }

        public bool ToggleProgressBar()
        {
            Calls.Add("progress");
            return true;
        }

        public void SetWindowVisible(bool visible)
        {
            IsWindowVisible = visible;
            Calls.Add($"visible {visible}");
        }

        public void SetScreensaverMode(bool active) => Calls.Add($"screensaver {active}");

        public void CloseScreen() => Calls.Add("close");
    }
}
