/*
 * Holds the link state to the toolbar and page as a record, so states compare by value and a
 * changed state is a new instance. Only the toolbar fields are required; the rest default to false
 * or null.
 */
namespace TouchMcdu.Bridge.Core.Mirror;

/// <summary>
/// The state of the link between the bridge and the simulator's toolbar panel and page.
/// </summary>
/// <param name="ToolbarConnected">Whether the toolbar side is connected.</param>
/// <param name="ToolbarVersion">The version reported by the toolbar, if known.</param>
/// <param name="ButtonInToolbar">Whether the toolbar shows the button, if known.</param>
/// <param name="PageConnected">Whether the page running in the simulator is connected.</param>
/// <param name="PanelOpen">Whether the panel is open.</param>
/// <param name="PanelInWindow">Whether the panel is in its own window.</param>
/// <param name="Probed">What the probe found, if anything.</param>
/// <param name="Shown">What is currently shown, if known.</param>
public sealed record MirrorLinkState(
    bool ToolbarConnected,
    string? ToolbarVersion,
    bool? ButtonInToolbar,
    bool PageConnected = false,
    bool PanelOpen = false,
    bool PanelInWindow = false,
    MirrorProbe? Probed = null,
    MirrorShown? Shown = null
)
{
    /// <summary>
    /// One shared instance with every flag false and every optional value null.
    /// </summary>
    public static MirrorLinkState Disconnected { get; } = new(false, null, null);
}

/// <summary>The size of the screen the aircraft is actually showing, where that is known.</summary>
public sealed record LiveView(int Number, int Width, int Height);
