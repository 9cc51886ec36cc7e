/*
 * Wraps the desktop's foreground window as native handles that can be read, activated and checked
 * for visibility.
 */
namespace TouchMcdu.Bridge.Core.LocalWindow;

/// <summary>
/// What is in front on the desktop, at the moment now.
/// </summary>
public interface IForegroundWindow
{
    nint Current { get; }

    /// <summary>Activate a window.</summary>
    bool Bring(nint window);

    /// <summary>Whether a window is shown.</summary>
    bool IsShown(nint window);
}
