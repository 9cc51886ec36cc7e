namespace TouchMcdu.Bridge.Core.Mirror;

/// <summary>
/// Where installing or removing the mirror package ended.
/// </summary>
public enum MirrorPackageOutcome
{
    /// <summary>Nothing was there before: installed.</summary>
    Installed,

    /// <summary>Different from what was there, and written.</summary>
    Replaced,

    /// <summary>What was there was kept.</summary>
    KeptNewer,

    /// <summary>Uninstall: there was something there to remove.</summary>
    Removed,

    /// <summary>Uninstall: there was nothing there to remove.</summary>
    NotInstalled,

    /// <summary>No community folder to install under.</summary>
    NoCommunityFolder,

    /// <summary>Nothing bundled with this build to install.</summary>
    NotBundled,

    /// <summary>It did not work. Nothing to tell.</summary>
    Failed,
}
