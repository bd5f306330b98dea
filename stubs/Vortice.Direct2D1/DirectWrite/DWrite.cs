// Stand-in for the Vortice.Direct2D1 package's DirectWrite part: text layout with estimated metrics, no glyphs.

namespace Vortice.DirectWrite;

/// <summary>DirectWrite entry points.</summary>
public static class DWrite
{
    public static T DWriteCreateFactory<T>(FactoryType factoryType = FactoryType.Shared)
        where T : IDWriteFactory
        => (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;
}
