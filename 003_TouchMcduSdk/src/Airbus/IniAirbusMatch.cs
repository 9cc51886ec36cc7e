namespace TouchMcdu.Sdk.Airbus;

using TouchMcdu.Sdk;

/// <summary>
/// INI/IFlyByWire-family aircraft identification: the model word the aircraft reports, and the other vendors
/// whose airframes must not be mistaken for it.
/// </summary>
public static class IniAirbusMatch
{
    /// <summary>Other vendors' markers, with \b on the prefixed forms so a plain
    /// substring that happens to appear inside another ID can't match.</summary>
    public static IReadOnlyList<string> OtherVendors { get; } =
    [
        "fenix", "\\bfnx", "flybywire", "\\bfbw", "a32nx", "a339x", "headwind", "toliss", "lvfr",
        "latinvfr", "aerosoft",
    ];

    /// <summary><paramref name="model"/>: the word the vendor gives the variant (A20N, A320, A332, A359…).</summary>
    public static AircraftMatch For(string model) =>
        new(IdPatterns: [model], TitlePatterns: [@"\b" + model], OtherVendors: OtherVendors);
}
