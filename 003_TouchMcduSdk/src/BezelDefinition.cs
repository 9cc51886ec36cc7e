namespace TouchMcdu.Sdk;

/// <summary>
/// A drawn bezel: the SVG markup, its viewBox size, where the screen sits in viewBox units, and
/// the ids of the keys drawn on it, in draw order.
/// </summary>
public sealed record BezelDefinition(string Svg, double Width, double Height, BezelRect Screen, IReadOnlyList<string> KeyIds);
