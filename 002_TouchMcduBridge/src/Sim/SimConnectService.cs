/*
 * Holds a SimConnect connection to the simulator on a dedicated thread and retries every few
 * seconds while none can be opened. It publishes connection state, aircraft, flight number,
 * watched readings and client-data frames through lock-guarded immutable snapshots. Callers say
 * what they want with Watch and WatchClientData and queue actions with Submit, and each of these
 * sets the _queued event so the connection thread wakes. Each connection gets a fresh Session,
 * which compares version counters against what it last applied and turns the difference into
 * SimConnect subscriptions, data requests and input-event enumerations. When a session ends,
 * queued actions, readings, frames and refusals are discarded but the watch lists stay, so the
 * next session asks for them again.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.FlightSimulator.SimConnect;
using TouchMcdu.Bridge.Core.Sim;
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Sim;

/// <summary>
/// Keeps a connection to MSFS for as long as the app runs, and retries when
/// there isn't one. Reports what's there - not whether it suits the device -
/// and gives the outside world a way in and a way out.
/// </summary>
internal sealed class SimConnectService : BackgroundService, ISimConnection
{
    public SimConnectService(ILogger<SimConnectService> log)
    {
        _log = log;
    }

    public SimConnectionState State
    {
        // State and aircraft are read under _gate because the connection thread writes them in
        // Update.
        get { lock (_gate) return _state; }
    }

    public AircraftInfo? Aircraft
    {
        get { lock (_gate) return _aircraft; }
    }

    /// <summary>The number of the current flight; null while connected and none is running.</summary>
    public int? Flight
    {
        // While connected, a false _flightRunning hides the number, and a null one (running state
        // not known yet) shows it. After a disconnect the state is Disconnected, so the last
        // number stays visible.
        get { lock (_gate) { return _state == SimConnectionState.Connected && _flightRunning == false ? null : _flight; } }
    }

    public IReadOnlyDictionary<SimReading, double> Readings
    {
        // The dictionary is immutable and replaced whole on each change, so the returned reference
        // is a snapshot that later readings don't alter.
        get { lock (_readingsGate) return _readings; }
    }

    public IReadOnlyDictionary<ClientDataArea, ClientDataFrame> ClientData
    {
        get { lock (_clientDataGate) return _clientData; }
    }

    /// <summary>The subscribed areas whose export the sim refused.</summary>
    public IReadOnlySet<ClientDataArea> RefusedClientData
    {
        // Replaced whole like the frames, so callers get a stable snapshot.
        get { lock (_clientDataGate) return _refusedAreas; }
    }

    public event EventHandler? Changed;

    /// <summary>Raised when the set of readings changes.</summary>
    public event EventHandler? ReadingsChanged;

    /// <summary>Raised when a frame arrives or the subscriptions change.</summary>
    public event EventHandler? ClientDataChanged;

    /// <summary>
    /// Session reaches the logger through this property.
    /// </summary>
    private ILogger Log => _log;

    public bool Submit(SimAction action)
    {
        // Actions are refused while not connected. One queued just before the connection drops is
        // discarded by the run loop's cleanup, so true means only that the action was queued.
        if (State != SimConnectionState.Connected)
        {
            return false;
        }

        _queue.Enqueue(action);
        // Wakes the session's wait so the action runs without waiting out the 100 ms poll.
        _queued.Set();
        return true;
    }

    public void Watch(object owner, IReadOnlyCollection<SimReading> readings)
    {
        bool changed;
        lock (_readingsGate)
        {
            // The set returned by the owner-keyed watch list becomes the watched set. Bumping
            // _watchVersion is what tells the session, through WatchSnapshot, to apply it.
            _watched = _watchList.Set(owner, readings);
            _watchVersion++;
            // Readings no longer watched are dropped at once. The event fires only if something
            // was removed, because newly watched readings appear later, when their values arrive.
            var kept = _readings
                .Where(kv => _watched.Contains(kv.Key))
                .ToImmutableDictionary();
            changed = kept.Count != _readings.Count;
            _readings = kept;
        }
        // Set even when nothing was dropped, so the session picks up newly watched readings.
        _queued.Set();
        if (changed)
        {
            // Raised after the lock is released, so handlers don't run while _readingsGate is
            // held.
            ReadingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private (ImmutableHashSet<SimReading> Watched, int Version) WatchSnapshot()
    {
        lock (_readingsGate)
        {
            // Set and version are read together under one lock, so the session never pairs a set
            // with another set's version.
            return (_watched, _watchVersion);
        }
    }

    private void SetReading(SimReading reading, double value)
    {
        lock (_readingsGate)
        {
            // Values arriving for a reading that was unwatched after the request was made are
            // discarded.
            if (!_watched.Contains(reading))
            {
                return;
            }
            // A value reported again unchanged raises nothing.
            if (_readings.TryGetValue(reading, out var current) && current.Equals(value))
            {
                return;
            }
            _readings = _readings.SetItem(reading, value);
        }
        ReadingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// With the sim gone nothing may go on claiming the readings it last
    /// sent - a device would keep driving from a dead connection. The lists
    /// stand, so the next connection is asked again.
    /// </summary>
    private void ClearReadings()
    {
        lock (_readingsGate)
        {
            // With nothing stored, a session that never produced a reading ends without a
            // ReadingsChanged.
            if (_readings.IsEmpty)
            {
                return;
            }
            _readings = ImmutableDictionary<SimReading, double>.Empty;
        }
        ReadingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void WatchClientData(object owner, IReadOnlyCollection<ClientDataArea> areas)
    {
        bool changed;
        lock (_clientDataGate)
        {
            // Same scheme as Watch: the combined set and a bumped version that the session picks
            // up through AreasSnapshot.
            _areas = _areaList.Set(owner, areas);
            _areasVersion++;
            // Frames of areas no longer wanted go, and so do their refusals. The event fires only
            // if either collection shrank.
            var kept = _clientData
                .Where(kv => _areas.Contains(kv.Key))
                .ToImmutableDictionary();
            // A refusal stands while the area is wanted still. Only losing
            // the connection clears it.
            var refused = _refusedAreas.Intersect(_areas);
            // Example: two frames and one refusal, and an owner drops the refused area. kept stays
            // at 2 but refused goes from 1 to 0, so changed is true.
            changed = kept.Count != _clientData.Count || refused.Count != _refusedAreas.Count;
            _clientData = kept;
            _refusedAreas = refused;
        }
        _queued.Set();
        if (changed)
        {
            ClientDataChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private (ImmutableHashSet<ClientDataArea> Areas, int Version) AreasSnapshot()
    {
        lock (_clientDataGate)
        {
            return (_areas, _areasVersion);
        }
    }

    private void SetClientData(ClientDataArea area, byte[] bytes)
    {
        lock (_clientDataGate)
        {
            if (!_areas.Contains(area))
            {
                return;
            }
            // Frames are numbered per area from 1. Dropping the area or losing the connection
            // removes the old frame, so numbering restarts: frames 1, 2, 3, then a reconnect, and
            // the next frame is 1.
            var number = _clientData.TryGetValue(area, out var old) ? old.Number + 1 : 1;
            // The marshalled array is copied first. AsImmutableArray then wraps that copy without
            // copying again, so the frame shares nothing with the struct SimConnect filled.
            _clientData = _clientData.SetItem(area, new ClientDataFrame(
                ImmutableCollectionsMarshal.AsImmutableArray(bytes.ToArray()),
                DateTimeOffset.UtcNow,
                number));
        }
        ClientDataChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RefuseClientData(ClientDataArea area)
    {
        lock (_clientDataGate)
        {
            // Refusals count only for areas still wanted, and a second refusal of the same area
            // raises nothing.
            if (!_areas.Contains(area) || _refusedAreas.Contains(area))
            {
                return;
            }
            _refusedAreas = _refusedAreas.Add(area);
        }
        ClientDataChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ClearClientData()
    {
        lock (_clientDataGate)
        {
            // Runs after every session. When nothing is stored it raises no event.
            if (_clientData.IsEmpty && _refusedAreas.IsEmpty)
            {
                return;
            }
            _clientData = ImmutableDictionary<ClientDataArea, ClientDataFrame>.Empty;
            _refusedAreas = ImmutableHashSet<ClientDataArea>.Empty;
        }
        ClientDataChanged?.Invoke(this, EventArgs.Empty);
    }

    // SimConnect is driven by a wait loop, so it has a thread of its own
    // rather than the thread pool.

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The task completes when Run returns after cancellation. Passing stoppingToken to
        // StartNew means a token cancelled before the start never runs the loop.
        return Task.Factory.StartNew(
            () => Run(stoppingToken),
            stoppingToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    private void Run(CancellationToken ct)
    {
        // logged limits "Waiting for MSFS" to one line per outage. It resets once a connection
        // object has been created.
        var logged = false;

        while (!ct.IsCancellationRequested)
        {
            // A fresh auto-reset handle is used for each attempt. SimConnect sets it when messages
            // are waiting, and it is disposed at the end of the iteration, after the session has
            // ended.
            using var signal = new EventWaitHandle(false, EventResetMode.AutoReset);

            SimConnect sc;
            try
            {
                // The constructor throws COMException when no simulator can be reached, and that
                // leads to the 5 s retry below.
                sc = new SimConnect("TouchMCDU", IntPtr.Zero, 0, signal, 0);
            }
            catch (COMException)
            {
                // MSFS isn't there yet, or has gone.
                if (!logged)
                {
                    Log.LogInformation("Waiting for MSFS...");
                }
                logged = true;
                // Waiting on the token's handle lets a shutdown cut the 5 s pause short.
                ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                continue;
            }

            logged = false;
            try
            {
                // Session.Run returns on cancellation or after MSFS sends Quit. A COMException
                // from any SimConnect call ends it early and is caught below.
                new Session(this, sc).Run(signal, ct);
            }
            catch (COMException e)
            {
                // MSFS went away mid-session.
                Log.LogWarning("SimConnect connection lost: {Message}", e.Message);
            }
            finally
            {
                // Dispose on a dead connection can throw as well. Catching here lets the rest of
                // the cleanup run.
                try { sc.Dispose(); } catch (COMException) { }
                // What was queued for the connection that's gone dies with it.
                while (_queue.TryDequeue(out _)) { }
                // Readings and frames are cleared before Update, so by the time Changed reports
                // Disconnected both dictionaries are already empty.
                ClearReadings();
                ClearClientData();
                // Resetting to false means the next connection's "connected" FlightEvent counts a
                // new flight.
                lock (_gate) _flightRunning = false;
                Update(SimConnectionState.Disconnected, null);
            }

            // A short pause before reconnecting, which shutdown also cuts short.
            ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(2));
        }
    }

    /// <summary>
    /// running is true for a flight, false for none and null when not known. A new number is
    /// counted on leaving false, for either true or null. Example: with _flight 0 and
    /// _flightRunning false, connecting passes null, so _flight becomes 1. The state is still
    /// Disconnected at that point, so before is 0 and after is 1, and "Flight 1" is logged. Sim
    /// state 1 then gives true without a new number. SimStop followed by SimStart gives false and
    /// then true, which is flight 2.
    /// </summary>
    private void FlightEvent(bool? running, string source)
    {
        int? before;
        int? after;
        lock (_gate)
        {
            // before and after use the Flight getter's rule, so Changed fires only when what
            // Flight reports changes.
            before = _state == SimConnectionState.Connected && _flightRunning == false ? null : _flight;
            if (running != false && _flightRunning == false)
            {
                _flight += 1;
            }
            _flightRunning = running;
            after = _state == SimConnectionState.Connected && _flightRunning == false ? null : _flight;
        }

        if (before == after)
        {
            return;
        }
        if (after is { } f)
        {
            Log.LogInformation("Flight {Flight} ({Source})", f, source);
        }
        else
        {
            Log.LogInformation("No flight running ({Source})", source);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Update(SimConnectionState state, AircraftInfo? aircraft)
    {
        lock (_gate)
        {
            // Repeating the same state and aircraft raises nothing. The static object.Equals
            // treats two nulls as equal.
            if (_state == state && Equals(_aircraft, aircraft))
            {
                return;
            }
            _state = state;
            _aircraft = aircraft;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public override void Dispose()
    {
        // base.Dispose cancels the stopping token, which ends the run loop's waits.
        base.Dispose();
        _queued.Dispose();
    }

    /// <summary>
    /// One connection's book-keeping. What exists here - request numbers,
    /// data definitions - belongs to a specific connection, so it lives and
    /// dies with it.
    /// </summary>
    private sealed class Session
    {
        /// <summary>
        /// EnumerationTimeout is how long an enumeration may run before it is abandoned.
        /// AfterLoadDelay is the pause after an aircraft change before enumerating.
        /// MissingRetryDelay is the wait before trying again after a timeout or a missing input
        /// event.
        /// </summary>
        private static readonly TimeSpan EnumerationTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan AfterLoadDelay = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan MissingRetryDelay = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Dynamic ids start from bases above the fixed Def and Req values, each kind at its own
        /// base. L-var write definitions start at 1000 and streamed data definitions at 2000, also
        /// used as their request ids. Input-event value requests start at 3000, client-data ids at
        /// 4000, and client-data definitions at 5000, also their request ids.
        /// </summary>
        private const uint FirstLVarDefinition = 1000;
        private const uint FirstDataDefinition = 2000;
        private const uint FirstInputEventRequest = 3000;
        private const uint FirstClientDataId = 4000;
        private const uint FirstClientDataDefinition = 5000;

        /// <summary>
        /// Sim frames between reports while a reading is streaming.
        /// </summary>
        private const uint DataFrameInterval = 4;

        /// <summary>
        /// Maps each L-var name to the definition used to write it, for this connection only.
        /// Matching is ordinal, so names that differ in case get separate definitions.
        /// </summary>
        private readonly Dictionary<string, uint> _lvarDefinitions = new(StringComparer.Ordinal);
        private readonly SimConnectService _owner;
        private readonly SimConnect _sc;
        /// <summary>
        /// _open is set by the Open message, and until then queued actions, readings and client
        /// data wait. _quit is set by the Quit message and ends Run.
        /// </summary>
        private bool _open;
        private bool _quit;

        public Session(SimConnectService owner, SimConnect sc)
        {
            _owner = owner;
            _sc = sc;

            // Handlers run inside ReceiveMessage on the session thread, so session fields need no
            // lock.
            sc.OnRecvOpen += (_, d) =>
            {
                _open = true;
                owner.Log.LogInformation("Connected to {App} {Major}.{Minor}",
                    d.szApplicationName, d.dwApplicationVersionMajor, d.dwApplicationVersionMinor);
                // The connection counts as a flight whose running state isn't known yet. The Sim
                // state requested in Run settles it.
                owner.FlightEvent(null, "connected");
                Publish();
            };
            sc.OnRecvQuit += (_, _) =>
            {
                owner.Log.LogInformation("MSFS closed.");
                _quit = true;
            };
            sc.OnRecvException += (_, d) =>
            {
                // A refusal is recognised only for an ILLEGAL_OPERATION whose send id
                // RememberPacket recorded for an area still requested. A dropped area's packets
                // are forgotten, so its late exceptions fall through to the general warning below.
                if (d.dwException == (uint)SIMCONNECT_EXCEPTION.ILLEGAL_OPERATION
                    && _areaByPacket.TryGetValue(d.dwSendID, out var area)
                    && _areasRequested.Contains(area))
                {
                    // The sim has no area by that name: this aircraft doesn't
                    // export it, and naming it again won't help.
                    owner.Log.LogWarning(
                        "Client data: the sim has no area {Area}: this aircraft has no such export, " +
                        "so devices on Native get the Mirror.", area.Name);
                    owner.RefuseClientData(area);
                    return;
                }
                owner.Log.LogWarning("SimConnect rejected a request: {Exception} (send id {SendId})",
                    (SIMCONNECT_EXCEPTION)d.dwException, d.dwSendID);
            };
            sc.OnRecvSystemState += (_, d) =>
            {
                // The initial request and the re-request at SimStart both use Req.AircraftLoaded,
                // so both end in SetPath.
                if (d.dwRequestID == (uint)Req.AircraftLoaded)
                {
                    SetPath(d.szString);
                }
                else if (d.dwRequestID == (uint)Req.Sim)
                {
                    // Sim state 1 means a flight is running, and any other value is reported as no
                    // flight.
                    owner.FlightEvent(d.dwInteger == 1, $"Sim state {d.dwInteger}");
                }
            };
            sc.OnRecvEventFilename += (_, d) =>
            {
                if (d.uEventID == (uint)Evt.AircraftLoaded)
                {
                    SetPath(d.szFileName);
                }
            };
            sc.OnRecvEvent += (_, d) =>
            {
                if (d.uEventID == (uint)Evt.SimStop)
                {
                    owner.FlightEvent(false, nameof(Evt.SimStop));
                }
                if (d.uEventID != (uint)Evt.SimStart)
                {
                    return;
                }
                owner.FlightEvent(true, nameof(Evt.SimStart));
                // A flight doesn't always load with the sim: the first one is
                // picked from the menu that's there at start. So ask again -
                // the path only lands if it's a different aircraft.
                sc.RequestSystemState(Req.AircraftLoaded, nameof(Evt.AircraftLoaded));
                // SimConnect sends nothing when a flight that doesn't have the
                // input event ends, so stale names have to be dropped here or
                // the next enumeration would match them.
                ForgetInputEvents(AfterLoadDelay);
            };

            sc.OnRecvSimobjectData += (_, d) =>
            {
                // The title and the streamed readings share this callback and are told apart by
                // request id. Req.Title is a fixed low id, while streamed readings use their
                // definition numbers from 2000.
                if (d.dwRequestID == (uint)Req.Title
                    && d.dwData is { Length: > 0 } data
                    && data[0] is TitleData td)
                {
                    SetTitle(td.Title);
                }
                else if (_dataByRequest.TryGetValue(d.dwRequestID, out var reading)
                    && d.dwData is { Length: > 0 } numbers
                    && numbers[0] is NumberValue v)
                {
                    _owner.SetReading(reading, v.Value);
                }
            };

            sc.OnRecvEnumerateInputEvents += (_, d) => OnInputEventsEnumerated(d);
            sc.OnRecvGetInputEvent += (_, d) =>
            {
                // Each value request is answered once, so its entry is removed. Ids no longer
                // known, such as requests cleared by ForgetInputEvents, are ignored.
                if (!_inputEventRequests.Remove(d.dwRequestID, out var reading))
                {
                    return;
                }
                // A reply for an input event that was unsubscribed after the request is dropped.
                if (!_subscribed.ContainsValue(reading))
                {
                    return;
                }
                // Only a first value of type double is used, and other value types are ignored.
                if (d.Value is [double v, ..])
                {
                    _owner.SetReading(reading, v);
                }
            };
            sc.OnRecvSubscribeInputEvent += (_, d) =>
            {
                // Subscription reports are matched by the input event's hash.
                if (_subscribed.TryGetValue(d.Hash, out var reading)
                    && d.Value is [double v, ..])
                {
                    _owner.SetReading(reading, v);
                }
            };

            sc.OnRecvClientData += (_, d) =>
            {
                // Request ids here are client-data definition numbers, from 5000.
                if (!_areaByRequest.TryGetValue(d.dwRequestID, out var area))
                {
                    return;
                }
                // Only frames of an area still asked for land.
                if (!_areasRequested.Contains(area)
                    || d.dwData is not [Bytes1008 { Data: var bytes }, ..])
                {
                    return;
                }
                // _areasHeard keeps the log to the first frame after each request.
                // MaintainClientData clears the entry when the area is asked for again.
                if (_areasHeard.Add(area))
                {
                    _owner.Log.LogInformation("Client data: first frame of {Area} since asking", area.Name);
                }
                _owner.SetClientData(area, bytes);
            };
        }

        public void Run(WaitHandle signal, CancellationToken ct)
        {
            // Everything is registered before the loop. The calls queue requests, and their
            // replies arrive through ReceiveMessage.
            _sc.AddToDataDefinition(Def.Title, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0f, SimConnect.SIMCONNECT_UNUSED);
            _sc.RegisterDataDefineStruct<TitleData>(Def.Title);
            _sc.SubscribeToSystemEvent(Evt.AircraftLoaded, "AircraftLoaded");
            _sc.SubscribeToSystemEvent(Evt.SimStart, "SimStart");
            _sc.SubscribeToSystemEvent(Evt.SimStop, "SimStop");
            _sc.RequestSystemState(Req.AircraftLoaded, "AircraftLoaded");
            _sc.RequestSystemState(Req.Sim, "Sim");
            // The title is reported at most once a second, and only when it changes.
            _sc.RequestDataOnSimObject(Req.Title, Def.Title, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);

            // WaitAny returns the lowest signalled index: 0 means messages are waiting, 1 a queued
            // action or watch change, and 2 shutdown.
            var handles = new WaitHandle[] { signal, _owner._queued, ct.WaitHandle };
            while (!ct.IsCancellationRequested && !_quit)
            {
                // The 100 ms timeout also paces the enumeration timers in MaintainReadings.
                var woke = WaitHandle.WaitAny(handles, 100);
                // Messages are read when signalled, and on every timeout too.
                if (woke == 0 || woke == WaitHandle.WaitTimeout)
                {
                    _sc.ReceiveMessage();
                }

                // Actions queued before Open stay in the queue until _open is set.
                while (_open && _owner._queue.TryDequeue(out var a))
                {
                    Execute(a);
                }
                if (_open)
                {
                    // Both return early when their version is unchanged, so most passes only check
                    // the enumeration timers.
                    MaintainReadings();
                    MaintainClientData();
                }
            }
        }

        private void Execute(SimAction action)
        {
            switch (action)
            {
                case LVarSet s:
                    // The definition is created on the first write of each name and reused after
                    // that.
                    var definition = DefinitionFor(s.Name);
                    _sc.SetDataOnSimObject(
                        (Def)definition,
                        SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                        new NumberValue { Value = s.Value });
                    break;
                default:
                    // Any action type other than LVarSet is logged and dropped.
                    _owner.Log.LogWarning("{Action} is not supported by this version of TouchMCDU.", action);
                    break;
            }
        }

        /// <summary>
        /// A data definition is what SimConnect fills in when it reports a
        /// variable back, hence a definition per L-Var.
        /// </summary>
        private uint DefinitionFor(string name)
        {
            // Example: the first name gets 1000 and a second name 1001. Writing the first name
            // again reuses 1000.
            if (_lvarDefinitions.TryGetValue(name, out var existing))
            {
                return existing;
            }
            var def = (Def)(FirstLVarDefinition + _lvarDefinitions.Count);
            _sc.AddToDataDefinition(def, "L:" + name, "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            _sc.RegisterDataDefineStruct<NumberValue>(def);
            _lvarDefinitions[name] = (uint)def;
            return (uint)def;
        }

        /// <summary>
        /// Enumerating lists the flight's input events by name. It's asked
        /// once it's due; an enumeration that doesn't finish in time is given
        /// up and asked again later.
        /// </summary>
        private void MaintainReadings()
        {
            var now = DateTime.UtcNow;
            // Example: an enumeration started at 0 s with no final packet by 10.1 s is abandoned,
            // and the next one is due at 25.1 s.
            if (_enumerationStarted is { } started && now - started > EnumerationTimeout)
            {
                _enumerationStarted = null;
                _enumerationDue = now + MissingRetryDelay;
            }
            // An enumeration starts only when none is running and its due time has passed.
            // Emptying _enumerated lets each one collect from scratch.
            if (_enumerationStarted is null && _enumerationDue is { } due && now >= due)
            {
                _enumerationDue = null;
                _enumerationStarted = now;
                _enumerated.Clear();
                _sc.EnumerateInputEvents(Req.InputEvents);
            }

            // Skipped while the watch version is unchanged. _appliedWatchVersion starts at -1, so
            // a new session applies the current set on its first pass and asks for everything
            // again after a reconnect.
            var (watched, version) = _owner.WatchSnapshot();
            if (version == _appliedWatchVersion)
            {
                return;
            }
            _appliedWatchVersion = version;
            Apply(watched);
        }

        private void Apply(ImmutableHashSet<SimReading> watched)
        {
            // Kept so the end of an enumeration can apply the same set again.
            _applied = watched;

            // Data variables stream every few sim frames while watched, and
            // stop once they no longer are.
            foreach (var reading in watched.Where(s => DataDefinition(s) is not null))
            {
                // Add returns false for a reading already streaming, so each stream is requested
                // only once.
                if (_dataStreaming.Add(reading))
                {
                    Stream(reading, SIMCONNECT_PERIOD.SIM_FRAME);
                }
            }
            // ToList is needed because the loop modifies _dataStreaming.
            foreach (var reading in _dataStreaming.Where(s => !watched.Contains(s)).ToList())
            {
                _dataStreaming.Remove(reading);
                Stream(reading, SIMCONNECT_PERIOD.NEVER);
            }

            // Subscribing to an input event the aircraft doesn't have is an
            // error inside SimConnect, so only what it offers is subscribed.
            foreach (var (hash, _) in _subscribed.Where(kv => !watched.Contains(kv.Value)).ToList())
            {
                _subscribed.Remove(hash);
                _sc.UnsubscribeInputEvent(hash);
            }
            // Input events already subscribed are left alone, and only the rest need hashes.
            var inputEvents = watched.OfType<InputEventReading>()
                .Where(e => !_subscribed.ContainsValue(e))
                .ToList();
            if (inputEvents.Count == 0)
            {
                return;
            }
            // Not enumerated yet: the enumeration, once done, applies the
            // watch again.
            if (_inputEventHashes is null)
            {
                // If an enumeration is running, its completion applies the set again. Otherwise
                // one is made due now, keeping any earlier due time.
                if (_enumerationStarted is null)
                {
                    _enumerationDue ??= DateTime.UtcNow;
                }
                return;
            }

            var missing = false;
            foreach (var reading in inputEvents)
            {
                // Names are matched ordinally against the enumerated list.
                if (!_inputEventHashes.TryGetValue(reading.Name, out var hash))
                {
                    missing = true;
                    // A missing name is logged once per aircraft, because ForgetInputEvents clears
                    // _reportedMissing.
                    if (_reportedMissing.Add(reading.Name))
                    {
                        _owner.Log.LogInformation(
                            "The aircraft has no input event B:{Name} (yet).", reading.Name);
                    }
                    continue;
                }
                // The hash is mapped before subscribing, so the first report already finds its
                // reading.
                _subscribed[hash] = reading;
                _sc.SubscribeInputEvent(hash);

                // The subscription only reports what changes: this is the
                // value as of now, kept under its own number so it isn't
                // mistaken for one of the enumeration's.
                var request = (Req)_nextInputEventRequest++;
                // Request ids rise from 3000 and aren't reused within a session: the first is 3000
                // and the next 3001.
                _inputEventRequests[(uint)request] = reading;
                _sc.GetInputEvent(request, hash);
            }

            // If names are missing and nothing is running, another enumeration is due 15 s later.
            // An earlier due time is kept.
            if (missing && _enumerationStarted is null)
            {
                _enumerationDue ??= DateTime.UtcNow + MissingRetryDelay;
            }
        }

        /// <summary>
        /// Input-event readings give null here and are never streamed. They go through enumeration
        /// and subscription instead.
        /// </summary>
        private static (string Name, string Unit)? DataDefinition(SimReading reading) => reading switch
        {
            // SimConnect keys simulation variables by name and unit together.
            SimVarReading s => (s.Name, s.Unit),
            LVarReading l => ("L:" + l.Name, "number"),
            _ => null,
        };

        private void Stream(SimReading reading, SIMCONNECT_PERIOD period)
        {
            // The definition is made once per reading per session and reused when the reading is
            // watched again.
            if (!_dataDefinitions.TryGetValue(reading, out var definition))
            {
                var (name, unit) = DataDefinition(reading)!.Value;
                // Example: the first streamed reading gets 2000 in both maps. That number is also
                // its request id, which OnRecvSimobjectData looks up in _dataByRequest.
                definition = FirstDataDefinition + (uint)_dataDefinitions.Count;
                _sc.AddToDataDefinition((Def)definition, name, unit, SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                _sc.RegisterDataDefineStruct<NumberValue>((Def)definition);
                _dataDefinitions[reading] = definition;
                _dataByRequest[definition] = reading;
            }

            // Stopping uses the same request id with period NEVER and an interval of 0.
            _sc.RequestDataOnSimObject(
                (Req)definition, (Def)definition, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                period, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0,
                period == SIMCONNECT_PERIOD.NEVER ? 0 : DataFrameInterval, 0);
        }

        private void OnInputEventsEnumerated(SIMCONNECT_RECV_ENUMERATE_INPUT_EVENTS d)
        {
            // Packets that arrive while no enumeration is running, after a timeout or
            // ForgetInputEvents, are ignored.
            if (_enumerationStarted is null)
            {
                return;
            }
            foreach (var entry in d.rgData)
            {
                if (entry is SIMCONNECT_INPUT_EVENT_DESCRIPTOR e)
                {
                    _enumerated.Add(e);
                }
            }
            // Entries arrive split over packets numbered from 0. With dwOutOf 3, packets 0 and 1
            // return here and packet 2 completes the list.
            if (d.dwEntryNumber + 1 < d.dwOutOf)
            {
                return;
            }

            _enumerationStarted = null;
            // If a name appears more than once, the first hash is kept.
            _inputEventHashes = _enumerated
                .GroupBy(e => e.Name, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Hash, StringComparer.Ordinal);
            // Applies the last watched set again, so input events that were waiting for hashes get
            // subscribed now.
            Apply(_applied);
        }

        private void ForgetInputEvents(TimeSpan delay)
        {
            // Each subscription is removed by hash before the maps are cleared, since the hashes
            // come from the previous list.
            foreach (var hash in _subscribed.Keys)
            {
                _sc.UnsubscribeInputEvent(hash);
            }
            _subscribed.Clear();
            _inputEventRequests.Clear();
            _reportedMissing.Clear();
            _inputEventHashes = null;
            _enumerationStarted = null;
            // Nothing is asked until the new aircraft has loaded.
            if (_applied.OfType<InputEventReading>().Any())
            {
                // Example: SimStart at 0 s with an input event watched makes the next enumeration
                // due at 3 s. With none watched nothing is scheduled, and Apply schedules one when
                // one is needed.
                _enumerationDue = DateTime.UtcNow + delay;
            }
        }

        /// <summary>
        /// Client data areas stream at every write.
        /// </summary>
        private void MaintainClientData()
        {
            // Versioned like the readings and starting at -1, so a new session requests every
            // wanted area.
            var (areas, version) = _owner.AreasSnapshot();
            if (version == _appliedAreasVersion)
            {
                return;
            }
            _appliedAreasVersion = version;

            foreach (var area in areas.Where(a => !_areasRequested.Contains(a)))
            {
                // A failed request, such as one of the wrong size, stays out of _areasRequested.
                // It is tried again, and warned about again, on the next area change.
                if (Request(area, SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET))
                {
                    _areasRequested.Add(area);
                    _areasHeard.Remove(area);
                    _owner.Log.LogInformation("Client data: reading {Area} ({Size} bytes) at every write",
                        area.Name, area.Size);
                }
            }
            foreach (var area in _areasRequested.Where(a => !areas.Contains(a)).ToList())
            {
                _areasRequested.Remove(area);
                // The dropped area's packet records are removed, so later exceptions aren't taken
                // as its refusal.
                foreach (var packet in _areaByPacket.Where(kv => kv.Value == area).Select(kv => kv.Key).ToList())
                {
                    _areaByPacket.Remove(packet);
                }
                // Stopping uses the registered definition, and with period NEVER no packet is
                // remembered.
                Request(area, SIMCONNECT_CLIENT_DATA_PERIOD.NEVER);
                _owner.Log.LogInformation("Client data: no longer reading {Area}", area.Name);
            }
        }

        /// <summary>
        /// Names the area the first time it's asked for and registers the
        /// struct that reports it. Refused if the size isn't one this bridge
        /// has a struct for - registration has to match what's reported.
        /// </summary>
        private bool Request(ClientDataArea area, SIMCONNECT_CLIENT_DATA_PERIOD period)
        {
            // The definition and its registration are made once per area per session.
            if (!_areaDefinitions.TryGetValue(area, out var definition))
            {
                if (area.Size != Bytes1008.Size)
                {
                    _owner.Log.LogWarning(
                        "Client data: can't read {Area}: no struct for {Size} bytes", area.Name, area.Size);
                    return false;
                }
                // Ids are kept per name, ignoring case, so areas whose names differ only in case
                // share one mapped id.
                if (!_clientDataIds.TryGetValue(area.Name, out var id))
                {
                    // Example: the first name maps to 4000 and a second to 4001.
                    id = FirstClientDataId + (uint)_clientDataIds.Count;
                    _sc.MapClientDataNameToID(area.Name, (ClientDataId)id);
                    // The MAP is remembered as a packet too, so a refusal of
                    // it names the area.
                    RememberPacket(area);
                    _clientDataIds[area.Name] = id;
                }
                // Definitions start at 5000, and the same number is the request id that
                // OnRecvClientData looks up.
                definition = FirstClientDataDefinition + (uint)_areaDefinitions.Count;
                // Covers the area from offset 0 for its full 1008 bytes.
                _sc.AddToClientDataDefinition((Def)definition, 0, (uint)area.Size, 0, 0);
                RememberPacket(area);
                // Frames of this definition arrive as Bytes1008, the struct matched in
                // OnRecvClientData.
                _sc.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, Bytes1008>((Def)definition);
                _areaDefinitions[area] = definition;
                _areaByRequest[definition] = area;
            }
            _sc.RequestClientData(
                (ClientDataId)_clientDataIds[area.Name],
                (Req)definition, (Def)definition, period,
                SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            // A request that starts a stream is remembered too, so a refusal of it names the area.
            if (period != SIMCONNECT_CLIENT_DATA_PERIOD.NEVER)
            {
                RememberPacket(area);
            }
            return true;
        }

        private void RememberPacket(ClientDataArea area)
        {
            // Returns the id of the call just made, which is the id an exception reports as
            // dwSendID. That is why this is called right after each call.
            var packet = _sc.GetLastSentPacketID();
            _areaByPacket[packet] = area;
        }

        private void SetPath(string? path)
        {
            // Blank and repeated paths are ignored, so the SimStart re-request acts only on a
            // changed aircraft.
            if (string.IsNullOrWhiteSpace(path) || path == _path)
            {
                return;
            }
            var first = _path is null;
            _path = path;
            // The title isn't part of a loading event, so it's asked again.
            _sc.RequestDataOnSimObject(
                Req.Title, Def.Title, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
            _owner.Log.LogInformation("Aircraft loaded: {Path}", path);
            // The first path of a session leaves input events alone, because nothing was
            // enumerated for an earlier aircraft.
            if (!first)
            {
                // A new aircraft has input events of its own.
                ForgetInputEvents(AfterLoadDelay);
            }
            // The old title is published with the new path until the title request answers.
            Publish();
        }

        private void SetTitle(string? title)
        {
            // Blank and unchanged titles are ignored, so Publish runs only when the name changes.
            if (string.IsNullOrWhiteSpace(title) || title == _title)
            {
                return;
            }
            _title = title;
            _owner.Log.LogInformation("Aircraft title: {Title}", title);
            Publish();
        }

        private void Publish()
        {
            // Nothing is published before Open, so Connected is never reported early. OnRecvOpen
            // then publishes whatever path and title have arrived.
            if (!_open)
            {
                return;
            }
            // Either the path or the title is enough to name the aircraft.
            var aircraft = _path is null && _title is null ? null : new AircraftInfo(_path, _title);
            _owner.Update(SimConnectionState.Connected, aircraft);
        }

        /// <summary>
        /// Maps input-event name to hash. It is null until an enumeration finishes and reset by
        /// ForgetInputEvents.
        /// </summary>
        private Dictionary<string, ulong>? _inputEventHashes;
        private DateTime? _enumerationStarted;
        private DateTime? _enumerationDue;
        /// <summary>
        /// Starts at -1 so the first pass applies even watch version 0.
        /// </summary>
        private int _appliedWatchVersion = -1;
        private ImmutableHashSet<SimReading> _applied = ImmutableHashSet<SimReading>.Empty;
        private readonly Dictionary<SimReading, uint> _dataDefinitions = [];
        private readonly Dictionary<uint, SimReading> _dataByRequest = [];
        private readonly HashSet<SimReading> _dataStreaming = [];

        private readonly List<SIMCONNECT_INPUT_EVENT_DESCRIPTOR> _enumerated = [];
        /// <summary>
        /// Maps the hash of each live subscription to its reading.
        /// </summary>
        private readonly Dictionary<ulong, InputEventReading> _subscribed = [];
        private readonly Dictionary<uint, InputEventReading> _inputEventRequests = [];
        private readonly HashSet<string> _reportedMissing = new(StringComparer.Ordinal);
        private uint _nextInputEventRequest = FirstInputEventRequest;

        private int _appliedAreasVersion = -1;
        private readonly Dictionary<string, uint> _clientDataIds = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<ClientDataArea, uint> _areaDefinitions = [];
        private readonly Dictionary<uint, ClientDataArea> _areaByRequest = [];
        private readonly HashSet<ClientDataArea> _areasRequested = [];
        /// <summary>
        /// Areas that have had a frame since they were last requested, used only for the
        /// first-frame log.
        /// </summary>
        private readonly HashSet<ClientDataArea> _areasHeard = [];
        /// <summary>
        /// Maps packet ids of the MAP, definition and request calls to their area, for matching
        /// exceptions.
        /// </summary>
        private readonly Dictionary<uint, ClientDataArea> _areaByPacket = [];
        private string? _path;
        private string? _title;
    }

    private readonly ILogger<SimConnectService> _log;
    private readonly ConcurrentQueue<SimAction> _queue = new();
    private readonly AutoResetEvent _queued = new(false);
    private readonly object _gate = new();
    private SimConnectionState _state = SimConnectionState.Disconnected;
    private AircraftInfo? _aircraft;
    /// <summary>
    /// Counts flights across connections and is never reset.
    /// </summary>
    private int _flight;
    /// <summary>
    /// null means the running state isn't known. Starting at false lets the first connection count
    /// flight 1.
    /// </summary>
    private bool? _flightRunning = false;
    private readonly object _readingsGate = new();
    private readonly WatchList<SimReading> _watchList = new();
    private ImmutableHashSet<SimReading> _watched = ImmutableHashSet<SimReading>.Empty;
    /// <summary>
    /// Incremented on every Watch call, even one that changes nothing, so the session applies the
    /// set again.
    /// </summary>
    private int _watchVersion;
    private ImmutableDictionary<SimReading, double> _readings = ImmutableDictionary<SimReading, double>.Empty;
    private readonly object _clientDataGate = new();
    private readonly WatchList<ClientDataArea> _areaList = new();
    private ImmutableHashSet<ClientDataArea> _areas = ImmutableHashSet<ClientDataArea>.Empty;
    private int _areasVersion;
    private ImmutableDictionary<ClientDataArea, ClientDataFrame> _clientData =
        ImmutableDictionary<ClientDataArea, ClientDataFrame>.Empty;
    private ImmutableHashSet<ClientDataArea> _refusedAreas = ImmutableHashSet<ClientDataArea>.Empty;

    /// <summary>
    /// Fixed ids, kept below the dynamic ranges that start at 1000.
    /// </summary>
    private enum Def : uint
    {
        Title = 1,
    }

    private enum Evt : uint
    {
        AircraftLoaded = 1,
        SimStart,
        SimStop,
    }

    /// <summary>Client data ids, all dynamic: from FirstClientDataId.</summary>
    private enum ClientDataId : uint
    {
    }

    private enum Req : uint
    {
        AircraftLoaded = 1,
        Title,
        InputEvents,
        Sim,
    }

    /// <summary>MSFS's aircraft title: 256 characters - an SimConnect string.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    private struct TitleData
    {
        /// <summary>
        /// A fixed buffer of 256 ANSI characters, matching the STRING256 field registered in Run.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Title;
    }

    /// <summary>
    /// One number of a data definition.
    /// </summary>
    private struct NumberValue
    {
        /// <summary>
        /// The single double that a FLOAT64 definition fills in or sets.
        /// </summary>
        public double Value;
    }

    /// <summary>
    /// A block of client-data bytes, of the one area size this service reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Bytes1008
    {
        /// <summary>
        /// The only area size Request accepts, and the length of the marshalled array.
        /// </summary>
        public const int Size = 1008;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = Size)]
        public byte[] Data;
    }
}
