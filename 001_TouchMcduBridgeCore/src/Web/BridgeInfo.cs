using System.Text.Json.Serialization;

namespace TouchMcdu.Bridge.Core.Web;

/// <summary>The first message a connecting client gets.</summary>
/// <param name="Version">The bridge's <c>MAJOR.MINOR.PATCH</c> version.</param>
public sealed record BridgeInfo(
    [property: JsonPropertyName("version")] string Version);
