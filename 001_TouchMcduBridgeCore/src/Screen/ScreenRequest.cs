/*
 * Carries a unit number and a ScreenMethod as one immutable value.
 */
namespace TouchMcdu.Bridge.Core.Screen;

public readonly record struct ScreenRequest(int Unit, ScreenMethod Method);
