/*
 * Decides what the one upgrade button offers, from whether a sim install is in reach and how its
 * copies compare with the bundled one.
 */
namespace TouchMcdu.Bridge.Core.Mirror;

/// <summary>
/// What the one upgrade button does.
/// </summary>
public enum MirrorInstallAction
{
    /// <summary>No sim install in reach at all.</summary>
    Unavailable,

    /// <summary>There is a folder to install to, and nothing installed there yet.</summary>
    Install,

    /// <summary>Something is installed, and at least one copy of it is stale.</summary>
    Update,

    /// <summary>A copy there is newer than the one this bridge carries.</summary>
    Reinstall,

    UpToDate,
}
