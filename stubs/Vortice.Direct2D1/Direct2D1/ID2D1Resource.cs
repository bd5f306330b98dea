// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Base of the Direct2D resources. Holds nothing native, so disposing does nothing.</summary>
public class ID2D1Resource : IDisposable
{
    internal ID2D1Resource()
    {
    }

    public void Dispose()
    {
    }
}
