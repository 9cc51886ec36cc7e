/*
 * Runs the tray for the life of the message loop. It builds the keyboard capture and the local
 * window from saved settings, then the tray menu, then a one-second timer that refreshes the
 * tooltip from sim state, the detected aircraft and the client count. The constructor also writes
 * a settings file on first run. It then shows either a balloon with the primary address or the
 * status window, and opens the panel window if asked. The Exit item and CloseRequests both end in
 * ExitThread, whose override tears down the windows before the keyboard capture and icons they
 * use.
 */
using TouchMcdu.Bridge.Core.Hosting;
using TouchMcdu.Bridge.Core.Plugins;
using TouchMcdu.Bridge.Core.Sim;
using TouchMcdu.Bridge.Input;

namespace TouchMcdu.Bridge.Tray;

/// <summary>The bridge's tray icon. There is deliberately no console window.</summary>
internal sealed class TrayContext : ApplicationContext
{
    private readonly BridgeRuntime _runtime;
    private readonly Icon _icon;
    private readonly Icon _trayIcon;
    private readonly NotifyIcon _tray;
    /// <summary>
    /// A Forms timer ticks on the UI thread, so UpdateTooltip can set the NotifyIcon text directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly LocalMcduWindow _localWindow;
    private readonly KeyboardCapture _keyboard;
    private readonly CloseRequests _closeRequests;
    private StatusForm? _status;

    public TrayContext(BridgeRuntime runtime, bool startInTray, bool openWindow)
    {
        _runtime = runtime;
        _icon = AppIcon.Load();
        _trayIcon = AppIcon.ForTray(_icon);
        var settings = runtime.Settings.Load();

        _keyboard = new KeyboardCapture(runtime.Router, runtime.Sim, runtime.Logs.CreateLogger("TouchMcdu.Bridge.Keyboard"), settings.PcKeyboardInput);
        // The keyboard capture is built first because the local window switches it on and off
        // through Change.
        _localWindow = new LocalMcduWindow(runtime, _icon, settings.LocalWindowLayer, _keyboard);

        var menu = new ContextMenuStrip { Renderer = new BrandMenuRenderer() };

        var open = new ToolStripMenuItem("Status window", null, (_, _) => ShowStatus());
        open.Font = new Font(menu.Font, FontStyle.Bold);
        menu.Items.Add(open);
        menu.Items.Add("Local client", null, (_, _) => _localWindow.Open());

        menu.Items.Add(new ToolStripSeparator());

        menu.Items.AddRange(
        [
            new ToolStripMenuItem("Exit", null, (_, _) => ExitThread()),
        ]);

        _tray = new NotifyIcon
        {
            Icon = _trayIcon,
            ContextMenuStrip = menu,
            Visible = true,
            Text = "TouchMCDU",
        };
        _tray.DoubleClick += (_, _) => ShowStatus();

        _closeRequests = new CloseRequests(runtime.Logs.CreateLogger("TouchMcdu.Bridge"), ExitThread);

        _timer.Tick += (_, _) => UpdateTooltip();
        _timer.Start();
        // Called once now so the tooltip is right before the first tick a second later.
        UpdateTooltip();

        // First run: save the settings file so there is something concrete to open and edit.
        if (!File.Exists(AppPaths.SettingsFile))
        {
            // Saving whatever Load returns writes the file to disk.
            runtime.Settings.Save(runtime.Settings.Load());
        }

        if (startInTray)
        {
            _tray.ShowBalloonTip(4000, "TouchMCDU is running", $"Open {PrimaryUrl()} on your tablet or phone.", ToolTipIcon.Info);
        }
        else
        {
            ShowStatus();
        }

        // Launched with the request to open the MCDU window as well.
        if (openWindow)
        {
            _localWindow.Open();
        }
    }

    private string PrimaryUrl()
    {
        var lan = Network.LanAddresses().FirstOrDefault();
        // With no LAN address, the URL names localhost, which only this PC can reach.
        return lan is null ? $"http://localhost:{_runtime.Port}/" : $"http://{lan}:{_runtime.Port}/";
    }

    private void ShowStatus()
    {
        // Created once and reused. Show brings back a hidden form, and a minimized one is restored
        // before it is activated.
        _status ??= new StatusForm(_runtime, _icon, _localWindow);
        _status.Show();
        if (_status.WindowState == FormWindowState.Minimized)
        {
            _status.WindowState = FormWindowState.Normal;
        }
        _status.Activate();
    }

    private void UpdateTooltip()
    {
        var sim = _runtime.Sim;
        var status = sim.State == SimConnectionState.Connected
            ? "MSFS connected"
            : "Waiting for MSFS";
        var detected = _runtime.Catalog.Detect(sim.Aircraft);
        if (detected is not null)
        {
            status += " · " + detected.Profile.DisplayName;
        }
        var clients = _runtime.Hub.ClientCount;
        if (clients > 0)
        {
            // One client gives "1 MCDU" and three give "3 MCDUs".
            status += $" · {clients} MCDU{(clients == 1 ? "" : "s")}";
        }
        // NotifyIcon.Text is limited to 127 characters.
        var text = "TouchMCDU — " + status;
        // Longer text is cut at 127 characters rather than risk the setter rejecting it.
        _tray.Text = text.Length > 127 ? text[..127] : text;
    }

    protected override void ExitThreadCore()
    {
        // Destroying this handle first stops further close requests from calling ExitThread while
        // teardown runs.
        _closeRequests.DestroyHandle();
        _timer.Stop();
        _timer.Dispose();
        // Hiding before Dispose removes the icon from the notification area at once.
        _tray.Visible = false;
        _tray.Dispose();
        _status?.ForceClose();
        _status?.Dispose();
        _localWindow.Dispose();
        _keyboard.Dispose();
        // Icons go last, after the tray and every window that drew them.
        _trayIcon.Dispose();
        _icon.Dispose();
        base.ExitThreadCore();
    }
}
