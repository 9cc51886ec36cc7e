/*
 * A simulator link shared by several owners. Each owner registers the readings and client data
 * areas it wants through Watch and WatchClientData, passing itself as owner. It then reads the
 * latest values from Readings and ClientData when ReadingsChanged or ClientDataChanged fires.
 */
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Sim;

/// <summary>
/// A connection to the simulator.
/// </summary>
public interface ISimConnection
{
    /// <summary>
    /// Only Connected lets ExportScreenMonitor detect a profile; otherwise each unit reports
    /// NoAircraft.
    /// </summary>
    SimConnectionState State { get; }

    /// <summary>What the sim says is loaded.</summary>
    AircraftInfo? Aircraft { get; }

    /// <summary>The current flight, when there is one.</summary>
    int? Flight { get; }

    /// <summary>
    /// ExportScreenMonitor answers this by recalculating its subscriptions and every unit's state.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>Submitted over the connection. <c>false</c> while disconnected.</summary>
    bool Submit(SimAction action);

    /// <summary>The readings an owner wants polled.</summary>
    void Watch(object owner, IReadOnlyCollection<SimReading> readings);

    /// <summary>
    /// The readings <see cref="Watch"/> asked for, each as the sim last measured it. An absent
    /// key is a reading the sim has not answered yet.
    /// </summary>
    IReadOnlyDictionary<SimReading, double> Readings { get; }

    /// <summary>Raised whenever <see cref="Readings"/> has moved.</summary>
    event EventHandler? ReadingsChanged;

    /// <summary>The client data areas an owner wants mirrored.</summary>
    void WatchClientData(object owner, IReadOnlyCollection<ClientDataArea> areas);

    /// <summary>The blocks last received, by area — an absent key is one not known yet.</summary>
    IReadOnlyDictionary<ClientDataArea, ClientDataFrame> ClientData { get; }

    /// <summary>Areas the sim will not mirror.</summary>
    IReadOnlySet<ClientDataArea> RefusedClientData { get; }

    /// <summary>Raised whenever <see cref="ClientData"/> or <see cref="RefusedClientData"/> changes.</summary>
    event EventHandler? ClientDataChanged;
}
