/*
 * Carries what the installer reports. The status snapshot decides which install action the control
 * should offer, and the result pairs an outcome with its user message and a success flag derived
 * from the outcome.
 */
namespace TouchMcdu.Bridge.Core.Mirror;

/// <summary>What's where, at a point in time.</summary>
/// <param name="CommunityFolder">MSFS's Community folder as <c>UserCfg.opt</c> names it; <see langword="null"/> when it doesn't resolve.</param>
/// <param name="Bundled">The version this TouchMCDU carries; <see langword="null"/> when the app carries no package.</param>
/// <param name="Installed">The package's folder, or a replaced package's, is present under the Community folder.</param>
/// <param name="InstalledVersion">The version in that folder's manifest, when readable.</param>
/// <param name="InstalledPort">The port stamped into that folder's script, when readable.</param>
/// <param name="LegacyCopy">A package this one replaced is still in the Community folder.</param>
public sealed record MirrorPackageStatus(string? CommunityFolder, Version? Bundled, bool Installed, Version? InstalledVersion, int? InstalledPort, bool LegacyCopy = false)
{
    /// <summary>What pressing the install control should do. A replaced package left behind calls
    /// for an update; reinstalling the same version is how a moved bridge gets its port back into
    /// the package, so it's offered rather than left to hand editing.</summary>
    public MirrorInstallAction InstallAction(int bridgePort)
    {
        // The checks run in this order, so a leftover legacy folder yields Update even when the
        // current copy would otherwise count as up to date.
        if (CommunityFolder is null || Bundled is null)
            return MirrorInstallAction.Unavailable;
        if (LegacyCopy)
            return MirrorInstallAction.Update;
        if (!Installed)
            return MirrorInstallAction.Install;
        // An installed folder whose version can't be read gets Reinstall, which overwrites it with
        // the bundled copy.
        if (InstalledVersion is null)
            return MirrorInstallAction.Reinstall;
        if (InstalledVersion < Bundled)
            return MirrorInstallAction.Update;
        // Reached when the installed version is equal to or newer than the bundled one. Example:
        // installed 1.1 on port 8080, bridge on 9090, gives Reinstall. A null InstalledPort never
        // equals the port, so it also gives Reinstall.
        return InstalledPort == bridgePort ? MirrorInstallAction.UpToDate : MirrorInstallAction.Reinstall;
    }
}

/// <param name="Outcome">Done, or the reason it isn't.</param>
/// <param name="Message">Shown to the user, and logged.</param>
public sealed record MirrorPackageResult(MirrorPackageOutcome Outcome, string Message)
{
    /// <summary>Whether the install or removal went through.</summary>
    public bool Succeeded => Outcome is MirrorPackageOutcome.Installed or MirrorPackageOutcome.Replaced
        or MirrorPackageOutcome.KeptNewer or MirrorPackageOutcome.Removed;
}
