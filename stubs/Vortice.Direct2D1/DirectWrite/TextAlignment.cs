// Stand-in for the Vortice.Direct2D1 package's DirectWrite part: text layout with estimated metrics, no glyphs.

namespace Vortice.DirectWrite;

/// <summary>Horizontal alignment of a paragraph.</summary>
public enum TextAlignment
{
    Leading = 0,
}
