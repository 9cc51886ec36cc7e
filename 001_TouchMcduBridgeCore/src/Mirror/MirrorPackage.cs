using System.Text.RegularExpressions;
using TouchMcdu.Bridge.Core.Plugins;

namespace TouchMcdu.Bridge.Core.Mirror;

/// <summary>The Mirror package's identity and where the app finds its bundled copy.</summary>
public static class MirrorPackage
{
    /// <summary>The package's own folder name, and the <c>name</c> in its manifest.</summary>
    public const string Name = "seldevo-touchmcdu-mirror";

    /// <summary>The caption of the window the package draws.</summary>
    public const string WindowCaption = "MCDU MIRROR";

    /// <summary>The package's folder as the app ships it, beside the app.
    /// <see cref="MirrorPackageInstaller"/> copies it into the Community folder.</summary>
    public static string BundledDirectory(string appDirectory) => Path.Combine(appDirectory, "msfs", Name);

    /// <summary>Whether any plugin in this running copy offers the Mirror as a way in.</summary>
    public static bool IsOffered(PluginCatalog catalog) => catalog.Profiles.Any(p => p.Enabled && p.Profile.ScreenReading is not null);

    /// <summary>Folder names of packages this one has replaced. Matched by folder name only, so
    /// removal and install clean up those leftovers too.</summary>
    public static IReadOnlyList<string> LegacyNames { get; } = [Hosting.LegacyNames.MirrorPackage];

    // Matches the `var BRIDGE_PORT = <port>;` line in the package's scripts.
    internal static readonly Regex PortLine = new(@"^(?<head>[ \t]*var BRIDGE_PORT = )(?<port>\d+)(?<tail>;)",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);
}
