/*
 * Maps a plugin's declared license type to a status and returns an already completed task. A
 * FreeLicense passes. A PaywareLicense fails and names its product id. Any other type, or a null
 * License, fails as unknown.
 */
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Licensing;

/// <summary>Validates plugins by their declared license: free plugins pass, paid-for ones are refused.</summary>
public sealed class FreeOnlyLicenseProvider : ILicenseProvider
{
    public Task<LicenseStatus> GetStatusAsync(PluginInfo plugin, CancellationToken cancellationToken = default)
    {
        LicenseStatus status = plugin.License switch
        {
            FreeLicense => new LicenseStatus(true, "Freeware"),
            PaywareLicense p => new LicenseStatus(false, $"License required ({p.ProductId})"),
            _ => new LicenseStatus(false, "Unknown license type"),
        };
        return Task.FromResult(status);
    }
}
