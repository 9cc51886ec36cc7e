using TouchMcdu.Bridge.Core.Screen;

namespace TouchMcdu.Bridge.Core.Mirror;

/// <summary>
/// What the mirror monitor's window is, and what can be done with it.
/// </summary>
public interface IMirrorWindow
{
    /// <summary>The monitor's main window, or null while it is not open.</summary>
    nint? Find();

    /// <summary>Where a window stands. Null when the window is gone.</summary>
    MirrorWindowPlace? Place(nint window);

    /// <summary>Move a window off-screen, keeping its size.</summary>
    (int X, int Y) MoveOffScreen(nint window);

    /// <summary>
    /// Change only a window's drawing area. True when the drawing area is what was asked for.
    /// </summary>
    bool SetDrawingArea(nint window, int width, int height);

    /// <summary>The screen exactly as the monitor draws it; null when it can't be captured.</summary>
    ScreenFrame? Capture(nint window);
}
