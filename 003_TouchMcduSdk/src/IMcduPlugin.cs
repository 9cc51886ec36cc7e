/*
 * Plugins expose their info and aircraft profiles; Initialize has an empty default body, so
 * implementing it is optional.
 */
namespace TouchMcdu.Sdk;

/// <summary>
/// A Touch MCDU plugin and the aircraft profiles it serves.
/// </summary>
public interface IMcduPlugin
{
	PluginInfo Info { get; }

	/// <summary>Every aircraft type this plugin serves.</summary>
	IReadOnlyList<AircraftProfile> Profiles { get; }

	void Initialize(IPluginHost host) {}
}
