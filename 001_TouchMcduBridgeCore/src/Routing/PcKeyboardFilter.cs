/*
 * Translates Windows keystrokes into MCDU key ids and decides which ones to swallow.
 * PcKeyboardMap.KeyFor looks the virtual-key code up in two static tables, using the extended flag
 * to tell numeric-pad navigation codes, read as digits, from the dedicated arrow and navigation
 * keys. PcKeyboardFilter.Handle calls it on each first down, records the claimed key in _held,
 * swallows autorepeats and pairs each up with the id recorded at its down. ReleaseAll empties
 * _held when the hook goes, so each outstanding key can be released.
 */
namespace TouchMcdu.Bridge.Core.Routing;

/// <summary>
/// Maps PC keys onto the MCDU's own vocabulary, before the key router ever sees them.
/// This is a second way of typing a key, not a different route: both end up as the same
/// key down and key up the device sends, so a key is routed exactly once either way.
/// </summary>
/// <remarks>
/// The table targets the virtual keys of <see cref="TouchMcdu.Sdk.McduKey"/>. The digits are
/// listed twice, for the row above the letters and for the numeric pad, because numpad digits
/// arrive under their own codes.
/// </remarks>
public static class PcKeyboardMap
{
    /// <summary>Windows virtual-key codes, named where the table below would otherwise guess.</summary>
    internal static class Vk
    {
        public const int Back = 0x08, Clear = 0x0C, Return = 0x0D, Space = 0x20;
        public const int PageUp = 0x21, PageDown = 0x22, End = 0x23, Home = 0x24;
        public const int Left = 0x25, Up = 0x26, Right = 0x27, Down = 0x28;
        public const int Insert = 0x2D, Delete = 0x2E;
        public const int Numpad0 = 0x60, Subtract = 0x6D, Decimal = 0x6E, Divide = 0x6F;
        public const int OemPlus = 0xBB, OemMinus = 0xBD, OemPeriod = 0xBE, OemSlash = 0xBF;
    }
    private static Dictionary<int, string> Build()
    {
        var byKey = new Dictionary<int, string>();
        // Codes 0x41 to 0x5A take Letters by position, so 0x43 gets Letters[2]; Letters must hold
        // at least 26 entries and Digits at least 10, or building the table throws on first use.
        for (var i = 0; i < 26; i++) byKey[0x41 + i] = TouchMcdu.Sdk.McduKey.Letters[i];
        // Top-row codes 0x30 to 0x39 and numpad codes 0x60 to 0x69 both map to Digits[i], so 0x35
        // and 0x65 give the same key.
        for (var i = 0; i < 10; i++) { byKey[0x30 + i] = TouchMcdu.Sdk.McduKey.Digits[i]; byKey[Vk.Numpad0 + i] = TouchMcdu.Sdk.McduKey.Digits[i]; }

        byKey[Vk.Decimal] = "DOT"; byKey[Vk.OemPeriod] = "DOT";
        byKey[Vk.Divide] = "SLASH"; byKey[Vk.OemSlash] = "SLASH";
        byKey[Vk.Subtract] = "PLUSMINUS";

        // These arrow entries apply only to extended codes, because KeyFor answers the same codes
        // without the flag from NumpadNavigation first.
        byKey[Vk.Left] = "PREV"; byKey[Vk.Right] = "NEXT";
        byKey[Vk.Up] = "UP"; byKey[Vk.Down] = "DOWN";
        // Backspace and Delete both clear, but a non-extended Delete is the numpad's decimal point
        // and gives DOT instead.
        byKey[Vk.Back] = "CLR"; byKey[Vk.Delete] = "CLR";
        byKey[Vk.Space] = "SP"; byKey[Vk.Return] = "ENTER";
        // The MCDU's own DIM/BRT pair are the - and = keys.
        byKey[Vk.OemMinus] = "DIM"; byKey[Vk.OemPlus] = "BRT";
        return byKey;
    }
    private static readonly Dictionary<int, string> Keys = Build();

