/*
 * Runs one receive loop per connected helper script, each over a WebSocket, and turns the JSON
 * messages the scripts send into one combined MirrorLinkState. A script has no role until its
 * hello message gives it one, toolbar or page; page scripts then get a ping loop tied to their
 * conversation. Each handled message that changes per-script fields calls Update, which rebuilds
 * the state from all registered scripts under _gate and raises Changed only when the result
 * differs. Outgoing commands go to the newest script of the requested role, and each script's
 * SendLock keeps its sends one at a time.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TouchMcdu.Bridge.Core.Web;

namespace TouchMcdu.Bridge.Core.Mirror;

/// <summary>
/// The two scripts' conversation, and the state the rest of the bridge reads off it.
/// </summary>
public sealed class MirrorLink : IMirrorLink
{
	// The page script is pinged once a second.
	internal static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(1);

	/// <summary>
	/// Caps one incoming message, summed over its fragments, and also sizes the receive buffer; a
	/// larger message ends that conversation.
	/// </summary>
	const int MaxMessageBytes = 16 * 1024;
	/// <summary>
	/// Longest free text kept from a script before Short cuts it and adds an ellipsis.
	/// </summary>
	const int MaxNoteLength = 200;
	/// <summary>
	/// Upper bound for the second and third entries of a probed view; entries outside 1..16384 are
	/// dropped.
	/// </summary>
	const int MaxViewSide = 16 * 1024;
	const string Toolbar = "toolbar";
	const string Page = "page";

	readonly ILogger<MirrorLink> _log;
	/// <summary>
	/// Scripts keyed by the id RunAsync gives them; an entry lives from connection until its loop
	/// ends, and the concurrent dictionary lets RunAsync add and remove without _gate.
	/// </summary>
	readonly ConcurrentDictionary<int, Script> _scripts = new();
	/// <summary>
	/// Guards the per-script fields, _current, and the snapshot reads in Send and Update.
	/// </summary>
	readonly Lock _gate = new();
	MirrorLinkState _current = MirrorLinkState.Disconnected;
	/// <summary>
	/// Ids rise with connection order, so the highest id of a role is its newest script.
	/// </summary>
	int _nextId;

	public MirrorLink(ILogger<MirrorLink> log)
	{
		_log = log;
	}

	/// <summary>
	/// Read under _gate because Update replaces _current from socket threads.
	/// </summary>
	public MirrorLinkState Current
	{
		get
		{
			using var _ = _gate.EnterScope();
			return _current;
		}
	}

	public event EventHandler? Changed;

	// --- What the rest of the bridge can ask the scripts to do. ---

	public MirrorRequest? Open()
	{
		var task = Ask(Toolbar, "open");
		// Null means no toolbar script is registered, so nothing was sent.
		return task is null ? null : new MirrorRequest("the toolbar script", task);
	}

	/// <summary>Close whatever is open, wherever it is.</summary>
	public MirrorRequest? Close()
	{
		// The toolbar script is preferred; the page is asked only when no toolbar script is
		// connected.
		var task = Ask(Toolbar, "close");
		if (task is not null) return new MirrorRequest("the toolbar script", task);

		var page = Ask(Page, "close");
		return page is null ? null : new MirrorRequest("the Mirror page", page);
	}

	/// <summary>Ask both scripts to stop.</summary>
	public MirrorRequest? Stop()
	{
		var targets = new List<(string What, Task Done)>();

		// Unlike Close, both roles get the command, and the combined task completes once every
		// sent message has finished.
		var toolbar = Ask(Toolbar, "stop");
		if (toolbar is not null) targets.Add(("the toolbar script", toolbar));

		var page = Ask(Page, "stop");
		if (page is not null) targets.Add(("the Mirror page", page));

		if (targets.Count == 0) return null;

		// With both targets the description reads "the toolbar script and the Mirror page".
		return new MirrorRequest(
			string.Join(" and ", targets.Select(t => t.What)),
			Task.WhenAll(targets.Select(t => t.Done)));
	}

	public MirrorRequest? Probe(int id, int limit) =>
		ToPage(FormattableString.Invariant($$"""{"t":"probe","id":{{id}},"limit":{{limit}}}"""));

	public MirrorRequest? Show(int? left, int? right) =>
		ToPage(FormattableString.Invariant($$"""{"t":"show","left":{{Number(left)}},"right":{{Number(right)}}}"""));

	public MirrorRequest? Reload() => ToPage("""{"t":"reload"}""");

	/// <summary>
	/// Renders null as the JSON literal, so Show(3, null) sends {"t":"show","left":3,"right":null}.
	/// </summary>
	static string Number(int? n) => n?.ToString(CultureInfo.InvariantCulture) ?? "null";

	MirrorRequest? ToPage(string json)
	{
		var task = Send(Page, json);
		return task is null ? null : new MirrorRequest("the Mirror page", task);
	}

	/// <summary>Ask the newest script of one sort to do something.</summary>
	Task? Ask(string role, string what) => Send(role, "{\"t\":\"" + what + "\"}");

	/// <summary>
	/// Scripts that have not said hello have no role and are never chosen; failures on a gone
	/// socket are swallowed by SendAsync, so the returned task does not fault for them.
	/// </summary>
	Task? Send(string role, string json)
	{
		Script? script;
		using (_gate.EnterScope())
		{
			script = _scripts.Values.Where(s => s.Role == role).MaxBy(s => s.Id);
		}

		return script?.SendAsync(json);
	}

	// --- And the conversation itself. ---

	public async Task RunAsync(WebSocket socket, string remote, CancellationToken cancellationToken)
	{
		// Registered before its hello, with no role, so Update and Send ignore it until it names
		// one.
		var script = new Script(Interlocked.Increment(ref _nextId), remote, socket);
		_scripts[script.Id] = script;

		// Cancelled in finally, so the page's ping loop stops when this conversation ends.
		using var pings = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

		try
		{
			var buffer = new byte[MaxMessageBytes];
			while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
			{
				var text = await ReceiveTextAsync(socket, buffer, cancellationToken);
				// Null means the peer sent a close frame.
				if (text is null) break;
				Handle(script, text, pings.Token);
			}
		}
		catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
		finally
		{
			// Pings stop and the script is unregistered before Update, so Changed reflects the
			// loss before the socket is closed.
			await pings.CancelAsync();
			_scripts.TryRemove(script.Id, out _);

			// Scripts that never said hello are not logged.
			if (script.Role is not null)
			{
				_log.LogInformation("Mirror {Role} script {Id} disconnected", script.Role, script.Id);
			}
			Update();
			await CloseQuietlyAsync(script);
		}
	}

	void Handle(Script script, string text, CancellationToken pings)
	{
		Message? message;
		// Malformed JSON is dropped without ending the conversation; unknown types and messages
		// failing a case's guard fall through silently too.
		try { message = JsonSerializer.Deserialize<Message>(text, Protocol.Json); }
		catch (JsonException) { return; }

		switch (message?.T)
		{
			// Only the first hello counts; the role must be 1 to 16 characters, and a version
			// outside 1 to 32 characters is stored as null.
			case "hello" when script.Role is null && message.Role is { Length: > 0 and <= 16 } role:
				var version = message.Version is { Length: > 0 and <= 32 } given ? given : null;
				lock (_gate)
				{
					script.Role = role;
					script.Version = version;
				}

				_log.LogInformation("Mirror {Role} script {Id} connected from {Remote}, package {Version}",
					role, script.Id, script.Remote, version ?? "unknown");

				// The ping task is not awaited and stops with the linked token.
				if (role == Page) _ = PingAsync(script, pings);
				Update();
				break;

			case "button" when script.Role == Toolbar && message.Present is { } present:
				// Button starts null, so the first report from a script is always logged.
				bool? before;
				lock (_gate)
				{
					before = script.Button;
					script.Button = present;
				}

				// Only ever report a real change.
				if (before != present)
				{
					_log.LogInformation("Toolbar script {Id}: the MCDU Mirror button is {Where} the toolbar ({Found})",
						script.Id, present ? "in" : "not in", Short(message.Found) ?? "no element found");
				}
				Update();
				break;

			// Only logged; no state changes, so Update is not called.
			case "done" when script.Role == Toolbar && message.What is "open" or "close" or "stop":
				var refusal = Short(message.Error);
				if (refusal is null)
				{
					_log.LogInformation("Toolbar script {Id}: asked the sim to {What} the Mirror",
						script.Id, message.What);
				}
				else
				{
					_log.LogWarning("Toolbar script {Id}: the sim refused the Mirror's {What}: {Error}",
						script.Id, message.What, refusal);
				}
				break;

			// PanelInWindow is true only while active and Extern is true; an inactive report
			// clears it.
			case "panel" when script.Role == Page && message.Active is { } active:
				bool wasActive;
				lock (_gate)
				{
					wasActive = script.PanelActive;
					script.PanelActive = active;
					script.PanelInWindow = active && message.Extern == true;
				}

				// Logs on a change of Active, or whenever Extern is given even if it repeats.
				if (wasActive != active || message.Extern is not null)
				{
					_log.LogInformation("Mirror page {Id}: the Mirror is {State}", script.Id,
						active ? (message.Extern == true ? "open in its own window" : "open, docked") : "closed");
				}
				Update();
				break;

			// Blank text is ignored; longer notes are cut to MaxNoteLength.
			case "note" when script.Role is not null && Short(message.Text) is { } note:
				_log.LogInformation("Mirror {Role} script {Id}: {Note}", script.Role, script.Id, note);
				break;

			// A view needs three entries, a non-negative first and the other two in
			// 1..MaxViewSide; duplicates by number keep the first seen. E.g.
			// [[2,800,600],[2,1,1],[0,0,5]] yields one view, number 2.
			case "probed" when script.Role == Page
				&& message?.Id is { } id && message.Limit is { } limit && message.Views is { } views:
				var live = views
					.Where(v => v is { Length: 3 } && v[0] >= 0 && v[1] is > 0 and <= MaxViewSide && v[2] is > 0 and <= MaxViewSide)
					.Select(v => new LiveView(v[0], v[1], v[2]))
					.DistinctBy(v => v.Number)
					.OrderBy(v => v.Number)
					.ToList();

				_log.LogDebug("Mirror page {Id}: probe {Probe} up to {Limit} found {Count} live views in {Ms} ms ({Timeouts} timed out)",
					script.Id, id, limit, live.Count, message.Ms ?? 0, message.Timeouts ?? 0);

				lock (_gate)
				{
					// A missing Ms is stored as 0.
					script.Probed = new MirrorProbe(id, limit, live, message.Ms ?? 0);
				}
				Update();
				break;

			// Any page script's report is taken without a field check; missing Settled and Failed
			// count as false, and Left and Right stay null.
			case "shown" when script.Role == Page:
				lock (_gate)
				{
					script.Shown = new MirrorShown(
						message.Left, message.Right,
						message.Settled ?? false, message.Failed ?? false, Short(message.Page));
				}
				Update();
				break;
		}
	}

	/// <summary>
	/// A closed socket does not end this loop, since SendAsync swallows send errors; only
	/// cancellation, normally during the delay, does.
	/// </summary>
	static async Task PingAsync(Script script, CancellationToken cancellationToken)
	{
		try
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				await script.SendAsync("""{"t":"ping"}""");
				await Task.Delay(PingInterval, cancellationToken);
			}
		}
		catch (OperationCanceledException) { }
	}

	/// <summary>
	/// E.g. a 250-character text becomes its first 200 characters plus an ellipsis; blank or null
	/// text gives null.
	/// </summary>
	static string? Short(string? text) => string.IsNullOrWhiteSpace(text)
		? null
		: text.Length <= MaxNoteLength ? text : text[..MaxNoteLength] + "…";

	/// <summary>
	/// Present is true if any toolbar sees the button, false if none does but one reported it
	/// absent, null if none has reported. Panel flags are ORed over all pages, while
	/// ToolbarVersion, Probed and Shown come from the newest script of their role.
	/// </summary>
	void Update()
	{
		MirrorLinkState next;
		lock (_gate)
		{
			var toolbars = _scripts.Values.Where(s => s.Role == Toolbar).OrderBy(s => s.Id).ToList();
			var pages = _scripts.Values.Where(s => s.Role == Page).ToList();
			var page = pages.MaxBy(s => s.Id);

			next = new MirrorLinkState(
				ToolbarConnected: toolbars.Count > 0,
				ToolbarVersion: toolbars.Count > 0 ? toolbars[^1].Version : null,
				ButtonInToolbar: toolbars.Any(s => s.Button == true) ? true
					: toolbars.Any(s => s.Button == false) ? false : null,
				PageConnected: pages.Count > 0,
				PanelOpen: pages.Any(s => s.PanelActive),
				PanelInWindow: pages.Any(s => s.PanelInWindow),
				Probed: page?.Probed,
				Shown: page?.Shown);

			// Returning here skips the event, so listeners hear only real changes.
			if (next == _current) return;
			_current = next;
		}

		// Raised after leaving _gate, so handlers do not run while holding it.
		Changed?.Invoke(this, EventArgs.Empty);
	}

	static async Task<string?> ReceiveTextAsync(WebSocket socket, byte[] buffer, CancellationToken cancellationToken)
	{
		using var message = new MemoryStream();
		WebSocketReceiveResult result;

		do
		{
			result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
			if (result.MessageType == WebSocketMessageType.Close) return null;

			message.Write(buffer, 0, result.Count);
			// Checked after each fragment; the thrown WebSocketException is caught in RunAsync and
			// ends the conversation.
			if (message.Length > MaxMessageBytes)
			{
				throw new WebSocketException("Message too large.");
			}
		}
		while (!result.EndOfMessage);

		// GetBuffer avoids a copy; only the written Length is decoded.
		return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
	}

	/// <summary>
	/// Waits up to a second for SendLock so the close frame does not interleave with a send; after
	/// that wait it closes anyway.
	/// </summary>
	static async Task CloseQuietlyAsync(Script script)
	{
		try
		{
			await script.SendLock.WaitAsync(TimeSpan.FromSeconds(1));
			// CloseReceived covers a peer that has already sent its close frame and still needs a
			// reply.
			if (script.Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
			{
				using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
				await script.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token);
			}
		}
		catch
		{
			// Ignore already-closed sockets.
		}
	}

	/// <summary>What a script may say, all of it folded into one shape (the type discriminates).</summary>
	sealed record Message(
		string? T, string? Role, string? Version,
		bool? Present, string? Found,
		string? What, string? Error,
		bool? Active, bool? Extern,
		string? Text,
		int? Id = null, int? Limit = null, int? Ms = null, int? Timeouts = null,
		int[][]? Views = null,
		int? Left = null, int? Right = null, bool? Settled = null, bool? Failed = null,
		string? Page = null);

	/// <summary>One script's live socket and what it has said so far.</summary>
	sealed class Script(int id, string remote, WebSocket socket)
	{
		public int Id { get; } = id;
		public string Remote { get; } = remote;
		public WebSocket Socket { get; } = socket;
		public SemaphoreSlim SendLock { get; } = new(1, 1);

		/// <summary>
		/// Role, Version and the reported fields below are written in Handle and read in Update,
		/// both under _gate.
		/// </summary>
		public string? Role { get; set; }
		public string? Version { get; set; }
		public bool? Button { get; set; }
		public bool PanelActive { get; set; }
		public bool PanelInWindow { get; set; }
		public MirrorProbe? Probed { get; set; }
		public MirrorShown? Shown { get; set; }

		/// <summary>
		/// The two-second timeout covers both waiting for SendLock and the send; each message goes
		/// as one whole text frame.
		/// </summary>
		public async Task SendAsync(string text)
		{
			try
			{
				using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
				await SendLock.WaitAsync(timeout.Token);
				try
				{
					// A socket no longer open makes the send a silent no-op.
					if (Socket.State == WebSocketState.Open)
					{
						await Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text,
							endOfMessage: true, timeout.Token);
					}
				}
				finally
				{
					SendLock.Release();
				}
			}
			catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException)
			{
				// The script is gone; the conversation loop will notice and leave.
			}
		}
	}
}
