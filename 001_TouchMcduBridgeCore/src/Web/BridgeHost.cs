using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TouchMcdu.Bridge.Core.Export;
using TouchMcdu.Bridge.Core.Mirror;
using TouchMcdu.Bridge.Core.Plugins;
using TouchMcdu.Bridge.Core.Routing;
using TouchMcdu.Bridge.Core.Screen;
using TouchMcdu.Bridge.Core.Sim;

namespace TouchMcdu.Bridge.Core.Web;

/// <summary>
/// Builds and configures the Kestrel web application: static profile content, the WebSocket protocol endpoint, the Mirror endpoint
/// and the small HTTP API. The <paramref name="registerSim"/> callback lets the application shell choose the simulator link(s).
/// </summary>
public static class BridgeHost
{
    public static WebApplication Build(BridgeOptions options, BridgeInfo info, PluginCatalog catalog, Action<IServiceCollection> registerSim, Action<WebApplicationBuilder>? customize = null)
    {
        string? webRoot = options.WebRoot is { } w && Directory.Exists(w) ? Path.GetFullPath(w) : null;
        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory, WebRootPath = webRoot });

        builder.WebHost.UseUrls($"http://0.0.0.0:{options.Port}");

        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(info);
        builder.Services.AddSingleton(catalog);
        builder.Services.AddSingleton<KeyRouter>();
        builder.Services.AddSingleton<CockpitLightingMonitor>();
        builder.Services.AddSingleton<AnnunciatorMonitor>();
        builder.Services.AddSingleton<MirrorLink>();
        builder.Services.AddSingleton<IMirrorLink>(sp => sp.GetRequiredService<MirrorLink>());
        builder.Services.AddSingleton<MirrorScreenMonitor>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MirrorScreenMonitor>());
        builder.Services.AddSingleton<IMirrorScreenMonitor>(sp => sp.GetRequiredService<MirrorScreenMonitor>());
        builder.Services.AddSingleton<ExportScreenMonitor>();
        builder.Services.AddSingleton<ScreenMonitor>();
        builder.Services.AddSingleton<ClientHub>();
        builder.Services.AddHttpClient("glassout", client => client.Timeout = TimeSpan.FromSeconds(3));
        registerSim(builder.Services);
        builder.Services.TryAddSingleton<IMirrorWindow, NoMirrorWindow>();
        builder.Services.TryAddSingleton<IMirrorPackageCheck>(_ => new CommunityFolderPackageCheck(MsfsCommunityFolder.DefaultUserCfgLocations()));

        customize?.Invoke(builder);

        WebApplication app = builder.Build();

        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });

        if (webRoot is not null)
        {
            app.UseDefaultFiles();
            app.UseStaticFiles(new StaticFileOptions
            {
                // HTML pages are always revalidated; everything else may be cached for a week.
                OnPrepareResponse = ctx => ctx.Context.Response.Headers.CacheControl = ctx.File.Name.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? "no-cache" : "public, max-age=604800"
            });
        }

        // Dev-only: mount a reference build at /dev/reference for visual comparison, separate from the shipped user profile.
        if (options.DevReferenceDirectory is { } devRef && Directory.Exists(devRef))
        {
            app.UseStaticFiles(new StaticFileOptions
            {
                RequestPath = "/dev/reference",
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(devRef))
            });
        }

        MapEndpoints(app);
        return app;
    }

    private static void MapEndpoints(WebApplication app)
    {
        app.Map("/ws", async (HttpContext ctx, ClientHub hub, IHostApplicationLifetime lifetime) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            // Only pages served from this host, or clients that send no Origin, may connect.
            if (!IsSameOrigin(ctx.Request))
            {
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            using WebSocket socket = await ctx.WebSockets.AcceptWebSocketAsync();
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, lifetime.ApplicationStopping);
            await hub.RunAsync(socket, ctx.Connection.RemoteIpAddress, stop.Token);
        });

        // The Mirror renderer only. Both the loopback guard and the origin check have to pass — the first names the computer,
        // the second names who asked.
        app.Map("/mirror", async (HttpContext ctx, MirrorLink mirror, IHostApplicationLifetime lifetime, ILoggerFactory logs) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            if (!IsFromThisPc(ctx.Connection.RemoteIpAddress) || !IsSimOrigin(ctx.Request))
            {
                logs.CreateLogger("TouchMcdu.Mirror").LogInformation("Refused a Mirror connection from {Remote} with origin {Origin}", ctx.Connection.RemoteIpAddress, ctx.Request.Headers.Origin.ToString());
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            using WebSocket socket = await ctx.WebSockets.AcceptWebSocketAsync();
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, lifetime.ApplicationStopping);

            string origin = ctx.Request.Headers.Origin.ToString();
            await mirror.RunAsync(socket, (ctx.Connection.RemoteIpAddress?.ToString() ?? "in-process") + ", origin " + (origin.Length > 0 ? origin : "none"), stop.Token);
        });

        app.MapGet("/api/status", (ClientHub hub) => Results.Json(hub.CurrentState(), Protocol.Json));

        app.MapGet("/api/profiles", (PluginCatalog catalog) => Results.Json(catalog.Profiles.Select(ProfileSummary.From), Protocol.Json));

        app.MapGet("/api/profiles/{id}", (string id, PluginCatalog catalog) =>
            catalog.Find(id) is { } entry ? Results.Json(ProfileDetail.From(entry), Protocol.Json) : Results.NotFound());

        app.MapGet("/api/profiles/{id}/bezel.svg", (string id, PluginCatalog catalog) =>
            catalog.Find(id) is { } entry ? Results.Text(entry.Profile.Bezel.Svg, "image/svg+xml") : Results.NotFound());

        // Lists the panels of a GlassOut host (host or host:port; defaults to this PC).
        app.MapGet("/api/glassout/panels", async (string? host, HttpContext ctx, IHttpClientFactory http, ILoggerFactory logs, CancellationToken ct) =>
        {
            string target = string.IsNullOrWhiteSpace(host) ? $"localhost:{GlassOut.DefaultPort}" : host;
            if (!GlassOut.TryNormalizeHost(target, out string normalized))
                return Results.BadRequest(new { error = "Invalid GlassOut host. Use host or host:port." });

            try
            {
                IReadOnlyList<GlassOutPanel> panels = await GlassOut.GetPanelsAsync(http.CreateClient("glassout"), normalized, ct);
                return Results.Json(new { host = normalized, panels }, Protocol.Json);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                logs.CreateLogger("GlassOut").LogInformation("GlassOut at {Host} not reachable: {Message}", normalized, ex.Message);
                return Results.Json(new { host = normalized, error = "GlassOut not reachable at " + normalized + "." }, Protocol.Json, statusCode: StatusCodes.Status502BadGateway);
            }
        });
    }

    /// <summary>True for a connection coming from the PC the bridge runs on: a loopback address (also when IPv4-mapped to IPv6),
    /// or no remote address at all (an in-process connection).</summary>
    internal static bool IsFromThisPc(IPAddress? remote)
    {
        IPAddress? address = Unmapped(remote);
        return address is null || IPAddress.IsLoopback(address);
    }

    internal static IPAddress? Unmapped(IPAddress? address) => address is { IsIPv4MappedToIPv6: true } ? address.MapToIPv4() : address;

    /// <summary>
    /// True when the request carries no Origin, or one that is not an http(s) web page, so it can plausibly be the simulator's
    /// own client rather than an ordinary browser page.
    /// </summary>
    internal static bool IsSimOrigin(HttpRequest request)
    {
        string origin = request.Headers.Origin.ToString();
        return origin.Length == 0 || !Uri.TryCreate(origin, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps);
    }

    /// <summary>True for a connection from a page on this very host, or from a non-browser client that sends no Origin at all.
    /// `Authority` is compared rather than the bare host, so host and port must both match.</summary>
    internal static bool IsSameOrigin(HttpRequest request)
    {
        string origin = request.Headers.Origin.ToString();
        return origin.Length == 0 || Uri.TryCreate(origin, UriKind.Absolute, out Uri? uri) && string.Equals(uri.Authority, request.Host.Value, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>One connected client as the status page shows it, `Local` (this PC's loopback address) or `Remote · &lt;address&gt;`.</summary>
public sealed record ConnectedClient(string Address, bool Local)
{
    internal static ConnectedClient From(IPAddress? remote) => new(BridgeHost.Unmapped(remote)?.ToString() ?? "in-process", BridgeHost.IsFromThisPc(remote));

    public string Label => Local ? "Local" : "Remote · " + Address;
}
