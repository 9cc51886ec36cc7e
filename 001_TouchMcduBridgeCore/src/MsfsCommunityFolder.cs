/*
 * Finds the simulator's Community folder: each UserCfg.opt names the packages folder on its
 * InstalledPackagesPath line, and Community is the folder of that name inside it.
 */
namespace TouchMcdu.Bridge.Core;

/// <summary>Where MSFS 2024 keeps add-on packages for this user.</summary>
public static class MsfsCommunityFolder
{
    /// <summary>The UserCfg.opt files MSFS 2024 may use: the Microsoft Store install's, then Steam's.</summary>
    public static IReadOnlyList<string> UserCfgLocations(string roamingAppData, string localAppData) =>
    [
        Path.Combine(localAppData, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"),
        Path.Combine(roamingAppData, "Microsoft Flight Simulator 2024", "UserCfg.opt"),
    ];

    /// <summary>The locations for the current user.</summary>
    public static IReadOnlyList<string> DefaultUserCfgLocations() => UserCfgLocations(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    /// <summary>The first existing Community folder named by one of the files; null when none is.</summary>
    public static string? Find(IReadOnlyList<string> userCfgFiles)
    {
        foreach (var file in userCfgFiles.Where(File.Exists))
        {
            var line = File.ReadLines(file).FirstOrDefault(l => l.TrimStart().StartsWith("InstalledPackagesPath", StringComparison.OrdinalIgnoreCase));
            var packages = line?.Trim()["InstalledPackagesPath".Length..].Trim().Trim('"');
            if (string.IsNullOrEmpty(packages)) continue;
            var community = Path.Combine(packages, "Community");
            if (Directory.Exists(community)) return community;
        }
        return null;
    }
}
