/*
 * Whether a key event is a press or a release.
 */
namespace TouchMcdu.Bridge.Core.Routing;

public enum KeyPhase
{
    Down,
    Up,
}
