/*
 * Draws a two-column table and sizes itself to fit. SetRows replaces the rows only when they
 * differ, then updates the accessible name, repaints and asks the parent to lay out again.
 * GetPreferredSize and OnPaint both use LabelWidth and Heights, so the rows drawn match the size
 * measured for layout. The label column is as wide as the widest label or LabelColumn text, and
 * each value wraps in what is left after the gap.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TouchMcdu.Bridge.Core;

namespace TouchMcdu.Bridge.Tray;

/// <summary>
/// A compact label/value table: labels on one clipped line, values wrapped into the remaining
/// width. The parent is laid out again when the rows change.
/// </summary>
internal sealed class LabelValueRows : Control
{
    public LabelValueRows()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        TabStop = false;
        AutoSize = true;
        AccessibleRole = AccessibleRole.StaticText;
        Margin = new Padding(0, 2, 0, 2);
    }

    private const TextFormatFlags OneLine = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
    private const TextFormatFlags Wrapped = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;

    private IReadOnlyList<LabelValue> _rows = Array.Empty<LabelValue>();

    [DefaultValue("")]
    public string LabelColumn { get; init; } = "";

    public void SetRows(IReadOnlyList<LabelValue> rows)
    {
        // Returning early when the rows match item by item skips a repaint and a parent layout
        // pass that would change nothing.
        if (rows.SequenceEqual(_rows)) return;
        _rows = rows;
        // A row with an empty label adds only its text, so the spoken name has no stray leading
        // colon.
        AccessibleName = string.Join("; ", rows.Select(r => r.Label.Length > 0 ? r.Label + ": " + r.Text : r.Text));
        Invalidate();
        // Laying out the parent lets it call GetPreferredSize again for the new rows.
        Parent?.PerformLayout(this, nameof(Text));
    }

    private int Gap => LogicalToDeviceUnits(14);
    private int RowGap => LogicalToDeviceUnits(5);

    private int LabelWidth()
        => _rows.Select(r => r.Label).Append(LabelColumn)
            .Max(l => TextRenderer.MeasureText(l, Font, Size.Empty, OneLine).Width);

    public override Size GetPreferredSize(Size proposedSize)
    {
        var label = LabelWidth();
        var width = label + Gap + _rows.Select(r => TextRenderer.MeasureText(r.Text, Font, Size.Empty, OneLine).Width)
                                  .DefaultIfEmpty().Max();
        // When MaximumSize caps the width, values wrap and Heights returns taller rows.
        if (MaximumSize.Width > 0) width = Math.Min(width, MaximumSize.Width);
        // For example, three rows of heights 15, 15 and 30 with a RowGap of 5 give 15+15+30+2*5 =
        // 70.
        return new Size(width, Heights(label, width).Sum() + RowGap * Math.Max(0, _rows.Count - 1));
    }

    /// <summary>Per-row heights for text wrapped into what remains of the width after the label.</summary>
    private IEnumerable<int> Heights(int labelWidth, int width)
    {
        // The floor of 1 keeps the measuring width positive when the label and gap fill the whole
        // control.
        var valueWidth = Math.Max(1, width - labelWidth - Gap);
        return _rows.Select(r =>
            Math.Max(Font.Height, TextRenderer.MeasureText(r.Text, Font, new(valueWidth, int.MaxValue), Wrapped).Height));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var label = LabelWidth();
        var valueX = label + Gap;
        var y = 0;
        foreach (var (row, height) in _rows.Zip(Heights(label, Width)))
        {
            TextRenderer.DrawText(g, row.Label, Font, new Rectangle(0, y, label, height),
                Brand.Current.Muted, OneLine | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, row.Text, Font, new Rectangle(valueX, y, Math.Max(1, Width - valueX), height),
                row.Color, Wrapped);
            y += height + RowGap;
        }
    }
}
