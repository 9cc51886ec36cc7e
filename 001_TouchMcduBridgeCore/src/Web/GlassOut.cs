/*
 * Checks a user-typed panel host address and reads that host's panel list over HTTP.
 * TryNormalizeHost produces the host:port string that GetPanelsAsync puts straight into the status
 * URL, so callers should normalize first. GetPanelsAsync parses the reply leniently: it skips
 * malformed entries and uses Int to read the optional dimensions.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TouchMcdu.Bridge.Core.Web;

// Reads the GlassOut host's panel list for the plugin's Settings page.
// Shape comes from the host's /status endpoint.
public static partial class GlassOut
{
    public const int DefaultPort = 8787;

    // "host" or "host:port". Hosts may be names, IPv4 literals, or a
    // bracketed IPv6 literal; the port, when present, must be 1..65535.
    [GeneratedRegex("^(?<host>[A-Za-z0-9](?:[A-Za-z0-9.\\-]{0,251}[A-Za-z0-9])?|\\[[0-9A-Fa-f:.]+\\])(?::(?<port>\\d{1,5}))?$")]
    private static partial Regex HostPattern();

    // The normalized "host:port" is both the persisted setting and the
    // cache key, so "localhost" and "localhost:8787" are the same host.
    // The normalized form always carries an explicit port, even when the
    // default was applied.
    public static bool TryNormalizeHost(string input, out string normalized)
    {
        normalized = "";
        if (string.IsNullOrWhiteSpace(input)) return false;
        Match m = HostPattern().Match(input.Trim());
        if (!m.Success) return false;
        // The pattern allows up to five digits, so values such as 0 or 99999 get past the regex
        // and are rejected by the range check below; five digits cannot overflow int.Parse.
        int port = m.Groups["port"].Success
            ? int.Parse(m.Groups["port"].Value) : DefaultPort;
        if (port is < 1 or > 65535) return false;
        // For example, "localhost" becomes "localhost:8787" and "[::1]:9000" keeps its brackets as
        // "[::1]:9000".
        normalized = $"{m.Groups["host"].Value}:{port}";
        return true;
    }

    // The host's panels, in the order the host lists them. Width and
    // height are null when the host doesn't report them as integers.
    public static async Task<IReadOnlyList<GlassOutPanel>> GetPanelsAsync(
        HttpClient http, string normalizedHost, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(
            $"http://{normalizedHost}/status", cancellationToken);
        // A non-success status throws here instead of returning an empty list, so callers can tell
        // an unreachable host from one with no panels.
        response.EnsureSuccessStatusCode();
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using JsonDocument doc = await JsonDocument.ParseAsync(
            stream, cancellationToken: cancellationToken);
        // A reply without a "panels" array yields an empty list instead of an error.
        if (!doc.RootElement.TryGetProperty("panels", out JsonElement panels)
            || panels.ValueKind != JsonValueKind.Array)
            return Array.Empty<GlassOutPanel>();
        var result = new List<GlassOutPanel>();
        foreach (JsonElement e in panels.EnumerateArray())
        {
            // Entries that are not objects or lack a string id are skipped silently.
            if (e.ValueKind == JsonValueKind.Object
                && e.TryGetProperty("id", out JsonElement id)
                && id.ValueKind == JsonValueKind.String
                && id.GetString() is string panelId)
            {
                // A missing or non-string name falls back to the id, so every panel has a display
                // name.
                string name = e.TryGetProperty("name", out JsonElement nm)
                    && nm.ValueKind == JsonValueKind.String
                    ? nm.GetString()! : panelId;
                result.Add(new GlassOutPanel(
                    panelId, name, Int(e, "width"), Int(e, "height")));
            }
        }
        return result;
    }

    /// <summary>
    /// A fractional or out-of-range number such as 1.5 or 3000000000 fails TryGetInt32 and becomes
    /// null.
    /// </summary>
    private static int? Int(JsonElement e, string name)
        => e.TryGetProperty(name, out JsonElement p)
            && p.ValueKind == JsonValueKind.Number
            && p.TryGetInt32(out int v) ? v : null;
}
