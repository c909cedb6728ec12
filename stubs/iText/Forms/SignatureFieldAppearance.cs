// Stand-in for iText 8, which no registry here serves: the visible box of a signature field.
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Layout;
using iText.Layout.Borders;
using PdfSharp.Drawing;

namespace iText.Forms.Form.Element;

public sealed class SignatureFieldAppearance
{
    private string _signer = "";
    private string _description = "";
    private DeviceRgb? _background;
    private PdfFont? _font;
    private DeviceRgb? _fontColor;
    private SolidBorder? _border;

    /// <summary>
    /// The id is ignored in this stub, while iText keeps it as the element's id.
    /// </summary>
    public SignatureFieldAppearance(string id)
    {
    }

    public SignatureFieldAppearance SetContent(string signedBy, string description)
    {
        _signer = signedBy;
        _description = description;
        return this;
    }

    public SignatureFieldAppearance SetBackgroundColor(DeviceRgb color)
    {
        _background = color;
        return this;
    }

    public SignatureFieldAppearance SetFont(PdfFont font)
    {
        _font = font;
        return this;
    }

    public SignatureFieldAppearance SetFontColor(DeviceRgb color)
    {
        _fontColor = color;
        return this;
    }

    public SignatureFieldAppearance SetBorder(SolidBorder border)
    {
        _border = border;
        return this;
    }

    /// <summary>Background and border fill the box; the signer's name and the description sit 6pt inside it.</summary>
    internal void Draw(XGraphics graphics, XRect box)
    {
        var pen = _border is null ? null : new XPen(_border.Color.Color, _border.Width);
        var brush = _background is null ? null : new XSolidBrush(_background.Color);
        if (pen is not null || brush is not null)
        {
            var inset = (_border?.Width ?? 0) / 2;
            graphics.DrawRectangle(pen, brush, box.X + inset, box.Y + inset, box.Width - 2 * inset, box.Height - 2 * inset);
        }

        var font = _font ?? PdfFontFactory.CreateFont("Helvetica");
        TextLayout.Draw(
            graphics,
            new XRect(box.X + 6, box.Y + 6, Math.Max(8, box.Width - 12), Math.Max(8, box.Height - 12)),
            _fontColor?.Color ?? XColors.Black,
            new[] { (_signer, font.ToXFont(10), 0f), (_description, font.ToXFont(7), 0f) });
    }
}
