// Stand-in for the Vortice.Direct2D1 package's DirectWrite part: text layout with estimated metrics, no glyphs.

namespace Vortice.DirectWrite;

/// <summary>How text breaks into lines.</summary>
public enum WordWrapping
{
    Wrap = 0,
}
