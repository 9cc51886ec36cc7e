/*
 * A name matches if it equals one of Names, ignoring case. Null never matches.
 */
namespace TouchMcdu.Bridge.Core.Sim;

/// <summary>Which executables are the simulator.</summary>
public static class SimProcess
{
	public static IReadOnlyList<string> Names { get; } = ["FlightSimulator2024", "FlightSimulator"];

	public static bool IsSim(string? processName) =>
		processName is not null && Names.Contains(processName, StringComparer.OrdinalIgnoreCase);
}
