/*
 * Works out what each of units 1 and 2 should show from the blocks the sim pushes for the detected
 * aircraft profile. SetDemand and the sim's Changed event call UpdateWatch, which subscribes to
 * the areas that demanded units need while a flight exists. Every sim event, and SetDemand, then
 * calls Recompute, which under _gate refreshes each unit's staleness marker, computes its
 * ScreenState and publishes it. Changed is raised outside the lock, and only when a state's Key
 * differs. Any block already held when the context moved counts as stale, so a unit waits until a
 * higher frame number arrives.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using TouchMcdu.Bridge.Core.Plugins;
using TouchMcdu.Bridge.Core.Screen;
using TouchMcdu.Bridge.Core.Sim;
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Export;

/// <summary>
/// The export method: SetClientData blocks the sim pushes for the subscriber, decoded into
/// what each unit's screen shows.
/// </summary>
public sealed class ExportScreenMonitor : IScreenMonitor, IDisposable
{
    /// <summary>
    /// Recompute always walks both units, whatever the demand; demand only decides which areas are
    /// watched and whether a unit counts as asked.
    /// </summary>
    private static readonly IReadOnlyList<int> Units = [1, 2];

    private readonly PluginCatalog _catalog;
    private readonly ISimConnection _sim;

    // Whenever any of this moves, everything already received is stale.
    private readonly record struct Context(SimConnectionState State, string? AircraftPath,
        int? Flight, bool Asked, bool SwitchedOff);

    /// <summary>
    /// LastStale is the highest frame number treated as old for this context; Compute shows a block
    /// only when its Number is above it.
    /// </summary>
    private sealed record Freshness(Context Context, int LastStale);

    private readonly Lock _gate = new();
    /// <summary>
    /// _gate guards demand, published states and freshness, and _watchGate serializes subscription
    /// changes; _watchGate is only ever taken before _gate, never inside it.
    /// </summary>
    private readonly Lock _watchGate = new();
    /// <summary>
    /// The areas last handed to the sim, compared as a set so an unchanged demand does not
    /// resubscribe.
    /// </summary>
    private HashSet<ClientDataArea> _watching = [];

    /// <summary>
    /// Replaced wholesale in SetDemand and never mutated, so UpdateWatch can keep using the
    /// reference it copied after leaving _gate.
    /// </summary>
    private HashSet<int> _demand = [];
    /// <summary>
    /// Current serves the last state held here, and computes a live one only for a unit with no
    /// entry.
    /// </summary>
    private readonly Dictionary<int, ScreenState> _published = [];
    private readonly Dictionary<int, Freshness> _fresh = [];

    public ExportScreenMonitor(PluginCatalog catalog, ISimConnection sim)
    {
        _catalog = catalog;
        _sim = sim;
        // Detached in Dispose; no state is published until the first event or SetDemand.
        _sim.Changed += OnSimChanged;
        _sim.ClientDataChanged += OnClientDataChanged;
        _sim.ReadingsChanged += OnReadingsChanged;
    }

    /// <summary>Fires for a unit whose displayed characters changed.</summary>
    public event Action<int>? Changed;

    /// <summary>
    /// Resubscribes before recomputing, so new areas are watched first; adding unit 2 flips its
    /// Asked flag, and whatever block area 2 already holds becomes stale.
    /// </summary>
    public void SetDemand(IEnumerable<int> units)
    {
        lock (_gate)
            _demand = units.ToHashSet();
        UpdateWatch();
        Recompute();
    }

    /// <summary>One unit: what its aircraft is exporting, or why it is not.</summary>
    public ScreenState Current(int unit)
    {
        // Before any Recompute, _fresh has no entry, so Compute compares against int.MaxValue and
        // reports ExportWaiting for any frame held.
        lock (_gate)
            return _published.TryGetValue(unit, out var state)
                ? state
                : Compute(unit, _sim.ClientData, _sim.Readings);
    }

    /// <summary>
    /// False when disconnected, or when no profile or no area exists for the unit; true only for an
    /// area the sim refused.
    /// </summary>
    public bool Refused(int unit) =>
        AreaOf(DetectedProfile()?.Profile.McduExport, unit) is { } area
        && _sim.RefusedClientData.Contains(area);

    private void OnSimChanged(object? sender, EventArgs e)
    {
        UpdateWatch();
        Recompute();
    }

    private void OnClientDataChanged(object? sender, EventArgs e) => Recompute();

    private void OnReadingsChanged(object? sender, EventArgs e) => Recompute();

    /// <summary>
    /// What the sim is subscribed to, to the demand. The switch is watched too, while any
    /// area is: a switched-off export is waited on rather than read.
    /// </summary>
    private void UpdateWatch()
    {
        lock (_watchGate)
        {
            HashSet<int> demand;
            lock (_gate)
                demand = _demand;

            var export = DetectedProfile()?.Profile.McduExport;
            // With no flight the wanted set is empty, which drops every area and the switch
            // reading.
            var wanted = _sim.Flight is not null
                ? demand.Select(unit => AreaOf(export, unit)).OfType<ClientDataArea>().ToHashSet()
                : [];

            // Returning on an equal set stops repeated sim events from re-sending the same
            // subscription.
            if (wanted.SetEquals(_watching)) return;
            _watching = wanted;

            // The switch reading is watched only while some area is wanted, and never when the
            // profile has no switch.
            _sim.Watch(this, wanted.Count > 0 ? export?.Switch is { } s ? [s.Reading] : [] : []);
            _sim.WatchClientData(this, wanted);
        }
    }

    private void Recompute()
    {
        var changed = new List<int>();
        lock (_gate)
        {
            // Taken once, so both units are judged against the same snapshot.
            var frames = _sim.ClientData;
            var readings = _sim.Readings;
            foreach (var unit in Units)
            {
                UpdateFreshness(unit, frames, readings);
                var state = Compute(unit, frames, readings);
                // A recomputed state with the same Key is neither stored nor announced.
                if (!_published.TryGetValue(unit, out var was) || was.Key != state.Key)
                {
                    _published[unit] = state;
                    changed.Add(unit);
                }
            }
        }
        // Raised after _gate is released, so handlers that call Current do not run inside this
        // lock.
        foreach (var unit in changed)
            Changed?.Invoke(unit);
    }

    /// <summary>
    /// The sim keeps the last block it received, so whatever was there when the context last
    /// changed counts as stale. Any change of the connection, the aircraft, the flight, the
    /// demand or the switch records it again.
    /// </summary>
    private void UpdateFreshness(int unit, IReadOnlyDictionary<ClientDataArea, ClientDataFrame> frames,
        IReadOnlyDictionary<SimReading, double> readings)
    {
        var export = DetectedProfile()?.Profile.McduExport;
        var area = _sim.Flight is not null && _demand.Contains(unit) ? AreaOf(export, unit) : null;
        var context = new Context(_sim.State, _sim.Aircraft?.Path, _sim.Flight,
            Asked: area is not null,
            SwitchedOff: export is not null && SwitchedOff(export, readings));

        // An unchanged context keeps the earlier marker, so frames that arrive after it stay
        // fresh.
        if (_fresh.TryGetValue(unit, out var was) && was.Context == context) return;

        // Example: a held frame 7 gives LastStale 7, so frame 8 is the first shown; with no frame
        // held, Math.Max sets 1, so frame 2 onward shows.
        var seen = area is not null && frames.TryGetValue(area, out var frame) ? frame.Number : 0;
        _fresh[unit] = new Freshness(context, Math.Max(1, seen));
    }

    private ScreenState Compute(int unit, IReadOnlyDictionary<ClientDataArea, ClientDataFrame> frames,
        IReadOnlyDictionary<SimReading, double> readings)
    {
        var entry = DetectedProfile();
        // DetectedProfile is null unless the sim is connected, so a disconnection lands here too.
        if (entry is null || _sim.Flight is null)
            return new ScreenState(unit, ScreenStatus.NoAircraft, []);

        var export = entry.Profile.McduExport;
        if (export is null || AreaOf(export, unit) is not { } area)
            return new ScreenState(unit, ScreenStatus.Unsupported, []);

        // A refused area reports Unsupported even though the profile names it.
        if (_sim.RefusedClientData.Contains(area))
            return new ScreenState(unit, ScreenStatus.Unsupported, []);
        // A switch reading away from its On value wins over any frame already held.
        if (SwitchedOff(export, readings))
            return new ScreenState(unit, ScreenStatus.ExportWaiting, []);

        // A frame numbered at or below the stale marker waits, just like a missing one.
        if (!frames.TryGetValue(area, out var frame) || frame.Number <= (_fresh.TryGetValue(unit, out var f) ? f.LastStale : int.MaxValue))
            return new ScreenState(unit, ScreenStatus.ExportWaiting, []);

        return new ScreenState(unit, ScreenStatus.Reading, ExportText.Decode(export.Format, frame.Bytes));
    }

    // No switch for this aircraft, or no reading of it yet: the export is trusted rather
    // than waited on forever.
    private static bool SwitchedOff(McduExport export, IReadOnlyDictionary<SimReading, double> readings) =>
        export.Switch is { } sw && readings.TryGetValue(sw.Reading, out var value) && value != sw.On;

    /// <summary>
    /// A unit absent from the profile's Areas gives null, which Compute reports as Unsupported; the
    /// area's size always comes from the format.
    /// </summary>
    private static ClientDataArea? AreaOf(McduExport? export, int unit)
    {
        return export is not null && export.Areas.TryGetValue(unit, out var name)
            ? new ClientDataArea(name, export.Format.Size)
            : null;
    }

    /// <summary>
    /// The catalog is asked again on every call, so a change of aircraft takes effect without any
    /// cached profile.
    /// </summary>
    private ProfileEntry? DetectedProfile() =>
        _sim.State == SimConnectionState.Connected ? _catalog.Detect(_sim.Aircraft) : null;

    public void Dispose()
    {
        // Detaches the three handlers attached in the constructor, after which no sim event
        // recomputes or raises Changed, then withdraws the areas and the switch reading watched.
        _sim.Changed -= OnSimChanged;
        _sim.ClientDataChanged -= OnClientDataChanged;
        _sim.ReadingsChanged -= OnReadingsChanged;
        lock (_watchGate)
        {
            _sim.Watch(this, []);
            _sim.WatchClientData(this, []);
        }
    }
}
