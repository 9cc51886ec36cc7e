/*
 * A captured picture as 8-bit RGB pixels, row by row. Ink is a pixel's brightest channel scaled to
 * 0..1; InkAt blends the two pixels either side of a fractional column. Anything off the picture
 * reads as dark.
 */
namespace TouchMcdu.Bridge.Core.Screen;

/// <summary>A picture of a screen, as captured from a window.</summary>
public sealed class ScreenFrame
{
    private readonly byte[] _rgb;

    /// <param name="rgb">Width x Height pixels of three bytes (red, green, blue), top row first.</param>
    public ScreenFrame(int width, int height, byte[] rgb)
    {
        if (rgb.Length != width * height * 3)
            throw new ArgumentException($"{width}x{height} RGB needs {width * height * 3} bytes, got {rgb.Length}.", nameof(rgb));
        Width = width;
        Height = height;
        _rgb = rgb;
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>The pixel rows, three bytes a pixel.</summary>
    public ReadOnlySpan<byte> Pixels => _rgb;

    /// <summary>A pixel's colour, each channel 0..1.</summary>
    public (float R, float G, float B) Rgb(int x, int y)
    {
        var i = (y * Width + x) * 3;
        return (_rgb[i] / 255f, _rgb[i + 1] / 255f, _rgb[i + 2] / 255f);
    }

    /// <summary>How lit a pixel is: its brightest channel, 0..1; 0 off the picture.</summary>
    public float Ink(int x, int y)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height) return 0;
        var i = (y * Width + x) * 3;
        return Math.Max(_rgb[i], Math.Max(_rgb[i + 1], _rgb[i + 2])) / 255f;
    }

    /// <summary>The ink at a fractional column, blended from the two pixels either side.</summary>
    public float InkAt(float x, int y)
    {
        var left = (int)MathF.Floor(x);
        var t = x - left;
        return Ink(left, y) * (1 - t) + Ink(left + 1, y) * t;
    }

    /// <summary>A copy of one rectangle of the picture.</summary>
    public ScreenFrame Crop(int x, int y, int width, int height)
    {
        var rgb = new byte[width * height * 3];
        for (var row = 0; row < height; row++)
            _rgb.AsSpan(((y + row) * Width + x) * 3, width * 3).CopyTo(rgb.AsSpan(row * width * 3));
        return new ScreenFrame(width, height, rgb);
    }

    /// <summary>Whether both pictures have the same size and pixels.</summary>
    public bool SamePixels(ScreenFrame other) =>
        Width == other.Width && Height == other.Height && _rgb.AsSpan().SequenceEqual(other._rgb);

    /// <summary>
    /// The smallest rectangle holding every pixel that differs from <paramref name="previous"/>, a
    /// picture of the same size; null when none does.
    /// </summary>
    public (int X, int Y, int Width, int Height)? ChangedArea(ScreenFrame previous)
    {
        int left = Width, top = Height, right = -1, bottom = -1;
        for (var y = 0; y < Height; y++)
        for (var x = 0; x < Width; x++)
        {
            var i = (y * Width + x) * 3;
            if (_rgb[i] == previous._rgb[i] && _rgb[i + 1] == previous._rgb[i + 1] && _rgb[i + 2] == previous._rgb[i + 2]) continue;
            left = Math.Min(left, x); right = Math.Max(right, x);
            top = Math.Min(top, y); bottom = Math.Max(bottom, y);
        }
        return right < 0 ? null : (left, top, right - left + 1, bottom - top + 1);
    }
}
