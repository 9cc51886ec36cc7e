/*
 * Tracks which annunciator lamps are lit for each display unit and raises an event only when that
 * set changes. A simulator change looks up the aircraft's catalog entry and builds one lamp per
 * unit and annunciator. When that list differs it resubscribes the readings, then recomputes. A
 * new reading only recomputes. _gate guards the lamp list and Current, while Watch and the Changed
 * event run outside it.
 */
using TouchMcdu.Bridge.Core.Plugins;
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Sim;

/// <summary>
/// Which annunciators are lit, per MCDU unit: SimConnect says, the card shows.
/// </summary>
public sealed record AnnunciatorState(IReadOnlyDictionary<int, IReadOnlyList<string>> Lit)
{
    public static AnnunciatorState None { get; } = new(new Dictionary<int, IReadOnlyList<string>>());

    /// <summary>
    /// A unit missing from the map reads as an empty list, the same as a unit with nothing lit.
    /// </summary>
    public IReadOnlyList<string> For(int unit) => Lit.TryGetValue(unit, out var list) ? list : [];

    /// <summary>
    /// Equal means the same unit count and, for each unit, the same ids in the same order;
    /// ["A","B"] versus ["B","A"] counts as a change.
    /// </summary>
    public bool Equals(AnnunciatorState? other) =>
        other is not null
        && Lit.Count == other.Lit.Count
        && Lit.All(kv => other.For(kv.Key).SequenceEqual(kv.Value));

    /// <summary>
    /// Hashing only the unit count stays consistent with Equals, because equal states always have
    /// equal counts.
    /// </summary>
    public override int GetHashCode() => Lit.Count;
}

/// <summary>
/// Computes the lit set for whatever the simulator's aircraft is, and announces when it changes.
///
/// The scope follows the aircraft rather than the Bridge: a profile that declares no annunciator lists
/// subscribes to nothing and every slot stays dark, which is the right behaviour for aircraft with
/// nothing worth lighting.
///
/// A change of lamps resubscribes the readings; readings arriving recompute the lit set, and a change
/// is announced here rather than left to whoever called Watch.
/// </summary>
public sealed class AnnunciatorMonitor : IDisposable
{
    private readonly PluginCatalog _catalog;
    private readonly ISimConnection _sim;
    private readonly object _gate = new();
    /// <summary>
    /// Replaced whole under _gate, never mutated, so Compute sees either the old list or the new
    /// one.
    /// </summary>
    private IReadOnlyList<Lamp> _lamps = [];

    public AnnunciatorState Current { get; private set; } = AnnunciatorState.None;

    public AnnunciatorMonitor(PluginCatalog catalog, ISimConnection sim)
    {
        _catalog = catalog;
        _sim = sim;
        _sim.Changed += OnSimChanged;
        _sim.ReadingsChanged += OnReadingsChanged;
        // Runs detection and subscription for the aircraft already loaded; no handler can be
        // attached yet, so the first state is set without being announced.
        OnSimChanged(this, EventArgs.Empty);
    }

    /// <summary>What comes out changed: which lamps are lit, for any unit.</summary>
    public event EventHandler? Changed;

    private void OnSimChanged(object? sender, EventArgs e)
    {
        List<SimReading>? subscribe = null;
        lock (_gate)
        {
            var entry = _catalog.Detect(_sim.Aircraft);
            // An undetected or disabled entry gives an empty list, so a change to such an aircraft
            // sends Watch an empty subscription.
            var lamps = entry is not null && entry.Enabled ? LampsOf(entry.Profile) : [];

            if (!lamps.SequenceEqual(_lamps))
            {
                _lamps = lamps;
                // The explicit type arguments make this a List<SimReading> for Watch.
                subscribe = lamps.Select<Lamp, SimReading>(l => l.Reading).ToList();
            }
        }

        // SimConnect is called with the lock released, and the replacement stands before the resubscribe
        // goes out: readings landing in between then hit the new list.
        if (subscribe is not null)
        {
            _sim.Watch(this, subscribe);
        }

        // Recomputes even when the lamps are unchanged, since the connection state may have
        // changed and Compute depends on it.
        Recompute();
    }

    private void OnReadingsChanged(object? sender, EventArgs e) => Recompute();

    /// <summary>
    /// Every unit gets every annunciator: 2 units and 3 annunciators give 6 lamps, each with its
    /// own reading from ForUnit.
    /// </summary>
    private static List<Lamp> LampsOf(AircraftProfile profile) =>
        [.. profile.Units.SelectMany(unit => profile.Annunciators.Select(a => new Lamp(unit, a.Id, a.ForUnit(unit))))];

    private void Recompute()
    {
        lock (_gate)
        {
            var next = Compute();
            // Current is only replaced and Changed only raised when the lit set really differs;
            // the event fires after the lock is released.
            if (next.Equals(Current))
            {
                return;
            }

            Current = next;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private AnnunciatorState Compute()
    {
        // While not connected every lamp is dark, whatever the last readings were.
        if (_sim.State != SimConnectionState.Connected)
        {
            return AnnunciatorState.None;
        }

        var readings = _sim.Readings;
        // A lamp is lit only when its reading is present and IsOn says so; units with nothing lit
        // are absent from the map, and ids keep lamp order.
        return new AnnunciatorState(
            _lamps
                .Where(l => readings.TryGetValue(l.Reading, out var v) && AnnunciatorLight.IsOn(v))
                .GroupBy(l => l.Unit)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(l => l.Id).ToList()));
    }

    public void Dispose()
    {
        // After this no simulator event reaches the monitor, so Current stops updating and Changed
        // stops firing.
        _sim.Changed -= OnSimChanged;
        _sim.ReadingsChanged -= OnReadingsChanged;
    }

    private sealed record Lamp(int Unit, string Id, LVarReading Reading);
}
