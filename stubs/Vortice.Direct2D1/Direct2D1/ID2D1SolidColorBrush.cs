// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>A single-colour brush.</summary>
public class ID2D1SolidColorBrush : ID2D1Brush
{
    internal ID2D1SolidColorBrush()
    {
    }
}
