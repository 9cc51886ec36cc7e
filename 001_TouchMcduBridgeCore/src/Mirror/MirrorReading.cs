/*
 * Finds and reads the simulator's two MCDU screens through the Mirror page, one small step per
 * `Step` call. All progress lives in a `Session` that is rebuilt whenever the window handle or the
 * screen definition instance changes. Each step either sends a request over `_link` or picks up
 * the page's answer from `_link.Current`. The phases run Probe, then Search, then Reload, then
 * Show, then Read, with Wait as the idle state between searches. `AskedAt` is shared by every
 * phase and cleared by `Ask`, so each phase sends its own first request. `Take` records when each
 * half's key rows change, and `Learn` uses that to set `_unit1View`, which `HalfOf` consults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using TouchMcdu.Bridge.Core.Screen;
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Mirror;

/// Reads the simulator's MCDU screens from a running Mirror copy.
///
/// * Probe: the Mirror page is asked to load the live views up to a limit and says which it holds;
///   those of the MCDU's frame size are the candidates. A probe that finds none widens the range and
///   asks again after a while.
/// * Search: the candidates are shown two at a time, one in each half of the window, and read until
///   they read as MCDUs or the reads run out.
/// * Show: the chosen pair is asked for again after a reload and waited for until the page says it is
///   settled.
/// * Read: both halves of the window are captured and read every `ReadInterval`; a key press that
///   changes only one half tells which MCDU that half is for the rest of the flight (`Learn`).
internal sealed class MirrorReading(IMirrorLink link, IMirrorWindow windows, ILogger log)
{
	/// <summary>
	/// Probe limit: the first probe asks for 400 views. Later probes ask for `_highest` + 200 +
	/// `_extra`, where `_extra` grows by 400 per empty probe up to 1600. For example, `_highest`
	/// 350 with `_extra` 800 gives a limit of 1350.
	/// </summary>
	internal const int FirstProbeLimit = 400;
	internal const int ProbeHeadroom = 200;
	internal const int ProbeStep = 400;
	internal const int MaxProbeExtra = 1600;
	/// How many times a pair is read during a search before it is given up on.
	internal const int SearchReads = 6;

	/// <summary>
	/// Paces searches as well as reads, through `ReadDue`.
	/// </summary>
	internal static readonly TimeSpan ReadInterval = TimeSpan.FromMilliseconds(150);
	/// How long an asking may go unanswered before it is asked again.
	internal static readonly TimeSpan AnswerWait = TimeSpan.FromSeconds(5);

	/// A read waits until the window has been readable and the pair shown this long.
	internal static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(500);
	/// How long the page may say its window isn't its own before this is logged.
	internal static readonly TimeSpan NotInWindowWarning = TimeSpan.FromSeconds(3);

	/// <summary>
	/// The delay before probing or searching again after nothing of the MCDU's size, or no MCDU,
	/// was found.
	/// </summary>
	internal static readonly TimeSpan SearchAgain = TimeSpan.FromSeconds(5);
	/// How long after finding one MCDU the search for the second one is run again.
	internal static readonly TimeSpan SearchForSecond = TimeSpan.FromSeconds(30);
	/// How long after a key press the key rows are given to change before the press is judged.
	internal static readonly TimeSpan PressSettle = TimeSpan.FromMilliseconds(400);
	/// How long a key press may stay unresolved before it is given up on.
	internal static readonly TimeSpan PressExpiry = TimeSpan.FromSeconds(2);
	/// The asking phases.
	private enum Phase { Probe, Search, Reload, Show, Read, Wait }

	private IMirrorLink _link = link;
	private IMirrorWindow _windows = windows;
	private ILogger _log = log;

	/// The highest live view a probe has counted.
	private int? _highest;
	/// What future probes add on top of _highest while probes find nothing of the MCDU's size.
	private int _extra;

	/// How many probes were asked this session; the id of the next one.
	private int _probes;

	/// The live view a key press showed to be MCDU 1's, for the rest of the flight.
	private int? _unit1View;
	/// <summary>
	/// Copied from `Step` on every call. `HalfOf` falls back on it when no key-press assignment
	/// matches a shown view.
	/// </summary>
	private bool _captainHigher;

	/// What the reading is saying for one MCDU ("1"/"2"): the character grid while the MCDU is read,
	/// "no MCDU" once a search found none for it; `null` otherwise.
	public ScreenState? StateOf(int unit)
	{
		// Takes the session once, so the checks below all see the same one.
		var s = _session;
		if (s is null || unit is < 1 or > 2) return null;
		var half = HalfOf(s, unit);
		if (s.Text[half] is { } text) return new ScreenState(unit, ScreenStatus.Reading, text.Glyphs);
		// A half with no view counts as "no MCDU" only once a search has ended. With one MCDU
		// found, unit 2 reports this.
		if ((half == 0 ? s.Left : s.Right) is null && s.Searches > 0)
			return new ScreenState(unit, ScreenStatus.MirrorNoMcdu, []);
		return null;
	}

	/// The last frame of the MCDU's screen the page read, for troubleshooting, and `null` until a
	/// reading took and kept one (`Step`'s `keepPictures`).
	public ScreenFrame? PictureOf(int unit)
	{
		var s = _session;
		if (s is null || unit is < 1 or > 2) return null;
		var half = HalfOf(s, unit);
		// A half whose text was cleared reports no picture, even if an older frame is still
		// stored.
		return s.Text[half] is not null ? s.Pictures[half] : null;
	}

	private Session? _session;

	/// The window the reading belongs to; `Step` makes it a new one when the window or the definition
	/// changes.
	public void Forget() => _session = null;

	/// The flight ended: the key press's assignment is forgotten, and the reading's state with it.
	public void NewFlight()
	{
		// Unlike `NewSimSession`, this keeps `_highest` and `_extra`, so the next probe starts
		// from the range already learned.
		_unit1View = null;
		_session = null;
	}

	/// The simulator went away: every assignment that came with it is forgotten and the reading's
	/// state with them.
	public void NewSimSession()
	{
		_highest = null;
		_extra = 0;
		_unit1View = null;
		_session = null;
	}

	/// A key on MCDU `unit` was pressed at `pressedAt`: when only one half's key rows changed since,
	/// that half is the MCDU's for the rest of the flight. Returns whether the press is done with.
	public bool Learn(DateTimeOffset now, int unit, DateTimeOffset pressedAt)
	{
		// Computed first so that every early return can say whether the press is too old to keep
		// waiting on. `false` means call again later.
		var expired = now - pressedAt > PressExpiry;
		if (unit is not (1 or 2)) return true;

		var s = _session;
		// Both views must be shown. Before `PressSettle` has passed the result is `false`, because
		// `PressSettle` is shorter than `PressExpiry`.
		if (s is not { Left: { } left, Right: { } right } || now - pressedAt < PressSettle) return expired;

		var changed = new[] { 0, 1 }.Where(h => s.KeyRowsChangedAt[h] >= pressedAt).ToList();
		// Neither half changing, or both changing, gives no answer; the press is kept until it
		// expires.
		if (changed.Count != 1) return expired;

		var half = changed[0];
		// The mapping already agrees with the press, so nothing changes.
		if (HalfOf(s, unit) == half) return true;

		var (pressedView, otherView) = half == 0 ? (left, right) : (right, left);
		// For example, if a key on MCDU 2 changes only the left half, where view 12 sits beside
		// view 15, `_unit1View` becomes 15.
		_unit1View = unit == 1 ? pressedView : otherView;
		_log.LogInformation("Units: a key on MCDU {Unit} changed only live view {View}, the {Side} half; reading MCDU 1 from live view {One} and MCDU 2 from live view {Two} for the rest of the flight",
			unit, pressedView, half == 0 ? "left" : "right", _unit1View, unit == 1 ? otherView : pressedView);
		return true;
	}

	private int HalfOf(Session s, int unit)
	{
		// Swapped when the right view is MCDU 1's by key press. With no assignment, or one
		// matching neither shown view, `_captainHigher` decides, since `null != s.Left` holds. As
		// `Found` is ascending, Right is the higher number.
		var swapped = s.Right is { } right && (_unit1View == right || _unit1View != s.Left && _captainHigher);
		// Parsed as `(unit == 1) == swapped`. Unit 1 with swapped gives half 1, and unit 2 without
		// swapped gives half 1. With no right view nothing is swapped, so unit 2 maps to the empty
		// right half.
		return unit == 1 == swapped ? 1 : 0;
	}

	private string Units(Session s)
	{
		// Maps a unit to its view number for the log line only.
		int? View(int unit) => HalfOf(s, unit) != 0 ? s.Right : s.Left;

		var told = _unit1View is { } one && (one == s.Left || one == s.Right);
		return $"MCDU 1 from live view {View(1)}"
			+ (View(2) is { } two ? $" and MCDU 2 from live view {two}" : "")
			+ (told ? " (a key press told earlier in this flight)"
				: _captainHigher ? " (this aircraft's captain's MCDU is the higher number)"
				: " (the lower number for MCDU 1 until a key press tells)");
	}

	#region Asking handshakes

	/// Runs a pair's reading: probing what's loaded, searching one pair at a time, showing a chosen pair
	/// and reading it back. `demand` is which MCDUs are shown right now, `keepPictures` whether anything
	/// reads `PictureOf`, `window` the Mirror's handle and `definition` the simulator's current screen
	/// definition; `captainOnHigherView` says where the captain's view is until a key press tells.
	public void Step(DateTimeOffset now, nint window, MirrorWindowPlace? place, McduScreenReading definition, bool captainOnHigherView, IReadOnlySet<int> demand, bool keepPictures)
	{
		_captainHigher = captainOnHigherView;

		var s = _session;
		// The definition is compared by reference, so a new but equal definition object also
		// starts a fresh session.
		if (s is null || s.Handle != window || !ReferenceEquals(s.Definition, definition))
			_session = s = new Session(window, definition);

		// Readable means off every monitor and at `ReadingArea`. `??=` keeps the first moment, so
		// `ReadDue` measures `Settle` from it, and any other placement restarts that wait.
		s.OffScreen = place is { OnAMonitor: false };
		if (s.OffScreen && place!.Value.DrawingArea == MirrorScreenMonitor.ReadingArea)
			s.ReadableSince ??= now;
		else
			s.ReadableSince = null;

		// The session's placement fields are still refreshed above before this return.
		if (demand.Count == 0) return; // nothing reads; the window is left as the user set it

		var page = _link.Current;
		if (!page.PageConnected) return;

		if (!page.PanelInWindow)
		{
			// Warned at most once per session, after `NotInWindowWarning`. The suffix is added
			// when a search has ended and the phase follows a reload.
			s.NotInWindowSince ??= now;
			if (!s.NotInWindowWarned
				&& (now - s.NotInWindowSince) is { } away && away >= NotInWindowWarning)
			{
				s.NotInWindowWarned = true;
				_log.LogWarning("The Mirror's window is open, but its page says it isn't in its own window, so it shows no live view to read{After}; waiting for it",
					s.Phase is Phase.Reload or Phase.Show or Phase.Wait && s.Searches > 0
						? " (the page reloaded: the sim may not have told the new page)"
						: "");
			}
			return;
		}

		// Reset so that a later absence is timed afresh. `NotInWindowWarned` stays set for the
		// session.
		s.NotInWindowSince = null;
		switch (s.Phase)
		{
			case Phase.Probe: Probe(s, page, now); break;
			case Phase.Search: Search(s, page, now); break;
			case Phase.Reload: Reload(s, page, now); break;
			case Phase.Show:
				if (Showing(s, page, s.Left, s.Right, now)) s.Phase = Phase.Read;
				break;
			case Phase.Read: Read(s, page, now, demand, keepPictures); break;
			case Phase.Wait:
				// Once the wait is over, it probes again when no candidates are left, and
				// otherwise searches the same candidates again.
				if (now >= s.NextSearchAt)
				{
					if (s.Candidates.Count == 0) Ask(s, Phase.Probe);
					else StartSearch(s);
				}
				break;
		}
	}

	/// Asks (or asks again) for a probe under a new id, and takes the answer that carries it.
	private void Probe(Session s, MirrorLinkState page, DateTimeOffset now)
	{
		// Only an answer carrying the outstanding probe's id is taken, so answers to earlier
		// probes are ignored.
		if (s.AskedAt is { } asked && page.Probed is { } result && result.Id == s.ProbeId)
		{
			Probed(s, result, page, now);
			return;
		}
		// An unanswered probe is sent again only after `AnswerWait`.
		if (s.AskedAt is { } when && now - when < AnswerWait) return;

		var limit = (_highest is { } highest ? highest + ProbeHeadroom : FirstProbeLimit) + _extra;
		// The id advances even when the send fails, so a late answer to an unsent id can't match.
		var id = ++_probes;
		// A `null` return means nothing was sent. `AskedAt` stays as it was, so the next step
		// tries again.
		if (_link.Probe(id, limit) is null) return;

		if (s.AskedAt is null)
			_log.LogInformation("Probe: asking the Mirror page to load live views 0 to {Limit}", limit);
		else Slow(s, "the probe", "a page from a Mirror package older than 0.3.0 can't probe: update the Mirror from the bridge window");

		s.ProbeId = id;
		s.AskedAt = now;
	}

	private void Probed(Session s, MirrorProbe result, MirrorLinkState page, DateTimeOffset now)
	{
		// The answer has arrived, so the next slow answer warns again.
		s.AskedAt = null;
		s.Warned = false;
		// The last listed view's number raises `_highest` and never lowers it.
		if (result.Views.Count > 0) _highest = Math.Max(_highest ?? 0, result.Views[^1].Number);

		// Only live views of this MCDU's size count as candidates.
		var (w, h) = (s.Definition.FrameWidth, s.Definition.FrameHeight);
		// Candidates are sorted ascending, which makes `Found`, and so Left below Right, ascending
		// too.
		var candidates = result.Views.Where(v => v.Width == w && v.Height == h).Select(v => v.Number).Order().ToList();
		s.Candidates = candidates;
		// The probe made the page load views, so the search ends with a reload to let go of them.
		s.ReloadAfterSearch = true;

		if (candidates.Count > 0)
		{
			_extra = 0;
			_log.LogInformation("Probe: live views 0 to {Limit} hold {Count} views ({Ms} ms); {Candidates} of the MCDU's size, {Width}x{Height}: {Numbers}",
				result.Limit, result.Views.Count, result.Ms, candidates.Count, w, h, string.Join(", ", candidates));
			StartSearch(s);
			return;
		}

		// Nothing of the MCDU's size: look further up after a while.
		_extra = Math.Min(_extra + ProbeStep, MaxProbeExtra);
		// The pair read before, if any, is dropped (`Read` cleared its text on asking for this
		// probe), and this counts as an ended search, so that `StateOf` reports no MCDU.
		s.Left = s.Right = null;
		s.Searches++;
		s.NextSearchAt = now + SearchAgain;
		_log.LogWarning("Probe: live views 0 to {Limit} hold none of the MCDU's size, {Width}x{Height} ({Ms} ms; found {Found}); probing up to {Next} in {Seconds:0} s",
			result.Limit, w, h, result.Ms, Describe(result.Views), _highest is { } f ? f + ProbeHeadroom + _extra : FirstProbeLimit + _extra, SearchAgain.TotalSeconds);
		// After the reload, `Reload` goes to Wait when no pair is known, so the probe repeats
		// after `SearchAgain`.
		StartReload(s, page, now);
	}

	/// <summary>
	/// Lists at most 40 views to keep the log line bounded.
	/// </summary>
	private static string Describe(IReadOnlyList<LiveView> views) => views.Count == 0
		? "none"
		: string.Join(", ", views.Take(40).Select(v => $"{v.Number} {v.Width}x{v.Height}"))
		  + (views.Count > 40 ? ", …" : "");

	private static void StartSearch(Session s)
	{
		Ask(s, Phase.Search);
		// Restarts from the first pair with no reads and nothing found.
		s.Pair = 0;
		s.Reads = 0;
		s.Found.Clear();
	}

	/// One pair of candidates at a time: the pair is shown and read until both read as MCDUs or its
	/// reads run out, then the next pair is asked for.
	private void Search(Session s, MirrorLinkState page, DateTimeOffset now)
	{
		string Verdict(int view, ScreenText? text) => s.Found.Contains(view)
			? "reads as an MCDU"
			: $"isn't an MCDU ({text?.MatchedCells ?? 0} of {text?.LitCells ?? 0} lit cells known)";

		// Pair p is candidates 2p and 2p+1. For example, with candidates 3, 7 and 12, pair 0 is 3
		// and 7, and pair 1 is 12 alone, with Right `null`.
		var pair = s.Candidates.Skip(2 * s.Pair).Take(2).ToList();
		if (pair.Count == 0)
		{
			FinishSearch(s, page, now);
			return;
		}

		var left = pair[0];
		var right = pair.Count > 1 ? (int?)pair[1] : null;
		// Each step waits until the pair is shown and settled, a read is due, and the capture is
		// exactly two frames wide.
		if (!Showing(s, page, left, right, now)
			|| !ReadDue(s, now)
			|| Halves(s, now) is not (var leftFrame, var rightFrame))
			return;

		s.Reads++;
		var texts = new ScreenText?[2];
		// Views already found are not read again. Their text stays `null`, and `Verdict` reports
		// them through `Found`.
		foreach (var (view, frame, half) in new[] { ((int?)left, leftFrame, 0), (right, rightFrame, 1) })
			if (view is { } v && !s.Found.Contains(v))
			{
				texts[half] = s.Readers[half].Read(frame);
				if (texts[half]!.LooksLikeMcdu) s.Found.Add(v);
			}

		// A pair is read again until two MCDUs are found in all, every view in it is found, or
		// `SearchReads` reads are used. For example, if 3 reads as an MCDU but 7 never does, pair
		// 0 is read 6 times.
		if (s.Found.Count < 2 && !pair.All(s.Found.Contains) && s.Reads < SearchReads) return;

		// Only the first search logs each pair at information level.
		_log.Log(s.Searches == 0 ? LogLevel.Information : LogLevel.Debug,
			"Search: live view {Left} {LeftResult}{Right}",
			left, Verdict(left, texts[0]), right is { } r ? $"; live view {r} {Verdict(r, texts[1])}" : "");

		s.Pair++;
		s.Reads = 0;
		// With fewer than two found, the next step takes the next pair. An empty pair ends the
		// search.
		if (s.Found.Count >= 2) FinishSearch(s, page, now);
	}

	private void FinishSearch(Session s, MirrorLinkState page, DateTimeOffset now)
	{
		// The lowest two found views, since `Found` is sorted.
		var pair = s.Found.Take(2).ToList();
		var previous = (s.Left, s.Right);
		// `first` is taken before the count goes up.
		var first = s.Searches++ == 0;
		if (pair.Count == 0)
		{
			// The old pair and its text are dropped, so `StateOf` reports no MCDU.
			s.Left = s.Right = null;
			s.Text[0] = s.Text[1] = null;
			s.NextSearchAt = now + SearchAgain;
			// Information when this is the first search, or when a pair was lost; debug otherwise.
			_log.Log(first || previous.Left is not null ? LogLevel.Information : LogLevel.Debug,
				"Search: no MCDU among live views {Candidates}: not powered yet? Searching again every {Seconds:0} s while a device shows the screen",
				string.Join(", ", s.Candidates), SearchAgain.TotalSeconds);
			// Either way the next attempt starts once `NextSearchAt` has passed.
			if (s.ReloadAfterSearch) StartReload(s, page, now);
			else s.Phase = Phase.Wait;
			return;
		}

		s.Left = pair[0];
		s.Right = pair.Count > 1 ? pair[1] : null;
		// `Read` uses this to search again for a missing second MCDU.
		s.NextSearchAt = now + SearchForSecond;
		var changed = (s.Left, s.Right) != previous;
		if (changed)
		{
			if (s.Right is { } r)
				_log.LogInformation("Search: found the MCDUs, live views {Left} (left) and {Right} (right); reading {Units}",
					s.Left, r, Units(s));
			else
				_log.LogInformation("Search: found one MCDU, live view {Left} (left, read for MCDU 1); no other view of its size reads as an MCDU. Searching again every {Seconds:0} s while a device shows MCDU 2",
					s.Left, SearchForSecond.TotalSeconds);
		}
		// Reloads when the probe's views are still loaded or the pair changed. Otherwise the
		// unchanged pair is asked for directly.
		if (s.ReloadAfterSearch || changed) StartReload(s, page, now);
		else Ask(s, Phase.Show);
	}

	/// A reload, to let go of the live views the page has loaded; it is answered once the page shown
	/// differs from the one the reload was asked from.
	private void StartReload(Session s, MirrorLinkState page, DateTimeOffset now)
	{
		Ask(s, Phase.Reload);
		s.ReloadAfterSearch = false;
		// The page shown now; a different one later proves the reload happened.
		s.ReloadFrom = page.Shown?.Page;
		// Called right away so the request goes out in this same step.
		Reload(s, page, now);
	}

	private void Reload(Session s, MirrorLinkState page, DateTimeOffset now)
	{
		// A `null` `ReloadFrom` is answered by any shown page whose `Page` isn't `null`.
		if (s.AskedAt is { } asked && page.Shown is { } shown && shown.Page != s.ReloadFrom)
		{
			_log.LogInformation("Reload: the Mirror page reloaded and let go of the live views it had loaded");
			s.Warned = false;
			// With no pair found it waits; otherwise the found pair is shown.
			Ask(s, s.Left is null ? Phase.Wait : Phase.Show);
			return;
		}
		if (s.AskedAt is { } sent && now - sent < AnswerWait) return;
		if (_link.Reload() is null) return;
		if (s.AskedAt is null) _log.LogInformation("Reload: asking the Mirror page to reload, to let go of the live views it loaded");
		else Slow(s, "the reload", "it may be busy");
		s.AskedAt = now;
	}

	/// Asks for the pair's two screens and waits until the Mirror's answer shows them settled. The
	/// asking only goes out while the window is off the monitor, and again after `AnswerWait`.
	private bool Showing(Session s, MirrorLinkState page, int? left, int? right, DateTimeOffset now)
	{
		// Both views must match exactly, with a `null` right matching `null`, and the page must
		// say they are settled.
		var shown = page.Shown is { } t && t.Left == left && t.Right == right && t.Settled;
		if (shown)
		{
			s.AskedAt = null;
			// Kept from the first settled answer, so `ReadDue` waits `Settle` after it.
			s.ShownAt ??= now;
			return true;
		}

		// Cleared so that `Settle` restarts after the pair shows again.
		s.ShownAt = null;
		// Requests go out only while the window is off the monitors, and are repeated only after
		// `AnswerWait`.
		if (!s.OffScreen || s.AskedAt is { } asked && now - asked < AnswerWait) return false;
		if (_link.Show(left, right) is null) return false; // disconnected or pivot unset
		// Only a repeated request is reported as slow.
		if (s.AskedAt is not null) Slow(s, $"showing live views {left} and {right?.ToString() ?? "none"}", "it may have been reloading");
		s.AskedAt = now;
		return false;
	}

	/// The screens are up: keep reading them, show them again when the page no longer does, probe again
	/// when they no longer load, and search for a missing second MCDU now and then.
	private void Read(Session s, MirrorLinkState page, DateTimeOffset now, IReadOnlySet<int> demand, bool keepPictures)
	{
		// Goes back to Show and tries straight away. A pair that already shows settled stays in
		// Read.
		if (page.Shown is not { } shown || shown.Left != s.Left || shown.Right != s.Right)
		{
			_log.LogInformation("Read: the Mirror page no longer shows live views {Left} and {Right}; showing them again",
				s.Left, s.Right?.ToString() ?? "none");
			Ask(s, Phase.Show);
			if (Showing(s, page, s.Left, s.Right, now)) s.Phase = Phase.Read;
			return;
		}
		else if (shown.Settled && shown.Failed)
		{
			_log.LogWarning("Read: live view {Left} or {Right} no longer loads; probing again", s.Left, s.Right?.ToString() ?? "none");
			// The views are gone, so their last text no longer counts as a reading.
			s.Text[0] = s.Text[1] = null;
			Ask(s, Phase.Probe);
			return;
		}
		else if (s.Right is null && demand.Contains(2)
			&& now >= s.NextSearchAt)
		{
			_log.LogDebug("Search: looking for the second MCDU again");
			StartSearch(s);
			return;
		}

		if (!ReadDue(s, now) || Halves(s, now) is not (var leftFrame, var rightFrame)) return;

		// The first reading after a search or a new session is logged once.
		var first = s.Text[0] is null;
		Take(s, 0, s.Readers[0].Read(leftFrame), now);
		Keep(s, 0, leftFrame, keepPictures);
		if (s.Right is { } right)
		{
			Take(s, 1, s.Readers[1].Read(rightFrame), now);
			Keep(s, 1, rightFrame, keepPictures);
		}
		if (first) _log.LogInformation("Read: reading {Units}, every {Ms} ms",
			Units(s), ReadInterval.TotalMilliseconds);
	}

	/// Keeps the frame a half's reading produced for the troubleshooting screenshot, or nothing when
	/// nobody is reading it; an unchanged frame keeps the one already kept.
	private static void Keep(Session s, int half, ScreenFrame picture, bool keepPictures)
		=> s.Pictures[half] = keepPictures
			? s.Pictures[half] is { } kept && kept.SamePixels(picture) ? kept : picture
			: null;

	/// Takes a half's reading, noting when its key rows (the top and bottom rows) changed.
	private static void Take(Session s, int half, ScreenText text, DateTimeOffset now)
	{
		// Rows 0 and 13 are compared as a string of row, column and character. Before the first
		// reading the text is `null`, so any glyph in those rows counts as a change.
		static string KeyRows(ScreenText? t) => t is null
			? ""
			: string.Concat(t.Glyphs.Where(g => g.Row is 0 or 13).Select(g => $"{g.Row}{g.Col}{g.Char}"));

		// `Learn` compares this time with the key press.
		if (KeyRows(text) != KeyRows(s.Text[half])) s.KeyRowsChangedAt[half] = now;
		s.Text[half] = text;
	}

	/// <summary>
	/// For example, with the window readable and the pair shown at the same moment, the first read
	/// comes 500 ms later and the next ones every 150 ms.
	/// </summary>
	private static bool ReadDue(Session s, DateTimeOffset now)
		=> s.ReadableSince is { } readable && now - readable >= Settle
			&& s.ShownAt is { } shownAt && now - shownAt >= Settle
			&& now - s.ReadAt >= ReadInterval;

	/// Captures the window and splits it into its two halves, or `null` when it isn't two frames wide.
	private (ScreenFrame Left, ScreenFrame Right)? Halves(Session s, DateTimeOffset now)
	{
		// Set before the capture, so a failed or wrongly sized capture also waits `ReadInterval`.
		s.ReadAt = now;
		var (width, height) = (s.Definition.FrameWidth, s.Definition.FrameHeight);
		var frame = _windows.Capture(s.Handle);
		// The window must hold the two frames side by side at exactly the definition's size. A
		// 480-wide frame needs a 960-wide capture.
		if (frame is null || frame.Width != 2 * width || frame.Height != height) return null;
		return (frame.Crop(0, 0, width, height), frame.Crop(width, 0, width, height));
	}

	private static void Ask(Session s, Phase phase)
	{
		// Clearing `AskedAt` makes the new phase send its first request at once.
		s.Phase = phase;
		s.AskedAt = null;
	}

	private void Slow(Session s, string what, string why)
	{
		// Only the first unanswered request since the last answered probe or reload logs a
		// warning; later ones log at debug.
		_log.Log(s.Warned ? LogLevel.Debug : LogLevel.Warning,
			"No answer from the Mirror page to {What} within {Seconds:0} s ({Why}); asking again",
			what, AnswerWait.TotalSeconds, why);
		s.Warned = true;
	}
	#endregion

	/// <summary>
	/// All state for one window handle and one screen definition instance.
	/// </summary>
	private sealed class Session
	{
		public Session(nint handle, McduScreenReading definition)
		{
			Handle = handle;
			Definition = definition;
			Readers = [new ScreenReader(definition), new ScreenReader(definition)];
		}

		public nint Handle { get; }
		public McduScreenReading Definition { get; }

		#region The asking
		/// <summary>
		/// A new session starts by probing.
		/// </summary>
		public Phase Phase { get; set; } = Phase.Probe;
		/// When the current asking went out, or `null` when nothing is waiting for an answer.
		public DateTimeOffset? AskedAt { get; set; }
		/// <summary>
		/// Whether a slow answer was already logged as a warning.
		/// </summary>
		public bool Warned { get; set; }
		/// The id of the probe in flight, so its answer is told apart from an older one.
		public int ProbeId { get; set; }
		/// Live views of the MCDU's size, ascending.
		public List<int> Candidates { get; set; } = [];
		/// Whether the search's end asks for a reload.
		public bool ReloadAfterSearch { get; set; }
		/// Which two candidates the search is reading now (two at a time, ascending).
		public int Pair { get; set; }
		/// How many times the current pair has been read.
		public int Reads { get; set; }
		/// The live views read as MCDUs (`ScreenText.LooksLikeMcdu`).
		public SortedSet<int> Found { get; } = [];
		/// Probes and searches that have ended.
		public int Searches { get; set; }
		/// <summary>
		/// When Wait may search or probe again, or when Read may look for a second MCDU.
		/// </summary>
		public DateTimeOffset NextSearchAt { get; set; }
		/// The page shown when the reload was asked for; a different one answers it.
		public string? ReloadFrom { get; set; }
		#endregion

		#region The two live views shown
		/// `null` while nothing is found.
		public int? Left { get; set; }
		/// <summary>
		/// `null` while only one MCDU is found. When set it is higher than Left, since both come
		/// from the sorted `Found`.
		/// </summary>
		public int? Right { get; set; }
		/// When the current pair's answer showed as settled, cleared when it no longer does.
		public DateTimeOffset? ShownAt { get; set; }
		/// When the window became readable (off the monitor, at the reading size), cleared otherwise.
		public DateTimeOffset? ReadableSince { get; set; }
		/// Whether the window is placed off the monitors.
		public bool OffScreen { get; set; }
		/// When the page first said the window is not its own, cleared as soon as it says it is.
		public DateTimeOffset? NotInWindowSince { get; set; }
		/// Whether that was logged.
		public bool NotInWindowWarned { get; set; }
		#endregion

		#region The reading of the two shown screens
		/// <summary>
		/// Starts at the earliest time so that the first read isn't held back by `ReadInterval`.
		/// </summary>
		public DateTimeOffset ReadAt { get; set; } = DateTimeOffset.MinValue;
		/// One reader per half of the window.
		public ScreenReader[] Readers { get; }
		/// The last reading per half.
		public ScreenText?[] Text { get; } = new ScreenText?[2];
		/// The last frame each half's reading produced, for the troubleshooting screenshot; kept only
		/// while `Step` is asked to keep pictures.
		public ScreenFrame?[] Pictures { get; } = new ScreenFrame?[2];

		/// When each half's key rows last changed, so a key press can tell which half it belongs to.
		public DateTimeOffset[] KeyRowsChangedAt { get; } = [DateTimeOffset.MinValue, DateTimeOffset.MinValue];
		#endregion
	}
}
