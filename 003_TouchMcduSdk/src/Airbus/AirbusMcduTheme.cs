/*
 * Holds the colour strings, shading strengths and typography used to draw a control display unit,
 * with two ready-made presets. The record's string members are colours, and its doubles set the
 * strength of shading and texture effects. The static class builds each preset once with an object
 * initializer that sets every required member and overrides only some defaults. Every member is
 * init-only, so a variant is made with a with expression, which copies a preset and leaves the
 * shared instance unchanged.
 */
namespace TouchMcdu.Sdk.Airbus;

/// <summary>
/// Colour, texture and typography settings for drawing an Airbus MCDU.
/// </summary>
public sealed record AirbusMcduTheme
{
    // Case
    public required string Name { get; init; }
    /// <summary>
    /// The compiler rejects any initializer that omits a required member, so adding a new required
    /// member forces every preset to set it.
    /// </summary>
    public required string Body { get; init; }
    public required string Pocket { get; init; }
    public required string Rail { get; init; }
    public required string EdgeLight { get; init; }
    /// <summary>
    /// A preset that omits one of these doubles gets its default; IniA330 sets neither EdgeShadow
    /// nor InsetShadow, so both are 0.6 there.
    /// </summary>
    public double EdgeLightOpacity { get; init; } = 0.35;
    public double EdgeShadow { get; init; } = 0.6;
    public double InsetShadow { get; init; } = 0.6;
    public double Grain { get; init; } = 0.4;
    public double Mottle { get; init; } = 0.3;
    public double Flecks { get; init; } = 0.25;

    // Screen + Display
    public required string ScreenRecess { get; init; }
    public required string ScreenRecessLit { get; init; }
    public required string DisplayWell { get; init; }
    /// <summary>
    /// IniA32x overrides Display, while IniA330 keeps this default.
    /// </summary>
    public string Display { get; init; } = "#000";

    // LSK keys
    public required string KeyFace { get; init; }
    public required string KeyRim { get; init; }
    public required string KeyHighlight { get; init; }
    public required string KeyShadow { get; init; }
    public required string KeyDish { get; init; }
    public required string KeyWell { get; init; }
    /// <summary>
    /// IniA330 leaves both unset, so it gets 0.75 and 0.1, the same values IniA32x sets explicitly.
    /// </summary>
    public double WellShadow { get; init; } = 0.75;
    public double PlasticGrain { get; init; } = 0.1;

    // Type
    public required string Legend { get; init; }
    /// <summary>
    /// Neither preset sets Backlight, so both use this default; only IniA330 overrides
    /// BacklightGlow.
    /// </summary>
    public string Backlight { get; init; } = "#fff4e6";
    public string BacklightGlow { get; init; } = "#ff7a36";
    /// <summary>
    /// IniA330 keeps 600 and 1.0 here, while IniA32x uses 500 and 0.7.
    /// </summary>
    public int LegendWeight { get; init; } = 600;
    public double ArrowWeight { get; init; } = 1.0;

    // Panel
    public required string LeaderLine { get; init; }
    public required string Sensor { get; init; }
    public double SensorShine { get; init; } = 0.18;

    // Fastener (Airbus Dzus-1 quarter-turn)
    public required string DzusCollar { get; init; }
    public required string DzusGroove { get; init; }
    public required string DzusHead { get; init; }
    public required string ScrewSlot { get; init; }
    public required string CrossHead { get; init; }
    public required string CrossRing { get; init; }

    // Chrome
    public required string Annunciator { get; init; }

    // Generation-specific markings
    public string? Grip { get; init; } = "#1e1f21";
    public string? StripFill { get; init; } = "#1e1f21";
    public string? StripText { get; init; } = "#3b3c3f";
    public string? LampAmber { get; init; } = "#d98c5f";
    public string? LampWhite { get; init; } = "#ece8df";

    /// <summary>RAD NAV key label, lines separated by '\n'.</summary>
    public string RadNavLabel { get; init; } = "RAD\nNAV";

    /// <summary>
    /// This uses CSS font-family syntax: quoted names are tried in order, and the generic family is
    /// the last fallback. Neither preset overrides it.
    /// </summary>
    public string FontFamily { get; init; } =
        "'Barlow', 'Barlow Semi Condensed', Arial, sans-serif";
}

/// <summary>
/// Shared preset instances, built once on first access to the class and returned as the same object
/// on every read.
/// </summary>
public static class AirbusMcduThemes
{
    /// <summary>
    /// Its RadNavLabel matches the default; IniA330 reverses the two lines to "NAV\nRAD".
    /// </summary>
    public static AirbusMcduTheme IniA32x { get; } = new()
    {
        Name = "a32x",
        Body = "#373c43",
        Pocket = "#0c0d0f",
        Rail = "#3b4046",
        EdgeLight = "#a9b3c0", EdgeLightOpacity = 0.3,
        EdgeShadow = 0.6, InsetShadow = 0.65, Grain = 0.22, Mottle = 0.14, Flecks = 0.12,
        ScreenRecess = "#34393f", ScreenRecessLit = "#464d54", DisplayWell = "#1b1e22", Display = "#100f0d",
        KeyFace = "#1e1b19", KeyRim = "#2a2623", KeyHighlight = "#47413b", KeyShadow = "#0e0d0c",
        KeyDish = "#211e1b", KeyWell = "#141313", WellShadow = 0.75, PlasticGrain = 0.1,
        Legend = "#cdbfae", LegendWeight = 500, ArrowWeight = 0.7,
        LeaderLine = "#d2c6b1", Sensor = "#6b6967", SensorShine = 0.18,
        // A320 CD-24: collar darker than the body with a RAISED rim; flat head,
        // straight black slot, no crosshair.
        DzusCollar = "#40464e", DzusGroove = "#15171a", DzusHead = "#3a3f47",
        ScrewSlot = "#060708", CrossHead = "#58544e", CrossRing = "#121211",
        Annunciator = "#1a1a1b",
        StripFill = "#232426", StripText = "#3c3d40", // engraved on the black A320 strip
        RadNavLabel = "RAD\nNAV",
    };

    // A330-200 CDU: graphite panel, matte black pocket, carbon-fiber
    // grip on the left fascia, dark-charcoal keycaps with calm white legends.
    public static AirbusMcduTheme IniA330 { get; } = new()
    {
        Name = "a330",
        Body = "#50575a",
        Pocket = "#1b1d1d",
        Rail = "#4a5255",
        EdgeLight = "#c3c8cb", EdgeLightOpacity = 0.3,
        Grain = 0.2, Mottle = 0.12, Flecks = 0.1,
        ScreenRecess = "#353e42", ScreenRecessLit = "#3f484c", DisplayWell = "#151718",
        KeyFace = "#1c1d1c", KeyRim = "#2b2c2b", KeyHighlight = "#484a49", KeyShadow = "#0a0b0a",
        KeyDish = "#1f201f", KeyWell = "#0e0f0f",
        Legend = "#fff4ec",
        BacklightGlow = "#ff6a2a",
        LeaderLine = "#a8aeb2",
        Sensor = "#a9a8a2", SensorShine = 0.25,
        // A330-200 CD-24: collar SUNK into the body, head RAISED with its
        // rim proud, straight full-diameter slot, phillips crosshead.
        DzusCollar = "#34383a", DzusGroove = "#161718", DzusHead = "#2c2f31",
        ScrewSlot = "#070808", CrossHead = "#2a2d2e", CrossRing = "#0a0d0d",
        Annunciator = "#272727",
        Grip = "#222220",
        RadNavLabel = "NAV\nRAD",
    };
}
