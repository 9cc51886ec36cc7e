namespace TouchMcdu.Bridge.Core.Hosting;

/// <summary>
/// The names an installed 1.0 left behind on a user's machine.
/// </summary>
public static class LegacyNames
{
    /// <summary>The data folder before the rebrand.</summary>
    public const string DataFolder = "SugarMCDU";

    /// <summary>The named mutex a 1.0 took as its single-instance gate.</summary>
    public const string InstanceMutex = $@"Local\{DataFolder}.Bridge";

    /// <summary>The value a 1.0 wrote under <c>HKCU\...\CurrentVersion\Run</c> for itself.</summary>
    public const string RunValue = "SugarMCDU";

    /// <summary>The Community package a 1.0 shipped.</summary>
    public const string MirrorPackage = "seldevo-sugarmcdu-mirror";
}
