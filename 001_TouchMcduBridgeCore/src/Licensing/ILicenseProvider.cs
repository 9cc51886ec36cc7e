/*
 * Asynchronously reports whether a plugin has been paid for, cancellable through an optional
 * token.
 */
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Licensing;

/// <summary>
/// Where the bridge learns whether a plugin has been paid for.
/// </summary>
public interface ILicenseProvider
{
    Task<LicenseStatus> GetStatusAsync(PluginInfo plugin, CancellationToken cancellationToken = default);
}
