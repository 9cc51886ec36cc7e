/*
 * Static Windows helpers with no shared state, used by the tray: checking for the simulator
 * process, listing the addresses a tablet could use, rendering a QR code, removing
 * start-with-Windows registry values, and adding an inbound firewall rule through an elevated
 * netsh. Where the code catches failures, it turns them into an empty list, false, or a message
 * rather than an exception.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;
using QRCoder;
using TouchMcdu.Bridge.Core.Hosting;

namespace TouchMcdu.Bridge.Tray;

internal static class Msfs
{
    /// <summary>Detected by looking for the simulator's process.</summary>
    public static bool IsRunning()
    {
        var processes = Process.GetProcessesByName("FlightSimulator2024");
        foreach (var process in processes)
        {
            // Only the count matters, so each returned Process handle is released straight away.
            process.Dispose();
        }
        return processes.Length > 0;
    }
}

internal static class Network
{
    /// <summary>
    /// The PC's LAN IPv4 addresses — the ones a phone or tablet can reach. Only interfaces that are up
    /// count, loopback and tunnel interfaces and OS-autoconfigured 169.254.x.x addresses are left out,
    /// and interfaces with a default gateway come first.
    /// </summary>
    public static IReadOnlyList<string> LanAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .OrderByDescending(n => n.GetIPProperties().GatewayAddresses
                    .Any(g => !g.Address.Equals(IPAddress.Any) && g.Address.AddressFamily == AddressFamily.InterNetwork))
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => a.Address))
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(a)
                    && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(a => a.ToString())
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException)
        {
            // With no addresses, the tray falls back to a localhost URL.
            return Array.Empty<string>();
        }
    }

    /// <summary>A QR code of <paramref name="text"/> as a bitmap, dark navy on white.</summary>
    public static Image QrCode(string text)
    {
        using var generator = new QRCodeGenerator();
        // Error correction level M lets a code stay readable with about 15% of it damaged.
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(
            pixelsPerModule: 6,
            darkColorRgba: [0x0a, 0x16, 0x28, 0xff],
            lightColorRgba: [0xff, 0xff, 0xff, 0xff],
            drawQuietZones: true);

        using var stream = new MemoryStream(png);
        using var source = Image.FromStream(stream);
        // The pixels are copied into a new Bitmap because an image from Image.FromStream needs its
        // stream open for its whole lifetime, and both are disposed here.
        return new Bitmap(source);
    }
}

internal static class StartWithWindows
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Values written by earlier releases that still get removed.</summary>
    private static readonly string[] Values = ["TouchMCDU", LegacyNames.RunValue];

    /// <summary>Turns start-with-Windows off, clearing any value an earlier release wrote. Per-user, so no elevation needed.</summary>
    public static bool Remove()
    {
        // OpenSubKey returns null when the Run key is absent, and then nothing is reported as
        // removed.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        if (key is null)
        {
            return false;
        }
        var removed = false;
        foreach (var name in Values)
        {
            if (key.GetValue(name) is not null)
            {
                key.DeleteValue(name, throwOnMissingValue: false);
                // The result is true if either name was present, even when only one was.
                removed = true;
            }
        }
        return removed;
    }
}

internal static class Firewall
{
    public static bool TryAllowPort(int port, out string message)
    {
        const string Name = "TouchMCDU Bridge";
        var startInfo = new ProcessStartInfo
        {
            FileName = "netsh",
            // Always profile=private: tablets and phones reach the PC over the private network.
            Arguments = $"advfirewall firewall add rule name=\"{Name} (TCP {port})\" dir=in action=allow protocol=TCP localport={port} profile=private",
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            using var process = Process.Start(startInfo);
            // Waits at most 15 seconds. A netsh that is still running then fails the HasExited
            // check and is reported as unconfirmed.
            process?.WaitForExit(15000);
            // A null process from Process.Start also counts as unconfirmed.
            var ok = process is { HasExited: true, ExitCode: 0 };
            message = ok
                ? $"Tablets and phones on your private network can now reach port {port}."
                : "Windows did not confirm the firewall rule.";
            return ok;
        }
        catch (Win32Exception)
        {
            message = "The firewall change was cancelled.";
            return false;
        }
    }
}
