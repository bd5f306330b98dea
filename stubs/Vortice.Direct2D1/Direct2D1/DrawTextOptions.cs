// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Text drawing options.</summary>
[Flags]
public enum DrawTextOptions
{
    Clip = 2,
    EnableColorFont = 4,
}
