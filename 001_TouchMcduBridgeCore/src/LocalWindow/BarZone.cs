/*
 * Classifies a title-bar point: off, caption, top resize edge or corner, or button.
 */
namespace TouchMcdu.Bridge.Core.LocalWindow;

/// <summary>What a point on the window's title bar is.</summary>
public enum BarZone
{
    Off,
    Caption,
    ResizeTop,
    ResizeTopLeft,
    ResizeTopRight,
    Button,
}
