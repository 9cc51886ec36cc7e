namespace TouchMcdu.Bridge.Core.Web;

/// <summary>
/// A cockpit-out display panel: its id, its name, and its size when known.
/// </summary>
public sealed record GlassOutPanel(string Id, string Name, int? Width, int? Height);
