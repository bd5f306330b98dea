// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Threading model of a Direct2D factory.</summary>
public enum FactoryType
{
    SingleThreaded = 0,
    MultiThreaded = 1,
}
