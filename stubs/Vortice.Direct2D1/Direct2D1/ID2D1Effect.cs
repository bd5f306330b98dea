// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Base of the built-in effects. Inputs are accepted and not kept.</summary>
public class ID2D1Effect : IDisposable
{
    internal ID2D1Effect()
    {
    }

    public void SetInput(uint index, ID2D1Image? input, bool invalidate)
    {
    }

    public void SetInputEffect(uint index, ID2D1Effect effect, bool invalidate = true)
    {
    }

    public void Dispose()
    {
    }
}
