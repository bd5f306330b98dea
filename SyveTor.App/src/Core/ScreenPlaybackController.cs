/*
 * Contract a per-screen playback window exposes, identified by ScreenKey: pause and resume, async
 * next or previous photo with an immediate flag and cancellation, overlay toggles returning a
 * bool, visibility, screensaver mode and closing, plus possible outcomes of starting a screen.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SyveTor.App.Core;

public interface IScreenPlaybackTarget
{
    string ScreenKey { get; }
    bool IsPaused { get; }
    bool IsWindowVisible { get; }

    void Pause();
    void Resume();

    Task<bool> NextPhotoAsync(bool immediate = false, CancellationToken cancellationToken = default);
    Task<bool> PreviousPhotoAsync(bool immediate = false, CancellationToken cancellationToken = default);

    bool ToggleExifOverlay();
    bool ToggleProgressBar();

    void SetWindowVisible(bool visible);
    void SetScreensaverMode(bool active);
    void CloseScreen();
}

public enum ScreenPlaybackStartStatus
{
    Started,
    AlreadyPlaying,
    ScreenNotFound,
    NoValidFolders,
    Disposed
}
