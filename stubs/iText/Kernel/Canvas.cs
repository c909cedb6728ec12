// Stand-in for iText 8, which no registry here serves: fills and strokes on a page, through PDFsharp.
using iText.Kernel.Colors;
using PdfSharp.Drawing;

namespace iText.Kernel.Pdf.Canvas;

public sealed class PdfCanvas
{
    private readonly PdfPage _page;
    private readonly Stack<(XColor Fill, XColor Stroke, double LineWidth)> _saved = new();
    private XColor _fill = XColors.Black;
    private XColor _stroke = XColors.Black;
    private double _lineWidth = 1;
    private XRect? _path;

    public PdfCanvas(PdfPage page) => _page = page;

    public PdfCanvas SaveState()
    {
        _saved.Push((_fill, _stroke, _lineWidth));
        return this;
    }

    public PdfCanvas RestoreState()
    {
        (_fill, _stroke, _lineWidth) = _saved.Pop();
        return this;
    }

    public PdfCanvas SetFillColor(DeviceRgb color)
    {
        _fill = color.Color;
        return this;
    }

    public PdfCanvas SetStrokeColor(DeviceRgb color)
    {
        _stroke = color.Color;
        return this;
    }

    public PdfCanvas SetLineWidth(float width)
    {
        _lineWidth = width;
        return this;
    }

    /// <summary>Starts a rectangular path, measured from the bottom left of the page.</summary>
    public PdfCanvas Rectangle(double x, double y, double width, double height)
    {
        // iText adds each rectangle to the current path. This stub keeps only the last one before
        // FillStroke.
        _path = _page.FromBottomLeft(x, y, width, height);
        return this;
    }

    public PdfCanvas FillStroke()
    {
        if (_path is { } path)
        {
            using var graphics = _page.Graphics();
            graphics.DrawRectangle(new XPen(_stroke, _lineWidth), new XSolidBrush(_fill), path);
        }

        _path = null;
        return this;
    }
}
