/*
 * A two-state connection flag checked before profile detection.
 */
namespace TouchMcdu.Bridge.Core.Sim;

/// <summary>Whether we have a usable connection to the simulator right now.</summary>
public enum SimConnectionState
{
    Disconnected,

    Connected,
}
