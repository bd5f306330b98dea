/*
 * Visibility states of the floating toolbar, including a fading-out phase.
 */
namespace SyveTor.App.Core;

public enum FloatingToolbarState
{
    Hidden,
    Visible,
    FadingOut,
}
