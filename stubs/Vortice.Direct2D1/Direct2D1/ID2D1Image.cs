// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Anything Direct2D can draw or draw into.</summary>
public class ID2D1Image : ID2D1Resource
{
    internal ID2D1Image()
    {
    }
}
