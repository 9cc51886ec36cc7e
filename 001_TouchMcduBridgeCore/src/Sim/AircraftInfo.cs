namespace TouchMcdu.Bridge.Core.Sim;

/// <summary>What is loaded.</summary>
public sealed record AircraftInfo(string Path, string Title);
