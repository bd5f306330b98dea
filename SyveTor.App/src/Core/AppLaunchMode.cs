/*
 * Ways the app can start: normal, fullscreen screensaver, configuration or preview.
 */
namespace SyveTor.App.Core;

public enum AppLaunchMode
{
    Normal,
    ScreensaverFullscreen,
    Configure,
    Preview,
}
