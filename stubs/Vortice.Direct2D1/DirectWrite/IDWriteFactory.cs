// Stand-in for the Vortice.Direct2D1 package's DirectWrite part: text layout with estimated metrics, no glyphs.

namespace Vortice.DirectWrite;

/// <summary>Creates text formats and layouts.</summary>
public class IDWriteFactory : IDisposable
{
    internal IDWriteFactory()
    {
    }

    public IDWriteTextFormat CreateTextFormat(
        string fontFamilyName,
        IDWriteFontCollection? fontCollection,
        FontWeight fontWeight,
        FontStyle fontStyle,
        FontStretch fontStretch,
        float fontSize,
        string localeName)
        => new(fontSize);

    public IDWriteTextLayout CreateTextLayout(string text, IDWriteTextFormat textFormat, float maxWidth, float maxHeight)
        => new(text, textFormat, maxWidth);

    public void Dispose()
    {
    }
}
