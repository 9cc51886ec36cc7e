/*
 * Example plug-in: the A340 MCDU, put together from the Sdk's Airbus helpers alone.
 */
using TouchMcdu.Sdk;
using TouchMcdu.Sdk.Airbus;

namespace IniAirbus;

/// <summary>
/// Builds its single A340 profile entirely from the Sdk's Airbus helpers; Units and ScreenReading
/// keep their defaults, units 1 and 2 and null.
/// </summary>
public sealed class IniAirbusPlugin : IMcduPlugin
{
    public PluginInfo Info { get; } = new("example.ini-airbus", "INI Airbus (example)", new Version(1, 0, 0), "TouchMCDU", PluginLicense.Free);

    public IReadOnlyList<AircraftProfile> Profiles { get; } =
    [
        new AircraftProfile
        {
            Id = "ini-a340",
            DisplayName = "A340",
            Match = IniAirbusMatch.For("A340"),
            Bezel = AirbusMcduBezel.Build(AirbusMcduLayouts.IniA330, AirbusMcduThemes.IniA330),
            Keys = IniAirbusBindings.Create(),
            Annunciators = IniAirbusAnnunciators.A32x,
            Lighting = IniAirbusLighting.A330,
            McduExport = IniAirbusMcduExport.A340,
        },
    ];

    /// <summary>
    /// Only logs the plug-in's name and profile count, here one.
    /// </summary>
    public void Initialize(IPluginHost host) => host.Log($"{Info.Name}: {Profiles.Count} profile(s)");
}
