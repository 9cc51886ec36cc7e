/*
 * Turns an exported block into positioned glyphs, walking the grid row by row, left to right. It
 * skips blank cells and stops at the first cell the block does not fully cover.
 */
using System.Collections.Immutable;
using TouchMcdu.Bridge.Core.Screen;
using TouchMcdu.Sdk;

namespace TouchMcdu.Bridge.Core.Export;

/// <summary>Decodes the block the sim pushes into what the screen shows.</summary>
internal static class ExportText
{
    /// <summary>
    /// Three bytes per character — the letter, its colour, and its size flags — read against
    /// the format's palette and symbol table, rows in display order. A block that is too
    /// short is taken as what it has. A colour beyond the palette gets the default colour; a
    /// letter not in the table is shown as itself.
    /// </summary>
    public static IReadOnlyList<ScreenGlyph> Decode(McduExportFormat format, ImmutableArray<byte> bytes)
    {
        var glyphs = new List<ScreenGlyph>();
        for (var row = 0; row < format.Rows; row++)
        for (var column = 0; column < format.Columns; column++)
        {
            // Cell row 2, column 5 on a 24-column grid starts at byte (2*24+5)*3 = 159.
            var offset = (row * format.Columns + column) * McduExportFormat.CellBytes;
            if (offset + McduExportFormat.CellBytes > bytes.Length) return glyphs;

            var letter = (char)bytes[offset];
            // Null and space cells add nothing, so the list holds only visible characters.
            if (letter is '\0' or ' ') continue;

            var colour = bytes[offset + 1] < format.Colours.Count ? format.Colours[bytes[offset + 1]] : default(ScreenColour);
            // A cell is large unless its flag byte shares a bit with the SmallFont mask.
            var large = (bytes[offset + 2] & format.SmallFont) is 0;
            var text = format.Symbols.TryGetValue(letter, out var symbol) ? symbol : letter.ToString();
            glyphs.Add(new ScreenGlyph(row, column, text, colour, large, Confident: true));
        }

        return glyphs;
    }
}
