/*
 * Checks for the WebView2 runtime and, when it is missing, asks whether to open its download page
 * in the default browser. InstalledVersion turns the not-found exception into null.
 * LocalMcduWindow.Open uses that result to choose between building the window and calling
 * ReportMissing.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;

namespace TouchMcdu.Bridge.Tray;

/// <summary>
/// The PC MCDU window's renderer is WebView2.
/// Where it's absent the window must say so with a link rather than open blank.
/// </summary>
internal static class WebView2Runtime
{
    private const string DownloadPage = "https://developer.microsoft.com/microsoft-edge/webview2/";

    /// <summary>The installed runtime's version, or null where it isn't installed.</summary>
    public static string? InstalledVersion()
    {
        try
        {
            return CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        // The one exception the call documents for a missing runtime.
        catch (WebView2RuntimeNotFoundException)
        {
            return null;
        }
    }

    public static void ReportMissing(IWin32Window? owner)
    {
        const string Text =
            "The MCDU window on this PC needs Microsoft Edge WebView2 Runtime, which isn't " +
            "installed. Tablets and phones work without it.";
        const string Question = "\n\nOpen Microsoft's WebView2 page to download it (\"Evergreen Bootstrapper\")? Then open the MCDU window again.";
        if (MessageBox.Show(owner, Text + Question, "TouchMCDU", MessageBoxButtons.YesNo, MessageBoxIcon.Information)
            == DialogResult.Yes)
        {
            // UseShellExecute hands the address to the shell, which opens it with the default
            // browser. Any process handle returned is disposed at once, without waiting.
            var info = new ProcessStartInfo(DownloadPage) { UseShellExecute = true };
            Process.Start(info)?.Dispose();
        }
    }
}
