/*
 * Loads a stored screen layout from JSON into a McduScreenReading. The JSON is read into the
 * private FileFormat shape, and each glyph's base64 text is decoded into raw pixel bytes. The
 * loaded reading is then checked so that every glyph has exactly one byte per cell pixel.
 * LoadResource only finds the embedded stream and hands it to Load.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace TouchMcdu.Sdk;

/// <summary>
/// A captured reading of an MCDU screen: where the 24 columns and the rows fall on the
/// panel's own graphics, plus the picture of every glyph the CDU writes.
/// </summary>
public sealed record McduScreenReading(
    int FrameWidth,
    int FrameHeight,
    int CellWidth,
    int CellHeight,
    int CellTopAboveRowBottom,
    double FirstColumnLeft,
    double ColumnPitch,
    IReadOnlyList<int> RowBottoms,
    IReadOnlyList<McduGlyph> Glyphs)
{
    public const int Columns = 24;

    /// <summary>
    /// The row count is whatever number of row bottoms the file lists; only the column count is
    /// fixed.
    /// </summary>
    public int Rows => RowBottoms.Count;

    /// <summary>Reads a reading from its JSON file.</summary>
    public static McduScreenReading Load(Stream json)
    {
        // A JSON document that is just null deserializes to null and is turned into an
        // InvalidDataException here.
        var raw = JsonSerializer.Deserialize<FileFormat>(json, Json)
            ?? throw new InvalidDataException("Empty screen reading file.");

        // Convert.FromBase64String throws a FormatException if a glyph's text is not valid base64.
        var glyphs = raw.Glyphs
            .Select(g => new McduGlyph(g.Char, Convert.FromBase64String(g.Pixels)))
            .ToList();

        var reading = new McduScreenReading(
            raw.FrameWidth, raw.FrameHeight, raw.CellWidth, raw.CellHeight,
            raw.CellTopAboveRowBottom, raw.FirstColumnLeft, raw.ColumnPitch,
            raw.RowBottoms, glyphs);

        // With a 10 by 14 cell, each glyph must hold exactly 140 bytes, or the whole load fails.
        // An empty glyph list passes this check.
        if (glyphs.Any(g => g.Pixels.Length != reading.CellWidth * reading.CellHeight))
            throw new InvalidDataException("A glyph picture does not match the cell size.");

        return reading;
    }

    /// <summary>Reads a reading shipped as an embedded resource of the anchor type's assembly.</summary>
    public static McduScreenReading LoadResource(Type anchor, string resourceName)
    {
        // The name must be the full manifest resource name. The stream is disposed when this
        // method returns, after Load has read it.
        using var stream = anchor.Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                $"Resource {resourceName} not found in {anchor.Assembly.GetName().Name}.");
        return Load(stream);
    }

    /// <summary>
    /// Web defaults match property names without regard to case, so camelCase keys in the file bind
    /// to these records.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The on-disk shape. The pictures travel as base64, one byte per pixel.</summary>
    private sealed record FileFormat(
        int FrameWidth,
        int FrameHeight,
        int CellWidth,
        int CellHeight,
        int CellTopAboveRowBottom,
        double FirstColumnLeft,
        double ColumnPitch,
        List<int> RowBottoms,
        List<FileGlyph> Glyphs);

    /// <summary>
    /// The glyph's key is pinned to "char"; Pixels binds through the web naming defaults.
    /// </summary>
    private sealed record FileGlyph(
        [property: System.Text.Json.Serialization.JsonPropertyName("char")] string Char,
        string Pixels);
}

/// <summary>One character the CDU can draw: its value and a picture of it (one byte per pixel),
/// so a panel's rendering can be matched back to it.</summary>
public sealed record McduGlyph(string Char, byte[] Pixels);
