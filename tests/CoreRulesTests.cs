using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TouchMcdu.Bridge.Core.Hosting;
using TouchMcdu.Bridge.Core.Licensing;
using TouchMcdu.Bridge.Core.LocalWindow;
using TouchMcdu.Bridge.Core.Mirror;
using TouchMcdu.Bridge.Core.Plugins;
using TouchMcdu.Bridge.Core.Routing;
using TouchMcdu.Bridge.Core.Screen;
using TouchMcdu.Bridge.Core.Sim;
using TouchMcdu.Bridge.Core.Status;
using TouchMcdu.Bridge.Core.Web;
using TouchMcdu.Sdk;

namespace TouchMcdu.Tests;

/// <summary>The rules the host's jobs rest on, through the Core's own classes.</summary>
public sealed class CoreRulesTests
{
    [Fact]
    public async Task Key_router_says_why_a_key_was_not_sent()
    {
        // The catalog holds one free test plugin, and the router is checked against the profile id
        // "free-a340" that this plugin's assertions show it provides.
        var catalog = await PluginCatalog.LoadAsync([], [new BridgeHostTests.TestPlugin("free", PluginLicense.Free)],
            new FreeOnlyLicenseProvider(), new PluginHost(NullLogger.Instance), NullLogger.Instance);
        // The fake sim starts out not connected, which the SimDisconnected case depends on;
        // SetState later changes it with no real sim involved.
        var sim = new FakeSimConnection(NullLogger<FakeSimConnection>.Instance);
        var router = new KeyRouter(catalog, sim, NullLogger<KeyRouter>.Instance);

        // No aircraft loaded, so "auto" finds no profile.
        Assert.Equal(KeyRouteResult.NoProfile, router.Route(KeyRouter.AutoProfile, "CLR", KeyPhase.Down, 1));
        Assert.Equal(KeyRouteResult.UnknownProfile, router.Route("nope", "CLR", KeyPhase.Down, 1));
        // The sim is still disconnected here, yet the result is InvalidUnit, so the unit number is
        // checked before the sim state; only units 1 and 2 are accepted in these tests.
        Assert.Equal(KeyRouteResult.InvalidUnit, router.Route("free-a340", "CLR", KeyPhase.Down, 3));
        Assert.Equal(KeyRouteResult.SimDisconnected, router.Route("free-a340", "CLR", KeyPhase.Down, 1));
        sim.SetState(SimConnectionState.Connected);
        // A line select key has no release edge in these bindings.
        Assert.Equal(KeyRouteResult.NothingToDo, router.Route("free-a340", "LSK1L", KeyPhase.Up, 1));
        // Unit 2 is sent once connected; the SDK tests show how the unit is written into the L:var
        // name, as in INI_MCDU2_CLR.
        Assert.Equal(KeyRouteResult.Sent, router.Route("free-a340", "CLR", KeyPhase.Down, 2));
        // ResultName gives the wire name of a result, here lower-case and hyphenated.
        Assert.Equal("sim-disconnected", Protocol.ResultName(KeyRouteResult.SimDisconnected));
    }

    /// <summary>
    /// Builds a "screen" message with only the unit and the source filled in; every other field
    /// stays null.
    /// </summary>
    private static ClientMessage Screen(string source, int? unit) => new("screen", null, null, unit, null, source);

    [Fact]
    public void Screen_requests_take_unit_1_or_2_and_a_known_source()
    {
        // The source "popout" maps to the Native method and "mirror" to Mirror.
        Assert.Equal(new ScreenRequest(2, ScreenMethod.Native), Protocol.ScreenRequestOf(Screen("popout", 2)));
        Assert.Equal(new ScreenRequest(1, ScreenMethod.Mirror), Protocol.ScreenRequestOf(Screen("mirror", 1)));
        // A unit outside 1 and 2, an unknown source or a missing unit gives null instead of a
        // request.
        Assert.Null(Protocol.ScreenRequestOf(Screen("mirror", 3)));
        Assert.Null(Protocol.ScreenRequestOf(Screen("camera", 1)));
        Assert.Null(Protocol.ScreenRequestOf(Screen("native", null)));
    }

    /// <summary>
    /// The bridge's own port is fixed at 8320, which the wrong-port note quotes back; a null
    /// package is passed through with the null-forgiving operator, and the list argument is always
    /// empty here.
    /// </summary>
    private static StatusSnapshot Status(SimConnectionState sim, MirrorPackageStatus? package, MirrorLinkState link, AircraftInfo? aircraft = null) =>
        StatusSnapshot.Take(new StatusInputs(sim, false, aircraft, null, link, package!, [], 8320));

