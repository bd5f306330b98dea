// Stand-in for the Vortice.Direct2D1 package's DirectWrite part: text layout with estimated metrics, no glyphs.

namespace Vortice.DirectWrite;

/// <summary>Font size and paragraph settings shared by the layouts made from it.</summary>
public class IDWriteTextFormat : IDisposable
{
    internal IDWriteTextFormat(float fontSize)
    {
        FontSize = fontSize;
    }

    public float FontSize { get; }

    public WordWrapping WordWrapping { get; set; }

    public TextAlignment TextAlignment { get; set; }

    public ParagraphAlignment ParagraphAlignment { get; set; }

    public void Dispose()
    {
    }
}