    private static readonly Dictionary<int, string> NumpadNavigation = new()
    {
        // What the numpad types when it is not in numeric mode.
        [Vk.Insert] = "0", [Vk.End] = "1", [Vk.Down] = "2", [Vk.PageDown] = "3",
        [Vk.Left] = "4", [Vk.Clear] = "5", [Vk.Right] = "6", [Vk.Home] = "7",
        [Vk.Up] = "8", [Vk.PageUp] = "9", [Vk.Delete] = "DOT",
    };

    /// <param name="extended">
    /// Windows flags the dedicated arrow and navigation keys as extended; the same codes
    /// without that flag come from the numeric pad, and are read as its digits.
    /// </param>
    public static string KeyFor(int virtualKey, bool extended)
    {
        // Example: 0x26 without the extended flag gives "8" and with it "UP"; 0x0C is only in the
        // numpad table, so an extended 0x0C falls to Keys and gets null. A null result means the
        // key is not the MCDU's.
        if (!extended && NumpadNavigation.TryGetValue(virtualKey, out var digit)) return digit;
        return Keys.GetValueOrDefault(virtualKey);
    }
}

/// <summary>
/// What one PC keystroke should do, as far as the app window and the simulator are concerned:
/// whether it is swallowed rather than given to the page, and which MCDU key it presses.
/// </summary>
/// <param name="Capture">Whether the keystroke is swallowed rather than passed on.</param>
public readonly record struct PcKeyEffect(bool Capture, string KeyId, KeyPhase Phase)
{
    /// <summary>Not ours: the keystroke carries on untouched.</summary>
    public static PcKeyEffect PassThrough { get; } = new(false, null, KeyPhase.Down);

    /// <summary>Swallowed, but pressing nothing (an autorepeat of a key already down).</summary>
    public static PcKeyEffect CaptureOnly { get; } = new(true, null, KeyPhase.Down);
}

/// <summary>
/// The hook's decision, kept apart from the hook: what was claimed on the way down, what
/// comes back on the way up, and what happens when the way up is lost.
/// <para>
/// Autorepeats of a claimed key are swallowed too, so only the first press reaches the device.
/// </para>
/// </summary>
public sealed class PcKeyboardFilter
{
    /// <summary>
    /// Held keys by code plus extended bit, each with the id sent on its down, so the matching up
    /// sends that same id even if arming or modifiers have changed since.
    /// </summary>
    private readonly Dictionary<int, string> _held = new();

    /// <param name="armed">There is a device to type at, and the app window owns the keyboard.</param>
    /// <param name="modifierHeld">Ctrl/Alt/Win are down, and are the user's shortcut not ours.</param>
    public PcKeyEffect Handle(int virtualKey, bool extended, bool down, bool armed, bool modifierHeld)
    {
        // Bit 0x100 keeps an extended key apart from its numpad twin: the arrow Up is 0x126 and
        // numpad 8 without NumLock is 0x26, so each can be held on its own.
        var key = virtualKey | (extended ? 0x100 : 0);

        if (!down)
        {
            // Leaving us with it even when no longer armed: it was one of ours.
            return _held.Remove(key, out var releasedId)
                ? new PcKeyEffect(Capture: true, releasedId, KeyPhase.Up)
                : PcKeyEffect.PassThrough;
        }

        // Checked before armed, so a held key keeps being swallowed even if the window has lost
        // the keyboard since its down.
        if (_held.ContainsKey(key)) return PcKeyEffect.CaptureOnly; // autorepeat

        // Only a fresh down, while armed, without modifiers and with a mapping, is claimed;
        // anything else passes to the page and leaves nothing held.
        if (armed && !modifierHeld && PcKeyboardMap.KeyFor(virtualKey, extended) is { } keyId)
        {
            _held[key] = keyId;
            return new PcKeyEffect(Capture: true, keyId, KeyPhase.Down);
        }
        return PcKeyEffect.PassThrough;
    }

    /// <summary>
    /// Every key still down on us, for when the hook that sent them is let go: without the
    /// matching up the device carries it as held.
    /// </summary>
    public IReadOnlyList<string> ReleaseAll()
    {
        // Copied before Clear so the returned list outlives the emptied dictionary; with nothing
        // held the result is an empty list.
        var keys = _held.Values.ToList();
        _held.Clear();
        return keys;
    }
}
