/*
 * Adds per-unit pictures to the text monitor, with their own demand and change event.
 */
namespace TouchMcdu.Bridge.Core.Screen;

/// <summary>
/// The mirror method's extra pull: the picture itself, per unit.
/// </summary>
public interface IMirrorScreenMonitor : IScreenMonitor
{
    /// <summary>Fires for a unit whose picture changed.</summary>
    event Action<int>? PictureChanged;

    /// <summary>The units a picture is wanted for.</summary>
    void SetPictureDemand(IEnumerable<int>? units);

    /// <summary>
    /// Null when the unit has no picture.
    /// </summary>
    ScreenFrame? Picture(int unit);
}
