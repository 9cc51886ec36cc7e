/*
 * Holds the three panel brightness readings from SimConnect; Unknown has all three unset.
 */
namespace TouchMcdu.Bridge.Core.Sim;

/// <summary>
/// Cockpit panel brightness as SimConnect reports it.
///
/// Each reading is null while SimConnect has not delivered it, which the consumer must read as "do not
/// touch".
/// </summary>
public sealed record LightingState(double? Backlight, double? Daylight, double? Flood)
{
    public static LightingState Unknown { get; } = new(null, null, null);
}