    [Fact]
    public void Status_tones_follow_the_sim_and_the_mirror_package()
    {
        var down = new MirrorLinkState(false, null, null);
        // With no sim and no package status the snapshot has only the sim's stage, and both
        // aircraft and profile show a dash.
        var waiting = Status(SimConnectionState.Disconnected, null, down);
        Assert.Equal(new StatusRow(StatusSnapshot.SimStage, StatusTone.Warn, "waiting"), Assert.Single(waiting.Stages));
        Assert.Equal(("—", "—"), (waiting.Aircraft, waiting.Profile));
        Assert.Null(waiting.Package);

        // Installed, with both versions at 1.2, but set for port 8080 rather than the bridge's
        // 8320.
        var installed = new MirrorPackageStatus("C:/Community", new Version(1, 2), true, new Version(1, 2), 8080);
        var notLoaded = Status(SimConnectionState.Disconnected, installed, down);
        // While the sim is down the mirror stage is muted rather than warned, and the port
        // mismatch goes into the note.
        Assert.Equal(StatusTone.Muted, notLoaded.Stages[1].Tone);
        Assert.Equal("Wrong port: set for 8080, this bridge uses 8320.", notLoaded.Package.Note);
        // The same version on another port is offered as a reinstall.
        Assert.Equal(("Install", true), (notLoaded.Package.Primary, notLoaded.Package.PrimaryEnabled));

        // The port now matches, the link is up reporting version 1.1 with its third flag false,
        // and the aircraft title belongs to no profile.
        var connected = Status(SimConnectionState.Connected, installed with { InstalledPort = 8320 }, new MirrorLinkState(true, "1.1", false), new AircraftInfo("", "Some jet"));
        Assert.Equal(new StatusRow(StatusSnapshot.SimStage, StatusTone.Good, "connected"), connected.Stages[0]);
        // The link's third flag being false is what shows as "no toolbar button".
        Assert.Equal(new StatusRow(StatusSnapshot.MirrorStage, StatusTone.Warn, "no toolbar button"), connected.Stages[1]);
        Assert.Equal("not supported", connected.Profile);
        // The page reports 1.1 while 1.2 is installed, so the note asks for a restart to load the
        // newer package.
        Assert.Equal("Restart MSFS to load 1.2.", connected.Package.Note);
        // Installed being false gives the "not installed" stage text even with the sim connected.
        Assert.Equal("not installed", Status(SimConnectionState.Connected, installed with { Installed = false }, down).Stages[1].Text);
    }

    [Fact]
    public async Task Mirror_package_is_offered_only_by_an_enabled_profile_that_reads_the_mirror()
    {
        var reading = new McduScreenReading(1, 1, 1, 1, 0, 0, 1, [1], []);
        // Each case loads a fresh catalog holding one plugin with the given licence and reading.
        async Task<bool> Offered(PluginLicense license, McduScreenReading? r) => MirrorPackage.IsOffered(await PluginCatalog.LoadAsync(
            [], [new BridgeHostTests.TestPlugin("p", license, r)], new FreeOnlyLicenseProvider(), new PluginHost(NullLogger.Instance), NullLogger.Instance));
        // No reading, a payware plugin the free-only provider does not grant, and a free plugin
        // with a reading: only the last offers the package.
        Assert.False(await Offered(PluginLicense.Free, null));
        Assert.False(await Offered(PluginLicense.Payware("x"), reading));
        Assert.True(await Offered(PluginLicense.Free, reading));
    }

    /// <summary>A Mirror page that answers through <c>Current</c> and counts the probes asked of it.</summary>
    private sealed class PageLink : IMirrorLink
    {
        /// <summary>
        /// Every request completes at once, so the reading never waits on the page; the test plays
        /// the page's answers by rewriting Current.
        /// </summary>
        private static MirrorRequest Sent => new("the Mirror page", Task.CompletedTask);
        public MirrorLinkState Current { get; set; } = new(true, "1", true, PageConnected: true, PanelOpen: true, PanelInWindow: true);
        public int Probes { get; private set; }
        public MirrorRequest Open() => Sent;
        public MirrorRequest Close() => Sent;
        public MirrorRequest Stop() => Sent;
        /// <summary>
        /// Keeps the id of the latest probe; the test builds each Probed answer from this id, and a
        /// higher id shows a new probe was sent.
        /// </summary>
        public MirrorRequest Probe(int id, int limit) { Probes = id; return Sent; }
        public MirrorRequest Show(int? left, int? right) => Sent;
        public MirrorRequest Reload() => Sent;
    }

