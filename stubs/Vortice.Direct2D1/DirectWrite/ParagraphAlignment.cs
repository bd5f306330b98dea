// Stand-in for the Vortice.Direct2D1 package's DirectWrite part: text layout with estimated metrics, no glyphs.

namespace Vortice.DirectWrite;

/// <summary>Vertical alignment of a paragraph.</summary>
public enum ParagraphAlignment
{
    Near = 0,
}
