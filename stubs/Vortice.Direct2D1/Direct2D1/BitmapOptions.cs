// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>How a bitmap made by a device context can be used.</summary>
[Flags]
public enum BitmapOptions
{
    None = 0,
    Target = 1,
    CannotDraw = 2,
}
