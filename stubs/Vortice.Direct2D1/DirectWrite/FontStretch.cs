// Stand-in for the Vortice.Direct2D1 package's DirectWrite part: text layout with estimated metrics, no glyphs.

namespace Vortice.DirectWrite;

/// <summary>Font width relative to normal.</summary>
public enum FontStretch
{
    Normal = 5,
}
