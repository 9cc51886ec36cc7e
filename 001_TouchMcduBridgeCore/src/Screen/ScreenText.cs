/*
 * Pairs recognised glyphs with lit and matched cell counts, judging display likeness from the
 * counts and building a comparable key from the glyphs.
 */
namespace TouchMcdu.Bridge.Core.Screen;

public sealed record ScreenText
{
    public ScreenText(IReadOnlyList<ScreenGlyph> Glyphs, int LitCells, int MatchedCells)
    {
        this.Glyphs = Glyphs;
        this.LitCells = LitCells;
        this.MatchedCells = MatchedCells;
        // The key follows list order, so the same glyphs listed in a different order give a
        // different key.
        Key = string.Join('|', Glyphs.Select(g => $"{g.Row},{g.Col},{g.Char},{(int)g.Colour},{(g.Large ? 1 : 0)}"));
    }

    public static ScreenText Empty { get; } = new(Array.Empty<ScreenGlyph>(), 0, 0);
    public IReadOnlyList<ScreenGlyph> Glyphs { get; init; }
    public int LitCells { get; init; }
    public int MatchedCells { get; init; }
    /// <summary>
    /// With 20 lit cells, 15 matched pass; fewer than 10 lit cells never pass.
    /// </summary>
    public bool LooksLikeMcdu => LitCells >= 10 && MatchedCells >= LitCells * 0.75;
    public string Key { get; }

    public void Deconstruct(out IReadOnlyList<ScreenGlyph> Glyphs, out int LitCells, out int MatchedCells)
    {
        Glyphs = this.Glyphs;
        LitCells = this.LitCells;
        MatchedCells = this.MatchedCells;
    }
}
