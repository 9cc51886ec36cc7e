/*
 * Declares three two-value enums: lamp colour, leader style and screw head.
 */
namespace TouchMcdu.Sdk.Airbus;

public enum LampColor
{
    White,
    Amber,
}

public enum LeaderStyle
{
    Lines,
    Ticks,
}

public enum ScrewHead
{
    Phillips,
    Slotted,
}
