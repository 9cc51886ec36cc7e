/*
 * Describes where each airframe reads its keypad backlight and flood-light levels. The A32x draws
 * flood from two input events plus a SimVar in percent, while the A330 uses a single input event.
 */
namespace TouchMcdu.Sdk.Airbus;

/// <summary>
/// INI/IFlyByWire-family cabin-lighting sources: the key backlight and the pedestal flood lights, read from
/// input events and, on the A32x, the <c>LIGHT POTENTIOMETER:7</c> SimVar in percent.
/// </summary>
public static class IniAirbusLighting
{
    public static CockpitLighting A32x { get; } = new()
    {
        KeyBacklight = new InputEventReading("AIRLINER_LT_PED_INTEG"),
        Flood =
        [
            new InputEventReading("AIRLINER_LT_PED_FLOOD_CPT"),
            new InputEventReading("AIRLINER_LT_PED_FLOOD_FO"),
            new SimVarReading("LIGHT POTENTIOMETER:7", "percent"),
        ],
    };

    public static CockpitLighting A330 { get; } = new()
    {
        KeyBacklight = new InputEventReading("AIRLINER_INTEG_LT_KNOB"),
        Flood = new[] { new InputEventReading("AIRLINER_FLOOD_LT_PED_KNOB") },
    };
}
