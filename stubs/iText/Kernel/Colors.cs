// Stand-in for iText 8, which no registry here serves: an RGB colour, each part 0 to 255.
using PdfSharp.Drawing;

namespace iText.Kernel.Colors;

public sealed class DeviceRgb
{
    public DeviceRgb(int red, int green, int blue) => Color = XColor.FromArgb(red, green, blue);

    internal XColor Color { get; }
}
