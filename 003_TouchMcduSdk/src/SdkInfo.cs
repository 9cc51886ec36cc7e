namespace TouchMcdu.Sdk;

/// <summary>
/// Version information for the plugin SDK itself, used by the host to
/// determine compatibility with a given plugin.
/// </summary>
public static class SdkInfo
{
    /// <summary>The version of the plugin SDK.</summary>
    public static System.Version Version { get; } =
        typeof(SdkInfo).Assembly.GetName().Version ?? new System.Version(1, 0);
}
