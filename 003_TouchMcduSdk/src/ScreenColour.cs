/*
 * Names the eight colours a screen cell can be drawn in.
 */
namespace TouchMcdu.Sdk;

public enum ScreenColour
{
    White,
    Grey,
    Green,
    Cyan,
    Amber,
    Yellow,
    Magenta,
    Red,
}
