/*
 * Holds a plugin's identity, version, publisher, licence and minimum SDK version as an immutable
 * record. The constructor takes five values and sets MinSdkVersion to 1.0, which an object
 * initializer or `with` expression can replace. Deconstruct returns the same five values and
 * leaves out MinSdkVersion.
 */
namespace TouchMcdu.Sdk;

/// <summary>
/// Declarative metadata that describes a plugin. The host surfaces this in
/// the settings UI and uses <see cref="Id"/> as the plugin's stable key.
/// </summary>
/// <remarks>
/// <para>
/// Keep <see cref="Id"/> short, lower-case and stable across
/// versions — it keys the plugin instance, settings entry and license grant.
/// The conventional form is a reverse-DNS style identifier,
/// e.g. <c>mobiflight.ams-a32nx</c>.
/// </para>
/// </remarks>
public sealed record PluginInfo
{
    public string Id { get; init; }
    public string Name { get; init; }
    public System.Version Version { get; init; }
    public string Publisher { get; init; }
    public PluginLicense License { get; init; }

    /// <summary>
    /// The minimum SDK version this plugin was built and tested against. The
    /// host refuses to load plugins that require a newer SDK than it provides.
    /// </summary>
    public System.Version MinSdkVersion { get; init; }

    public PluginInfo(string Id, string Name, System.Version Version, string Publisher, PluginLicense License)
    {
        this.Id = Id;
        this.Name = Name;
        this.Version = Version;
        this.Publisher = Publisher;
        this.License = License;
        // Defaults to 1.0 when the caller doesn't set it; record equality still compares this
        // property.
        MinSdkVersion = new System.Version(1, 0);
    }

    /// <summary>
    /// Positional deconstruction, such as `var (id, name, ver, pub, lic) = info`, yields only the
    /// constructor's five values and never MinSdkVersion.
    /// </summary>
    public void Deconstruct(out string Id, out string Name, out System.Version Version, out string Publisher, out PluginLicense License)
    {
        Id = this.Id;
        Name = this.Name;
        Version = this.Version;
        Publisher = this.Publisher;
        License = this.License;
    }
}
