/*
 * The local window's preferences as the page asks for them over WebView2's message channel:
 * {"t":"layer","layer":"alwaysInForeground"}, {"t":"rememberPosition","on":true} or
 * {"t":"pcKeyboard","on":true}. Anything else is no request.
 */
using System.Text.Json;
using TouchMcdu.Bridge.Core.LocalWindow;

namespace TouchMcdu.Bridge.Tray;

/// <summary>What the local window's host starts the page with.</summary>
internal sealed record HostOptions(WindowLayer Layer, bool RememberPosition, bool PcKeyboardInput);

/// <summary>A preference the page asks the window to change.</summary>
internal abstract record PageRequest
{
    /// <summary>The request a page message carries; null for anything else.</summary>
    public static PageRequest? Parse(string json)
    {
        try
        {
            var m = JsonDocument.Parse(json).RootElement;
            return m.GetProperty("t").GetString() switch
            {
                "layer" when Enum.TryParse<WindowLayer>(m.GetProperty("layer").GetString(), ignoreCase: true, out var layer) => new LayerRequest(layer),
                "rememberPosition" => new RememberPositionRequest(m.GetProperty("on").GetBoolean()),
                "pcKeyboard" => new PcKeyboardRequest(m.GetProperty("on").GetBoolean()),
                _ => null,
            };
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
}

internal sealed record LayerRequest(WindowLayer Layer) : PageRequest;

internal sealed record RememberPositionRequest(bool On) : PageRequest;

internal sealed record PcKeyboardRequest(bool On) : PageRequest;
