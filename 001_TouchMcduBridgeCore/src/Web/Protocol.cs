/*
 * Defines the JSON contract with browser clients: shared serializer settings, the incoming
 * ClientMessage frame, and outgoing records for bezel rectangles, aircraft and profile rows.
 * Protocol turns a screen frame into a ScreenRequest and maps key routing outcomes to fixed
 * kebab-case strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TouchMcdu.Bridge.Core.Plugins;
using TouchMcdu.Bridge.Core.Routing;
using TouchMcdu.Bridge.Core.Screen;
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Web;

public static class Protocol
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading, so ClientMessage.T is read
    /// from "t". Null properties are left out of output, so an AircraftDto with a null Path has no
    /// "path" key.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    // A well-formed screen frame's request — null when it isn't
    // (unsupported source, or a unit other than 1 or 2).
    public static ScreenRequest? ScreenRequestOf(ClientMessage message)
    {
        ScreenMethod method;
        switch (message.Source)
        {
            // "popout" is treated exactly like "native"; both request the native screen method.
            case "native" or "popout": method = ScreenMethod.Native; break;
            case "mirror": method = ScreenMethod.Mirror; break;
            default: return null;
        }
        // A missing Unit also fails this pattern, which is what makes Unit.Value below safe.
        if (message.Unit is not (1 or 2))
            return null;
        return new ScreenRequest(message.Unit.Value, method);
    }

    // Wire name of a key routing result.
    public static string ResultName(KeyRouteResult result) => result switch
    {
        KeyRouteResult.Sent => "sent",
        KeyRouteResult.NothingToDo => "nothing-to-do",
        KeyRouteResult.NoProfile => "no-profile",
        KeyRouteResult.UnknownProfile => "unknown-profile",
        KeyRouteResult.ProfileDisabled => "profile-disabled",
        KeyRouteResult.UnknownKey => "unknown-key",
        KeyRouteResult.InvalidUnit => "invalid-unit",
        KeyRouteResult.SimDisconnected => "sim-disconnected",
        _ => "error",
    };
}

// Client → host frame: T is the frame kind, plus id, phase, unit and
// profile; screen frames name their source (native|mirror|popout), key
// frames may carry a form.
public sealed record ClientMessage(
    string T, string Id, string Phase, int? Unit,
    string Profile, string Source = null, string Form = null);

public sealed record RectDto(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// The four bezel coordinates are copied unchanged.
    /// </summary>
    public static RectDto From(BezelRect r) => new(r.X, r.Y, r.Width, r.Height);
}

public sealed record AircraftDto(string? Title, string? Path, string? ProfileId);

// One row of the profile picker; Id is what a key frame's profile field
// must carry.
public sealed record ProfileSummary(
    string Id, string Name, string PluginId, string PluginName,
    IReadOnlyList<int> Units, bool Enabled, string License,
    IReadOnlyList<string> ScreenMethods)
{
    /// <summary>
    /// A profile without an McduExport offers only "mirror"; one with it offers "native" first,
    /// then "mirror".
    /// </summary>
    public static ProfileSummary From(ProfileEntry e) => new(
        e.Id, e.Profile.DisplayName, e.Plugin.Info.Id, e.Plugin.Info.Name,
        e.Profile.Units, e.Enabled, e.Plugin.License.Description,
        e.Profile.McduExport is null ? ["mirror"] : ["native", "mirror"]);
}
