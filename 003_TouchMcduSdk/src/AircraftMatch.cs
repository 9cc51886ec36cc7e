/*
 * Recognises an aircraft by the path the sim loaded it from and its title. Patterns are regular
 * expressions matched without regard to case; another vendor's marker in either wins over a match.
 */
using System.Text.RegularExpressions;

namespace TouchMcdu.Sdk;

/// <summary>Which loaded aircraft a profile serves.</summary>
public sealed record AircraftMatch(
    IReadOnlyList<string> IdPatterns,
    IReadOnlyList<string> TitlePatterns,
    IReadOnlyList<string> OtherVendors)
{
    /// <summary>True when the path or the title names this aircraft and neither names another vendor.</summary>
    public bool IsMatch(string? path, string? title)
    {
        path ??= "";
        title ??= "";
        if (OtherVendors.Any(v => Found(v, path) || Found(v, title))) return false;
        return IdPatterns.Any(p => Found(p, path)) || TitlePatterns.Any(p => Found(p, title));
    }

    private static bool Found(string pattern, string text) =>
        Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
