/*
 * Themes the tray context menu from the current palette. The nested color table supplies
 * backgrounds, borders, separators and the selection fill. The renderer's overrides choose text
 * and checkmark colors that read against that fill. Each color is read from Brand.Current when it
 * is asked for, and nothing is stored here.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TouchMcdu.Bridge.Tray;

/// <summary>
/// The context menu in the window's palette. Colors and the checkmark glyph only: the renderer
/// keeps drawing the text, where an owner-drawn menu would have to put the caption back by hand and
/// would never draw a highlight exactly like another control's.
/// </summary>
internal sealed class BrandMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// RoundedEdges set to false gives the menu square corners.
    /// </summary>
    public BrandMenuRenderer() : base(new BrandMenuColors()) { RoundedEdges = false; }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // With system colors the highlight is the accent itself, so selected text takes OnAccent;
        // otherwise the highlight is a light tint and Text still reads on it.
        var p = Brand.Current;
        // Disabled items are checked first, so they stay Muted even while selected.
        e.TextColor = !e.Item.Enabled ? p.Muted
                    : e.Item.Selected && p.UseSystemColors ? p.OnAccent : p.Text;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        var p = Brand.Current;
        var color = e.Item.Selected && p.UseSystemColors ? p.OnAccent : p.Text;
        // The glyph is drawn in place of the base check image, which is why the base method is not
        // called, and it is centered in the image rectangle.
        TextRenderer.DrawText(e.Graphics, "\uE73E", Brand.Icons, e.ImageRectangle, color,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding
            | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
    }

    private sealed class BrandMenuColors : ProfessionalColorTable
    {
        private static Palette P => Brand.Current;
        /// <summary>
        /// One fill serves hover, selected and pressed, and both gradient ends are equal, so every
        /// highlight is flat.
        /// </summary>
        private static Color Selected => P.UseSystemColors ? P.Accent : Brand.Mix(P.Surface, P.Accent, 0.25f);

        public override Color ToolStripDropDownBackground => P.Surface;
        /// <summary>
        /// All three margin stops are Surface, so the image column does not stand out from the menu
        /// body.
        /// </summary>
        public override Color ImageMarginGradientBegin => P.Surface;
        public override Color ImageMarginGradientMiddle => P.Surface;
        public override Color ImageMarginGradientEnd => P.Surface;
        public override Color MenuBorder => P.Border;
        public override Color MenuItemBorder => P.Accent;
        public override Color MenuItemSelected => Selected;
        public override Color MenuItemSelectedGradientBegin => Selected;
        public override Color MenuItemSelectedGradientEnd => Selected;
        public override Color MenuItemPressedGradientBegin => Selected;
        public override Color MenuItemPressedGradientEnd => Selected;
        public override Color SeparatorDark => P.Border;
        /// <summary>
        /// The light half is set to Surface and disappears, leaving a single Border-colored
        /// separator line.
        /// </summary>
        public override Color SeparatorLight => P.Surface;
    }
}
