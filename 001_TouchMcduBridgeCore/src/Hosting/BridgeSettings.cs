using TouchMcdu.Bridge.Core.LocalWindow;

namespace TouchMcdu.Bridge.Core.Hosting;

/// <summary>Persisted Settings-page state.</summary>
public sealed record BridgeSettings
{
    /// <summary>Port the bridge listens on.</summary>
    public int Port { get; init; } = 8320;

    /// <summary>Open the local window at launch.</summary>
    public bool OpenWindowOnStart { get; init; }

    /// <summary>Restore the local window where it last sat.</summary>
    public bool RememberWindowPosition { get; init; }

    /// <summary>Where the local window last sat; null until it has been placed.</summary>
    public WindowBounds? LocalWindowBounds { get; init; }

    /// <summary>Where the window sits relative to the others.</summary>
    public WindowLayer LocalWindowLayer { get; init; }

    /// <summary>Take input from the PC keyboard as well as the mouse.</summary>
    public bool PcKeyboardInput { get; init; }
}
