/*
 * Turns one set of status inputs into what the main window draws, with no state of its own. Take
 * builds the simulator row from the connection state. It adds the mirror row and package block
 * only when a package status is known, and fills in aircraft and profile text. Mirror walks a
 * fixed chain of checks and the first that matches picks the row. Block labels the installed
 * version and maps the install action to a button. Note picks at most one hint, in priority order.
 */
using TouchMcdu.Bridge.Core.Mirror;
using TouchMcdu.Bridge.Core.Screen;
using TouchMcdu.Bridge.Core.Sim;

namespace TouchMcdu.Bridge.Core.Status;

/// <summary>
/// What the Bridge's main window shows, derived from one read of the bridge rather than carrying its
/// own copy of that truth. The simulator row is always there; the mirror row is added when a package
/// status is known, told apart as not installed / installed but not loaded (a restart of MSFS is
/// needed) / toolbar button withdrawn / reading / ready. Pure so the same inputs always draw the same
/// column, and the window renders what this says rather than re-deciding.
/// </summary>
public sealed record StatusSnapshot(
    IReadOnlyList<StatusRow> Stages,
    string Aircraft,
    string Profile,
    PackageBlock Package)
{
    public const string SimStage = "MSFS (SimConnect)";
    public const string MirrorStage = "Mirror";

    /// <summary>MSFS SimConnect and the mirror, in a fixed order.</summary>
    public static StatusSnapshot Take(StatusInputs inputs)
    {
        // Only Connected counts as connected; every other state shows "waiting" in the warning
        // tone, and Demo changes the label only while connected.
        var simConnected = inputs.Sim == SimConnectionState.Connected;

        var stages = new List<StatusRow>
        {
            new(
                SimStage,
                simConnected ? StatusTone.Good : StatusTone.Warn,
                simConnected
                    ? inputs.Demo ? "fake simulator" : "connected"
                    : "waiting"),
        };
        // With no package status there is no mirror row, and the package block below is null as
        // well.
        if (inputs.Package is { } package)
        {
            stages.Add(Mirror(inputs, package, simConnected));
        }

        // Fallbacks: with no aircraft title the text is "unknown" while connected and "—"
        // otherwise; with no profile it is "—" when no aircraft is known and "not supported" when
        // one is.
        return new StatusSnapshot(
            stages,
            inputs.Aircraft?.Title ?? (simConnected ? "unknown" : "—"),
            inputs.Profile ?? (inputs.Aircraft is null ? "—" : "not supported"),
            inputs.Package is { } shown ? Block(inputs, shown) : null);
    }

    /// <summary>The installed and bundled mirror versions, and what the install button offers.</summary>
    private static PackageBlock Block(StatusInputs inputs, MirrorPackageStatus package)
    {
        // Not installed gives "none", installed without a readable version gives "damaged", and a
        // legacy copy gets a suffix after its version.
        var installed = package.Installed
            ? package.InstalledVersion is { } version
                ? version + (package.LegacyCopy ? " (SugarMCDU)" : "")
                : "damaged"
            : "none";
        // UpToDate keeps the "Update" label but disables the button; any action not listed falls
        // back to a disabled "Install".
        var (action, enabled) = package.InstallAction(inputs.Port) switch
        {
            MirrorInstallAction.Install or MirrorInstallAction.Reinstall => ("Install", true),
            MirrorInstallAction.Update => ("Update", true),
            MirrorInstallAction.UpToDate => ("Update", false),
            _ => ("Install", false),
        };

        return new PackageBlock(
            installed,
            package.Bundled?.ToString() ?? "none",
            action,
            enabled,
            package.Installed,
            Note(inputs, package));
    }

    private static string? Note(StatusInputs inputs, MirrorPackageStatus package)
    {
        // Priority: a missing Community folder wins, then a port mismatch (only when installed
        // with a known port), then a toolbar version differing from the installed one, compared as
        // text. For example, installed 1.2.0 with the toolbar reporting "1.1.0" gives "Restart
        // MSFS to load 1.2.0".
        return package.CommunityFolder is null
            ? "Community folder not found: start MSFS 2024 once."
            : package is { Installed: true, InstalledPort: { } port } && port != inputs.Port
            ? $"Wrong port: set for {port}, this bridge uses {inputs.Port}."
            : inputs.Link.ToolbarVersion is { } seen
            && package.InstalledVersion is { } installedVersion
            && seen != installedVersion.ToString()
            ? $"Restart MSFS to load {installedVersion}."
            : null;
    }

    private static StatusRow Mirror(StatusInputs inputs, MirrorPackageStatus package, bool simConnected)
    {
        var link = inputs.Link;
        // First match wins. "not loaded" is a warning only while the simulator is connected.
        // ButtonInToolbar is compared to false, so an unknown (null) value falls through to
        // reading/ready. "reading" needs any mirror-routed screen in the Reading status.
        return !package.Installed
            ? new StatusRow(MirrorStage, StatusTone.Warn, "not installed")
            : !link.ToolbarConnected
            ? new StatusRow(
                MirrorStage,
                simConnected ? StatusTone.Warn : StatusTone.Muted,
                "not loaded (restart MSFS)")
            : link.ButtonInToolbar == false
            ? new StatusRow(MirrorStage, StatusTone.Warn, "no toolbar button")
            : inputs.Screens.Any(s => s.ThroughMirror && s.Status == ScreenStatus.Reading)
            ? new StatusRow(MirrorStage, StatusTone.Good, "reading")
            : new StatusRow(MirrorStage, StatusTone.Good, "ready");
    }
}
