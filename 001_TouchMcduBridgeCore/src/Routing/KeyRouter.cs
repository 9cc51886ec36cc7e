/*
 * Resolves a device's key press to one simulator action and writes it, keeping writes to the same
 * simulator target apart in time. ResolveProfile picks the aircraft profile, either detected from
 * the sim's current aircraft or looked up by id and refused when its plugin is disabled. Route
 * then checks the unit and key, chooses the press or release action and resolves it for the unit.
 * Writes for keys that have a release edge go through a per-target KeyLine, shared across calls in
 * _lines and guarded by a lock on the line, whose NextWrite time on the shared Clock and chain of
 * queued tasks keep those writes in arrival order and spaced.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using TouchMcdu.Bridge.Core.Plugins;
using TouchMcdu.Bridge.Core.Sim;
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Routing;

/// <summary>
/// Turns a key press into a sim action. Profiles are resolved by plugins and live kit
/// variables; this just asks for the matching one, looks the key up, and sends.
/// </summary>
public sealed class KeyRouter
{
    /// <summary>Sent for a profile id of "auto": ask whichever plugin owns this aircraft.</summary>
    public const string AutoProfile = "auto";

    /// <summary>
    /// How long a tap has to look held to the other end.
    /// </summary>
    public static readonly TimeSpan MinimumHold = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// How close one key's writes may land to the next. Under <see cref="MinimumHold"/>, so
    /// back-to-back keystrokes still read as two taps while a press and its own release can
    /// no longer arrive together.
    /// </summary>
    public static readonly TimeSpan MinimumGap = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Shared by every router, so all NextWrite deadlines are measured on one monotonic clock that
    /// starts when the type is first used.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private readonly PluginCatalog _catalog;
    private readonly ISimConnection _sim;
    private readonly ILogger<KeyRouter> _log;
    /// <summary>
    /// One line per write target (see Target), so a key's down and up, which write the same
    /// variable, queue behind each other, while writes to other targets never wait on this line.
    /// </summary>
    private readonly ConcurrentDictionary<string, KeyLine> _lines = new();
    /// <summary>
    /// NextWrite is the Clock time before which nothing more should be written to the target, and
    /// Tail is the last queued write, which the next queued write awaits; both are touched only
    /// under a lock on the line.
    /// </summary>
    private sealed class KeyLine
    {
        public TimeSpan NextWrite;
        public Task Tail = Task.CompletedTask;
    }
    /// <summary>
    /// Raised with the unit number when a key press has been sent, for whatever wants to
    /// know a key was touched: the tray beeping, say.
    /// </summary>
    public event Action<int> KeyPressed;

    public KeyRouter(PluginCatalog catalog, ISimConnection sim, ILogger<KeyRouter> log)
    {
        _catalog = catalog;
        _sim = sim;
        _log = log;
    }

    /// <summary>
    /// Works out which profile a request means, without checking the unit or the key on it:
    /// those only matter when a key is rendered, and a display can be written before the
    /// widget exists or after it is gone. This is the one thing a screen write and a key
    /// press have to agree on, or half of them end at a screen no unit ever shows.
    /// </summary>
    public ProfileEntry ResolveProfile(string profileId, out KeyRouteResult failure)
    {
        // Sent stands for no failure here; the caller reads failure only when the returned entry
        // is null.
        failure = KeyRouteResult.Sent;

        // No id, or "auto": whichever registered profile the aircraft says it is.
        if (string.IsNullOrEmpty(profileId) || profileId == AutoProfile)
        {
            var detected = _catalog.Detect(_sim.Aircraft);
            if (detected is null) failure = KeyRouteResult.NoProfile;
            return detected;
        }

        var found = _catalog.Find(profileId);
        if (found is null) failure = KeyRouteResult.UnknownProfile;
        else if (!found.Enabled) failure = KeyRouteResult.ProfileDisabled;

        return failure == KeyRouteResult.Sent ? found : null; // non-null only on Sent
    }

    /// <summary>
    /// Routes one key of one profile on one unit, in the phase the device reported it to be.
    /// <para>
    /// A tap is always a down followed by an up. Writes to the same key go down their own
    /// line, spaced out, so no key's down ever arrives on top of its own up.
    /// </para>
    /// </summary>
    public KeyRouteResult Route(string profileId, string keyId, KeyPhase phase, int unit)
    {
        // A null profile means failure already says why: NoProfile, UnknownProfile or
        // ProfileDisabled.
        var profile = ResolveProfile(profileId, out var failure);
        if (profile is null) return failure;

        var aircraft = profile.Profile;

        if (!aircraft.Units.Contains(unit)) return KeyRouteResult.InvalidUnit;

        if (!aircraft.Keys.TryGetValue(keyId, out var key))
        {
            // A bezel key without a binding is known, just has nothing to do.
            return aircraft.Bezel.KeyIds.Contains(keyId)
                ? KeyRouteResult.NothingToDo
                : KeyRouteResult.UnknownKey;
        }

        var action = phase == KeyPhase.Down ? key.OnPress : key.OnRelease;
        if (action is null)
        {
            // Valid, just nothing wired the other way (a power button has no Up edge).
            return KeyRouteResult.NothingToDo;
        }

        // ForUnit gives the action for this particular MCDU, so the spacing line chosen below
        // follows the unit's resolved target.
        var resolved = action.ForUnit(unit);

        // A key with no up edge has no pair to keep from arriving together.
        if (key.OnRelease is null || _sim.State != SimConnectionState.Connected)
            return Send(unit, keyId, phase, resolved);

        var line = _lines.GetOrAdd(Target(resolved), _ => new KeyLine());
        lock (line)
        {
            // Nothing outstanding on this key: write now and remember when the next may land.
            if (line.Tail.IsCompleted && Clock.Elapsed >= line.NextWrite)
            {
                // Example: a Down sent at 0 ms sets NextWrite to 100 ms; its Up arriving at 30 ms
                // is queued, goes out at 100 ms and sets NextWrite to 150 ms, so a following Down
                // at 120 ms waits until 150 ms.
                line.NextWrite = Clock.Elapsed + Spacing(phase);
                return Send(unit, keyId, phase, resolved);
            }

            // Otherwise it waits in order, holding the spacing.
            line.Tail = SendInLineAsync(line, line.Tail, unit, keyId, phase, resolved);
            return KeyRouteResult.Sent;
        }
    }

    /// <summary>How long a key position should stand before something else is written at it.</summary>
    private static TimeSpan Spacing(KeyPhase phase) =>
        phase == KeyPhase.Down ? MinimumHold : MinimumGap;

    /// <summary>What a variable writes to: one key's up and down are the same target.</summary>
    private static string Target(SimAction action) =>
        action is LVarSet set ? "L:" + set.Name : action.ToString();

    /// <summary>
    /// Both the immediate path and the queued path end here, turning Submit's answer into the route
    /// result.
    /// </summary>
    private KeyRouteResult Send(int unit, string keyId, KeyPhase phase, SimAction resolved)
    {
        // Submit reports whether the action got through; a dropped keystroke shows in the log.
        var sent = _sim.Submit(resolved);
        _log.LogInformation("MCDU{Unit} {Key} {Phase} -> {Action}{Dropped}",
            unit, keyId, phase, resolved, sent ? "" : " (sim not connected, dropped)");

        // The device is told of presses only for presses; its releases need no sound.
        if (sent && phase == KeyPhase.Down) KeyPressed?.Invoke(unit);

        return sent ? KeyRouteResult.Sent : KeyRouteResult.SimDisconnected;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "One key's write failing should log and let the line continue.")]
    private async Task SendInLineAsync(
        KeyLine line, Task previous, int unit, string keyId, KeyPhase phase, SimAction action)
    {
        try
        {
            // Waits for the write queued before this one; its errors are caught in its own catch,
            // so awaiting it lets this write go next.
            await previous.ConfigureAwait(false);

            // Wait out what is left of this position's spacing, then let the next write count it anew.
            TimeSpan wait;
            // Read under the lock because Route may be setting NextWrite on the same line at the
            // same moment.
            lock (line) wait = line.NextWrite - Clock.Elapsed;
            if (wait > TimeSpan.Zero) await Task.Delay(wait).ConfigureAwait(false);

            lock (line) line.NextWrite = Clock.Elapsed + Spacing(phase);
            // The result goes nowhere: Route has already answered Sent, and Send logs a dropped
            // write.
            Send(unit, keyId, phase, action);
        }
        catch (Exception e)
        {
            // Deliberately broad: one key's write failing must log and let the line's next
            // entry go, not stop every key on the unit being routed after it.
            _log.LogWarning(e, "MCDU{Unit} {Key} {Phase} failed", unit, keyId, phase);
        }
    }

}
