/*
 * The bridge window's stacking choice, read and written in JSON by the WindowLayerJson converter.
 */
using System.Text.Json.Serialization;

namespace TouchMcdu.Bridge.Core.LocalWindow;

/// <summary>
/// Which order this program's window and the desktop are in.
/// </summary>
[JsonConverter(typeof(WindowLayerJson))]
public enum WindowLayer
{
    /// <summary>A normal window.</summary>
    None,

    AlwaysInBackground,

    AlwaysInForeground,
}
