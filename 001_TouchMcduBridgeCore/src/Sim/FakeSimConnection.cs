/*
 * An in-memory ISimConnection for tests. Submit records and logs actions, but only while State is
 * Connected. Tests push values with SetReading and bytes with WriteClientData. Each publish step
 * exposes only what the owners' merged watch sets ask for, as a fresh immutable snapshot. Watching
 * an area late replays the last bytes written to it. State, aircraft and flight setters each raise
 * Changed. Everything except the action queue is guarded by _gate, and getters return the current
 * snapshot itself.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Microsoft.Extensions.Logging;
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Sim;

/// <summary>Dev-only: logs actions instead of sending them.</summary>
/// <remarks>
/// Keeps a record of what was submitted so tests can assert on what reached the sim.
/// </remarks>
public sealed class FakeSimConnection(ILogger<FakeSimConnection> log) : ISimConnection
{
	/// <summary>
	/// A concurrent queue, so Submit, Clear and Received work without _gate.
	/// </summary>
	private readonly ConcurrentQueue<SimAction> _received = new();

	public event EventHandler? Changed;

	/// <inheritdoc/>
	/// <remarks>Dev-only (<c>-Fake</c>): there is no simulator to send to, so an
	/// action is logged instead.</remarks>
	public bool Submit(SimAction action)
	{
		// Until SetState sets Connected, actions are refused and not recorded.
		if (State != SimConnectionState.Connected) return false;
		_received.Enqueue(action);
		log.LogInformation("[fake sim] {Action}", action);
		return true;
	}

	/// <inheritdoc/>
	public event EventHandler? ReadingsChanged;

	private readonly WatchList<SimReading> _watchList = new();
	private ImmutableHashSet<SimReading> _watched = ImmutableHashSet<SimReading>.Empty;
	private ImmutableDictionary<SimReading, double> _readings = ImmutableDictionary<SimReading, double>.Empty;
	/// <summary>
	/// Every value a test set, watched or not, so a value set before anything watches it shows up
	/// once it is watched.
	/// </summary>
	private readonly Dictionary<SimReading, double> _values = [];
	private readonly object _gate = new();

	/// <inheritdoc/>
	public IReadOnlyCollection<SimReading> Watched { get { lock (_gate) return _watched; } }

	/// <inheritdoc/>
	public IReadOnlyDictionary<SimReading, double> Readings { get { lock (_gate) return _readings; } }

	/// <inheritdoc/>
	public void Watch(object owner, IReadOnlyCollection<SimReading> readings)
	{
		lock (_gate) _watched = _watchList.Set(owner, readings);
		// Publish re-filters after each watch change and raises ReadingsChanged even when the
		// visible readings did not change.
		Publish();
	}

	/// <summary>Dev-only: there is no sim to read a variable from, so a test stands
	/// in for one. Publishes immediately.</summary>
	public void SetReading(SimReading reading, double value)
	{
		lock (_gate) _values[reading] = value;
		Publish();
	}

	private void Publish()
	{
		// The snapshot is replaced rather than changed, so a caller still holding the old Readings
		// keeps a consistent view.
		lock (_gate) _readings = _values
			.Where(kv => _watched.Contains(kv.Key))
			.ToImmutableDictionary();
		ReadingsChanged?.Invoke(this, EventArgs.Empty);
	}

	private readonly WatchList<ClientDataArea> _areaList = new();
	private ImmutableHashSet<ClientDataArea> _watchedAreas = ImmutableHashSet<ClientDataArea>.Empty;
	private ImmutableDictionary<ClientDataArea, ClientDataFrame> _clientData = ImmutableDictionary<ClientDataArea, ClientDataFrame>.Empty;
	private ImmutableHashSet<ClientDataArea> _refusedAreas = ImmutableHashSet<ClientDataArea>.Empty;

	/// <summary>The bytes each area was last written with, whether listened to or
	/// not — so that listening to one after the fact picks it up the moment it is subscribed.</summary>
	private readonly Dictionary<string, byte[]> _areaContents = new(StringComparer.OrdinalIgnoreCase);
	public event EventHandler? ClientDataChanged;

	/// <inheritdoc/>
	public IReadOnlyCollection<ClientDataArea> WatchedClientData { get { lock (_gate) return _watchedAreas; } }

	/// <inheritdoc/>
	public IReadOnlyDictionary<ClientDataArea, ClientDataFrame> ClientData { get { lock (_gate) return _clientData; } }

	/// <inheritdoc/>
	public IReadOnlySet<ClientDataArea> RefusedClientData { get { lock (_gate) return _refusedAreas; } }

	/// <inheritdoc/>
	public void WatchClientData(object owner, IReadOnlyCollection<ClientDataArea> areas)
	{
		var changed = false;
		lock (_gate)
		{
			var previous = _watchedAreas;
			// Merges every owner's areas, so one owner dropping an area does not end another's
			// watch of it.
			_watchedAreas = _areaList.Set(owner, areas);
			// A frame or refusal for an area no longer watched is dropped.
			var kept = _clientData.Where(kv => _watchedAreas.Contains(kv.Key)).ToImmutableDictionary();
			var refused = _refusedAreas.Intersect(_watchedAreas);
			// Also set when a stored frame is replayed just below.
			changed = kept.Count != _clientData.Count || refused.Count != _refusedAreas.Count;
			_clientData = kept;
			// Only areas new to the merged set are replayed. An area that stays watched is not
			// resent, and stored bytes are found by name regardless of case.
			_refusedAreas = refused;
			// Listened to after the event: publish the frame that was already written.
			foreach (var area in _watchedAreas.Except(previous))
				if (_areaContents.TryGetValue(area.Name, out var content)) { Send(area, content); changed = true; }
		}
		if (changed) ClientDataChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Dev-only: stand-in for an aircraft writing an area.</summary>
	/// <remarks>Stored whether or not anything listens, so that listening afterwards
	/// finds the last frame written rather than nothing at all.</remarks>
	public void WriteClientData(string name, byte[] bytes)
	{
		lock (_gate)
		{
			// Stores a copy, so a test reusing its array does not change what a later watch
			// replays.
			_areaContents[name] = [.. bytes];
			var areas = _watchedAreas.Where(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
			// No watched area has this name: stored only, no frame and no event.
			if (areas.Count == 0) return;
			// Areas whose names differ only by case, or that differ in Size, each get their own
			// frame at their own width.
			foreach (var area in areas) Send(area, bytes);
		}
		ClientDataChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Dev-only: mark a watched area as refused, as if the sim could not provide it.</summary>
	public void RefuseClientData(string name)
	{
		lock (_gate)
		{
			var areas = _watchedAreas.Where(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
			if (areas.Count == 0) return;
			// A refusal lasts until the area leaves the merged watch set and does not remove a
			// frame already sent.
			_refusedAreas = _refusedAreas.Union(areas);
		}
		ClientDataChanged?.Invoke(this, EventArgs.Empty);
	}

	private void Send(ClientDataArea area, byte[] bytes)
	{
		// Pad or truncate to the declared width.
		var frame = new byte[area.Size];
		// For Size 8, writing 3 bytes copies 3 and leaves 5 zeros, while writing 12 keeps the
		// first 8.
		bytes.AsSpan(0, Math.Min(bytes.Length, area.Size)).CopyTo(frame);
		// Numbering is per area. A frame dropped on unwatch means watching again restarts at 1.
		var number = _clientData.TryGetValue(area, out var previous) ? previous.Number + 1 : 1;
		_clientData = _clientData.SetItem(area, new ClientDataFrame(
			[.. frame], DateTimeOffset.UtcNow, number));
	}

	public SimConnectionState State { get; private set; }
	public AircraftInfo? Aircraft { get; private set; }
	/// <summary>
	/// StartFlight sets this from a running count (1, 2, 3…). EndFlight sets it to null without
	/// resetting the count.
	/// </summary>
	public int? Flight { get; private set; }

	/// <inheritdoc/>
	public void SetState(SimConnectionState state) { State = state; Changed?.Invoke(this, EventArgs.Empty); }

	/// <inheritdoc/>
	public void SetAircraft(AircraftInfo aircraft) { Aircraft = aircraft; Changed?.Invoke(this, EventArgs.Empty); }

	/// <remarks>Dev-only (<c>-Fake</c>): a test has no flight to begin, so the seam
	/// is exposed rather than made to wait for one.</remarks>
	public void StartFlight() { Flight = ++_flights; Changed?.Invoke(this, EventArgs.Empty); }

	/// <summary>Dev-only (<c>-Fake</c>): as <see cref="StartFlight"/>, for ending one.</summary>
	public void EndFlight() { Flight = null; Changed?.Invoke(this, EventArgs.Empty); }

	/// <remarks>Counts the flights started, so the first one is 1.</remarks>
	private int _flights;

	/// <summary>Dev-only (<c>-Fake</c>): forget what was submitted, so a test can
	/// assert on what one step did without counting what earlier ones caused.</summary>
	public void Clear() => _received.Clear();

	/// <inheritdoc/>
	public IReadOnlyCollection<SimAction> Received => _received.ToArray();
}
