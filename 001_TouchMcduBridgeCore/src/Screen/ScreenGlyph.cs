using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Screen;

/// <summary>One character on a unit's screen.</summary>
/// <param name="Row">0-based row.</param>
/// <param name="Col">0-based column; a read picture may place a character half a column over.</param>
/// <param name="Char">The text drawn, a symbol already put in place of its code.</param>
/// <param name="Large">Drawn in the large font.</param>
/// <param name="Confident">A sure character: exported as it is, or read with a confident match.</param>
public sealed record ScreenGlyph(int Row, double Col, string Char, ScreenColour Colour, bool Large, bool Confident);
