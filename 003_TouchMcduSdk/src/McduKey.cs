/*
 * String names for the MCDU panel keys, as constants plus ready-made lists built once when the
 * type is first used: letters A to Z, digits 0 to 9, the twelve line-select keys and the two blank
 * keys. Line-select names are composed by Lsk rather than stored as constants.
 */
using System.Globalization;

namespace TouchMcdu.Sdk;

/// <summary>Names of the MCDU keys a profile talks about.</summary>
public static class McduKey
{
    public const string Dir = "DIR";
    public const string Prog = "PROG";
    public const string Perf = "PERF";
    public const string Init = "INIT";
    public const string Data = "DATA";
    public const string FPln = "FPLN";
    public const string RadNav = "RADNAV";
    /// <summary>
    /// Member names and values can differ, as FuelPred is "FUEL"; the string value is what
    /// identifies the key.
    /// </summary>
    public const string FuelPred = "FUEL";
    public const string SecFPln = "SECFPLN";
    public const string AtcComm = "ATC";
    public const string McduMenu = "MENU";
    public const string Airport = "AIRPORT";
    public const string Prev = "PREV";
    public const string Next = "NEXT";
    public const string Up = "UP";
    public const string Down = "DOWN";
    public const string Dot = "DOT";
    public const string Slash = "SLASH";
    public const string Space = "SP";
    public const string Clr = "CLR";
    public const string Ovfy = "OVFY";
    public const string PlusMinus = "PLUSMINUS";
    public const string Brt = "BRT";
    public const string Dim = "DIM";
    public const string Enter = "ENTER";
    public const string Blank1 = "BLANK1";
    public const string Blank2 = "BLANK2";

    /// <summary><c>Lsk(1, 'L')</c> → "LSK1L".</summary>
    public static string Lsk(int row, char side)
        => "LSK" + row.ToString(CultureInfo.InvariantCulture) + char.ToUpperInvariant(side);

    /// <summary>
    /// Counts 26 character codes up from 'A', so the list runs "A" through "Z" as one-character
    /// strings.
    /// </summary>
    public static IReadOnlyList<string> Letters { get; }
        = Enumerable.Range('A', 26).Select(c => ((char)c).ToString()).ToArray();

    /// <summary>
    /// Invariant culture keeps the digit text the same under any locale.
    /// </summary>
    public static IReadOnlyList<string> Digits { get; }
        = Enumerable.Range(0, 10).Select(d => d.ToString(CultureInfo.InvariantCulture)).ToArray();

    /// <summary>
    /// Ordered by row, left before right: LSK1L, LSK1R, LSK2L, and so on to LSK6R, twelve entries.
    /// Lsk itself checks neither row nor side, so Lsk(7, 'x') would still give "LSK7X".
    /// </summary>
    public static IReadOnlyList<string> LineSelectKeys { get; }
        = Enumerable.Range(1, 6).SelectMany(r => new[] { Lsk(r, 'L'), Lsk(r, 'R') }).ToArray();

    public static IReadOnlyList<string> Blanks { get; } = [Blank1, Blank2];
}
