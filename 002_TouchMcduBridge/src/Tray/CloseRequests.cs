/*
 * Owns a hidden native window that turns close and end-of-session messages into one logged call to
 * the exit action given by the caller. The handle is created in the constructor, so messages can
 * arrive as soon as it returns.
 */
using System.Windows.Forms;
using Microsoft.Extensions.Logging;

namespace TouchMcdu.Bridge.Tray;

/// <summary>
/// A hidden top-level window, so that an installer or the end of the session can close a tray
/// process that otherwise has no window to receive the request.
/// </summary>
internal sealed class CloseRequests : NativeWindow
{
    private const int WmClose = 0x0010;
    private const int WmQueryEndSession = 0x0011;
    private const int WmEndSession = 0x0016;
    private const long EndSessionCloseApp = 0x1;

    private readonly ILogger _log;
    private readonly Action _exit;

    public CloseRequests(ILogger log, Action exit)
    {
        _log = log;
        _exit = exit;
        CreateHandle(new CreateParams { Caption = "TouchMCDU" });
    }

    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            // Never hold up the end of the session.
            case WmQueryEndSession:
                m.Result = 1;
                return;

            // A zero WParam means the session is not ending after all, so the message falls
            // through to base instead of exiting.
            case WmEndSession when (long)m.WParam != 0:
                Exit(((long)m.LParam & EndSessionCloseApp) != 0 ? "an installer (Restart Manager)" : "log off or shut down");
                return;

            case WmClose:
                Exit("WM_CLOSE");
                return;
        }

        base.WndProc(ref m);
    }

    private void Exit(string requester)
    {
        _log.LogInformation("Asked to close by {Requester}", requester);
        _exit();
    }
}
