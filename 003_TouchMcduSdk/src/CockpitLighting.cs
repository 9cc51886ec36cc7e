/*
 * Groups an optional key-backlight read with any number of flood-light reads.
 */
namespace TouchMcdu.Sdk;

/// Cockpit dimming, read as brightness signals.
public sealed record CockpitLighting
{
    public SimReading? KeyBacklight { get; init; }
    public IReadOnlyList<SimReading> Flood { get; init; } = [];
}
