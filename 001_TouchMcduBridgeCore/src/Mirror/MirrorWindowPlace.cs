/*
 * Describes where the mirror window sits, how big it is and how big its drawing area is. It also
 * gives an IMirrorWindow that finds nothing, for use when no window is available.
 */
namespace TouchMcdu.Bridge.Core.Mirror;

/// <summary>
/// The position and size of the mirror window, and the size of the area it draws in.
/// </summary>
/// <param name="X">Left edge of the window.</param>
/// <param name="Y">Top edge of the window.</param>
/// <param name="Width">Width of the window.</param>
/// <param name="Height">Height of the window.</param>
/// <param name="DrawingWidth">Width of the drawing area.</param>
/// <param name="DrawingHeight">Height of the drawing area.</param>
/// <param name="OnAMonitor">Whether the window is on a monitor.</param>
public readonly record struct MirrorWindowPlace(
    int X, int Y, int Width, int Height, int DrawingWidth, int DrawingHeight, bool OnAMonitor)
{
    public (int Width, int Height) DrawingArea => (DrawingWidth, DrawingHeight);

    /// <summary>
    /// Produces text for logs, for example "(10,20) 800x600, drawing area 780x560, ON A MONITOR".
    /// </summary>
    public override string ToString() =>
        $"({X},{Y}) {Width}x{Height}, drawing area {DrawingWidth}x{DrawingHeight}, {(OnAMonitor ? "ON A MONITOR" : "off every monitor")}";
}

/// <summary>Used when no mirror window is available. It finds nothing and does nothing.</summary>
public sealed class NoMirrorWindow : IMirrorWindow
{
    /// <summary>
    /// Every member returns null, false or (0,0), so callers take the "not found" path instead of
    /// hitting exceptions.
    /// </summary>
    public nint? Find() => null;
    public MirrorWindowPlace? Place(nint window) => null;
    public (int X, int Y) MoveOffScreen(nint window) => (0, 0);
    public bool SetDrawingArea(nint window, int width, int height) => false;
    public TouchMcdu.Bridge.Core.Screen.ScreenFrame? Capture(nint window) => null;
}
