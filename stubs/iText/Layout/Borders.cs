// Stand-in for iText 8, which no registry here serves: a solid border of one colour and width.
using iText.Kernel.Colors;

namespace iText.Layout.Borders;

public sealed class SolidBorder
{
    public SolidBorder(DeviceRgb color, float width)
    {
        Color = color;
        Width = width;
    }

    internal DeviceRgb Color { get; }

    internal float Width { get; }
}
