/*
 * Builds per-user paths under one root folder in the local application data folder. DataDirectory
 * and LegacyDataDirectory are computed once, when the class is first used. The other paths are
 * recombined on each read from DataDirectory. LegacyDataDirectory is a sibling folder under the
 * same root.
 */
namespace TouchMcdu.Bridge.Core.Hosting;

/// <summary>Per-user data locations under the local application data folder.</summary>
public static class AppPaths
{
    /// <summary>Name of the settings file inside DataDirectory.</summary>
    public const string SettingsFileName = "settings.json";

    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TouchMCDU");
    public static string SettingsFile => Path.Combine(DataDirectory, SettingsFileName);
    public static string LogDirectory => Path.Combine(DataDirectory, "logs");
    public static string UserPluginDirectory => Path.Combine(DataDirectory, "plugins");
    /// <summary>WebView2 user-data (profile) folder.</summary>
    public static string WebViewDirectory => Path.Combine(DataDirectory, "webview2");
    public static string LegacyDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LegacyNames.DataFolder);
}
