// Stand-in for the Vortice.Direct2D1 package's DirectWrite part: text layout with estimated metrics, no glyphs.

namespace Vortice.DirectWrite;

/// <summary>Font slant.</summary>
public enum FontStyle
{
    Normal = 0,
}
