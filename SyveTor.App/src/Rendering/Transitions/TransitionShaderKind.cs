/*
 * Lists transition effect kinds, starting at CrossFade = 0 and numbered consecutively through
 * Cube3D.
 */
namespace SyveTor.App.Rendering.Transitions;

public enum TransitionShaderKind
{
    CrossFade = 0,
    Push,
    Over,
    Zoom,
    Wipe,
    FilmBurn,
    LightLeak,
    CameraShutter,
    WhipPan,
    OpticalZoom,
    Ripple,
    PixelDissolve,
    GlassRefraction,
    Glitch,
    Flip3D,
    Cube3D,
}
