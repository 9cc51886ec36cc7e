/*
 * The Mirror's window on Windows: the sim's top-level window captioned MirrorPackage.WindowCaption.
 * Place reads its frame and drawing (client) area and whether it touches any monitor; MoveOffScreen
 * puts it just right of the virtual desktop; SetDrawingArea resizes the frame so the client area
 * comes out at the size asked; Capture prints the client area, off-screen too, into 24-bit RGB.
 * Every call that measures works in physical pixels (per-monitor DPI awareness for the calling thread), so the
 * sizes match what the capture holds.
 */
using System.Runtime.InteropServices;
using TouchMcdu.Bridge.Core.Mirror;
using TouchMcdu.Bridge.Core.Screen;

namespace TouchMcdu.Bridge.Mirror;

/// <summary>The Mirror's window, found, placed and captured through user32 and gdi32.</summary>
internal sealed class Win32MirrorWindow : IMirrorWindow
{
    private const int SmXVirtualScreen = 76, SmYVirtualScreen = 77, SmCxVirtualScreen = 78;
    private const uint SwpNoSize = 0x1, SwpNoMove = 0x2, SwpNoZOrder = 0x4, SwpNoActivate = 0x10;
    private const uint MonitorDefaultToNull = 0, PwClientOnly = 0x1, PwRenderFullContent = 0x2;
    private static readonly nint PerMonitorAwareV2 = -4;

    public nint? Find() => FindWindow(null, MirrorPackage.WindowCaption) is var w && w != 0 ? w : null;

    public MirrorWindowPlace? Place(nint window) => Dpi(() =>
    {
        if (!IsWindow(window) || !GetWindowRect(window, out var frame) || !GetClientRect(window, out var client)) return (MirrorWindowPlace?)null;
        return new MirrorWindowPlace(frame.Left, frame.Top, frame.Right - frame.Left, frame.Bottom - frame.Top,
            client.Right, client.Bottom, MonitorFromRect(ref frame, MonitorDefaultToNull) != 0);
    });

    public (int X, int Y) MoveOffScreen(nint window) => Dpi(() =>
    {
        var x = GetSystemMetrics(SmXVirtualScreen) + GetSystemMetrics(SmCxVirtualScreen);
        var y = GetSystemMetrics(SmYVirtualScreen);
        SetWindowPos(window, 0, x, y, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
        return (x, y);
    });

    public bool SetDrawingArea(nint window, int width, int height) => Dpi(() =>
    {
        if (!GetWindowRect(window, out var frame) || !GetClientRect(window, out var client)) return false;
        SetWindowPos(window, 0, 0, 0, frame.Right - frame.Left + width - client.Right, frame.Bottom - frame.Top + height - client.Bottom,
            SwpNoMove | SwpNoZOrder | SwpNoActivate);
        return GetClientRect(window, out client) && client.Right == width && client.Bottom == height;
    });

    public ScreenFrame? Capture(nint window) => Dpi(() =>
    {
        if (!GetClientRect(window, out var client) || client.Right <= 0 || client.Bottom <= 0) return null;
        var (width, height) = (client.Right, client.Bottom);
        var screen = GetDC(window);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        var old = SelectObject(memory, bitmap);
        try
        {
            if (!PrintWindow(window, memory, PwClientOnly | PwRenderFullContent)) return null;
            var bgra = new byte[width * height * 4];
            // A negative height asks for the top row first.
            var info = new BitmapInfoHeader { Size = Marshal.SizeOf<BitmapInfoHeader>(), Width = width, Height = -height, Planes = 1, BitCount = 32 };
            SelectObject(memory, old);
            if (GetDIBits(memory, bitmap, 0, (uint)height, bgra, ref info, 0) != height) return null;
            var rgb = new byte[width * height * 3];
            for (int i = 0, j = 0; i < bgra.Length; i += 4, j += 3)
            {
                rgb[j] = bgra[i + 2];
                rgb[j + 1] = bgra[i + 1];
                rgb[j + 2] = bgra[i];
            }
            return new ScreenFrame(width, height, rgb);
        }
        finally
        {
            SelectObject(memory, old);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(window, screen);
        }
    });

    /// <summary>Runs a call with the thread per-monitor DPI aware, then puts the thread's awareness back.</summary>
    private static T Dpi<T>(Func<T> call)
    {
        var before = SetThreadDpiAwarenessContext(PerMonitorAwareV2);
        try { return call(); }
        finally { if (before != 0) SetThreadDpiAwarenessContext(before); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? className, string windowName);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint window, out Rect rect);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromRect(ref Rect rect, uint flags);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(nint window, nint dc, uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);

    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint context);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleBitmap(nint dc, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint item);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint item);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);
}
