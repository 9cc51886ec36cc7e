/*
 * Keeps at most one on-PC panel window alive and routes preference changes from it into both the
 * live window and the saved settings. Open reuses a window that is not disposed; otherwise it
 * checks that WebView2 is present before building a LocalMcduForm, which gets this object back so
 * it can read Options and call Change. Change reloads the settings and applies the matching
 * request to the live state (the layer or the keyboard capture). It then saves, and a file error
 * is logged rather than thrown. The FormClosed handler clears the field only for the form that
 * owns it, then disposes that form.
 */
using Microsoft.Extensions.Logging;
using TouchMcdu.Bridge.Core.Hosting;
using TouchMcdu.Bridge.Core.LocalWindow;
using TouchMcdu.Bridge.Input;
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Tray;

/// <summary>
/// The on-PC MCDU window. The same content page as tablets and phones, hostable in one of two layers:
/// above every window, or as a regular window in the z-order.
/// </summary>
internal sealed class LocalMcduWindow(BridgeRuntime runtime, Icon icon, WindowLayer layer, KeyboardCapture keyboard) : IDisposable
{
    /// <summary>The window's saved preferences, for anything seeding the host's first state.</summary>
    public HostOptions Options => new(_layer, runtime.Settings.Load().RememberWindowPosition, keyboard.Enabled);

    /// <summary>Applies a preference immediately and remembers it for next time.</summary>
    public void Change(PageRequest request)
    {
        // Settings are reloaded on each change, so the save starts from the stored values and
        // replaces only the field the request names.
        var settings = runtime.Settings.Load();
        switch (request)
        {
            case LayerRequest layerRequest:
                _layer = layerRequest.Layer;
                _form?.SetLayer(layerRequest.Layer);
                settings = settings with { LocalWindowLayer = layerRequest.Layer };
                break;
            case RememberPositionRequest remember:
                settings = settings with { RememberWindowPosition = remember.On };
                break;
            case PcKeyboardRequest pcKeyboard:
                keyboard.Enabled = pcKeyboard.On;
                settings = settings with { PcKeyboardInput = pcKeyboard.On };
                break;
            // Unknown request types change nothing and skip the save entirely.
            default:
                return;
        }
        try
        {
            runtime.Settings.Save(settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // After a failed save, a layer or keyboard change already applied stays in effect for
            // this session. A remember-position change is lost, because Options reads it back from
            // the stored settings.
            _log.LogWarning(ex, "Could not save the MCDU window's settings");
        }
    }

    private readonly ILogger _log = runtime.Logs.CreateLogger("TouchMcdu.Bridge.LocalWindow");

    // Only one copy of the window is open at a time.
    private LocalMcduForm? _form;
    private WindowLayer _layer = layer;

    public void Open(IWin32Window? owner = null)
    {
        var existing = _form;
        if (existing is { IsDisposed: false })
        {
            // A second menu click or launch must find the window where it was left rather than
            // opening a second copy of it.
            existing.ShowAgain();
            return;
        }
        if (WebView2Runtime.InstalledVersion() is null)
        {
            // Without the renderer the window would never draw, so offer the download instead.
            _log.LogWarning("The MCDU window needs the WebView2 runtime, which isn't installed");
            WebView2Runtime.ReportMissing(owner);
            return;
        }
        var form = new LocalMcduForm(runtime.Port, icon, runtime.Settings, _log, this);
        form.FormClosed += (_, _) =>
        {
            // The field is cleared only while it still refers to this form, so a later window is
            // never dropped by an earlier one's close.
            if (ReferenceEquals(_form, form))
            {
                _form = null;
            }
            form.Dispose();
        };
        _form = form;
        form.Show();
    }

    /// <summary>
    /// Closing raises the FormClosed handler above, which clears _form and disposes the form.
    /// </summary>
    public void Dispose() => _form?.Close();
}
