/*
 * Describes how the MCDU screen is read for this family: a grid of three bytes per cell, a colour
 * palette, a table mapping lowercase letters to symbols, and an A340 export whose two units read
 * from different variable prefixes.
 */
namespace TouchMcdu.Sdk.Airbus;

using TouchMcdu.Sdk;

/// <summary>
/// INI/IFlyByWire-family MCDU screen export: 24 columns by 14 rows of three-byte cells, with lowercase letters
/// standing for the MCDU's special glyphs. The A340 export is gated by the <c>INI_MCDU_OPTION</c> variable.
/// </summary>
public static class IniAirbusMcduExport
{
    /// <summary>
    /// Twenty-four columns by fourteen rows at three bytes each (letter, colour, size flags, with flag value 1
    /// marking the small font) gives 1008 bytes per screen. Colours lists the colours in a different order from the ScreenColour declaration.
    /// </summary>
    public static McduExportFormat Format { get; } = new(
        Columns: 24,
        Rows: 14,
        SmallFont: 1,
        Colours: new[]
        {
            ScreenColour.White,
            ScreenColour.Cyan,
            ScreenColour.Amber,
            ScreenColour.Green,
            ScreenColour.Grey,
            ScreenColour.Red,
            ScreenColour.Yellow,
            ScreenColour.Magenta,
        },
        Symbols: new Dictionary<char, string>
        {
            ['a'] = "←",
            ['b'] = "→",
            ['e'] = "↑",
            ['f'] = "↓",
            ['d'] = "°",
            ['o'] = "□",
            ['c'] = "Δ",
            ['p'] = "■",
        });

    /// <summary>A340 MCDU export for units 1 and 2.</summary>
    public static McduExport A340 { get; } = new(
        Areas: new Dictionary<int, string> { [1] = "A340MCDU", [2] = "iniAirbusMCDU_2" },
        Format: Format)
    {
        // Ties the export to the INI_MCDU_OPTION variable together with the value 1.
        Switch = new McduExportSwitch(new LVarReading("INI_MCDU_OPTION"), 1d),
    };
}
