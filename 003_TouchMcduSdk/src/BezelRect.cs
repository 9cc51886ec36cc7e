/*
 * Holds a rectangle as origin plus size; its edges and centre are recomputed on each read.
 */
namespace TouchMcdu.Sdk;

public record struct BezelRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + (Width / 2d);
    public double CenterY => Y + (Height / 2d);
}
