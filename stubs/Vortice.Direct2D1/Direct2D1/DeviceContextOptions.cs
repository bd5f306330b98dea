// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Options of a new device context.</summary>
public enum DeviceContextOptions
{
    None = 0,
}
