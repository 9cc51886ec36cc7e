namespace TouchMcdu.Sdk.Airbus;

using System.Collections.Generic;
using TouchMcdu.Sdk;

/// <summary>
/// The left/right bezel strip with embedded module-legend lamps.
/// No key caps.
/// </summary>
/// <param name="Rect">Bounding <see cref="BezelRect"/> of the whole strip (mm).</param>
/// <param name="Labels">The lamp legends, top → bottom.</param>
public sealed record SideStrip(BezelRect Rect, IReadOnlyList<StripLabel> Labels);

/// <summary>A module-legend lamp on the panel. It rides on a <see cref="SideStrip"/> and is
/// identified by <see cref="Id"/>.</summary>
/// <param name="Text">Default displayed text.</param>
/// <param name="Id">Stable identifier of the lamp.</param>
/// <param name="Lamp">Lamp colour.</param>
public sealed record StripLabel(string Text, string Id, LampColor Lamp = LampColor.White);
