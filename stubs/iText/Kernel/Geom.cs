// Stand-in for iText 8, which no registry here serves: a rectangle in PDF points, origin at the bottom left.
namespace iText.Kernel.Geom;

public sealed class Rectangle
{
    private readonly float _x;
    private readonly float _y;
    private readonly float _width;
    private readonly float _height;

    public Rectangle(float x, float y, float width, float height)
    {
        _x = x;
        _y = y;
        _width = width;
        _height = height;
    }

    public float GetX() => _x;

    public float GetY() => _y;

    public float GetWidth() => _width;

    public float GetHeight() => _height;
}
