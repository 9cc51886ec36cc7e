/*
 * Starts the bridge as the program builds it, with a free and a payware test plug-in, a fake sim
 * registered as ISimConnection, and a temporary web root holding one index.html, then drives it
 * over real HTTP and WebSocket on loopback. InitializeAsync must run before any test, since it
 * sets _app, _sim and _base and puts the fake sim into a connected flight with an A340 loaded. The
 * tests cover the status and profile endpoints and the static page, key routing and licence
 * refusal over /ws, the native screen stream and annunciators, and the origin checks on /ws and
 * /mirror.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using TouchMcdu.Bridge.Core.Licensing;
using TouchMcdu.Bridge.Core.Plugins;
using TouchMcdu.Bridge.Core.Sim;
using TouchMcdu.Bridge.Core.Web;
using TouchMcdu.Sdk;
using TouchMcdu.Sdk.Airbus;

namespace TouchMcdu.Tests;

/// <summary>The bridge as the program builds it, on a fake sim, over real HTTP and WebSocket on loopback.</summary>
public sealed class BridgeHostTests : IAsyncLifetime
{
    /// <summary>
    /// Each plug-in's one profile gets the id followed by "-a340", so the free and paid plug-ins
    /// don't clash, since profile ids must be unique across plug-ins.
    /// </summary>
    internal sealed class TestPlugin(string id, PluginLicense license, McduScreenReading? reading = null) : IMcduPlugin
    {
        public PluginInfo Info { get; } = new(id, id, new Version(1, 0), "tests", license);
        public IReadOnlyList<AircraftProfile> Profiles { get; } =
        [
            new AircraftProfile
            {
                Id = id + "-a340", DisplayName = "A340", Match = IniAirbusMatch.For("A340"),
                Bezel = AirbusMcduBezel.Build(AirbusMcduLayouts.IniA330, AirbusMcduThemes.IniA330),
                Keys = IniAirbusBindings.Create(), Annunciators = IniAirbusAnnunciators.A32x,
                Lighting = IniAirbusLighting.A330, McduExport = IniAirbusMcduExport.A340, ScreenReading = reading,
            },
        ];
    }

    private WebApplication _app = null!;
    private FakeSimConnection _sim = null!;
    private Uri _base = null!;
    private readonly string _webRoot = Directory.CreateTempSubdirectory().FullName;

    public async Task InitializeAsync()
    {
        File.WriteAllText(Path.Combine(_webRoot, "index.html"), "<p>page</p>");
        // The second plug-in is payware, and with this licence provider its profile stays listed
        // but disabled, as the first test checks.
        var catalog = await PluginCatalog.LoadAsync([], [new TestPlugin("free", PluginLicense.Free), new TestPlugin("paid", PluginLicense.Payware("x"))],
            new FreeOnlyLicenseProvider(), new PluginHost(NullLogger.Instance), NullLogger.Instance);
        // Port 0 lets the OS pick a free port. FakeSimConnection is one singleton that also serves
        // as ISimConnection, so the instance the test drives is the one the bridge reads.
        _app = BridgeHost.Build(new BridgeOptions(0, _webRoot, _webRoot), new BridgeInfo("1.2.3"), catalog, services =>
            services.AddSingleton<FakeSimConnection>().AddSingleton<ISimConnection>(sp => sp.GetRequiredService<FakeSimConnection>()));
        await _app.StartAsync();
        _base = new Uri(_app.Urls.First().Replace("0.0.0.0", "127.0.0.1").Replace("[::]", "127.0.0.1"));
        _sim = _app.Services.GetRequiredService<FakeSimConnection>();
        _sim.SetState(SimConnectionState.Connected);
        // An empty path and the title "Airbus A340-300"; the status test expects this to detect
        // the free plug-in's profile.
        _sim.SetAircraft(new AircraftInfo("", "Airbus A340-300"));
        _sim.StartFlight();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    private async Task<JsonElement> Get(string path)
    {
        using var http = new HttpClient { BaseAddress = _base };
        return JsonDocument.Parse(await http.GetStringAsync(path)).RootElement;
    }

    [Fact]
    public async Task Http_endpoints_answer_status_profiles_bezel_page_and_reference()
    {
        var status = await Get("/api/status");
        Assert.Equal("connected", status.GetProperty("sim").GetString());
        Assert.Equal("free-a340", status.GetProperty("aircraft").GetProperty("profileId").GetString());

        var profiles = (await Get("/api/profiles")).EnumerateArray().ToList();
        Assert.True(profiles.Single(p => p.GetProperty("id").GetString() == "free-a340").GetProperty("enabled").GetBoolean());
        // The licence check holds: the paid plug-in's profile stays listed but disabled.
        Assert.False(profiles.Single(p => p.GetProperty("id").GetString() == "paid-a340").GetProperty("enabled").GetBoolean());

        var detail = await Get("/api/profiles/free-a340");
        Assert.Contains("CLR", detail.GetProperty("keys").EnumerateArray().Select(k => k.GetString()));

        using var http = new HttpClient { BaseAddress = _base };
        var svg = await http.GetAsync("/api/profiles/free-a340/bezel.svg");
        Assert.Equal("image/svg+xml", svg.Content.Headers.ContentType!.MediaType);
        Assert.StartsWith("<svg", await svg.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/api/profiles/none")).StatusCode);
        Assert.Equal("<p>page</p>", await http.GetStringAsync("/"));
        Assert.Equal("<p>page</p>", await http.GetStringAsync("/dev/reference/index.html"));
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("/api/glassout/panels?host=bad host")).StatusCode);
    }

    private static async Task Send(ClientWebSocket ws, string json) =>
        await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>
    /// Skips messages of other types until one of the asked type arrives; after 10 seconds the
    /// receive is cancelled, so a missing message fails the test instead of hanging it. Each
    /// receive is parsed as one whole message of up to 64 KiB.
    /// </summary>
    private static async Task<JsonElement> Next(ClientWebSocket ws, string type)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, timeout.Token);
            var msg = JsonDocument.Parse(buffer.AsMemory(0, r.Count)).RootElement;
            if (msg.GetProperty("t").GetString() == type) return msg;
        }
    }

    [Fact]
    public async Task Websocket_sends_state_routes_keys_and_streams_the_exported_screen()
    {
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri("ws://" + _base.Authority + "/ws"), CancellationToken.None);
        // This socket is the only client of this test's bridge, so the first state message counts
        // one.
        Assert.Equal(1, (await Next(ws, "state")).GetProperty("clients").GetInt32());
        await Next(ws, "lighting");
        await Next(ws, "annunciators");

        // "auto" routes to the detected profile, so unit 2's FPLN should reach the sim as the
        // L-var set checked below; the second key names the disabled paid profile.
        await Send(ws, """{"t":"key","id":"FPLN","phase":"down","unit":2,"profile":"auto"}""");
        await Send(ws, """{"t":"key","id":"FPLN","phase":"down","unit":1,"profile":"paid-a340"}""");
        // A sent key gets no reply, so the first reply is the failing key's, after FPLN reached the sim.
        Assert.Equal("profile-disabled", (await Next(ws, "keyResult")).GetProperty("result").GetString());
        Assert.Contains(new LVarSet("INI_MCDU2_FPLAN", 1), _sim.Received);
        await Send(ws, """{"t":"key","id":"NOPE","phase":"down","unit":1,"profile":"free-a340"}""");
        Assert.Equal("unknown-key", (await Next(ws, "keyResult")).GetProperty("result").GetString());

        await Send(ws, """{"t":"screen","unit":1,"source":"native"}""");
        Assert.Equal("export-waiting", (await Next(ws, "screen")).GetProperty("status").GetString());
        await Send(ws, """{"t":"ping"}""");
        await Next(ws, "pong");
        // A 1008-byte block with three bytes per cell: "HELLO" is written one character every
        // three bytes from offset 0, each followed by a colour byte of 3, which the test expects
        // as green.
        var bytes = new byte[1008];
        "HELLO"u8.ToArray().Select((b, i) => (b, i)).ToList().ForEach(x => { bytes[x.i * 3] = x.b; bytes[x.i * 3 + 1] = 3; });
        // The first block after subscribing may be the sim's stale one; the next is shown.
        _sim.WriteClientData("A340MCDU", bytes);
        // The block is written twice because the first after subscribing may be treated as stale
        // and not shown.
        _sim.WriteClientData("A340MCDU", bytes);
        var screen = await Next(ws, "screen");
        Assert.Equal("reading", screen.GetProperty("status").GetString());
        var first = screen.GetProperty("glyphs")[0];
        Assert.Equal("H", first[2].GetString());
        Assert.Equal("green", first[3].GetString());

        // Setting this L-var reading to 1 should light FAIL as the first annunciator of unit 1.
        _sim.SetReading(new LVarReading("INI_FMC1_FAIL"), 1);
        var lit = await Next(ws, "annunciators");
        Assert.Equal("FAIL", lit.GetProperty("units").GetProperty("1")[0].GetString());
    }

    [Fact]
    public async Task Websocket_refuses_other_origins_and_mirror_refuses_browser_pages()
    {
        using var ws = new ClientWebSocket();
        // A page origin other than the bridge's own is refused at the /ws handshake.
        ws.Options.SetRequestHeader("Origin", "http://elsewhere.example");
        await Assert.ThrowsAsync<WebSocketException>(() => ws.ConnectAsync(new Uri("ws://" + _base.Authority + "/ws"), CancellationToken.None));
        using var mirror = new ClientWebSocket();
        // /mirror refuses even the bridge's own page origin, while the connection below with no
        // Origin header, as a non-browser client makes it, is accepted.
        mirror.Options.SetRequestHeader("Origin", "http://" + _base.Authority);
        await Assert.ThrowsAsync<WebSocketException>(() => mirror.ConnectAsync(new Uri("ws://" + _base.Authority + "/mirror"), CancellationToken.None));
        using var sim = new ClientWebSocket();
        await sim.ConnectAsync(new Uri("ws://" + _base.Authority + "/mirror"), CancellationToken.None);
        Assert.Equal(WebSocketState.Open, sim.State);
    }
}
