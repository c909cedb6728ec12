// Stand-in for iText 8, which no registry here serves: the standard fonts that src/ names, drawn by
// PDFsharp with a system font (DejaVu Sans on Linux, Arial on Windows).
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace iText.Kernel.Font;

public static class PdfFontFactory
{
    /// <summary>"Helvetica" or "Helvetica-Bold".</summary>
    public static PdfFont CreateFont(string name) => new(name.EndsWith("-Bold", StringComparison.OrdinalIgnoreCase));
}

public sealed class PdfFont
{
    static PdfFont() => GlobalFontSettings.FontResolver ??= new SystemFontResolver();

    internal PdfFont(bool bold) => Bold = bold;

    internal bool Bold { get; }

    internal XFont ToXFont(float size) => new("Helvetica", size, Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);

    private sealed class SystemFontResolver : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new(bold ? "Bold" : "Regular");

        public byte[] GetFont(string faceName) => File.ReadAllBytes(OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), faceName == "Bold" ? "arialbd.ttf" : "arial.ttf")
            : faceName == "Bold" ? "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf" : "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
    }
}
