namespace TouchMcdu.Sdk;

/// <summary>
/// The host's services, exposed to plugins. Implemented by the host.
/// </summary>
public interface IPluginHost
{
    /// <summary>The SDK version the host runs.</summary>
    Version SdkVersion { get; }

    /// <summary>
    /// Emits to the host's own log. <paramref name="message"/> carries no prefix.
    /// </summary>
    void Log(string message);
}
