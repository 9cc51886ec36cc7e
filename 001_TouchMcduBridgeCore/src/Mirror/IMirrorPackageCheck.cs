/*
 * A single yes-or-no query for whether the mirror package is installed.
 */
namespace TouchMcdu.Bridge.Core.Mirror;

/// <summary>
/// Whether the package the mirror method rides on is installed.
/// </summary>
public interface IMirrorPackageCheck
{
    bool IsInstalled();
}
