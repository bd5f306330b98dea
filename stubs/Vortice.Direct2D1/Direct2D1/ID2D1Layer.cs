// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>A layer resource; the callers pass none and let the context manage layers.</summary>
public class ID2D1Layer : ID2D1Resource
{
    internal ID2D1Layer()
    {
    }
}
