// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Base of the brushes.</summary>
public class ID2D1Brush : ID2D1Resource
{
    internal ID2D1Brush()
    {
    }
}
