namespace TouchMcdu.Bridge.Core.LocalWindow;

/// <summary>
/// How passing the keyboard to or back from another window ended.
/// </summary>
public enum KeyboardHandOverResult
{
    /// <summary>Taken.</summary>
    Taken,

    /// <summary>It was already there. No state change.</summary>
    HadItAlready,

    /// <summary>Given back, after being taken.</summary>
    GivenBack,

    /// <summary>There was nothing to give back.</summary>
    NothingToGiveBack,

    /// <summary>The window is not in front.</summary>
    NotInFront,

    /// <summary>The window is gone.</summary>
    WindowGone,

    /// <summary>The hand-over was refused.</summary>
    Refused,
}
