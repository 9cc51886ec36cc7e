namespace TouchMcdu.Bridge.Core.Status;

/// <summary>The package block of the body panel.</summary>
/// <param name="Installed">The installed package line (e.g. "3.25.12.0 (Stable)").</param>
/// <param name="Current">The currently effective package line.</param>
/// <param name="Primary">Update / Downgrade / Already current.</param>
/// <param name="PrimaryEnabled">Whether the primary action is enabled.</param>
/// <param name="RemoveEnabled">Whether Remove is enabled: grey when nothing is installed.</param>
/// <param name="Note">A note under the package block, if any.</param>
public sealed record PackageBlock(
    string Installed,
    string Current,
    string Primary,
    bool PrimaryEnabled,
    bool RemoveEnabled,
    string Note);
