// Stand-in for the Vortice.Direct2D1 package's Direct2D part: a renderer that draws nothing.

namespace Vortice.Direct2D1;

/// <summary>Direct2D entry points.</summary>
public static class D2D1
{
    public static T D2D1CreateFactory<T>(
        FactoryType factoryType = FactoryType.SingleThreaded,
        DebugLevel debugLevel = DebugLevel.None)
        where T : ID2D1Factory
        => (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;
}
