/*
 * Builds a fixed catalogue of aircraft profiles from plugin instances passed in and from plugin
 * DLLs found in folders. LoadAsync first gathers candidates, with direct instances ahead of folder
 * ones, then checks each in turn for a duplicate plugin id, then the SDK version, then the
 * licence. Plugins that pass are listed and their profiles registered, but only enabled ones get
 * Initialize. Each failure becomes a PluginLoadError and a log entry instead of an exception.
 * PluginLoadContext keeps each DLL's dependencies apart but takes the SDK from the default
 * context, so casting to IMcduPlugin works across contexts.
 */
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.Logging;
using TouchMcdu.Bridge.Core.Licensing;
using TouchMcdu.Bridge.Core.Sim;
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Plugins;

/// <summary>
/// Source is the DLL path, or the plugin type's full name for a directly supplied instance, or
/// "plugin" if that name is null.
/// </summary>
public sealed record PluginLoadError(string Source, string Message);

/// <summary>
/// The catalogue of aircraft profiles. It is built from plugin folders, where each subfolder holds a DLL
/// of the same name, and from plugin instances handed over directly.
///
/// Each plugin is a <see cref="LoadedPlugin"/> with its profiles and licence status.
///
/// A plugin that won't load doesn't stop the others. The failure is recorded in <see cref="Errors"/> and
/// logged, and nothing is thrown.
/// </summary>
public sealed class PluginCatalog
{
    /// <summary>
    /// Ordinal keys, so "A320" and "a320" are different ids. ToDictionary throws on duplicate keys,
    /// which is why LoadAsync drops repeated profile ids before building the catalogue.
    /// </summary>
    private readonly Dictionary<string, ProfileEntry> _byId;

    private PluginCatalog(
        IReadOnlyList<LoadedPlugin> plugins,
        IReadOnlyList<ProfileEntry> profiles,
        IReadOnlyList<PluginLoadError> errors)
    {
        Plugins = plugins;
        Profiles = profiles;
        Errors = errors;
        _byId = profiles.ToDictionary(p => p.Id, StringComparer.Ordinal);
    }

    public IReadOnlyList<LoadedPlugin> Plugins { get; }

    public IReadOnlyList<ProfileEntry> Profiles { get; }

    public IReadOnlyList<PluginLoadError> Errors { get; }

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public ProfileEntry? Find(string id) => _byId.GetValueOrDefault(id);

    /// <summary>
    /// Takes the first enabled entry in Profiles order. That order is direct instances first, then
    /// folder plugins sorted by path, each in its own profile order, so an earlier plugin wins when
    /// two profiles match the same aircraft.
    /// </summary>
    public ProfileEntry? Detect(AircraftInfo? aircraft) =>
        aircraft is null ? null : Profiles.FirstOrDefault(p => p.Enabled && p.Profile.Match.IsMatch(aircraft.Path, aircraft.Title));

    /// <summary>
    /// Loads the plugins and checks the SDK version and licence of each one. It then collects the aircraft
    /// profiles of every plugin that was accepted.
    /// </summary>
    public static async Task<PluginCatalog> LoadAsync(
        IEnumerable<string> directories,
        IEnumerable<IMcduPlugin> instances,
        ILicenseProvider licenses,
        IPluginHost host,
        ILogger log,
        CancellationToken cancellationToken = default)
    {
        List<PluginLoadError> errors = [];
        // A null Source marks an instance handed in directly rather than loaded from a file.
        List<(IMcduPlugin Plugin, string? Source)> found = [];

        found.AddRange(instances.Select(p => (p, (string?)null)));

        // Missing directories are skipped without an error, and files within each directory come
        // back sorted.
        foreach (string file in directories.Where(Directory.Exists).SelectMany(FindPluginFiles))
        {
            try
            {
                // Each DLL gets its own context, so its dependencies resolve from its own folder.
                PluginLoadContext context = new(file);
                List<Type> types = [.. context.LoadFromAssemblyPath(file).GetExportedTypes()
                    .Where(t => typeof(IMcduPlugin).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false })];

                if (types.Count is 0)
                {
                    errors.Add(new(file, "No public IMcduPlugin implementation found."));
                }

                // If one type's constructor throws, the catch below records the whole file, but
                // instances already added from that file stay in found.
                foreach (Type type in types)
                {
                    found.Add(((IMcduPlugin)Activator.CreateInstance(type)!, file));
                }
            }
            catch (Exception ex)
            {
                errors.Add(new(file, ex.Message));
                log.LogError(ex, "Could not load plugin {File}", file);
            }
        }

        List<LoadedPlugin> plugins = [];
        List<ProfileEntry> profiles = [];
        HashSet<string> profileIds = new(StringComparer.Ordinal);

