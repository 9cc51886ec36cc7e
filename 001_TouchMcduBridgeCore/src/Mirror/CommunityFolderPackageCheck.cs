namespace TouchMcdu.Bridge.Core.Mirror;

/// <summary>Whether the Mirror package is installed, read straight off the MSFS Community folder
/// that <c>UserCfg.opt</c> names.</summary>
public sealed class CommunityFolderPackageCheck(IReadOnlyList<string> userCfgFiles) : IMirrorPackageCheck
{
    /// <summary>Looks for TouchMCDU's package folder, then for those of the packages it replaced.</summary>
    public bool IsInstalled() => MsfsCommunityFolder.Find(userCfgFiles) is { } community
        && new[] { MirrorPackage.Name }.Concat(MirrorPackage.LegacyNames)
            .Any(name => Directory.Exists(Path.Combine(community, name)));
}
