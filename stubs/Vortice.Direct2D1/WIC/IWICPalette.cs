// Stand-in for the WIC part of the Vortice.Direct2D1 package (not available from the package feed).
// The image work is handed to SixLabors.ImageSharp; only the members SyveTor calls exist.
namespace Vortice.WIC;

/// <summary>
/// Only passed as null to <see cref="IWICFormatConverter.Initialize"/>.
/// </summary>
public sealed class IWICPalette : IDisposable
{
    private IWICPalette()
    {
    }

    public void Dispose()
    {
    }
}
