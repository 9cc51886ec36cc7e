/*
 * Outcomes of routing a key: sent, nothing to do, or why not.
 */
namespace TouchMcdu.Bridge.Core.Routing;

public enum KeyRouteResult
{
    Sent,

    /// <summary>Nothing was asked of the connection.</summary>
    NothingToDo,

    NoProfile,
    UnknownProfile,
    ProfileDisabled,
    UnknownKey,
    InvalidUnit,
    SimDisconnected,
}