    /// <summary>A parked Mirror window whose two halves are lit all over.</summary>
    private sealed class LitWindow(int width, int height) : IMirrorWindow
    {
        public nint? Find() => 1;
        public MirrorWindowPlace? Place(nint window) => null;
        public (int X, int Y) MoveOffScreen(nint window) => (0, 0);
        public bool SetDrawingArea(nint window, int w, int h) => true;
        /// <summary>
        /// Two halves side by side, each width by height, at three bytes a pixel all set to 255:
        /// for 250 by 20 that is 500 by 20 and 30,000 bytes.
        /// </summary>
        public ScreenFrame Capture(nint window) => new(2 * width, height, Enumerable.Repeat((byte)255, 6 * width * height).ToArray());
    }

    [Fact]
    public void Mirror_reading_reads_the_found_pair_and_waits_before_probing_again_once_it_stops_loading()
    {
        // The screen size matches the window's halves and candidates 3 and 7; the single glyph is
        // 64 bytes all set to 255, like the lit capture.
        var definition = new McduScreenReading(250, 20, 8, 8, 8, 4, 10, [12], [new McduGlyph("A", Enumerable.Repeat((byte)255, 64).ToArray())]);
        var link = new PageLink();
        var reading = new MirrorReading(link, new LitWindow(250, 20), NullLogger.Instance);
        var place = new MirrorWindowPlace(-9000, 0, 900, 400, 900, 400, false);
        // Time starts at the Unix epoch and moves only through Step, so every wait is exact.
        var now = DateTimeOffset.UnixEpoch;
        // Moves the clock, first rewrites the page's answer if one is given, then runs one reading
        // step for unit 1 with the set {1, 2}.
        void Step(int ms, Func<MirrorLinkState, MirrorLinkState>? page = null)
        {
            now += TimeSpan.FromMilliseconds(ms);
            if (page is not null) link.Current = page(link.Current);
            reading.Step(now, 1, place, definition, false, new HashSet<int> { 1, 2 }, false);
        }

        Step(0);
        // The answer echoes the current probe id and lists three candidates: two of the MCDU's 250
        // by 20 size and one 10 by 10 that does not fit.
        Step(10, p => p with { Probed = new(link.Probes, 400, [new(3, 250, 20), new(7, 250, 20), new(9, 10, 10)]) });
        Step(10);
        // The page reports that candidates 3 and 7 are shown as the pair.
        Step(10, p => p with { Shown = new(3, 7) });
        // After 600 ms the page answers with a reloaded page, and the steps that follow let both
        // units settle into Reading.
        Step(600);
        Step(10, p => p with { Shown = new(3, 7, Page: "reloaded") });
        Step(10);
        Step(200);
        Assert.Equal(ScreenStatus.Reading, reading.StateOf(1)?.Status);
        Assert.Equal(ScreenStatus.Reading, reading.StateOf(2)?.Status);

        // The pair stops loading and the fresh probe finds nothing of the MCDU's size.
        Step(10, p => p with { Shown = new(3, 7, Failed: true, Page: "reloaded") });
        Step(10);
        // The answer to the fresh probe, again matched by its id, lists no candidates.
        Step(10, p => p with { Probed = new(link.Probes, 207, []) });
        Step(10, p => p with { Shown = new(3, 7, Failed: true, Page: "again") });
        // Ten 100 ms steps, one second in all, must send no new probe while unit 1 reports
        // MirrorNoMcdu.
        var probes = link.Probes;
        for (var i = 0; i < 10; i++) Step(100);
        Assert.Equal(probes, link.Probes);
        Assert.Equal(ScreenStatus.MirrorNoMcdu, reading.StateOf(1)?.Status);
        // After a further five seconds exactly one new probe goes out, so the hold-off is longer
        // than one second and no more than about six.
        Step(5000);
        Step(10);
        Assert.Equal(probes + 1, link.Probes);
    }

