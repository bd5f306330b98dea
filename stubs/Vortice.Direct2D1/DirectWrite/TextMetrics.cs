// Stand-in for the Vortice.Direct2D1 package's DirectWrite part: text layout with estimated metrics, no glyphs.

namespace Vortice.DirectWrite;

/// <summary>Size of laid-out text.</summary>
public struct TextMetrics
{
    public float Width;
    public float WidthIncludingTrailingWhitespace;
    public float Height;
}
