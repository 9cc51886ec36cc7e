/*
 * Names each button on the local window's title bar.
 */
namespace TouchMcdu.Bridge.Core.LocalWindow;

/// <summary>The buttons on the window's title bar.</summary>
public enum BarButton
{
    Settings,
    Fullscreen,
    Minimize,
    Maximize,
    Close,
}
