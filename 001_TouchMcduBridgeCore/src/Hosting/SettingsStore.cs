/*
 * Load parses the file into a JSON tree and lets Upgrade rewrite an old key. It then binds the
 * tree with web defaults, meaning camelCase and case-insensitive names. A missing file, a
 * non-object root or the caught exception types all yield default settings. Save creates the
 * folder and overwrites the whole file with indented JSON; its I/O errors propagate.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TouchMcdu.Bridge.Core.LocalWindow;

namespace TouchMcdu.Bridge.Core.Hosting;

/// <summary>
/// Reads/writes <see cref="BridgeSettings"/> as JSON. Never throws on a missing or corrupt file.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Makes Remove and ContainsKey in Upgrade match keys in any letter case.
    /// </summary>
    private static readonly JsonNodeOptions Nodes = new() { PropertyNameCaseInsensitive = true };
    private readonly string _path;

    public SettingsStore(string path) => _path = path;

    public BridgeSettings Load()
    {
        try
        {
            // A literal null or an array at the root is not a JsonObject, so defaults are
            // returned.
            if (!File.Exists(_path) || JsonNode.Parse(File.ReadAllText(_path), Nodes) is not JsonObject file)
                return new BridgeSettings();
            Upgrade(file);
            return JsonSerializer.Deserialize<BridgeSettings>(file, Json) ?? new BridgeSettings();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
        {
            return new BridgeSettings(); // missing or corrupt -> defaults
        }
    }

    /// <summary>Carries the old keep-in-background flag over to the window layer: only an explicit true
    /// becomes "always in the background", and only when no layer is set yet.</summary>
    private static void Upgrade(JsonObject file)
    {
        // The old key is removed whatever its value. Only a JSON true adds the layer, so
        // {"keepWindowInBackground": true} becomes {"localWindowLayer": "alwaysInBackground"}.
        if (file.Remove("keepWindowInBackground", out var old) && old is JsonValue v &&
            v.TryGetValue<bool>(out var keep) && keep && !file.ContainsKey("localWindowLayer"))
            file["localWindowLayer"] = "alwaysInBackground";
    }

    public void Save(BridgeSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, Json));
    }
}
