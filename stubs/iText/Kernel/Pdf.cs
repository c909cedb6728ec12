// Stand-in for iText 8, which no registry here serves: the document calls of src/, on PDFsharp 6.2.4.
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using Rectangle = iText.Kernel.Geom.Rectangle;

namespace iText.Kernel.Pdf;

public sealed class PdfReader : IDisposable
{
    public PdfReader(Stream stream) => Stream = stream;

    internal Stream Stream { get; }

    internal PdfSharp.Pdf.PdfDocument Open() => PdfSharp.Pdf.IO.PdfReader.Open(Stream, PdfDocumentOpenMode.Modify);

    public void Dispose() => Stream.Dispose();
}

public sealed class PdfWriter
{
    public PdfWriter(Stream stream) => Stream = stream;

    internal Stream Stream { get; }
}

/// <summary>With a writer, the changed document is saved to the writer's stream on Dispose.</summary>
public sealed class PdfDocument : IDisposable
{
    private readonly PdfSharp.Pdf.PdfDocument _document;
    private readonly PdfWriter? _writer;

    public PdfDocument(PdfReader reader, PdfWriter? writer = null)
    {
        _document = reader.Open();
        _writer = writer;
    }

    public int GetNumberOfPages() => _document.PageCount;

    /// <summary>1-based, as in iText.</summary>
    public PdfPage GetPage(int pageNumber) => new(_document.Pages[pageNumber - 1]);

    public void Dispose()
    {
        if (_writer is not null)
            _document.Save(_writer.Stream, false);
        _document.Dispose();
    }
}

public sealed class PdfPage
{
    internal PdfPage(PdfSharp.Pdf.PdfPage page) => Page = page;

    internal PdfSharp.Pdf.PdfPage Page { get; }

    /// <summary>The MediaBox, in PDF points.</summary>
    public Rectangle GetPageSize()
    {
        var box = Page.MediaBox;
        return new Rectangle((float)box.X1, (float)box.Y1, (float)box.Width, (float)box.Height);
    }

    /// <summary>Graphics that draw over the page's content, with the origin at the top left.</summary>
    internal XGraphics Graphics() => XGraphics.FromPdfPage(Page, XGraphicsPdfPageOptions.Append);

    /// <summary>Turns a box measured from the bottom left of the page into one measured from the top left.</summary>
    internal XRect FromBottomLeft(double x, double y, double width, double height)
        => new(x, Page.Height.Point - y - height, width, height);
}
