// Stand-in for iText 8, which no registry here serves: paragraphs stacked from the top of a box on a page.
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using PdfSharp.Drawing;

namespace iText.Layout;

public sealed class Canvas
{
    private readonly PdfPage _page;
    private readonly Rectangle _area;
    private readonly List<Paragraph> _paragraphs = new();
    private PdfFont? _font;
    private float _fontSize = 12;
    private DeviceRgb? _fontColor;

    public Canvas(PdfPage page, Rectangle rootArea)
    {
        _page = page;
        _area = rootArea;
    }

    public Canvas SetFont(PdfFont font)
    {
        _font = font;
        return this;
    }

    public Canvas SetFontSize(float size)
    {
        _fontSize = size;
        return this;
    }

    public Canvas SetFontColor(DeviceRgb color)
    {
        _fontColor = color;
        return this;
    }

    public Canvas Add(Paragraph paragraph)
    {
        _paragraphs.Add(paragraph);
        return this;
    }

    /// <summary>Draws the paragraphs; a paragraph's own font and size win over the canvas's.</summary>
    public void Close()
    {
        var font = _font ?? PdfFontFactory.CreateFont("Helvetica");
        using var graphics = _page.Graphics();
        TextLayout.Draw(
            graphics,
            _page.FromBottomLeft(_area.GetX(), _area.GetY(), _area.GetWidth(), _area.GetHeight()),
            _fontColor?.Color ?? XColors.Black,
            _paragraphs.Select(p => (p.Text, (p.Font ?? font).ToXFont(p.FontSize ?? _fontSize), p.Margin)));
    }
}

internal static class TextLayout
{
    /// <summary>
    /// Writes each text from the top of the box down, wrapped at spaces to the box's width and split at
    /// line breaks. Lines that no longer fit in the box are left out.
    /// </summary>
    internal static void Draw(XGraphics graphics, XRect box, XColor color, IEnumerable<(string Text, XFont Font, float Margin)> texts)
    {
        var brush = new XSolidBrush(color);
        var top = box.Top;
        foreach (var (text, font, margin) in texts)
        {
            top += margin;
            foreach (var line in Wrap(graphics, text, font, box.Width - 2 * margin))
            {
                if (top + font.GetHeight() > box.Bottom)
                    return;
                graphics.DrawString(line, font, brush, box.Left + margin, top, XStringFormats.TopLeft);
                top += font.GetHeight();
            }

            top += margin;
        }
    }

    private static IEnumerable<string> Wrap(XGraphics graphics, string text, XFont font, double width)
    {
        foreach (var paragraphLine in text.Split('\n'))
        {
            var line = "";
            foreach (var word in paragraphLine.Split(' '))
            {
                var longer = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && graphics.MeasureString(longer, font).Width > width)
                {
                    yield return line;
                    line = word;
                }
                else
                {
                    line = longer;
                }
            }

            yield return line;
        }
    }
}
