using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Screen;

/// <summary>
/// The MCDU's display at one moment, addressed by the unit it belongs to.
/// </summary>
/// <param name="Unit">Which MCDU, 1-based, same numbering the routes use.</param>
public sealed record ScreenState(
    int Unit,
    ScreenStatus Status,
    IReadOnlyList<ScreenGlyph> Glyphs)
{
    /// <summary>
    /// Identifies this screen when one is repeated: the status together with the key of
    /// the screen's text, computed once where the state is built.
    /// </summary>
    public string Key { get; } = $"{Status}#{new ScreenText(Glyphs, 0, 0).Key}";
}

/// <summary>
/// One utterance of the display: the screen itself, and what got in front of it.
/// </summary>
public readonly record struct ScreenShown(ScreenStatus Status, bool ThroughMirror);
