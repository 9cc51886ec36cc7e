/*
 * Builds a new key-binding map on each Create call, routing every keypad key to a cockpit variable
 * under the shared prefix. A local Press helper handles the keys that only set a value on press.
 * CLR, BRT and DIM need a release value as well, so they are added by hand at the end.
 */
namespace TouchMcdu.Sdk.Airbus;

/// <summary>
/// INI/IFlyByWire-family MCDU interaction variables. The screen itself is read via
/// <see cref="IniAirbusMcduExport"/> (pair with <see cref="IniAirbusAnnunciators"/> for the lights).
/// </summary>
public static class IniAirbusBindings
{
    public const string Prefix = "INI_MCDU{unit}_";

    /// <summary>
    /// Keys whose variable suffix differs from their key ID. For example, Fpln becomes
    /// INI_MCDU{unit}_FPLAN, while any key not listed here uses its own ID as the suffix.
    /// </summary>
    private static readonly Dictionary<string, string> Renames = new(StringComparer.Ordinal)
    {
        [McduKey.FPln] = "FPLAN",
        [McduKey.SecFPln] = "SEC",
        [McduKey.Up] = "UARROW",
        [McduKey.Dot] = "DECIMAL",
        [McduKey.Space] = "SPACE",
        [McduKey.Ovfy] = "OVERFLY",
        [McduKey.PlusMinus] = "PLUS",
    };

    public static IReadOnlyDictionary<string, KeyBinding> Create()
    {
        var map = new Dictionary<string, KeyBinding>(StringComparer.Ordinal);

        // Indexer assignment replaces any earlier binding for the same key instead of throwing.
        // Every key bound here sets 1 on press and has no release action.
        void Press(string key) =>
            map[key] = new KeyBinding(
                OnPress: new LVarSet(Prefix + Renames.GetValueOrDefault(key, key), 1d),
                OnRelease: null);

        foreach (var lsk in McduKey.LineSelectKeys)
        {
            Press(lsk);
        }

        foreach (var key in new[]
        {
            McduKey.Dir,
            McduKey.Prog,
            McduKey.Perf,
            McduKey.Init,
            McduKey.Data,
            McduKey.FPln,
            McduKey.RadNav,
            McduKey.FuelPred,
            McduKey.SecFPln,
            McduKey.AtcComm,
            McduKey.McduMenu,
            McduKey.Airport,
            McduKey.Prev,
            McduKey.Next,
            McduKey.Up,
            McduKey.Down,
            McduKey.Dot,
            McduKey.Slash,
            McduKey.Space,
            McduKey.Ovfy,
            McduKey.PlusMinus,
            McduKey.Enter,
        })
        {
            Press(key);
        }

        foreach (var id in McduKey.Letters)
        {
            Press(id);
        }

        foreach (var digit in McduKey.Digits)
        {
            Press(digit);
        }

        // CLR is set back to 0 on release, so it does not stay held the way the press-only keys
        // do.
        map[McduKey.Clr] = new KeyBinding(
            OnPress: new LVarSet(Prefix + "CLR", 1d),
            OnRelease: new LVarSet(Prefix + "CLR", 0d));
        // BRT and DIM share one switch that rests at 1. BRT drives it to 0 and DIM to 2 while
        // pressed, and both return it to 1 on release.
        map[McduKey.Brt] = new KeyBinding(
            OnPress: new LVarSet(Prefix + "BRT_SWITCH", 0d),
            OnRelease: new LVarSet(Prefix + "BRT_SWITCH", 1d));
        map[McduKey.Dim] = new KeyBinding(
            OnPress: new LVarSet(Prefix + "BRT_SWITCH", 2d),
            OnRelease: new LVarSet(Prefix + "BRT_SWITCH", 1d));

        return map;
    }
}