        foreach ((IMcduPlugin plugin, string? source) in found)
        {
            // The label is used for errors and log entries. For example, it is the DLL path for a
            // folder plugin.
            string label = source ?? plugin.GetType().FullName ?? "plugin";
            try
            {
                PluginInfo info = plugin.Info;
                // The first plugin with a given id keeps it. Any later one is reported and never
                // initialised.
                if (plugins.Any(p => p.Info.Id == info.Id))
                {
                    errors.Add(new(label, $"Duplicate plugin id '{info.Id}'; skipped."));
                    continue;
                }
                // Versions compare component by component. For example, MinSdkVersion 1.10 against
                // a host at 1.9 is rejected, because 10 > 9.
                if (info.MinSdkVersion > host.SdkVersion)
                {
                    errors.Add(new(label, $"Needs SDK {info.MinSdkVersion}, bridge has {host.SdkVersion}; update TouchMCDU."));
                    continue;
                }

                // The licence is asked for only after the id and SDK checks pass.
                LicenseStatus status = await licenses.GetStatusAsync(info, cancellationToken);
                LoadedPlugin loaded = new(plugin, source, status);

                // A disabled plugin is still listed and its profiles still registered, but it is
                // not initialised. Detect then skips those profiles through the Enabled check.
                if (loaded.Enabled)
                {
                    plugin.Initialize(host);
                }
                // The plugin is added before its profiles are read. If reading Profiles throws,
                // the plugin stays listed with whatever profiles were already registered. If
                // Initialize throws, it is not listed at all.
                plugins.Add(loaded);

                foreach (AircraftProfile profile in plugin.Profiles)
                {
                    // Profile ids must be unique across all plugins. The first one seen keeps the
                    // id.
                    if (!profileIds.Add(profile.Id))
                    {
                        errors.Add(new(label, $"Duplicate profile id '{profile.Id}'; skipped."));
                        continue;
                    }
                    profiles.Add(new(profile, loaded));
                }

                // The count includes any profiles skipped as duplicates.
                log.LogInformation("Plugin {Id} {Version} ({License}) with {Count} profile(s)",
                    info.Id, info.Version, status.Description, plugin.Profiles.Count);
            }
            // A cancelled load is the caller's, not this plugin's, so it goes on to the caller.
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                errors.Add(new(label, ex.Message));
                log.LogError(ex, "Plugin {Plugin} failed to initialise", label);
            }
        }

        return new(plugins, profiles, errors);
    }

    /// <summary>
    /// Expects one DLL per subfolder, named after the folder, for example plugins/A320/A320.dll. A
    /// subfolder without that file is ignored. Sorting makes the load order stable between runs.
    /// </summary>
    private static IEnumerable<string> FindPluginFiles(string directory) =>
        (from dir in Directory.EnumerateDirectories(directory)
         let file = Path.Combine(dir, Path.GetFileName(dir) + ".dll")
         where File.Exists(file)
         select file).Order(StringComparer.OrdinalIgnoreCase);
}

/// <summary>The runtime a plugin runs in. Plugins are checked against <see cref="SdkInfo.Version"/>.</summary>
public sealed class PluginHost(ILogger log) : IPluginHost
{
    public Version SdkVersion => SdkInfo.Version;

    /// <summary>
    /// Passing the text as a parameter keeps braces in a plugin's message from being read as
    /// template placeholders.
    /// </summary>
    public void Log(string message) => log.LogInformation("{Message}", message);
}

/// <summary>
/// Loads a plugin folder together with its own dependencies. This keeps a plugin's libraries from
/// colliding with the host's libraries or with those of other plugins.
///
/// The SDK is not loaded again in this context. It is left to the default context, so the plugin and the
/// host share the same SDK types.
/// </summary>
internal sealed class PluginLoadContext : AssemblyLoadContext
{
    /// <summary>
    /// Matched by simple name only, without version or public key.
    /// </summary>
    private static readonly string? SdkName = typeof(IMcduPlugin).Assembly.GetName().Name;
    /// <summary>
    /// Maps dependency names to file paths. An unresolved name yields null.
    /// </summary>
    private readonly AssemblyDependencyResolver _resolver;

    /// <summary>A context for the plugin DLL at <paramref name="pluginPath"/>, resolving from its folder.</summary>
    public PluginLoadContext(string pluginPath) : base(Path.GetFileNameWithoutExtension(pluginPath))
    {
        _resolver = new AssemblyDependencyResolver(pluginPath);
    }

    /// <summary>
    /// Returning null hands the request to the default context. That happens for the SDK, so both
    /// sides share one copy of its types, and for any name the resolver can't place.
    /// </summary>
    protected override Assembly? Load(AssemblyName assemblyName)
    {
        if (assemblyName.Name == SdkName)
        {
            return null;
        }
        string? path = _resolver.ResolveAssemblyToPath(assemblyName);
        return path is null ? null : LoadFromAssemblyPath(path);
    }

    /// <summary>
    /// IntPtr.Zero lets the runtime fall back to its normal native library search.
    /// </summary>
    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        string? path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        return path is null ? IntPtr.Zero : LoadUnmanagedDllFromPath(path);
    }
}
