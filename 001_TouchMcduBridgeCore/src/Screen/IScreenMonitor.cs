/*
 * Views set the units they show, hear a unit number through Changed, then pull Current for that
 * unit.
 */
namespace TouchMcdu.Bridge.Core.Screen;

/// <summary>
/// What a view sees of a unit's screen. Pull-shaped: a monitor holds the demand it has been
/// given and says which unit changed; every unit always gets an answer, with a status when
/// there is nothing to show.
/// </summary>
public interface IScreenMonitor
{
    /// <summary>
    /// Carries only the unit number; handlers call Current to get the new state.
    /// </summary>
    event Action<int>? Changed;

    /// <summary>The units a view is actually showing.</summary>
    void SetDemand(IEnumerable<int> units);

    /// <summary>What a unit shows, or why it shows nothing.</summary>
    ScreenState Current(int unit);
}
