namespace TouchMcdu.Bridge.Core.Screen;

/// <summary>
/// Which of the two ways of reading a screen a plugin has opted into.
/// </summary>
public enum ScreenMethod
{
    /// <summary>SetClientData blocks the sim pushes for the subscriber.</summary>
    Native,

    /// <summary>The mirror monitor's own window.</summary>
    Mirror,
}
