/*
 * Keeps a registry of live panel sessions and fans simulator state, lighting, annunciator and
 * screen changes out to them, subscribing in the constructor and unsubscribing in Dispose.
 * RunAsync registers a session and sends it the current state, lighting and annunciators. It then
 * reads JSON text messages and dispatches key, ping and screen requests until the socket closes.
 * On exit it drops the session, recomputes the units the screen monitor must watch, releases the
 * session's held keys and rebroadcasts the client count. Screen text goes to sessions watching a
 * unit, and pictures follow through a per-session latest-wins sender that sends a whole frame or
 * only its changed area. Every outbound frame passes through the session's single send lock.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TouchMcdu.Bridge.Core.Plugins;
using TouchMcdu.Bridge.Core.Routing;
using TouchMcdu.Bridge.Core.Screen;
using TouchMcdu.Bridge.Core.Sim;

namespace TouchMcdu.Bridge.Core.Web;

/// <summary>
/// All connected panels, fanned out to from one place. State and lighting events arrive
/// from the bridge; <c>ScreenMonitor</c>'s per-unit screen events arrive there
/// too and go out to the sessions watching that unit. A session's receive loop
/// lives exactly as long as its socket.
/// </summary>
public sealed class ClientHub : IDisposable
{
    /// <summary>
    /// The inbound messages are tiny (a key id and a phase); 16 KiB is far beyond
    /// anything legitimate, so a peer sending megabytes of JSON is dropped rather
    /// than buffered.
    /// </summary>
    private const int MaxMessageBytes = 16 * 1024;

    /// <summary>
    /// Collaborators are set once here; Dispose only detaches the event handlers and disposes none
    /// of them.
    /// </summary>
    private readonly KeyRouter _router;
    private readonly PluginCatalog _catalog;
    private readonly ISimConnection _sim;
    private readonly BridgeInfo _info;
    private readonly CockpitLightingMonitor _lighting;
    private readonly AnnunciatorMonitor _annunciators;
    private readonly ScreenMonitor _screens;
    private readonly ILogger<ClientHub> _log;

    /// <summary>
    /// Raised with Interlocked.Increment starting from zero, so the first session gets id 1 and ids
    /// grow in connection order.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// Keyed by session id; each RunAsync adds and removes its own entry while event handlers
    /// enumerate the values from other threads.
    /// </summary>
    private readonly ConcurrentDictionary<int, Session> _sessions = new();

    /// <summary>A key a session holds down, released for it when the session ends.</summary>
    private readonly record struct HeldKey(string Profile, string KeyId, int Unit);

    public ClientHub(KeyRouter router, PluginCatalog catalog, ISimConnection sim, CockpitLightingMonitor lighting, AnnunciatorMonitor annunciators, ScreenMonitor screens, BridgeInfo info, ILogger<ClientHub> log)
    {
        _router = router;
        _catalog = catalog;
        _sim = sim;
        _lighting = lighting;
        _annunciators = annunciators;
        _screens = screens;
        _info = info;
        _log = log;

        // Events can fire before any panel connects; the handlers then loop over an empty
        // dictionary and send nothing.
        _sim.Changed += OnSimChanged;
        _lighting.Changed += OnLightingChanged;
        _annunciators.Changed += OnAnnunciatorsChanged;
        _screens.Changed += OnScreenChanged;
        _screens.PictureChanged += OnPictureChanged;
    }

    public int ClientCount => _sessions.Count;

    /// <summary>
    /// A new list ordered by id, so callers get connection order and later connects or drops don't
    /// change what they already hold.
    /// </summary>
    public IReadOnlyList<ConnectedClient> Clients =>
        [.. _sessions.Values.OrderBy(s => s.Id).Select(s => s.Client)];

    /// <summary>
    /// Raised once after a session is registered and once after it is removed, each time just
    /// before the count is rebroadcast.
    /// </summary>
    public event EventHandler? ClientsChanged;

    /// <summary>
    /// The current state envelope. Every client gets this same message on connect
    /// and from <see cref="Broadcast"/> thereafter, so the two paths stay in step.
    /// </summary>
    public StateMessage CurrentState() => StateMessage.Build(_info, _catalog, _sim, ClientCount);

    /// <summary>
    /// Serves one client until either side closes. Sends the current state, lighting
    /// and annunciators first, then handles inbound messages.
    /// </summary>
    public async Task RunAsync(WebSocket socket, IPAddress? remote, CancellationToken cancellationToken)
    {
        // The session is registered before anything is sent, so the Broadcast below already counts
        // it and reaches it as well.
        Session session = new(Interlocked.Increment(ref _nextId), socket, ConnectedClient.From(remote));
        _sessions[session.Id] = session;
        _log.LogInformation("Client {Id} connected from {Remote}", session.Id, session.Client.Address);

        ClientsChanged?.Invoke(this, EventArgs.Empty);
        // Every session learns the new client count; lighting and annunciators go only to the
        // newcomer, because the others already received them through the change events.
        Broadcast();

        try
        {
            // Inside the try, so a connection cancelled while these wait their turn is still
            // removed and closed below.
            await session.SendAsync(LightingJson(), cancellationToken);
            await session.SendAsync(AnnunciatorsJson(), cancellationToken);

            // One buffer is reused for every read on this connection; ReceiveTextAsync copies each
            // read out of it, so longer messages simply take several reads.
            byte[] buffer = new byte[4096];

            while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                string? text = await ReceiveTextAsync(socket, buffer, cancellationToken);
                if (text is null)
                {
                    break;
                }

                await HandleAsync(session, text, cancellationToken);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // The peer went away without a close handshake, or the host is stopping.
        }
        finally
        {
            // Removal comes first, so the demand recomputed next leaves out this session's unit
            // and the closing broadcast reports the lowered count.
            _sessions.TryRemove(session.Id, out _);
            UpdateScreenDemand();
            // Keys the panel still held get their up phase now, so the simulator isn't left with a
            // key pressed after the panel drops.
            ReleaseHeldKeys(session);
            await CloseQuietlyAsync(socket);

            _log.LogInformation("Client {Id} disconnected", session.Id);
            ClientsChanged?.Invoke(this, EventArgs.Empty);
            Broadcast();
        }
    }

    /// <summary>Inbound messages are JSON. Unreadable messages and unknown types are ignored.</summary>
    private async Task HandleAsync(Session session, string text, CancellationToken cancellationToken)
    {
        ClientMessage? message;
        try
        {
            // A body that is the JSON literal null deserializes to null, and message?.T then
            // matches no case, so it is ignored like an unknown type.
            message = JsonSerializer.Deserialize<ClientMessage>(text, Protocol.Json);
        }
        catch (JsonException)
        {
            return; // Not something we understand; ignore rather than dropping the link.
        }

        switch (message?.T)
        {
            case "key":
                await HandleKeyAsync(session, message, cancellationToken);
                break;

            case "ping":
                await session.SendAsync("{\"t\":\"pong\"}", cancellationToken);
                break;

            // The panel's screen selection. None detaches the session from the
            // screen without disconnecting.
            case "screen":
                ScreenRequest? request;
                lock (session.ScreenGate)
                {
                    // Screen, ShowsPicture and the epoch bump change together under ScreenGate, so
                    // the picture sender never pairs the new unit with the old flag or record.
                    // ShowsPicture is true only when a unit is chosen and the form is "picture".
                    session.Screen = request = Protocol.ScreenRequestOf(message);
                    session.ShowsPicture = request.HasValue && message.Form == "picture";
                    // Whatever the panel already has is some other unit's, or stale.
                    session.ForgetPicture();
                }
                (Task Sent, bool Picture)? started = null;
                if (request is { } chosen)
                {
                    // The state frame starts from inside the monitor's callback with that unit's
                    // current state; its task is kept in started so it can be awaited after the
                    // callback returns.
                    _screens.WithCurrent(chosen, state => started = StartScreenMessage(session, chosen, state, cancellationToken));
                }
                // Runs for a detach too, so a unit nobody watches any more leaves the monitor's
                // demand.
                UpdateScreenDemand();
                if (started is { } screen)
                {
                    // Awaiting the state frame before kicking the picture means the panel gets a
                    // unit's state ahead of its picture.
                    await screen.Sent;
                    if (screen.Picture)
                    {
                        SendPicture(session);
                    }
                }
                break;
        }
    }

    /// <summary>The monitor watches the units sessions ask for, and renders pictures for those showing them.</summary>
    private void UpdateScreenDemand()
    {
        // One snapshot feeds both demand sets, so they describe the same sessions; picture demand
        // is always a subset of the watched units.
        var sessions = _sessions.Values.ToList();
        _screens.SetDemand(sessions.Select(s => s.Screen).OfType<ScreenRequest>());
        _screens.SetPictureDemand(sessions.Where(s => s.ShowsPicture).Select(s => s.Screen).OfType<ScreenRequest>());
    }

    /// <summary>The screen state frame, built for a session showing text or the picture.</summary>
    private static string ScreenJson(ScreenState state, bool pictures) =>
        JsonSerializer.Serialize(ScreenMessage.From(state, !pictures), Protocol.Json);

    /// <summary>
    /// A unit's state changed: it goes to the sessions watching that unit, and the
    /// picture follows for those that show it.
    /// </summary>
    private void OnScreenChanged(ScreenRequest request)
    {
        // The state is read once and the same state goes to every session watching the unit.
        ScreenState state = _screens.Current(request);
        foreach (var session in _sessions.Values)
        {
            // The send task isn't awaited, so one slow socket doesn't delay the rest; only a
            // Picture result kicks the picture sender.
            if (StartScreenMessage(session, request, state, CancellationToken.None) is { Picture: true })
            {
                SendPicture(session);
            }
        }
    }

    /// <summary>
    /// Starts sending the state to the session when it watches this unit; the flag
    /// says whether a picture should follow. Null when the session watches another unit.
    /// </summary>
    private (Task Sent, bool Picture)? StartScreenMessage(Session session, ScreenRequest request, ScreenState state, CancellationToken cancellationToken)
    {
        // Asked before taking the session's gate, so the monitor call never runs while the gate is
        // held.
        bool hasPictures = _screens.HasPictures(request);

        lock (session.ScreenGate)
        {
            // A session watching another unit, or none, gets nothing, and the caller sends no
            // picture.
            if (session.Screen != request)
            {
                return null;
            }

            // Example: a session set to show pictures watches a unit that currently has none. It
            // gets the text frame, and the epoch bump makes the first picture after pictures
            // return go out whole.
            if (!session.ShowsPicture || !hasPictures)
            {
                // It keeps watching the state but gets no picture.
                if (session.ShowsPicture)
                {
                    session.ForgetPicture();
                }
                return (session.SendAsync(ScreenJson(state, pictures: false), cancellationToken), false);
            }

            // The picture flag still comes back true, but SendNewestPictureAsync sends nothing
            // while the status isn't ok.
            if (state.Status != ScreenStatus.Reading)
            {
                session.ForgetPicture(); // Its page may reappear; it must send again.
            }

            return (session.SendAsync(ScreenJson(state, pictures: true), cancellationToken), true);
        }
    }

    /// <summary>Only a picture-showing session follows this unit's picture.</summary>
    private void OnPictureChanged(ScreenRequest request)
    {
        // Screen and ShowsPicture are read here without the gate; SendNewestPictureAsync rechecks
        // both under it before sending anything.
        foreach (var session in _sessions.Values.Where(s => s.Screen == request && s.ShowsPicture))
        {
            SendPicture(session);
        }
    }

    /// <summary>Send coalescing: imagery is latest-wins, bounded memory beats fairness.</summary>
    private void SendPicture(Session session)
    {
        session.KickPictures(() => SendNewestPictureAsync(session), _log);
    }

    private async Task SendNewestPictureAsync(Session session)
    {
        // The record is read before the epoch, so a ForgetPicture that lands between the two reads
        // leaves the epochs unequal and forces a whole picture.
        var sent = session.SentPicture;

        int epoch;
        ScreenRequest? request;
        bool showsPicture;
        lock (session.ScreenGate)
        {
            epoch = session.PictureEpoch;
            request = session.Screen;
            showsPicture = session.ShowsPicture;
        }
        if (!showsPicture || request is not { } screen)
        {
            return;
        }
        int unit = screen.Unit;

        // A picture goes out only while the screen is ok.
        ScreenFrame? picture = _screens.Current(screen).Status == ScreenStatus.Reading
            ? _screens.Picture(screen)
            : null;
        if (picture is null)
        {
            return;
        }

        byte[] bytes;
        // A part is sent only when the record belongs to the current epoch and its size matches.
        // Example: record (3, 320x240) at epoch 3 with a new 320x240 picture sends the changed
        // area, but after a screen change bumps the epoch to 4 the whole picture goes out.
        if (sent is { frame: { } last } sentEpoch && sentEpoch.epoch == epoch
            && last.Width == picture.Width && last.Height == picture.Height)
        {
            // The very frame already sent is skipped with no send and no record update.
            if (ReferenceEquals(last, picture))
            {
                return;
            }
            if (picture.ChangedArea(last) is { } area)
            {
                bytes = PictureMessage.Part(unit, picture, area);
            }
            else
            {
                // No changed area: nothing to send, only the record moves on.
                session.SentPicture = (epoch, picture);
                return;
            }
        }
        else
        {
            bytes = PictureMessage.Whole(unit, picture);
        }

        // The record takes the epoch read at the start, so a bump during this send leaves it stale
        // and the next picture goes out whole.
        await session.SendAsync(bytes, WebSocketMessageType.Binary, CancellationToken.None);
        session.SentPicture = (epoch, picture);
    }

    /// <summary>
    /// Routes one key message. A key that is not sent is answered with its result.
    /// </summary>
    private async Task HandleKeyAsync(Session session, ClientMessage message, CancellationToken cancellationToken)
    {
        // Null, empty or longer-than-32 ids are dropped without a reply.
        if (message.Id is not { Length: > 0 and <= 32 })
        {
            return;
        }

        // Only the exact strings "down" and "up" are routed; anything else is silently ignored.
        if (message.Phase != "down" && message.Phase != "up")
        {
            return;
        }

        // A missing unit defaults to 1 and a missing or empty profile to "auto", both for routing
        // and for the held-key entry.
        int unit = message.Unit ?? 1;
        string profile = string.IsNullOrEmpty(message.Profile) ? KeyRouter.AutoProfile : message.Profile;

        // HeldKey compares by value over profile, key id and unit, so the up must carry the same
        // three to clear its down.
        var held = new HeldKey(profile, message.Id!, unit);

        KeyRouteResult result = _router.Route(
            profile,
            message.Id!,
            message.Phase == "down" ? KeyPhase.Down : KeyPhase.Up,
            unit);
        // Only sent downs are recorded; an up removes the entry whatever the router answered.
        if (message.Phase == "down" && result is KeyRouteResult.Sent)
        {
            // Only the key matters here; pressing the same key twice keeps a single entry.
            session.Held[held] = 0;
        }
        else if (message.Phase == "up")
        {
            session.Held.TryRemove(held, out _);
        }

        // Sent keys get no reply; every other result is echoed with the key id and phase.
        if (result is not KeyRouteResult.Sent)
        {
            string response = JsonSerializer.Serialize(
                new KeyResultMessage(message.Id!, message.Phase!, Protocol.ResultName(result)),
                Protocol.Json);
            await session.SendAsync(response, cancellationToken);
        }
    }

    private void ReleaseHeldKeys(Session session)
    {
        // Each held key gets one up phase through the router; the results are ignored because the
        // panel is gone.
        foreach (var held in session.Held.Keys)
        {
            _router.Route(held.Profile, held.KeyId, KeyPhase.Up, held.Unit);
        }
        session.Held.Clear();
    }

    /// <summary>
    /// Any simulator change resends the whole state envelope to every session.
    /// </summary>
    private void OnSimChanged(object? sender, EventArgs e) => Broadcast();

    private void OnLightingChanged(object? sender, EventArgs e) =>
        Send(LightingJson());

    private string LightingJson() =>
        JsonSerializer.Serialize(LightingMessage.From(_lighting.Current), Protocol.Json);

    private void OnAnnunciatorsChanged(object? sender, EventArgs e) =>
        Send(AnnunciatorsJson());

    private string AnnunciatorsJson() =>
        JsonSerializer.Serialize(AnnunciatorsMessage.From(_annunciators.Current), Protocol.Json);

    /// <summary>Sends the current state to every connected client.</summary>
    public void Broadcast() =>
        Send(JsonSerializer.Serialize(CurrentState(), Protocol.Json));

    private void Send(string json)
    {
        foreach (var session in _sessions.Values)
        {
            // Fire and forget: one stalled connection must not hold up the rest. The
            // session's own send lock keeps its frames intact separately.
            _ = session.SendAsync(json, CancellationToken.None);
        }
    }

    /// <summary>
    /// WebSocket messages may arrive in fragments, and one receive need not hold a
    /// whole message; accumulate until the end-of-message flag, up to the cap.
    /// Null means the peer closed.
    /// </summary>
    private static async Task<string?> ReceiveTextAsync(WebSocket socket, byte[] buffer, CancellationToken cancellationToken)
    {
        using MemoryStream message = new();
        WebSocketReceiveResult received;
        do
        {
            // Only Close is told apart; binary frames are decoded as UTF-8 text like text frames.
            received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            message.Write(buffer, 0, received.Count);
            // The cap is checked after each read, so at most 16 KiB plus one buffer's worth is
            // held. The exception matches RunAsync's filter and ends the session.
            if (message.Length > MaxMessageBytes)
            {
                throw new WebSocketException("Message too large.");
            }
        } while (!received.EndOfMessage);

        // GetBuffer avoids a copy; the stream length bounds the decode because the underlying
        // array may be longer.
        return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
    }

    /// <summary>
    /// Closing is best-effort teardown: the peer may already be gone, or the close
    /// frame may never arrive. Bound it to a second, or aborted sockets that
    /// don't transition out of CloseReceived keep the session alive after the UI has
    /// stopped listing it.
    /// </summary>
    private static async Task CloseQuietlyAsync(WebSocket socket)
    {
        try
        {
            // Open and CloseReceived are the states in which a close frame can still be sent; any
            // other state skips the attempt.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token);
            }
        }
        catch
        {
            // Already gone; nothing to do.
        }
    }

    public void Dispose()
    {
        _sim.Changed -= OnSimChanged;
        _lighting.Changed -= OnLightingChanged;
        _annunciators.Changed -= OnAnnunciatorsChanged;
        _screens.Changed -= OnScreenChanged;
        _screens.PictureChanged -= OnPictureChanged;
    }

    private sealed class Session(int id, WebSocket socket, ConnectedClient client)
    {
        /// <summary>
        /// Read by both SendAsync overloads; the send lock keeps one write on this socket at a
        /// time.
        /// </summary>
        private WebSocket _socket = socket;

        /// <summary>
        /// One sender per socket at a time: a state broadcast and a key result may be
        /// queued from different threads, and interleaved frames corrupt the stream.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        /// <summary>
        /// The unit this client watches and whether it shows the picture, plus its
        /// picture record: the last picture sent (null until one goes out) and the
        /// generation it belongs to. A generation bump makes the next picture go out
        /// whole, and keeps a slow send from recording a picture for a later generation.
        /// </summary>
        public ScreenRequest? Screen { get; set; }
        public bool ShowsPicture { get; set; }
        /// <summary>
        /// Guards Screen, ShowsPicture and the epoch bump as one unit, for the handlers and the
        /// picture sender alike.
        /// </summary>
        public object ScreenGate { get; } = new();
        private int _pictureEpoch;
        /// <summary>
        /// Read with Volatile so a bump made on another thread is seen without taking the gate.
        /// </summary>
        public int PictureEpoch => Volatile.Read(ref _pictureEpoch);
        /// <summary>
        /// Written only by SendNewestPictureAsync, and KickPictures runs at most one of those per
        /// session at a time.
        /// </summary>
        public (int epoch, ScreenFrame frame)? SentPicture { get; set; }

        /// <summary>
        /// Ends the recorded picture. The generation bump declares it to
        /// whatever picture is already in flight too.
        /// </summary>
        public void ForgetPicture() => Interlocked.Increment(ref _pictureEpoch);

        /// <summary>
        /// Latest-wins send: at most one sender runs, and a push made while it runs is
        /// picked up before it stops, so a slow link never piles up writes.
        /// </summary>
        private int _picturesSending;
        /// <summary>
        /// _pictureWanted marks a pending push and _picturesSending claims the one running sender;
        /// both are 0 or 1.
        /// </summary>
        private int _pictureWanted;

        public void KickPictures(Func<Task> sendNewest, ILogger log)
        {
            // The push is marked before the sender is claimed, so a sender that is already running
            // sees it on its next check.
            Volatile.Write(ref _pictureWanted, 1);
            if (Interlocked.CompareExchange(ref _picturesSending, 1, 0) != 0)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                do
                {
                    // The flag is cleared before each send; pushes arriving during the send set it
                    // again and cause one more pass, not one pass each.
                    while (Interlocked.Exchange(ref _pictureWanted, 0) == 1)
                    {
                        try { await sendNewest(); }
                        catch (Exception ex) { log.LogWarning(ex, "Client {Id}: couldn't send the MCDU picture", Id); }
                    }
                    // Example: a push sets the flag just after the last Exchange and sees
                    // _picturesSending still 1, so it returns. The recheck after the release finds
                    // that flag and reclaims the sender to send it.
                    Volatile.Write(ref _picturesSending, 0);
                } while (Volatile.Read(ref _pictureWanted) == 1 && Interlocked.CompareExchange(ref _picturesSending, 1, 0) == 0);
            });
        }

        public int Id { get; } = id;
        public ConnectedClient Client { get; } = client;
        public ConcurrentDictionary<HeldKey, byte> Held { get; } = new();

        public Task SendAsync(string text, CancellationToken cancellationToken) =>
            SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, cancellationToken);

        public async Task SendAsync(byte[] message, WebSocketMessageType type, CancellationToken cancellationToken)
        {
            // Cheap pre-check; the authoritative one is below, under the lock, because
            // the socket may close while we wait for it.
            if (_socket.State != WebSocketState.Open)
            {
                return;
            }

            // Waits its turn behind any other frame to this socket; the state is checked again
            // once the lock is held.
            await _sendLock.WaitAsync(cancellationToken);
            try
            {
                // Re-check: the socket may have closed or aborted while we waited for the lock.
                if (_socket.State == WebSocketState.Open)
                {
                    await _socket.SendAsync(new ArraySegment<byte>(message), type, endOfMessage: true, cancellationToken);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException)
            {
                // Gone or stalled; the receive loop will see the socket close and clean up.
            }
            finally
            {
                _sendLock.Release();
            }
        }
    }
}
