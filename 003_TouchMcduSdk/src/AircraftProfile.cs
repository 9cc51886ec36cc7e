/*
 * One aircraft type a plugin serves: how it is recognised, the bezel a panel draws, which keys
 * press what, and where its lights and screen are read.
 */
namespace TouchMcdu.Sdk;

/// <summary>An aircraft type, as a plugin declares it.</summary>
public sealed record AircraftProfile
{
    /// <summary>Unique across all plugins; the id a key frame's profile carries.</summary>
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required AircraftMatch Match { get; init; }
    public required BezelDefinition Bezel { get; init; }

    /// <summary>The MCDU units this aircraft has.</summary>
    public IReadOnlyList<int> Units { get; init; } = [1, 2];

    /// <summary>Key id to the actions it triggers; a bezel key missing here does nothing.</summary>
    public required IReadOnlyDictionary<string, KeyBinding> Keys { get; init; }

    public IReadOnlyList<AnnunciatorLight> Annunciators { get; init; } = [];
    public CockpitLighting? Lighting { get; init; }

    /// <summary>The native screen export; null when the screen is read through the Mirror only.</summary>
    public McduExport? McduExport { get; init; }

    /// <summary>How the Mirror's picture is read; null when it can't be.</summary>
    public McduScreenReading? ScreenReading { get; init; }
}
