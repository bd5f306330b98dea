// Stand-in for the Vortice.Direct2D1 package's DirectWrite part: text layout with estimated metrics, no glyphs.

namespace Vortice.DirectWrite;

/// <summary>A set of fonts; callers pass none and get the system collection.</summary>
public class IDWriteFontCollection
{
    internal IDWriteFontCollection()
    {
    }
}
