namespace TouchMcdu.Sdk;

/// <summary>
/// A binding from a physical key event to one or two simulator actions.
/// </summary>
public sealed record KeyBinding(SimAction OnPress, SimAction? OnRelease = null);
