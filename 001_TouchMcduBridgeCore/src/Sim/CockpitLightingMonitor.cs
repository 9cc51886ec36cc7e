/*
 * Derives the panel's lighting state (key backlight, daylight and brightest flood light) from sim
 * readings. On construction it subscribes to the connection's two events and runs the sim-changed
 * handler once. On each sim change it looks up the aircraft's catalog entry, builds the reading
 * list that entry's lighting needs, and re-registers that list only when it differs. Both handlers
 * end in Recompute, which raises Changed only when the state differs. _lighting, _watching and
 * Current are shared under _gate.
 */
using System.Collections.Generic;
using TouchMcdu.Bridge.Core.Plugins;
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Sim;

/// <summary>
/// Cockpit lighting as the panel should see it. It combines the key backlight,
/// daylight from the ambient light sensor and the brightest flood light. Each is
/// read from the sim as the detected aircraft's profile describes it.
/// </summary>
/// <remarks>
/// Published as <see cref="LightingState"/> and pushed through <see cref="Changed"/>,
/// never polled.
/// </remarks>
public sealed class CockpitLightingMonitor : IDisposable
{
	public static SimVarReading AmbientLightSensor { get; } = new("AMBIENT LIGHT SENSOR", "number");
	/// <summary>
	/// With NightLux 1, DaylightFromLux gives log(lux)/log(4000): 4000 lux gives 1, about 63 lux
	/// gives 0.5, and 1 lux or less gives 0.
	/// </summary>
	private const double NightLux = 1, DayLux = 4000;

	private readonly PluginCatalog _catalog;
	private readonly ISimConnection _sim;
	private CockpitLighting? _lighting;
	/// <summary>
	/// Null until the first sim change, so that first change always registers a watch.
	/// </summary>
	private IReadOnlyList<SimReading>? _watching;
	private readonly object _gate = new();

	public LightingState Current { get; private set; } = LightingState.Unknown;

	public CockpitLightingMonitor(PluginCatalog catalog, ISimConnection sim)
	{
		_catalog = catalog;
		_sim = sim;
		_sim.Changed += OnSimChanged;
		_sim.ReadingsChanged += OnReadingsChanged;
		// Run once here so the watch and Current reflect a sim that was already connected before
		// any event fires.
		OnSimChanged(this, EventArgs.Empty);
	}

	public event EventHandler? Changed;

	/// <summary>Maps the ambient sensor's lux onto 0..1 on a logarithmic scale:
	/// 0 at or below night level, 1 from full daylight on.</summary>
	public static double DaylightFromLux(double lux) => lux <= NightLux || double.IsNaN(lux)
		? 0 : Math.Clamp(Math.Log(lux / NightLux) / Math.Log(DayLux), 0, 1);

	private void OnSimChanged(object? sender, EventArgs e)
	{
		IReadOnlyList<SimReading>? replace = null;
		lock (_gate)
		{
			var entry = _catalog.Detect(_sim.Aircraft);
			// A missing or disabled entry leaves _lighting null, so only the ambient sensor is
			// watched.
			_lighting = entry is { Enabled: true } ? entry.Profile.Lighting : null;
			var wanted = ReadingsFor(_lighting);
			if (_watching is null || !_watching.SequenceEqual(wanted))
			{
				_watching = wanted;
				replace = wanted;
			}
		}
		// Called outside _gate, so the connection raises its own events without this lock held.
		if (replace is not null) _sim.Watch(this, replace);
		Recompute();
	}

	private void OnReadingsChanged(object? sender, EventArgs e) => Recompute();

	private static List<SimReading> ReadingsFor(CockpitLighting? lighting)
	{
		var readings = new List<SimReading> { AmbientLightSensor };
		if (lighting?.KeyBacklight is { } key) readings.Add(key);
		if (lighting is not null) readings.AddRange(lighting.Flood);
		// Distinct drops a reading listed twice, such as a flood light that is also the key
		// backlight. The order stays fixed for the same lighting, which the SequenceEqual check in
		// OnSimChanged relies on.
		return readings.Distinct().ToList();
	}

	/// <summary>Fires only when the computed state actually changed.</summary>
	private void Recompute()
	{
		lock (_gate)
		{
			var next = Compute();
			// Values are rounded to two places first, so readings of 0.501 and 0.504 both give 0.5
			// and raise nothing.
			if (next == Current) return;
			Current = next;
		}
		Changed?.Invoke(this, EventArgs.Empty);
	}

	private LightingState Compute()
	{
		// While not connected, old readings are ignored.
		if (_sim.State != SimConnectionState.Connected) return LightingState.Unknown;
		var readings = _sim.Readings;
		// A reading the sim has not reported yields null rather than a level.
		double? Level(SimReading reading) => readings.TryGetValue(reading, out var raw) ? reading.Normalize(raw) : null;
		var key = _lighting?.KeyBacklight is { } k ? Level(k) : null;
		// Flood lights as one level: the brightest one wins.
		var flood = (_lighting?.Flood ?? []).Select(Level).OfType<double>().ToList();
		var daylight = readings.TryGetValue(AmbientLightSensor, out var lux) ? DaylightFromLux(lux) : (double?)null;

		// With no flood value reported, flood is null rather than 0.
		return new(Round(key), Round(daylight), Round(flood.Count > 0 ? flood.Max() : null));
	}

	private static double? Round(double? value) => value is null ? null : Math.Round(value.Value, 2);

	public void Dispose()
	{
		_sim.Changed -= OnSimChanged;
		_sim.ReadingsChanged -= OnReadingsChanged;
	}
}
