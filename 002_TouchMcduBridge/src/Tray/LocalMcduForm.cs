/*
 * The on-PC MCDU window: WebView2 showing the bridge's own page at http://localhost:{port}/. Its
 * layer sets TopMost or keeps it under other windows; its bounds are restored and saved when the
 * user asked the window to remember its position; preference messages from the page go to the
 * owning LocalMcduWindow.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TouchMcdu.Bridge.Core.Hosting;
using TouchMcdu.Bridge.Core.LocalWindow;

namespace TouchMcdu.Bridge.Tray;

internal sealed class LocalMcduForm : Form
{
    private readonly SettingsStore _settings;
    private readonly ILogger _log;
    private readonly LocalMcduWindow _owner;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private WindowLayer _layer;

    public LocalMcduForm(int port, Icon icon, SettingsStore settings, ILogger log, LocalMcduWindow owner)
    {
        _settings = settings;
        _log = log;
        _owner = owner;
        Text = "TouchMCDU";
        Icon = icon;
        MinimumSize = new Size(WindowPlacement.MinimumSize, WindowPlacement.MinimumSize);
        Size = new Size(WindowPlacement.DefaultWidth, WindowPlacement.DefaultHeight);
        var options = owner.Options;
        var saved = settings.Load().LocalWindowBounds;
        var areas = Screen.AllScreens.Select(s => new ScreenArea(s.WorkingArea.X, s.WorkingArea.Y, s.WorkingArea.Width, s.WorkingArea.Height)).ToList();
        if (WindowPlacement.Restore(saved, options.RememberPosition, areas) is { } bounds)
        {
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            if (bounds.Maximized) WindowState = FormWindowState.Maximized;
        }
        Controls.Add(_web);
        SetLayer(options.Layer);
        _ = StartAsync(new Uri($"http://localhost:{port}/"));
    }

    private async Task StartAsync(Uri page)
    {
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: AppPaths.WebViewDirectory);
            await _web.EnsureCoreWebView2Async(environment);
            _web.CoreWebView2.WebMessageReceived += OnWebMessage;
            _web.CoreWebView2.Navigate(page.ToString());
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or InvalidOperationException or COMException)
        {
            _log.LogWarning(ex, "The MCDU window couldn't start WebView2");
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (PageRequest.Parse(e.WebMessageAsJson) is { } request) _owner.Change(request);
    }

    /// <summary>Above every window, under them, or a regular window.</summary>
    public void SetLayer(WindowLayer layer)
    {
        _layer = layer;
        TopMost = layer == WindowLayer.AlwaysInForeground;
        if (layer == WindowLayer.AlwaysInBackground) SendToBack();
    }

    /// <summary>Brings the window back where it was left.</summary>
    public void ShowAgain()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        if (_layer != WindowLayer.AlwaysInBackground) Activate();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_owner.Options.RememberPosition)
        {
            var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            try
            {
                _settings.Save(_settings.Load() with { LocalWindowBounds = new WindowBounds(r.X, r.Y, r.Width, r.Height, WindowState == FormWindowState.Maximized) });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning(ex, "Could not save the MCDU window's position");
            }
        }
        base.OnFormClosing(e);
    }
}
