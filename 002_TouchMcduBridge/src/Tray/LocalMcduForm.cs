/*
 * The on-PC MCDU window: WebView2 showing the bridge's own page at http://localhost:{port}/. It is
 * borderless and draws its own WindowBar across the top; WM_NCHITTEST answers from the bar's
 * HitTest and from resize bands on the other edges. Its layer sets TopMost and WindowLayers keeps it
 * on every move; its bounds are restored and saved when the user asked the window to remember its
 * position; the page gets the window's options and sends its preference messages to the owning
 * LocalMcduWindow.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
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
    private BarButton? _hot;
    private bool _fullscreen;
    private FormWindowState _stateBeforeFullscreen;
    private Rectangle _boundsBeforeFullscreen;

    private const int LogicalResizeBand = 6;
    private const int WmNcHitTest = 0x0084, WmWindowPosChanging = 0x0046;
    private const int HtClient = 1, HtCaption = 2, HtLeft = 10, HtRight = 11, HtTop = 12, HtTopLeft = 13,
        HtTopRight = 14, HtBottom = 15, HtBottomLeft = 16, HtBottomRight = 17;

    public LocalMcduForm(int port, Icon icon, SettingsStore settings, ILogger log, LocalMcduWindow owner)
    {
        _settings = settings;
        _log = log;
        _owner = owner;
        Text = "TouchMCDU";
        Icon = icon;
        FormBorderStyle = FormBorderStyle.None;
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Brand.Current.Bg;
        ForeColor = Brand.Current.Text;
        MinimumSize = new Size(WindowPlacement.MinimumSize, WindowPlacement.MinimumSize);
        Size = new Size(WindowPlacement.DefaultWidth, WindowPlacement.DefaultHeight);
        var options = owner.Options;
        var saved = settings.Load().LocalWindowBounds;
        var areas = Screen.AllScreens.Select(s => new ScreenArea(s.WorkingArea.X, s.WorkingArea.Y, s.WorkingArea.Width, s.WorkingArea.Height)).ToList();
        if (WindowPlacement.Restore(saved, options.RememberPosition, areas) is { } bounds)
        {
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            if (bounds.Maximized) Maximize();
        }
        Controls.Add(_web);
        _web.KeyDown += (_, e) =>
        {
            // The bar is hidden in fullscreen: F11, or Escape where WebView2 hands it on, brings it back.
            if (_fullscreen && e.KeyCode is Keys.F11 or Keys.Escape) BeginInvoke(ToggleFullscreen);
        };
        LayoutBar();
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
            _web.CoreWebView2.NavigationCompleted += (_, _) => PostOptions(open: false);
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

    /// <summary>Hands the page the window's options; open shows its window-settings panel.</summary>
    private void PostOptions(bool open) => _web.CoreWebView2?.PostWebMessageAsJson(
        JsonSerializer.Serialize(new { t = "options", open, options = _owner.Options }, JsonSerializerOptions.Web));

    /// <summary>The title bar at the window's width, scaled for its monitor.</summary>
    private WindowBar Bar => new(ClientSize.Width, DeviceDpi / 96.0, (int)Math.Round(LogicalResizeBand * DeviceDpi / 96.0));

    /// <summary>Keeps the page below the bar and clear of the resize bands.</summary>
    private void LayoutBar()
    {
        var bar = Bar;
        var band = WindowState == FormWindowState.Normal && !_fullscreen ? bar.ResizeBand : 0;
        Padding = _fullscreen ? Padding.Empty : new Padding(band, bar.Height, band, band);
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutBar();
    }

    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        LayoutBar();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_fullscreen) return;
        var p = Brand.Current;
        var bar = Bar;
        using (var strip = new SolidBrush(p.Strip)) e.Graphics.FillRectangle(strip, 0, 0, bar.Width, bar.Height);
        e.Graphics.DrawIcon(Icon!, bar.Icon);
        TextRenderer.DrawText(e.Graphics, Text, Font, bar.Title, p.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        foreach (var button in WindowBar.Buttons)
        {
            var r = bar.Bounds(button);
            var hot = button == _hot;
            var close = button == BarButton.Close;
            if (hot)
            {
                using var fill = new SolidBrush(p.UseSystemColors ? p.Accent : close ? p.Bad : Brand.Mix(p.Strip, p.Accent, 0.35f));
                e.Graphics.FillRectangle(fill, r);
            }
            var glyph = !hot ? p.Text : p.UseSystemColors ? p.OnAccent : close ? p.Bg : p.Text;
            TextRenderer.DrawText(e.Graphics, Glyph(button), Brand.Icons, r, glyph,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
    }

    /// <summary>Segoe MDL2 Assets glyphs.</summary>
    private string Glyph(BarButton button) => button switch
    {
        BarButton.Settings => "\uE713",
        BarButton.Fullscreen => "\uE740",
        BarButton.Minimize => "\uE921",
        BarButton.Maximize => WindowState == FormWindowState.Maximized ? "\uE923" : "\uE922",
        _ => "\uE8BB",
    };

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        SetHot(Bar.HitTest(e.X, e.Y).Button);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        SetHot(null);
    }

    private void SetHot(BarButton? button)
    {
        if (_hot == button) return;
        _hot = button;
        Invalidate(new Rectangle(0, 0, ClientSize.Width, Bar.Height));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left && !_fullscreen && Bar.HitTest(e.X, e.Y).Button is { } button) Press(button);
    }

    private void Press(BarButton button)
    {
        switch (button)
        {
            case BarButton.Settings: PostOptions(open: true); break;
            case BarButton.Fullscreen: ToggleFullscreen(); break;
            case BarButton.Minimize: WindowState = FormWindowState.Minimized; break;
            case BarButton.Maximize when WindowState == FormWindowState.Maximized: WindowState = FormWindowState.Normal; break;
            case BarButton.Maximize: Maximize(); break;
            case BarButton.Close: Close(); break;
        }
    }

    /// <summary>A borderless window maximizes over the taskbar unless it is held to the working area,
    /// which Windows takes relative to the monitor.</summary>
    private void Maximize()
    {
        var screen = Screen.FromRectangle(Bounds);
        var work = screen.WorkingArea;
        MaximizedBounds = new Rectangle(work.X - screen.Bounds.X, work.Y - screen.Bounds.Y, work.Width, work.Height);
        WindowState = FormWindowState.Maximized;
    }

    /// <summary>Fills the monitor without the bar, and back to the window it was.</summary>
    private void ToggleFullscreen()
    {
        _fullscreen = !_fullscreen;
        if (_fullscreen)
        {
            _stateBeforeFullscreen = WindowState;
            WindowState = FormWindowState.Normal;
            _boundsBeforeFullscreen = Bounds;
            Bounds = Screen.FromControl(this).Bounds;
        }
        else
        {
            Bounds = _boundsBeforeFullscreen;
            if (_stateBeforeFullscreen == FormWindowState.Maximized) Maximize();
        }
        LayoutBar();
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmNcHitTest && !_fullscreen)
        {
            var lParam = (long)m.LParam;
            m.Result = HitCode(PointToClient(new Point((short)lParam, (short)(lParam >> 16))));
            return;
        }
        if (m.Msg == WmWindowPosChanging && m.LParam != 0)
        {
            var pos = Marshal.PtrToStructure<WindowPos>(m.LParam);
            if (WindowLayers.Rewrite(_layer, pos.Flags, pos.InsertAfter) is { } insertAfter)
            {
                pos.InsertAfter = insertAfter;
                Marshal.StructureToPtr(pos, m.LParam, false);
            }
        }
        base.WndProc(ref m);
    }

    /// <summary>The bar's zones, then the left, right and bottom resize bands while the window is
    /// neither maximized nor minimized.</summary>
    private nint HitCode(Point p)
    {
        var bar = Bar;
        var hit = bar.HitTest(p.X, p.Y);
        var sizable = WindowState == FormWindowState.Normal;
        var left = sizable && p.X < bar.ResizeBand;
        var right = sizable && p.X >= ClientSize.Width - bar.ResizeBand;
        var bottom = sizable && p.Y >= ClientSize.Height - bar.ResizeBand;
        return hit.Zone switch
        {
            BarZone.ResizeTop when sizable => HtTop,
            BarZone.ResizeTopLeft when sizable => HtTopLeft,
            BarZone.ResizeTopRight when sizable => HtTopRight,
            BarZone.Button => HtClient,
            _ when bottom => left ? HtBottomLeft : right ? HtBottomRight : HtBottom,
            _ when left => HtLeft,
            _ when right => HtRight,
            BarZone.Off => HtClient,
            _ => HtCaption,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowPos
    {
        public nint Hwnd;
        public nint InsertAfter;
        public int X, Y, Cx, Cy;
        public uint Flags;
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
            var r = _fullscreen ? _boundsBeforeFullscreen : WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            var maximized = (_fullscreen ? _stateBeforeFullscreen : WindowState) == FormWindowState.Maximized;
            try
            {
                _settings.Save(_settings.Load() with { LocalWindowBounds = new WindowBounds(r.X, r.Y, r.Width, r.Height, maximized) });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning(ex, "Could not save the MCDU window's position");
            }
        }
        base.OnFormClosing(e);
    }
}
