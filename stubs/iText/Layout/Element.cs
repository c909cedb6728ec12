// Stand-in for iText 8, which no registry here serves: a paragraph of text for iText.Layout.Canvas.
using iText.Kernel.Font;

namespace iText.Layout.Element;

public sealed class Paragraph
{
    public Paragraph(string text) => Text = text;

    internal string Text { get; }

    internal PdfFont? Font { get; private set; }

    internal float? FontSize { get; private set; }

    internal float Margin { get; private set; }

    public Paragraph SetFont(PdfFont font)
    {
        Font = font;
        return this;
    }

    public Paragraph SetFontSize(float size)
    {
        FontSize = size;
        return this;
    }

    public Paragraph SetMargin(float margin)
    {
        Margin = margin;
        return this;
    }
}
