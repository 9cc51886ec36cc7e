/*
 * Turns start-up arguments into a CommandLine record and describes the assembled bridge as a
 * BridgeRuntime record. Parse scans the arguments once, from left to right, and a switch that
 * takes a value consumes the argument after it. BridgeRuntime keeps the web application together
 * with the port, version, settings and fake-sim flag. Its accessors fetch services from the
 * application's container.
 */
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TouchMcdu.Bridge.Core;
using TouchMcdu.Bridge.Core.Hosting;
using TouchMcdu.Bridge.Core.Mirror;
using TouchMcdu.Bridge.Core.Plugins;
using TouchMcdu.Bridge.Core.Routing;
using TouchMcdu.Bridge.Core.Screen;
using TouchMcdu.Bridge.Core.Sim;
using TouchMcdu.Bridge.Core.Licensing;
using TouchMcdu.Bridge.Core.Web;
using TouchMcdu.Bridge.Mirror;
using TouchMcdu.Bridge.Sim;
#if TRAY
using TouchMcdu.Bridge.Tray;
#endif

namespace TouchMcdu.Bridge;

/// <summary>Command-line switches.</summary>
internal sealed record CommandLine(int? Port = null, bool FakeSim = false,
    string? FakeAircraft = null, string? DevReferenceDirectory = null,
    bool OpenWindow = false, bool StartInTray = false)
{
    public static CommandLine Parse(string[] args)
    {
        // Every switch starts unset, so any switch that is absent keeps its default in the
        // returned record.
        int? port = null;
        var fake = false; var open = false; var tray = false;
        string? aircraft = null, reference = null;
        for (var i = 0; i < args.Length; i++)
        {
            // Advances the shared loop index when it returns a value, so the for loop skips the
            // consumed argument; at the end of the list it returns null and consumes nothing.
            string? Next() => i + 1 < args.Length ? args[++i] : null;
            // Matching ignores case, and unrecognised arguments are skipped without error.
            switch (args[i].ToLowerInvariant())
            {
                case "--port":
                    // The value is consumed even when it is rejected: '--port 0' or '--port abc'
                    // leaves port null, while '--port 8080' sets 8080.
                    if (int.TryParse(Next(), out var p) && p is > 0 and < 65536) port = p;
                    break;
                case "--fake-sim": fake = true; break;
                // Fake mode is set even when no name follows, and the aircraft is then left null.
                case "--fake-aircraft": aircraft = Next(); fake = true; break;  // implies --fake-sim
                case "--dev-reference": reference = Next(); break;
                case "--open": open = true; break;
                case "--tray": tray = true; break;
            }
        }
        return new CommandLine(port, fake, aircraft, reference, open, tray);
    }
}

/// <summary>
/// The assembled bridge: the web application and its settings, with accessors for the
/// services resolved from it.
/// </summary>
internal sealed record BridgeRuntime(
    WebApplication App, int Port, string Version, SettingsStore Settings, bool FakeSim)
{
    /// <summary>
    /// Each accessor asks the container on every read; GetRequiredService throws if the type was
    /// never registered.
    /// </summary>
    public ClientHub Hub => App.Services.GetRequiredService<ClientHub>();
    public PluginCatalog Catalog => App.Services.GetRequiredService<PluginCatalog>();
    public ISimConnection Sim => App.Services.GetRequiredService<ISimConnection>();
    public KeyRouter Router => App.Services.GetRequiredService<KeyRouter>();
    public ScreenMonitor Screens => App.Services.GetRequiredService<ScreenMonitor>();
    public MirrorLink Mirror => App.Services.GetRequiredService<MirrorLink>();
    public ILoggerFactory Logs => App.Services.GetRequiredService<ILoggerFactory>();
}

/// <summary>The start: settings, logs and plug-ins, then the web host on the chosen simulator link.</summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var line = CommandLine.Parse(args);
        var migration = DataFolderMigration.Migrate(AppPaths.LegacyDataDirectory, AppPaths.DataDirectory);
        var settings = new SettingsStore(AppPaths.SettingsFile);
        var port = line.Port ?? settings.Load().Port;
        var fileLogs = new FileLoggerProvider(AppPaths.LogDirectory);
        using var startLogs = LoggerFactory.Create(b => b.AddProvider(fileLogs).AddConsole());
        var log = startLogs.CreateLogger("TouchMcdu.Bridge");
        log.LogInformation("Data folder: {Outcome} {Error}", migration.Outcome, migration.Error);

        // The licence check stays in force: a plug-in that isn't free loads disabled.
        var catalog = PluginCatalog.LoadAsync(
            [Path.Combine(AppContext.BaseDirectory, "plugins"), AppPaths.UserPluginDirectory],
            [], new FreeOnlyLicenseProvider(), new PluginHost(log), log).GetAwaiter().GetResult();

        var version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        var options = new BridgeOptions(port, Path.Combine(AppContext.BaseDirectory, "wwwroot"), line.DevReferenceDirectory);
        var app = BridgeHost.Build(options, new BridgeInfo(version), catalog, services =>
        {
            if (line.FakeSim)
            {
                services.AddSingleton<FakeSimConnection>();
                services.AddSingleton<ISimConnection>(sp =>
                {
                    var fake = sp.GetRequiredService<FakeSimConnection>();
                    fake.SetState(SimConnectionState.Connected);
                    if (line.FakeAircraft is { } title) fake.SetAircraft(new AircraftInfo("", title));
                    fake.StartFlight();
                    return fake;
                });
            }
            else
            {
                services.AddSingleton<SimConnectService>();
                services.AddHostedService(sp => sp.GetRequiredService<SimConnectService>());
                services.AddSingleton<ISimConnection>(sp => sp.GetRequiredService<SimConnectService>());
            }

            // The Mirror is read from its window on Windows; elsewhere the host's NoMirrorWindow stays.
            if (OperatingSystem.IsWindows()) services.AddSingleton<IMirrorWindow, Win32MirrorWindow>();
        }, builder => builder.Logging.AddProvider(fileLogs));

        var runtime = new BridgeRuntime(app, port, version, settings, line.FakeSim);
#if TRAY
        app.Start();
        Application.EnableVisualStyles();
        Application.Run(new TrayContext(runtime, line.StartInTray, line.OpenWindow || settings.Load().OpenWindowOnStart));
        app.StopAsync().GetAwaiter().GetResult();
#else
        log.LogInformation("TouchMCDU {Version} on http://localhost:{Port}/ ({Sim})", runtime.Version, runtime.Port, runtime.FakeSim ? "fake sim" : "SimConnect");
        app.Run();
#endif
    }
}
