/*
 * Pairs each plugin with its licence status and each aircraft profile with its plugin, so a
 * profile's Enabled reads through to the licence.
 */
using TouchMcdu.Bridge.Core.Licensing;
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Plugins;

/// <summary>
/// A plugin that was found, with its licence status.
/// Whether it gets used is decided here, not by the plugin: a lapsed licence switches
/// every one of its profiles off.
/// </summary>
public sealed record LoadedPlugin(IMcduPlugin Plugin, string? Source, LicenseStatus License)
{
    public PluginInfo Info => Plugin.Info;
    public bool Enabled => License.IsValid;
}

/// <summary>One aircraft profile, with the plugin that declared it.</summary>
public sealed record ProfileEntry(AircraftProfile Profile, LoadedPlugin Plugin)
{
    public string Id => Profile.Id;
    /// <summary>
    /// ResolveProfile refuses a profile found by id when this is false.
    /// </summary>
    public bool Enabled => Plugin.Enabled;
}
