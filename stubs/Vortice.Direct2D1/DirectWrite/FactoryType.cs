// Stand-in for the Vortice.Direct2D1 package's DirectWrite part: text layout with estimated metrics, no glyphs.

namespace Vortice.DirectWrite;

/// <summary>Whether a DirectWrite factory is shared or isolated.</summary>
public enum FactoryType
{
    Shared = 0,
}
