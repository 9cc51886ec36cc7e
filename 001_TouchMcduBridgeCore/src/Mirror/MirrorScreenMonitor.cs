/*
 * Runs a background loop that watches the sim's MCDU Mirror window and publishes the screen state
 * and picture of MCDU units 1 and 2. ExecuteAsync calls Tick on each pass and waits GuardInterval
 * or IdleInterval depending on its result. The helpers keep a watched window off the monitors and
 * at ReadingArea, and close the Mirror when the window is still on a monitor past ParkDeadline or
 * when LoopWindows windows appear within LoopSpan; they also ask a docked panel to move to its own
 * window. NewFlight resets the per-flight limits, so a guard close or a spent open lasts only
 * until the flight changes. Key presses arrive from the KeyRouter and reach MirrorReading through
 * _press; published states, pictures and demand sets are shared with other threads under _gate,
 * and Changed and PictureChanged fire after Publish stores new values.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TouchMcdu.Bridge.Core.Plugins;
using TouchMcdu.Bridge.Core.Routing;
using TouchMcdu.Bridge.Core.Screen;
using TouchMcdu.Bridge.Core.Sim;
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Mirror;

/// <summary>
/// Watches the sim's MCDU Mirror window, keeps it off the monitors at the
/// reading size, closes the Mirror when its window won't stay off or keeps
/// coming back, and publishes each MCDU unit's screen as read from it.
/// </summary>
public sealed class MirrorScreenMonitor : BackgroundService, IHostedLifecycleService, IMirrorScreenMonitor
{
    /// <summary>
    /// Interval between the window's state checks while it is watched.
    /// </summary>
    internal static readonly TimeSpan GuardInterval = TimeSpan.FromMilliseconds(10);

    /// <summary>
    /// Wait between passes when Tick reports nothing to watch, used instead of GuardInterval.
    /// </summary>
    private static readonly TimeSpan IdleInterval = TimeSpan.FromMilliseconds(500);

    internal static readonly TimeSpan CreationGrace = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// How long a window moved off the monitors may still be seen on one
    /// before the bridge closes the Mirror.
    /// </summary>
    internal static readonly TimeSpan ParkDeadline = TimeSpan.FromMilliseconds(500);

    /// <summary>Interval between repeated moves off the monitors.</summary>
    private static readonly TimeSpan MoveRetry = TimeSpan.FromMilliseconds(100);

    /// <summary>First steps of the resize retries; each one doubles, up to the cap.</summary>
    private static readonly TimeSpan FirstResizeRetry = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Cap for the doubling wait between resize tries.
    /// </summary>
    private static readonly TimeSpan LastResizeRetry = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Least time between repeated close requests for a window the guard already closed, enforced
    /// in AskCloseAgain.
    /// </summary>
    private static readonly TimeSpan CloseRetry = TimeSpan.FromSeconds(1);

    /// <summary>How long after asking the Mirror to open before asking again.</summary>
    internal static readonly TimeSpan OpenRetry = TimeSpan.FromSeconds(10);

    /// <summary>How long a thrown-away open is given before the next open.</summary>
    internal static readonly TimeSpan ReopenAfter = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The span in which <see cref="LoopWindows"/> new Mirror windows count as a loop.
    /// </summary>
    internal static readonly TimeSpan LoopSpan = TimeSpan.FromSeconds(2);

    /// <summary>
    /// While a loop is followed, Stop is asked again at most this often, and only while the newest
    /// window is younger than this.
    /// </summary>
    private static readonly TimeSpan LoopStopRetry = TimeSpan.FromSeconds(1);

    /// <summary>How long without a new window before the loop counts as over.</summary>
    internal static readonly TimeSpan LoopSettled = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long the Mirror's panel must have been open docked before the
    /// bridge asks it to move to its window.
    /// </summary>
    internal static readonly TimeSpan DockedSettle = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// How long after the bridge asked the Mirror to close that a docked panel
    /// is left alone.
    /// </summary>
    internal static readonly TimeSpan AfterClose = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long an IsInstalled answer is reused by PackageInstalled before the package is checked
    /// again.
    /// </summary>
    private static readonly TimeSpan PackageRecheck = TimeSpan.FromSeconds(5);
    /// <summary>
    /// How long the panel must say open without a watched window before WarnIfUnrecognised logs.
    /// </summary>
    private static readonly TimeSpan UnrecognisedAfter = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Least time between logged Tick failures; failures in between are not logged.
    /// </summary>
    private static readonly TimeSpan ErrorLogInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Thrown-away opens allowed per flight; a count above this makes OpenUsed true and ThrownAway
    /// warn.
    /// </summary>
    internal const int MaxReopens = 2;

    /// <summary>
    /// Number of appearances in _appearances that starts a loop in WatchForLoop.
    /// </summary>
    internal const int LoopWindows = 3;

    /// <summary>The drawing area the bridge sets on the Mirror's window.</summary>
    public static (int Width, int Height) ReadingArea { get; } = (900, 400);

    private readonly IMirrorWindow _windows;
    private readonly IMirrorLink _link;
    private readonly IMirrorPackageCheck _package;
    private readonly PluginCatalog _catalog;
    private readonly ISimConnection _sim;
    private readonly KeyRouter _router;
    private readonly ILogger<MirrorScreenMonitor> _log;
    /// <summary>
    /// Reads the unit screens from the Mirror; built over the same link and window services and
    /// reset on each new flight.
    /// </summary>
    private readonly MirrorReading _reading;

    /// <summary>
    /// The Mirror window being watched, or null; MoveDockedToItsWindow, WarnIfUnrecognised and
    /// Publish treat null as no window.
    /// </summary>
    private Watched? _window;

    /// <summary>The flight the current values belong to.</summary>
    private int? _flight;

    /// <summary>
    /// Reset by NewFlight; together with _thrownAway above MaxReopens it decides OpenUsed.
    /// </summary>
    private bool _openedThisFlight;
    /// <summary>
    /// Set by a guard close or a detected loop and cleared only by NewFlight; while it is set,
    /// Compute reports MirrorClosedByGuard.
    /// </summary>
    private bool _guardClosedThisFlight;
    /// <summary>
    /// Non-null while an open request is pending, which Compute reports as MirrorOpening; a
    /// detected loop and NewFlight clear it.
    /// </summary>
    private DateTimeOffset? _openAskedAt;
    private DateTimeOffset? _lastOpenAskAt;
    /// <summary>
    /// Opens the sim threw away in this flight, raised by ThrownAway and reset by NewFlight.
    /// </summary>
    private int _thrownAway;
    private DateTimeOffset _thrownAwayAt;

    /// <summary>When the current panel-open-without-window situation began (null when it doesn't).</summary>
    private DateTimeOffset? _panelOpenSince;

    /// <summary>The three-in-two-seconds loop being followed, when there is one.</summary>
    private Loop? _loop;

    /// <summary>When the Mirror's panel was first seen open docked, with no window.</summary>
    private DateTimeOffset? _dockedSince;

    /// <summary>When the bridge last asked the Mirror to open.</summary>
    private DateTimeOffset? _moveAskedAt;

    /// <summary>
    /// Limits WarnIfUnrecognised to one warning per panel-open stretch.
    /// </summary>
    private bool _unrecognisedWarned;

    /// <summary>
    /// Cached package check with its time, so IsInstalled runs at most once per PackageRecheck.
    /// </summary>
    private (bool Up, DateTimeOffset At)? _installed;

    /// <summary>
    /// Volatile because StoppingAsync reads it on the host's stopping thread while the watch loop
    /// runs on another.
    /// </summary>
    private volatile bool _mirrorUp;

    /// <summary>
    /// Times of recent new windows, oldest first; WatchForLoop drops those older than LoopSpan and
    /// FollowLoop empties the queue when a loop settles.
    /// </summary>
    private readonly Queue<DateTimeOffset> _appearances = [];
    /// <summary>
    /// Only the latest key press is kept; a newer press overwrites one the reading hasn't used yet.
    /// </summary>
    private (int Unit, DateTimeOffset At)? _press;

    /// <summary>
    /// Starts at MinValue so differences against it are huge and no close counts as recent until
    /// one is asked; KeepOff, AskCloseAgain and the loop code set it.
    /// </summary>
    private DateTimeOffset _closeAskedAt = DateTimeOffset.MinValue;
    private DateTimeOffset _errorLoggedAt = DateTimeOffset.MinValue;

    private readonly Lock _gate = new();

    /// <summary>
    /// The state each unit's screen last published; read from other threads,
    /// so access goes through <see cref="_gate"/>.
    /// </summary>
    private readonly Dictionary<int, ScreenState> _published = new();

    /// <summary>
    /// The picture each unit last published; read from other threads, so
    /// access goes through <see cref="_gate"/>.
    /// </summary>
    private readonly Dictionary<int, ScreenFrame> _pictures = new();

    /// <summary>
    /// Demand sets are replaced by a fresh set under _gate, never changed in place, so a reference
    /// taken under the lock stays stable.
    /// </summary>
    private HashSet<int> _demand = [];
    private HashSet<int> _pictureDemand = [];

    public MirrorScreenMonitor(
        IMirrorWindow windows,
        IMirrorLink link,
        IMirrorPackageCheck package,
        PluginCatalog catalog,
        ISimConnection sim,
        KeyRouter router,
        ILogger<MirrorScreenMonitor> log)
    {
        _windows = windows;
        _link = link;
        _package = package;
        _catalog = catalog;
        _sim = sim;
        _router = router;
        _log = log;
        _reading = new MirrorReading(link, windows, log);
        // Presses may arrive from the router before the loop's first pass; they only set _press.
        _router.KeyPressed += OnKeyPressed;
    }

    /// <inheritdoc/>
    public event Action<int>? Changed;

    /// <inheritdoc/>
    public void SetDemand(IEnumerable<int> units)
    {
        lock (_gate)
        {
            // ToHashSet drops duplicate units; an empty sequence clears the demand.
            _demand = units.ToHashSet();
        }
    }

    /// <inheritdoc/>
    public event Action<int>? PictureChanged;

    /// <inheritdoc/>
    public void SetPictureDemand(IEnumerable<int> units)
    {
        lock (_gate)
        {
            _pictureDemand = units.ToHashSet();
        }
    }

    /// <inheritdoc/>
    public ScreenFrame? Picture(int unit)
    {
        lock (_gate)
        {
            // Null when no picture is stored for the unit, which includes a status other than Ok
            // and a unit no client asked a picture for.
            return _pictures.GetValueOrDefault(unit);
        }
    }

    /// <inheritdoc/>
    public ScreenState Current(int unit)
    {
        lock (_gate)
        {
            // A published state wins; the fallback below only covers a unit Publish hasn't stored
            // yet.
            if (_published.TryGetValue(unit, out var state))
            {
                return state;
            }
        }

        // Fallback without the Mirror: no connected sim, no detected aircraft or no flight gives
        // NoAircraft, a profile without ScreenReading gives Unsupported, anything else
        // MirrorOpening.
        var entry = DetectedProfile();
        if (entry is null || _sim.Flight is null)
        {
            return new ScreenState(unit, ScreenStatus.NoAircraft, []);
        }

        return entry.Profile.ScreenReading is null
            ? new ScreenState(unit, ScreenStatus.Unsupported, [])
            : new ScreenState(unit, ScreenStatus.MirrorOpening, []);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yields so the host's start doesn't run the first Tick synchronously.
        await Task.Yield();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Starts true so a pass that throws still waits only GuardInterval before
                // retrying.
                var watching = true;
                try
                {
                    watching = Tick(DateTimeOffset.UtcNow);
                }
                catch (Exception ex)
                {
                    var now = DateTimeOffset.UtcNow;
                    // Logs at most one failure per ErrorLogInterval; the loop keeps running after
                    // any exception.
                    if (now - _errorLoggedAt >= ErrorLogInterval)
                    {
                        _errorLoggedAt = now;
                        _log.LogError(ex, "Watching the Mirror failed");
                    }
                }

                // Cancellation ends the delay with OperationCanceledException, caught below as a
                // normal stop.
                await Task.Delay(watching ? GuardInterval : IdleInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Host shutdown.
        }
    }

    /// <inheritdoc/>
    public async Task StoppingAsync(CancellationToken cancellationToken)
    {
        // Nothing to close when the Mirror isn't up and its panel isn't open.
        if (!_mirrorUp && !_link.Current.PanelOpen)
        {
            return;
        }

        // During a loop Stop is used, which takes the Mirror out of its window before closing;
        // otherwise a plain Close; null means no Mirror script is connected.
        var request = _loop is null ? _link.Close() : _link.Stop();
        if (request is null)
        {
            _log.LogWarning(
                "Bridge stopping with the Mirror open, but no Mirror script is connected to close it; "
                    + "the page closes it by itself within 3 s");
            return;
        }

        _log.LogInformation("Close: the bridge is stopping; asking {To} to close the Mirror", request.To);
        // Waits at most one second for the request to be sent, so shutdown isn't held by a slow
        // link.
        await Task.WhenAny(request.Sent, Task.Delay(TimeSpan.FromSeconds(1), cancellationToken));
    }

    /// <summary>
    /// Among the lifecycle hooks only StoppingAsync has work; the rest complete at once.
    /// </summary>
    public Task StartingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StartedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// One pass of the watch: follows the flight and the Mirror's window, keeps the window off the
    /// monitors at the reading size, opens the Mirror while a unit is wanted, reads it and
    /// publishes both units. True while a window is watched or the Mirror is wanted, so the next
    /// pass comes after GuardInterval rather than IdleInterval.
    /// </summary>
    private bool Tick(DateTimeOffset now)
    {
        var link = _link.Current;
        var simUp = _sim.State == SimConnectionState.Connected;
        if (_simWasUp && !simUp)
        {
            _reading.NewSimSession();
        }

        _simWasUp = simUp;
        var flight = _sim.Flight;
        if (flight is { } current && current != _flight)
        {
            NewFlight(current);
        }

        var entry = DetectedProfile();
        var definition = entry?.Profile.ScreenReading;
        HashSet<int> demand, pictureDemand;
        lock (_gate)
        {
            demand = _demand;
            pictureDemand = _pictureDemand;
        }

        var wanted = demand.Count > 0 && definition is not null && flight is not null;

        // A new window is watched from when it appears; a window gone before its page said the
        // Mirror was open, after the bridge asked for it, was thrown away by the sim.
        var handle = _windows.Find();
        if (_window is { } gone && gone.Handle != handle)
        {
            if (gone.Asked && !gone.Settled)
            {
                ThrownAway(now);
                _lastOpenAskAt = null;
            }

            _window = null;
            _reading.Forget();
        }

        if (handle is { } found && _window is null)
        {
            _window = new Watched(found, now) { Asked = _openAskedAt is not null };
            WatchForLoop(now);
        }

        _mirrorUp = _window is not null;
        FollowLoop(now);

        if (_window is { } w && now - w.AppearedAt >= CreationGrace && _windows.Place(w.Handle) is { } place)
        {
            if (place.OnAMonitor)
            {
                KeepOff(w, place, now);
            }
            else
            {
                // Parked: a later pull back onto a monitor starts a fresh move.
                w.OffScreenAt = now;
                w.MovedAt = null;
                KeepSize(w, place, now);
            }

            w.Last = place;
            w.Settled |= link.PanelOpen;
            if (wanted && !w.GuardClosed)
            {
                LearnUnits(now);
                _reading.Step(now, w.Handle, place, definition!, captainOnHigherView: false, demand, pictureDemand.Count > 0);
            }
        }

        // The page says the Mirror is open: the bridge's open is answered and spent for the flight.
        if (_openAskedAt is not null && link.PanelOpen)
        {
            _openAskedAt = null;
            _openedThisFlight = true;
        }

        if (wanted && _window is null && !link.PanelOpen && link.ToolbarConnected && _loop is null
            && !_guardClosedThisFlight && !OpenUsed && now - _thrownAwayAt >= ReopenAfter
            && (_lastOpenAskAt is not { } asked || now - asked >= OpenRetry))
        {
            var request = _link.Open();
            if (request is not null)
            {
                _log.LogInformation("Open: MCDU {Units} wanted; asking {To} to open the Mirror", string.Join(" and ", demand.Order()), request.To);
                _openAskedAt = _lastOpenAskAt = now;
            }
        }

        MoveDockedToItsWindow(wanted, link, now);
        WarnIfUnrecognised(link, now);
        Publish(entry, definition, flight, link, now, pictureDemand);
        return _window is not null || wanted;
    }

    /// <summary>Whether the sim was connected on the last pass.</summary>
    private bool _simWasUp;

    private void NewFlight(int flight)
    {
        // Logs only when the old flight had spent its open, had a guard close or threw opens away,
        // so the reset actually frees something.
        if (_flight is { } before && (OpenUsed || _guardClosedThisFlight || _thrownAway > 0))
        {
            _log.LogInformation(
                "Flight {Flight}: the bridge may open the Mirror again on the first demand", flight);
        }

        // _loop, _appearances and _window are not touched here, so a loop or window still being
        // followed carries over into the new flight.
        _flight = flight;
        _openedThisFlight = false;
        _guardClosedThisFlight = false;
        _openAskedAt = null;
        _lastOpenAskAt = null;
        _thrownAway = 0;
        _moveAskedAt = null;
        _reading.NewFlight();
    }

    /// <summary>
    /// Hands the reading the last key press, and forgets it once the reading
    /// has learned from it.
    /// </summary>
    private void LearnUnits(DateTimeOffset now)
    {
        (int Unit, DateTimeOffset At)? press;
        // The press is copied under the lock and Learn runs outside it, so key presses aren't held
        // up by the reading.
        lock (_gate)
        {
            press = _press;
        }

        // A press Learn doesn't accept stays stored and is offered again on the next pass.
        if (press is not { } pressed || !_reading.Learn(now, pressed.Unit, pressed.At))
        {
            return;
        }

        lock (_gate)
        {
            // Clears only the press that was learned; a newer one that arrived during Learn
            // compares unequal and stays.
            if (_press == press)
            {
                _press = null;
            }
        }
    }

    private void OnKeyPressed(int unit)
    {
        lock (_gate)
        {
            // Stamps the press with the current UTC time, which LearnUnits later passes to Learn.
            _press = (unit, DateTimeOffset.UtcNow);
        }
    }

    internal void KeyPressedAt(int unit, DateTimeOffset at)
    {
        lock (_gate)
        {
            // Same as OnKeyPressed but with the caller's time, so a press can be placed at a
            // chosen moment.
            _press = (unit, at);
        }
    }

    public override void Dispose()
    {
        // Unhooks from the router, which would otherwise keep calling into a disposed monitor.
        _router.KeyPressed -= OnKeyPressed;
        base.Dispose();
    }

    /// <summary>Whether the bridge's open is spent in this flight.</summary>
    private bool OpenUsed => _openedThisFlight || _thrownAway > MaxReopens;

    /// <summary>
    /// Asks the Mirror to move a panel open docked to its own window, once it
    /// has stayed so for <see cref="DockedSettle"/>, not within
    /// <see cref="AfterClose"/> of a close, and at most every
    /// <see cref="OpenRetry"/>.
    /// </summary>
    private void MoveDockedToItsWindow(bool wanted, MirrorLinkState link, DateTimeOffset now)
    {
        // Any of these ends the docked situation, so both times start over when the panel is next
        // seen docked.
        if (!link.PanelOpen || link.PanelInWindow || _window is not null)
        {
            _dockedSince = null;
            _moveAskedAt = null;
            return;
        }

        // The docked time starts even when no move is wanted, so DockedSettle may already have
        // passed by the time demand arrives.
        _dockedSince ??= now;
        if (!wanted || _loop is not null || !link.ToolbarConnected)
        {
            return;
        }

        // && binds tighter than ||: wait until docked for DockedSettle, and skip a docking that
        // began within AfterClose of the last close request. Example: close asked at t=0, docked
        // from t=1 s; 1 s is under 3 s, so no move is asked while that docking lasts.
        if (now - _dockedSince is { } settled && settled < DockedSettle
            || _dockedSince - _closeAskedAt is { } since && since < AfterClose)
        {
            return;
        }

        // Repeats the request at most every OpenRetry while the panel stays docked.
        if (_moveAskedAt is { } askedAt && now - askedAt < OpenRetry)
        {
            return;
        }

        // On null nothing is recorded, so the next pass tries again.
        var pop = _link.Open();
        if (pop is null)
        {
            return;
        }

        _log.LogInformation(
            "Open: the Mirror is open docked (a click on MCDU Mirror); "
                + "asking {To} to move it to its window{Again}",
            pop.To,
            _moveAskedAt is null ? "" : " again");
        _moveAskedAt = now;
    }

    private ProfileEntry? DetectedProfile()
    {
        // Without a connected sim no profile is detected, which Current reports as NoAircraft.
        if (_sim.State != SimConnectionState.Connected)
        {
            return null;
        }

        return _catalog.Detect(_sim.Aircraft);
    }

    private void ThrownAway(DateTimeOffset now)
    {
        // _thrownAwayAt keeps the latest throw's time; the warning repeats for every throw past
        // MaxReopens, that is the third and any later one.
        _thrownAway++;
        _thrownAwayAt = now;
        if (_thrownAway > MaxReopens)
        {
            _log.LogWarning(
                "Open: the sim closed the Mirror's window before its page said it was open, {Count} times "
                    + "in this flight; the bridge won't open it again in this flight",
                _thrownAway);
        }
    }

    /// <summary>
    /// Moves the window off the monitors, again every <see cref="MoveRetry"/>,
    /// and closes the Mirror when the window is still on a monitor
    /// <see cref="ParkDeadline"/> after the first move.
    /// </summary>
    private void KeepOff(Watched w, MirrorWindowPlace place, DateTimeOffset now)
    {
        // The first call moves the window and starts the ParkDeadline clock; OffScreenAt tells a
        // window pulled back on-screen from one parked for the first time.
        if (w.MovedAt is null)
        {
            var (x, y) = _windows.MoveOffScreen(w.Handle);
            w.MovedAt = w.LastMoveAt = now;
            if (w.OffScreenAt is { } off)
            {
                _log.LogWarning(
                    "Pull: the sim moved the Mirror window 0x{Handle:X} onto a monitor at {Place}, {Ms} ms after "
                        + "it was last seen off-screen; moving it to ({ToX},{ToY})",
                    w.Handle, place, Ms(now - off), x, y);
            }
            else
            {
                _log.LogInformation(
                    "Park: moving the Mirror window 0x{Handle:X} from {Place} to ({ToX},{ToY}), "
                        + "{Ms} ms after it appeared",
                    w.Handle, place, x, y, Ms(now - w.AppearedAt));
            }

            return;
        }

        // Until the deadline the move is repeated every MoveRetry. Example: first move at t=0
        // gives repeats near 100, 200, 300 and 400 ms, and the close happens on the first call at
        // or after 500 ms.
        if (now - w.LastMoveAt >= MoveRetry)
        {
            _windows.MoveOffScreen(w.Handle);
            w.LastMoveAt = now;
        }

        if (now < w.MovedAt + ParkDeadline)
        {
            return;
        }

        if (w.GuardClosed)
        {
            // Already closed: ask again, at most every CloseRetry.
            AskCloseAgain(w, now);
            return;
        }

        // Marks the window and the flight closed before asking, so this first close happens once
        // per window even when no script takes it; later calls go through AskCloseAgain.
        w.GuardClosed = true;
        _closeAskedAt = w.CloseAskedAt = now;
        _guardClosedThisFlight = true;
        var request = _link.Close();
        if (request is not null)
        {
            _log.LogWarning(
                "Guard close: the Mirror window 0x{Handle:X} is still on a monitor at {Place}, "
                    + "{Ms} ms after it was moved off; closing the Mirror through {To}. "
                    + "The bridge won't open it again in this flight",
                w.Handle, place, Ms(now - w.MovedAt.Value), request.To);
        }
        else
        {
            _log.LogError(
                "Guard close: the Mirror window 0x{Handle:X} is still on a monitor at {Place}, "
                    + "{Ms} ms after it was moved off, but no Mirror script is connected to close it; "
                    + "its page closes it by itself within 3 s if it can't reach the bridge",
                w.Handle, place, Ms(now - w.MovedAt.Value));
        }
    }

    private void AskCloseAgain(Watched w, DateTimeOffset now)
    {
        // CloseAskedAt is per window, while _closeAskedAt is shared with the AfterClose check in
        // MoveDockedToItsWindow.
        if (now - w.CloseAskedAt < CloseRetry)
        {
            return;
        }

        w.CloseAskedAt = _closeAskedAt = now;
        // A repeat uses Stop, not Close, and is logged even when no script is connected.
        var request = _link.Stop();
        _log.LogWarning(
            "Guard close: the Mirror window 0x{Handle:X} is still open {Ms} ms after it appeared, "
                + "though the bridge closed it; asking {To} to take it out of its window and close it",
            w.Handle, Ms(now - w.AppearedAt), request?.To ?? "nobody (no Mirror script connected)");
    }

    /// <summary>
    /// Counts new Mirror windows: <see cref="LoopWindows"/> of them within
    /// <see cref="LoopSpan"/> mean the sim is looping, so the bridge asks the
    /// Mirror to take its window out and close, and won't open it again in
    /// this flight. While a loop is followed, each new window is counted in it.
    /// </summary>
    private void WatchForLoop(DateTimeOffset now)
    {
        // Peek is safe as the queue holds at least the time just added. Example with LoopSpan 2 s:
        // windows at 0, 0.8 and 1.5 s make three and start a loop; at 0, 1.5 and 2.1 s the first
        // is dropped and only two count. A gap of exactly 2 s is kept, as the test is strictly
        // greater.
        _appearances.Enqueue(now);
        while (now - _appearances.Peek() > LoopSpan)
        {
            _appearances.Dequeue();
        }

        // While a loop is followed each new window only extends it, so LoopSettled is measured
        // from the latest one.
        if (_loop is { } loop)
        {
            loop.Windows++;
            loop.LastWindowAt = now;
            return;
        }

        if (_appearances.Count < LoopWindows)
        {
            return;
        }

        // StartedAt is the oldest counted window, not now, so the logged span covers the whole
        // burst.
        loop = _loop = new Loop(_appearances.Peek(), _appearances.Count, now);
        _guardClosedThisFlight = true;
        // With _guardClosedThisFlight set, Compute reports MirrorClosedByGuard for the rest of the
        // flight, and the pending open is dropped.
        _openAskedAt = null;
        _closeAskedAt = loop.StopAskedAt = now;
        var request = _link.Stop();
        _log.LogWarning(
            "Loop: the sim opened {Count} Mirror windows in {Ms} ms (it did this after Reset Panels; "
                + "each window takes focus); asking {To} to take the Mirror out of its window and close it. "
                + "The bridge won't open it again in this flight",
            loop.Windows, Ms(now - loop.StartedAt), request?.To ?? "nobody (no Mirror script connected)");
    }

    private void FollowLoop(DateTimeOffset now)
    {
        if (_loop is not { } loop)
        {
            return;
        }

        // No new window for LoopSettled ends the loop; clearing _appearances makes the next
        // windows count from zero.
        if (now - loop.LastWindowAt >= LoopSettled)
        {
            _log.LogWarning(
                "Loop: settled. The sim opened {Count} Mirror windows in {Seconds:0.0} s{Left}",
                loop.Windows,
                (loop.LastWindowAt - loop.StartedAt).TotalSeconds,
                _window is { } w ? $"; window 0x{w.Handle:X} is still open, and the guard keeps closing it" : "");
            _loop = null;
            _appearances.Clear();
            return;
        }

        // Asks again only when the last ask is at least LoopStopRetry old and the newest window is
        // younger than LoopStopRetry. Example: last window 0.5 s ago and last ask 1.2 s ago give a
        // new Stop; last window 1.3 s ago waits quietly until the loop settles at 2 s.
        if (now - loop.StopAskedAt < LoopStopRetry
            || now - loop.LastWindowAt >= LoopStopRetry)
        {
            // Freshly asked, or the windows have stopped coming.
            return;
        }

        loop.StopAskedAt = _closeAskedAt = now;
        var request = _link.Stop();
        _log.LogWarning(
            "Loop: still going, {Count} Mirror windows in {Seconds:0.0} s; asking {To} again",
            loop.Windows,
            (now - loop.StartedAt).TotalSeconds,
            request?.To ?? "nobody (no Mirror script connected)");
    }

    /// <summary>
    /// One followed loop: when it began, how many windows it has had, its latest window and its
    /// latest Stop request.
    /// </summary>
    private sealed class Loop(DateTimeOffset startedAt, int windows, DateTimeOffset lastWindowAt)
    {
        public DateTimeOffset StartedAt { get; } = startedAt;
        public int Windows { get; set; } = windows;
        public DateTimeOffset LastWindowAt { get; set; } = lastWindowAt;
        public DateTimeOffset StopAskedAt { get; set; }
    }

    /// <summary>Sets the window's drawing area, with backoff between retries.</summary>
    private void KeepSize(Watched w, MirrorWindowPlace place, DateTimeOffset now)
    {
        // A window already at ReadingArea is marked Sized and the backoff resets, so a later
        // change by the sim is corrected quickly at first.
        var (width, height) = ReadingArea;
        if (place.DrawingArea == (width, height))
        {
            w.Sized = true;
            w.ResizeRetry = FirstResizeRetry;
            return;
        }

        // ResizedAt starts at MinValue, so the first try never waits.
        if (now - w.ResizedAt < w.ResizeRetry)
        {
            return;
        }

        // A failed set leaves ResizedAt unchanged, so it is tried again on the next pass without
        // backoff.
        if (!_windows.SetDrawingArea(w.Handle, width, height))
        {
            return;
        }

        // Doubles only when an earlier set didn't take. Trace: the first set at t=0 doesn't
        // double, and the waits between later tries grow 250, 500, 1000, 2000, 4000, then 5000 ms.
        if (w.ResizedAt != default && !w.Sized)
        {
            w.ResizeRetry = TimeSpan.FromTicks(Math.Min(w.ResizeRetry.Ticks * 2, LastResizeRetry.Ticks));
        }

        // Sized means the area was right on an earlier pass, so the sim changed it; otherwise this
        // is a first or repeated try.
        if (w.Sized)
        {
            _log.LogInformation(
                "Resize: the sim changed the Mirror's drawing area to {Width}x{Height} at ({X},{Y}); "
                    + "setting {ReadingWidth}x{ReadingHeight} again",
                place.DrawingWidth, place.DrawingHeight, place.X, place.Y, width, height);
        }
        else
        {
            _log.LogInformation(
                "Resize: setting the Mirror's drawing area from {Width}x{Height} to {ReadingWidth}x{ReadingHeight} at ({X},{Y}), " +
                "off every monitor",
                place.DrawingWidth, place.DrawingHeight, width, height, place.X, place.Y);
        }

        // Stays false until a later pass sees the area at ReadingArea.
        w.Sized = false;
        w.ResizedAt = now;
    }

    /// <summary>
    /// Warns once per panel-open stretch when the panel says it's open but the
    /// bridge has no window for at least <see cref="UnrecognisedAfter"/>.
    /// </summary>
    private void WarnIfUnrecognised(MirrorLinkState link, DateTimeOffset now)
    {
        // A closed panel or a watched window ends the stretch and rearms the warning.
        if (!link.PanelOpen || _window is not null)
        {
            _panelOpenSince = null;
            _unrecognisedWarned = false;
            return;
        }

        _panelOpenSince ??= now;
        if (!_unrecognisedWarned && now - _panelOpenSince >= UnrecognisedAfter)
        {
            _unrecognisedWarned = true;
            _log.LogWarning(
                "The Mirror page says the Mirror is open, but the sim has no window captioned \"{Caption}\": " +
                "it is docked, or its window has another caption, and the guard can't keep it off the screen",
                MirrorPackage.WindowCaption);
        }
    }

    private void Publish(ProfileEntry? entry, McduScreenReading? definition, int? flight, MirrorLinkState link,
        DateTimeOffset now, HashSet<int> pictureDemand)
    {
        var changed = new List<int>();
        var picture = new List<int>();
        foreach (var unit in new[] { 1, 2 })
        {
            // Reads from the Mirror only with a watched window the guard hasn't closed, a
            // screen-reading definition, a profile and a flight; otherwise the status comes from
            // Compute with an empty list.
            var reading = _window is { GuardClosed: false } && definition is not null
                && entry is not null && flight is not null;
            var state = reading
                ? _reading.StateOf(unit) ?? new ScreenState(unit, ScreenStatus.MirrorOpening, [])
                : new ScreenState(unit, Compute(entry, definition, flight, link, now), []);
            // A picture is taken only for an Ok screen a client asked a picture for; any other
            // case gives null, which removes the stored picture.
            var frame = reading && state.Status == ScreenStatus.Reading && pictureDemand.Contains(unit)
                ? _reading.PictureOf(unit)
                : null;
            bool valueChanged, pictureChanged;
            ScreenState? before;
            lock (_gate)
            {
                // States compare by Key, so republishing an equal state doesn't fire Changed.
                valueChanged = !_published.TryGetValue(unit, out before) || before.Key != state.Key;
                if (valueChanged)
                {
                    _published[unit] = state;
                }

                // Pictures compare by reference: the same frame object is no change, while a new
                // object counts as one even with the same content.
                pictureChanged = !ReferenceEquals(_pictures.GetValueOrDefault(unit), frame);
                if (pictureChanged)
                {
                    if (frame is null)
                    {
                        _pictures.Remove(unit);
                    }
                    else
                    {
                        _pictures[unit] = frame;
                    }
                }
            }

            if (valueChanged)
            {
                // The first state of a unit fires Changed but isn't logged, as there is no earlier
                // status.
                if (before is not null && before.Status != state.Status)
                {
                    _log.LogDebug("MCDU {Unit} screen: {Status}", unit, state.Status);
                }

                changed.Add(unit);
            }

            if (pictureChanged)
            {
                picture.Add(unit);
            }
        }

        // Events fire after the lock is released and after both units are stored, so a handler
        // sees both units' new values.
        foreach (var unit in changed)
        {
            Changed?.Invoke(unit);
        }

        foreach (var unit in picture)
        {
            PictureChanged?.Invoke(unit);
        }
    }

    private ScreenStatus Compute(
        ProfileEntry? entry,
        McduScreenReading? definition,
        int? flight,
        MirrorLinkState link,
        DateTimeOffset now)
    {
        // Checks run in priority order; for example, a guard close this flight wins over an open
        // panel, and an open panel wins over a missing toolbar connection.
        if (entry is null || flight is null)
        {
            return ScreenStatus.NoAircraft;
        }

        if (definition is null)
        {
            return ScreenStatus.Unsupported;
        }

        if (_guardClosedThisFlight)
        {
            return ScreenStatus.MirrorClosedByGuard;
        }

        if (link.PanelOpen)
        {
            return ScreenStatus.MirrorOpening;
        }

        // Without a toolbar connection, the package check decides between MirrorNotInstalled and
        // MirrorClickToolbar.
        if (!link.ToolbarConnected)
        {
            if (!PackageInstalled(now))
            {
                return ScreenStatus.MirrorNotInstalled;
            }

            return ScreenStatus.MirrorClickToolbar;
        }

        if (_openAskedAt is not null)
        {
            return ScreenStatus.MirrorOpening;
        }

        // With no open pending, the status depends on whether this flight's open is spent.
        return OpenUsed ? ScreenStatus.MirrorClickToolbar : ScreenStatus.MirrorOpening;
    }

    private bool PackageInstalled(DateTimeOffset now)
    {
        // Rechecks when nothing is cached or the cached answer is at least PackageRecheck old.
        if (_installed is not { } known || now - known.At >= PackageRecheck)
        {
            bool up;
            try
            {
                up = _package.IsInstalled();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A read or access error counts as installed, so the status falls back to
                // MirrorClickToolbar rather than MirrorNotInstalled.
                up = true;
            }

            _installed = (up, now);
        }

        return _installed.Value.Up;
    }

    /// <summary>
    /// Whole milliseconds for logs; the cast drops the fraction.
    /// </summary>
    private static long Ms(TimeSpan span) => (long)span.TotalMilliseconds;

    /// <summary>
    /// State of the watched Mirror window: its handle, the times of its moves, resizes and close
    /// requests, and whether the guard closed it.
    /// </summary>
    private sealed class Watched(nint handle, DateTimeOffset appearedAt)
    {
        public nint Handle { get; } = handle;
        public DateTimeOffset AppearedAt { get; } = appearedAt;
        public MirrorWindowPlace? Last { get; set; }
        public bool Settled { get; set; }
        public DateTimeOffset? OffScreenAt { get; set; }
        public DateTimeOffset? MovedAt { get; set; }
        public DateTimeOffset LastMoveAt { get; set; }
        /// <summary>
        /// MinValue so the first resize isn't held back by the retry wait.
        /// </summary>
        public DateTimeOffset ResizedAt { get; set; } = DateTimeOffset.MinValue;
        public TimeSpan ResizeRetry { get; set; } = FirstResizeRetry;
        public bool Sized { get; set; }
        public bool GuardClosed { get; set; }
        public DateTimeOffset CloseAskedAt { get; set; }
        public bool Asked { get; init; }
    }
}
