namespace TouchMcdu.Bridge.Core.Web;

/// <summary>How the web host is set up.</summary>
/// <param name="Port">The HTTP port it listens on, on every address.</param>
/// <param name="WebRoot">The folder of the page tablets and phones open; null or missing serves no page.</param>
/// <param name="DevReferenceDirectory">Dev-only: a folder served at /dev/reference.</param>
public sealed record BridgeOptions(int Port, string? WebRoot = null, string? DevReferenceDirectory = null);
