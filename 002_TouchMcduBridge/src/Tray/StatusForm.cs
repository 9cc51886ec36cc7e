/*
 * The status window the tray opens. Once a second it reads the bridge into a StatusSnapshot and
 * shows its rows, the aircraft, the profile and, when a plug-in offers the Mirror, the package
 * block in LabelValueRows. Below them: the address tablets open, with a QR code of it, buttons to
 * open the page in a browser or the local window, to install or remove the Mirror package (with
 * the block), to allow the port through the firewall, and the "Start with MSFS" switch. Closing it
 * only hides it; ForceClose ends it.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using TouchMcdu.Bridge.Core;
using TouchMcdu.Bridge.Core.Hosting;
using TouchMcdu.Bridge.Core.Mirror;
using TouchMcdu.Bridge.Core.Screen;
using TouchMcdu.Bridge.Core.Sim;
using TouchMcdu.Bridge.Core.Status;

namespace TouchMcdu.Bridge.Tray;

/// <summary>
/// Shown values come from the shared BridgeRuntime; every refresh goes through Read, which builds a
/// StatusSnapshot, and then Refresh, which turns it into rows and sets the package buttons.
/// </summary>
internal sealed class StatusForm : Form
{
    private readonly BridgeRuntime _runtime;
    private readonly LocalMcduWindow _localWindow;
    private readonly ILogger _log;
    /// <summary>
    /// Installs or removes the bundled Mirror package; its Status feeds the package rows, but only
    /// while a loaded plug-in offers the Mirror.
    /// </summary>
    private readonly MirrorPackageInstaller _package;
    private readonly StartWithMsfs _startWithMsfs;
    private readonly LabelValueRows _rows = new() { LabelColumn = "Aircraft" };
    private readonly Button _packageButton = new() { AutoSize = true };
    private readonly Button _removeButton = new() { AutoSize = true, Text = "Remove Mirror" };
    private readonly FlowLayoutPanel _packageButtons = new() { AutoSize = true, WrapContents = false };
    private readonly CheckBox _startBox = new() { AutoSize = true, Text = "Start with MSFS" };
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so its Tick handler can update controls
    /// directly; it keeps ticking while the window is hidden.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly string _url;
    /// <summary>
    /// Set only by ForceClose, so OnFormClosing lets that close through instead of turning it into
    /// a hide.
    /// </summary>
    private bool _closing;

    public StatusForm(BridgeRuntime runtime, Icon icon, LocalMcduWindow localWindow)
    {
        _runtime = runtime;
        _localWindow = localWindow;
        _log = runtime.Logs.CreateLogger("TouchMcdu.Bridge.Status");
        _package = new MirrorPackageInstaller(MirrorPackage.BundledDirectory(AppContext.BaseDirectory), MsfsCommunityFolder.DefaultUserCfgLocations(), _log);
        _startWithMsfs = new StartWithMsfs(StartWithMsfs.DefaultLocations(), _log);
        var lan = Network.LanAddresses().FirstOrDefault();
        _url = $"http://{lan ?? "localhost"}:{runtime.Port}/";

        Text = "TouchMCDU " + runtime.Version;
        Icon = icon;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Brand.Current.Bg;
        ForeColor = Brand.Current.Text;

        var link = new LinkLabel { AutoSize = true, Text = _url };
        link.LinkClicked += (_, _) => OpenInBrowser();
        var qr = new PictureBox { Image = Network.QrCode(_url), SizeMode = PictureBoxSizeMode.AutoSize };
        var browser = new Button { AutoSize = true, Text = "Open in browser" };
        browser.Click += (_, _) => OpenInBrowser();
        var local = new Button { AutoSize = true, Text = "Local window" };
        local.Click += (_, _) => _localWindow.Open(this);
        var firewall = new Button { AutoSize = true, Text = "Allow through firewall" };
        firewall.Click += (_, _) => AllowFirewall();
        // Both package actions pass whether MSFS is running, and Report shows the outcome and
        // re-reads the status so the rows and buttons change at once.
        _packageButton.Click += (_, _) => Report(_package.Install(_runtime.Port, Msfs.IsRunning()));
        _removeButton.Click += (_, _) => Report(_package.Remove(Msfs.IsRunning()));
        // The box takes the switch's current state before its handler is attached, so setting it
        // here does not call SetStartWithMsfs.
        _startBox.Checked = _startWithMsfs.IsOn;
        _startBox.CheckedChanged += (_, _) => SetStartWithMsfs(_startBox.Checked);

        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        buttons.Controls.AddRange([browser, local, firewall]);
        _packageButtons.Controls.AddRange([_packageButton, _removeButton]);
        var column = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(12),
        };
        column.Controls.AddRange([
            _rows,
            new Label { AutoSize = true, Text = "Open this on your tablet or phone:", ForeColor = Brand.Current.Muted },
            link, qr, buttons, _packageButtons, _startBox,
        ]);
        Controls.Add(column);

        // The tick refreshes once a second; the direct call after it fills the rows right away
        // instead of leaving them empty for the first second.
        _timer.Tick += (_, _) => Refresh(Read());
        _timer.Start();
        Refresh(Read());
    }

    /// <summary>Ends the window for good; a user's close only hides it.</summary>
    public void ForceClose()
    {
        _closing = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close by the user is turned into a hide; other reasons, such as a Windows
        // shutdown, and a close after ForceClose go on to end the form.
        if (!_closing && e.CloseReason == CloseReason.UserClosing)
        {
            // Cancelling keeps the form and its timer alive, so showing it again needs no rebuild.
            e.Cancel = true;
            Hide();
            return;
        }
        // The timer stops before the close completes, so no tick reads the runtime into a closing
        // form.
        _timer.Stop();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Reads the sim state, the aircraft and the profile the catalogue detects for it (none gives a
    /// null name), the Mirror's screen for units 1 and 2, the package status when the Mirror is
    /// offered (otherwise null) and the port, and lets StatusSnapshot.Take decide what each row
    /// says.
    /// </summary>
    private StatusSnapshot Read()
    {
        var sim = _runtime.Sim;
        var detected = _runtime.Catalog.Detect(sim.Aircraft);
        // Only the Mirror's screens count toward its row, one per unit.
        var screens = new[] { 1, 2 }
            .Select(unit => new ScreenShown(_runtime.Screens.Current(new ScreenRequest(unit, ScreenMethod.Mirror)).Status, true))
            .ToList();
        return StatusSnapshot.Take(new StatusInputs(
            sim.State, _runtime.FakeSim, sim.Aircraft, detected?.Profile.DisplayName,
            _runtime.Mirror.Current, MirrorPackage.IsOffered(_runtime.Catalog) ? _package.Status() : null, screens, _runtime.Port));
    }

    /// <summary>
    /// Rows come in a fixed order: one per stage coloured by its tone, then Aircraft, Profile and
    /// the hub's client count, then, with a package block, Installed, Bundled and an optional
    /// warning note under an empty label.
    /// </summary>
    private void Refresh(StatusSnapshot snapshot)
    {
        var rows = snapshot.Stages
            .Select(s => new LabelValue(s.Label, s.Text, ToneColor(s.Tone)))
            .Append(new LabelValue("Aircraft", snapshot.Aircraft, Brand.Current.Text))
            .Append(new LabelValue("Profile", snapshot.Profile, Brand.Current.Text))
            .Append(new LabelValue("Clients", _runtime.Hub.ClientCount.ToString(), Brand.Current.Text));
        if (snapshot.Package is { } package)
        {
            rows = rows
                .Append(new LabelValue("Installed", package.Installed, Brand.Current.Text))
                .Append(new LabelValue("Bundled", package.Current, Brand.Current.Text));
            if (package.Note is { } note) rows = rows.Append(new LabelValue("", note, Brand.Current.Warn));
            // The primary button's text is the package's Primary word followed by " Mirror", so it
            // follows whatever action the status offers.
            _packageButton.Text = package.Primary + " Mirror";
        }
        // Without a plug-in that reads the Mirror there is no package block, and no buttons for it.
        _packageButtons.Visible = snapshot.Package is not null;
        // With no package block both buttons are disabled as well as hidden.
        _packageButton.Enabled = snapshot.Package?.PrimaryEnabled ?? false;
        _removeButton.Enabled = snapshot.Package?.RemoveEnabled ?? false;
        _rows.SetRows(rows.ToList());
    }

    /// <summary>
    /// Any tone other than Good or Warn is drawn muted.
    /// </summary>
    private static Color ToneColor(StatusTone tone) => tone switch
    {
        StatusTone.Good => Brand.Current.Good,
        StatusTone.Warn => Brand.Current.Warn,
        _ => Brand.Current.Muted,
    };

    private void OpenInBrowser()
    {
        try
        {
            // UseShellExecute hands the URL to the default browser; the returned process may be
            // null and is disposed at once, which leaves the browser running. A missing handler
            // raises Win32Exception, which is only logged.
            Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            _log.LogWarning(ex, "Could not open {Url}", _url);
        }
    }

    private void AllowFirewall()
    {
        // The outcome is not checked; the message is shown whether the port was allowed or not.
        Firewall.TryAllowPort(_runtime.Port, out var message);
        MessageBox.Show(this, message, Text);
    }

    private void SetStartWithMsfs(bool on)
    {
        // A failure shows the problem; only a successful switch on also removes the
        // start-with-Windows entry.
        if (!_startWithMsfs.TrySet(on, Environment.ProcessPath, out var problem))
        {
            MessageBox.Show(this, problem, Text);
        }
        // Starting with MSFS takes over from the start-with-Windows entry of earlier releases.
        else if (on)
        {
            StartWithWindows.Remove();
        }
        // Puts the box back in line with the switch's real state, which after a failure differs
        // from what the user clicked.
        _startBox.Checked = _startWithMsfs.IsOn;
    }

    private void Report(MirrorPackageResult result)
    {
        // The icon follows the result: information on success, a warning otherwise.
        MessageBox.Show(this, result.Message, Text, MessageBoxButtons.OK, result.Succeeded ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        Refresh(Read());
    }
}
