// Stand-in for the Vortice.Direct2D1 package's DirectWrite part: text layout with estimated metrics, no glyphs.

namespace Vortice.DirectWrite;

/// <summary>
/// Laid-out text. The metrics are estimated, not shaped: each character is half the font size
/// wide, a line is 1.33 font sizes high, and lines wrap at the maximum width.
/// </summary>
public class IDWriteTextLayout : IDWriteTextFormat
{
    internal IDWriteTextLayout(string text, IDWriteTextFormat textFormat, float maxWidth)
        : base(textFormat.FontSize)
    {
        WordWrapping = textFormat.WordWrapping;
        TextAlignment = textFormat.TextAlignment;
        ParagraphAlignment = textFormat.ParagraphAlignment;

        float charWidth = FontSize * 0.5f;
        int lineCount = 0;
        float width = 0f;
        float widthWithWhitespace = 0f;
        foreach (string line in text.Split('\n'))
        {
            string content = line.TrimEnd('\r');
            float fullWidth = content.Length * charWidth;
            lineCount += maxWidth > 0f ? Math.Max(1, (int)MathF.Ceiling(fullWidth / maxWidth)) : 1;
            width = MathF.Max(width, MathF.Min(content.TrimEnd().Length * charWidth, maxWidth));
            widthWithWhitespace = MathF.Max(widthWithWhitespace, MathF.Min(fullWidth, maxWidth));
        }

        Metrics = new TextMetrics
        {
            Width = width,
            WidthIncludingTrailingWhitespace = widthWithWhitespace,
            Height = lineCount * FontSize * 1.33f,
        };
    }

    public TextMetrics Metrics { get; }
}