    [Fact]
    public void Data_folder_moves_once_and_keeps_an_existing_new_folder()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var legacy = Path.Combine(root, "old");
        var current = Path.Combine(root, "new");
        // With no legacy folder there is nothing to move.
        Assert.Equal(DataFolderMigrationOutcome.NothingToMove, DataFolderMigration.Migrate(legacy, current).Outcome);
        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "settings.json"), "{}");
        // A legacy folder with a file in it is moved to the new path, file included.
        Assert.Equal(DataFolderMigrationOutcome.Moved, DataFolderMigration.Migrate(legacy, current).Outcome);
        Assert.True(File.Exists(Path.Combine(current, "settings.json")));
        // Recreating the old folder after the move causes no second move, because the new folder
        // already exists.
        Directory.CreateDirectory(legacy);
        Assert.Equal(DataFolderMigrationOutcome.AlreadyThere, DataFolderMigration.Migrate(legacy, current).Outcome);
    }

    [Fact]
    public void Settings_survive_a_save_fall_back_on_a_bad_file_and_upgrade_the_old_flag()
    {
        // The data folder under this path does not exist yet; saving and reloading still succeeds,
        // so the store creates it.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "data", "settings.json");
        var store = new SettingsStore(file);
        store.Save(store.Load() with { Port = 9000, PcKeyboardInput = true });
        Assert.Equal((9000, true), (store.Load().Port, store.Load().PcKeyboardInput));

        // Unreadable JSON makes Load fall back to the defaults instead of throwing.
        File.WriteAllText(file, "{ not json");
        Assert.Equal(new BridgeSettings().Port, store.Load().Port);
        // The older keepWindowInBackground flag, with no layer setting, is read as
        // AlwaysInBackground.
        File.WriteAllText(file, """{"keepWindowInBackground": true}""");
        Assert.Equal(WindowLayer.AlwaysInBackground, store.Load().LocalWindowLayer);
    }

    [Fact]
    public void File_logs_are_written_to_the_log_folder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The files are read only after the provider is disposed at the end of this block.
        using (var provider = new FileLoggerProvider(folder))
        {
            provider.CreateLogger("TouchMcdu.Bridge.Test").LogInformation("hello {Who}", "log");
            // Debug is below the level written to file, so this line must not appear.
            provider.CreateLogger("TouchMcdu.Bridge.Test").LogDebug("not written");
        }
        var text = string.Concat(Directory.GetFiles(folder).Select(File.ReadAllText));
        Assert.Contains("hello log", text);
        Assert.DoesNotContain("not written", text);
    }

    [Fact]
    public void Local_window_bar_hit_test_and_layer_rewrite()
    {
        // Scale 1.5 makes the bar 48 high, 32 at scale 1; the rows with y from 0 to 5 are the
        // resize strip, and y 6 already reaches the buttons.
        var bar = new WindowBar(440, 1.5, 6);
        Assert.Equal(48, bar.Height);
        // y 48 lies just below the bar, so the height is exclusive.
        Assert.Equal(new BarHit(BarZone.Off), bar.HitTest(100, 48));
        // Along the top strip, x 11 still belongs to the left corner and x 12 is the plain top
        // edge.
        Assert.Equal(new BarHit(BarZone.ResizeTopLeft), bar.HitTest(11, 2));
        Assert.Equal(new BarHit(BarZone.ResizeTop), bar.HitTest(12, 2));
        Assert.Equal(new BarHit(BarZone.ResizeTopRight), bar.HitTest(439, 5));
        Assert.Equal(new BarHit(BarZone.Button, BarButton.Close), bar.HitTest(439, 6));
        // x 440 − 5 × 69 = 95 is the left edge of Settings and 94 is caption, which fits five
        // buttons 69 wide (46 at scale 1) ending at the right edge.
        Assert.Equal(new BarHit(BarZone.Button, BarButton.Settings), bar.HitTest(440 - 5 * 69, 20));
        Assert.Equal(new BarHit(BarZone.Caption), bar.HitTest(440 - 5 * 69 - 1, 20));

        // An activation (HWND_TOP) is turned back under or over the other windows; a move that
        // already goes there, keeps the z-order, or belongs to a normal window passes.
        Assert.Equal(WindowLayers.Bottom, WindowLayers.Rewrite(WindowLayer.AlwaysInBackground, 0, 0));
        Assert.Equal(WindowLayers.TopMost, WindowLayers.Rewrite(WindowLayer.AlwaysInForeground, 0, 0));
        // Null means the window move is left unchanged.
        Assert.Null(WindowLayers.Rewrite(WindowLayer.AlwaysInBackground, 0, WindowLayers.Bottom));
        Assert.Null(WindowLayers.Rewrite(WindowLayer.AlwaysInForeground, WindowLayers.NoZOrder, 0));
        Assert.Null(WindowLayers.Rewrite(WindowLayer.None, 0, 0));
    }
}
