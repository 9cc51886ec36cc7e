/*
 * Lets the PC keyboard type on the MCDU. While enabled, a low-level keyboard hook sees every
 * keystroke; it is armed only when the sim is connected and either the sim or this program's
 * window is in front. PcKeyboardFilter decides what is claimed, and each claimed down and up goes
 * through KeyRouter to the detected aircraft's unit 1, exactly as a tablet's key would. Claimed
 * keys are swallowed. Switching off, or disposing, removes the hook and releases any key still held.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using TouchMcdu.Bridge.Core.Routing;
using TouchMcdu.Bridge.Core.Sim;

namespace TouchMcdu.Bridge.Input;

/// <summary>The PC keyboard as a second way of pressing MCDU keys.</summary>
internal sealed class KeyboardCapture : IDisposable
{
    private const int WhKeyboardLl = 13, HcAction = 0;
    private const int WmKeyDown = 0x0100, WmKeyUp = 0x0101, WmSysKeyDown = 0x0104, WmSysKeyUp = 0x0105;
    private const int LlkhfExtended = 0x01;
    private const int VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12, VkLWin = 0x5B, VkRWin = 0x5C;

    private readonly KeyRouter _router;
    private readonly ISimConnection _sim;
    private readonly ILogger _log;
    private readonly PcKeyboardFilter _filter = new();
    private readonly SimInFront _simInFront = new(ForegroundProcessId, ProcessName);
    private readonly uint _ownProcessId = (uint)Environment.ProcessId;
    // Held in a field so the delegate the hook calls is never collected while installed.
    private readonly HookProc _proc;
    private nint _hook;

    public KeyboardCapture(KeyRouter router, ISimConnection sim, ILogger log, bool enabled)
    {
        _router = router;
        _sim = sim;
        _log = log;
        _proc = OnHook;
        Enabled = enabled;
    }

    /// <summary>Whether PC keys are being watched. Setting it installs or removes the hook.</summary>
    public bool Enabled
    {
        get => _hook != 0;
        set
        {
            if (value == Enabled) return;
            if (value)
            {
                _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(null), 0);
                if (_hook == 0) _log.LogWarning("Could not watch the PC keyboard (error {Error})", Marshal.GetLastWin32Error());
            }
            else
            {
                UnhookWindowsHookEx(_hook);
                _hook = 0;
                // Without the hook the ups would never come, so every key still down is let go now.
                foreach (var keyId in _filter.ReleaseAll()) Route(keyId, KeyPhase.Up);
            }
        }
    }

    public void Dispose() => Enabled = false;

    private nint OnHook(int code, nint message, ref KeyboardInput input)
    {
        if (code == HcAction)
        {
            var msg = (int)message;
            var down = msg is WmKeyDown or WmSysKeyDown;
            if (down || msg is WmKeyUp or WmSysKeyUp)
            {
                var effect = _filter.Handle((int)input.VirtualKey, (input.Flags & LlkhfExtended) != 0, down, Armed(), ModifierHeld());
                if (effect.KeyId is not null) Route(effect.KeyId, effect.Phase);
                // A non-zero answer stops the keystroke here.
                if (effect.Capture) return 1;
            }
        }
        return CallNextHookEx(_hook, code, message, ref input);
    }

    private bool Armed() =>
        _sim.State == SimConnectionState.Connected
        && (ForegroundProcessId() == _ownProcessId || _simInFront.Check());

    private static bool ModifierHeld() =>
        Down(VkControl) || Down(VkMenu) || Down(VkLWin) || Down(VkRWin);

    private static bool Down(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    private void Route(string keyId, KeyPhase phase)
    {
        var result = _router.Route(KeyRouter.AutoProfile, keyId, phase, 1);
        _log.LogDebug("PC key {Key} {Phase}: {Result}", keyId, phase, result);
    }

    private static uint ForegroundProcessId()
    {
        var window = GetForegroundWindow();
        if (window == 0) return 0;
        GetWindowThreadProcessId(window, out var processId);
        return processId;
    }

    private static string ProcessName(uint processId)
    {
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (ArgumentException)
        {
            // The process ended between the two calls.
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    private delegate nint HookProc(int code, nint message, ref KeyboardInput input);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookId, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, ref KeyboardInput input);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);
}
