/*
 * Shapes relay state into records that are serialised for the panels. The message records each
 * expose a constant T naming their kind, and their static factories copy values out of profile
 * entries, the sim connection, the plugin catalog, and lighting, annunciator and screen state.
 * StateMessage.Build asks the catalog which profile matches the current aircraft, and
 * ScreenMessage.From flattens glyphs into positional arrays.
 */
using TouchMcdu.Bridge.Core.Plugins;
using TouchMcdu.Bridge.Core.Screen;
using TouchMcdu.Bridge.Core.Sim;

namespace TouchMcdu.Bridge.Core.Web;

/// <summary>the full document behind `/api/profiles/{id}` - used to load one into the editor</summary>
public sealed record ProfileDetail(
    string Id, string Name, double Width, double Height, RectDto Screen, IReadOnlyList<string> Keys,
    IReadOnlyList<int> Units, bool Enabled)
{
    public static ProfileDetail From(ProfileEntry e)
    {
        // Size, screen rectangle and key ids come from the bezel, while name and units come from
        // the profile itself.
        var b = e.Profile.Bezel;
        return new ProfileDetail(e.Id, e.Profile.DisplayName, b.Width, b.Height, RectDto.From(b.Screen),
            b.KeyIds, e.Profile.Units, e.Enabled);
    }
}

/// <summary>`state` - the aircraft, the resolved profile and whether the sim's up</summary>
public sealed record StateMessage(
    string Version, string Sim, AircraftDto? Aircraft, IReadOnlyList<ProfileSummary> Profiles, int Clients)
{
    /// <summary>
    /// T has no backing field, so it is serialised next to the positional properties and lets
    /// clients tell messages apart.
    /// </summary>
    public string T => "state";

    public static StateMessage Build(BridgeInfo info, PluginCatalog catalog, ISimConnection sim, int clients)
    {
        var aircraft = sim.Aircraft;
        // Detect may return null, and the aircraft's profile id is then null. With no aircraft at
        // all, the Aircraft field is null.
        var detected = catalog.Detect(aircraft);
        return new StateMessage(
            info.Version,
            sim.State == SimConnectionState.Connected ? "connected" : "disconnected",
            aircraft is null ? null : new AircraftDto(aircraft.Title, aircraft.Path, detected?.Id),
            catalog.Profiles.Select(ProfileSummary.From).ToList(),
            clients);
    }
}

/// <summary>`keyResult` - a key finished</summary>
public sealed record KeyResultMessage(string Id, string Phase, string Result)
{
    public string T => "keyResult";
}

/// <summary>`lighting` - the levels</summary>
public sealed record LightingMessage(double? Backlight, double? Daylight, double? Flood)
{
    public string T => "lighting";

    /// <summary>
    /// Null levels pass through unchanged.
    /// </summary>
    public static LightingMessage From(LightingState state) => new(state.Backlight, state.Daylight, state.Flood);
}

/// <summary>`annunciators` - the lit sets</summary>
public sealed record AnnunciatorsMessage(IReadOnlyDictionary<int, IReadOnlyList<string>> Units)
{
    public string T => "annunciators";

    public static AnnunciatorsMessage From(AnnunciatorState state) => new(state.Lit);
}

/// <summary>`screen` - the mirrored display text</summary>
public sealed record ScreenMessage(int Unit, string Status, IReadOnlyList<object[]> Glyphs)
{
    public string T => "screen";

    /// <summary>
    /// With glyphs false, only unit and status are sent, with an empty list. Any status not listed
    /// maps to no-aircraft. Each glyph becomes [row, col, char, colour, large], with the colour
    /// name lowercased.
    /// </summary>
    public static ScreenMessage From(ScreenState state, bool glyphs = true) => new(
        state.Unit,
        state.Status switch
        {
            ScreenStatus.Reading => "reading",
            ScreenStatus.Unsupported => "unsupported",
            ScreenStatus.MirrorOpening => "mirror-opening",
            ScreenStatus.MirrorClickToolbar => "mirror-click-toolbar",
            ScreenStatus.MirrorNotInstalled => "mirror-not-installed",
            ScreenStatus.MirrorClosedByGuard => "mirror-guard-closed",
            ScreenStatus.MirrorNoMcdu => "mirror-no-mcdu",
            ScreenStatus.ExportWaiting => "export-waiting",
            _ => "no-aircraft",
        },
        glyphs
            ? state.Glyphs.Select(g => (object[])[g.Row, g.Col, g.Char, g.Colour.ToString().ToLowerInvariant(), g.Large]).ToList()
            : new List<object[]>());
}
