namespace TouchMcdu.Sdk;

/// <summary>
/// How a plugin is licensed. Forms the core of the plugin monetisation story:
/// a plugin declares its license and the host gates availability accordingly.
/// </summary>
public abstract record PluginLicense
{
    /// <summary>Freely available to everyone.</summary>
    public static PluginLicense Free { get; } = new FreeLicense();

    /// <summary>Available to users with an unlocked payware licence for the
    /// given product.</summary>
    public static PluginLicense Payware(string productId) => new PaywareLicense(productId);
}

/// <summary>The plugin is free to use.</summary>
public sealed record FreeLicense : PluginLicense;

/// <summary>
/// The plugin is payware — gated by a per-user licence. The host checks the
/// licence and only instantiates the plugin for unlocked users.
/// </summary>
public sealed record PaywareLicense(string ProductId) : PluginLicense;
