/*
 * Lays out a title bar scaled for the monitor and maps a point on it to a zone. Button rectangles
 * are right-aligned by their slot in Order. Title fills the space between the icon and the
 * leftmost button. HitTest checks, in this order, whether the point is off the bar, in the top
 * resize band, on a button, or on the caption. WindowLayers separately decides whether a window
 * move should be redirected to keep the chosen z-order layer.
 */
using System.Drawing;

namespace TouchMcdu.Bridge.Core.LocalWindow;

/// <summary>The local window's title bar: where each button goes and what a click there means, free
/// of Windows so the geometry and the hit test can be unit tested. The logical sizes scale with the
/// monitor.</summary>
public sealed record WindowBar(int Width, double Scale, int ResizeBand)
{
    /// <summary>
    /// Logical sizes are multiplied by Scale through Scaled, so at Scale 1.5 the bar is 48 high and
    /// each button 69 wide.
    /// </summary>
    private const int LogicalHeight = 32;
    private const int LogicalButtonWidth = 46;
    private const int LogicalIcon = 16;
    private const int LogicalMargin = 8;

    /// <summary>The caption buttons, in their left-to-right order.</summary>
    public static IReadOnlyList<BarButton> Buttons => Order;

    public int Height => Scaled(LogicalHeight);
    private int ButtonWidth => Scaled(LogicalButtonWidth);

    /// <summary>The caption buttons sit at the right edge, in this order, so adding one only shifts
    /// the others.</summary>
    private static readonly BarButton[] Order =
        [BarButton.Settings, BarButton.Fullscreen, BarButton.Minimize, BarButton.Maximize, BarButton.Close];

    public Rectangle Bounds(BarButton button)
    {
        // Slots count from the right edge. Close (index 4) gets slot 1, and Settings (index 0)
        // gets slot 5, so at Width 440 and Scale 1 Settings starts at 440 - 5 * 46 = 210.
        var slot = Order.Length - Array.IndexOf(Order, button);
        return new Rectangle(Width - slot * ButtonWidth, 0, ButtonWidth, Height);
    }

    /// <summary>The icon sits at the left edge, vertically centred.</summary>
    public Rectangle Icon
    {
        get
        {
            var size = Scaled(LogicalIcon);
            return new Rectangle(Scaled(LogicalMargin), (Height - size) / 2, size, size);
        }
    }

    /// <summary>Everything between the icon and the buttons that is not a button.</summary>
    public Rectangle Title
    {
        get
        {
            var left = Icon.Right + Scaled(LogicalMargin);
            // At Scale 1 the icon ends at 24 and the title starts at 32, giving a width of 178
            // before Settings. The width clamps to 0 when the bar is too narrow for the buttons to
            // clear the icon.
            return new Rectangle(left, 0, Math.Max(0, Bounds(Order[0]).Left - left), Height);
        }
    }

    public BarHit HitTest(int x, int y)
    {
        if (x < 0 || x >= Width || y < 0 || y >= Height) return new BarHit(BarZone.Off);
        // The resize band is tested before the buttons, so the top rows of a button resize instead
        // of clicking. Each corner spans twice the band, so a band of 4 gives x < 8 for top-left.
        if (y < ResizeBand)
        {
            var corner = 2 * ResizeBand;
            return new BarHit(x < corner ? BarZone.ResizeTopLeft
                : x >= Width - corner ? BarZone.ResizeTopRight
                : BarZone.ResizeTop);
        }
        // Buttons do not overlap, so at most one matches. Everything else on the bar, the icon and
        // title included, is Caption.
        foreach (var button in Order)
            if (Bounds(button).Contains(x, y)) return new BarHit(BarZone.Button, button);
        return new BarHit(BarZone.Caption);
    }

    /// <summary>
    /// Math.Round defaults to rounding halves to even, so 46 * 1.25 = 57.5 becomes 58.
    /// </summary>
    private int Scaled(int logical) => (int)Math.Round(logical * Scale);
}

/// <summary>Kept out of <see cref="WindowBar"/> so the record still destructures into its parameters.</summary>
public static class WindowLayers
{
    /// <summary>
    /// A move flagged NoZOrder leaves the z-order alone and passes through. Otherwise Rewrite
    /// returns the wanted insert-after handle, unless the move already targets it.
    /// </summary>
    public const uint NoZOrder = 0x0004;    // SWP_NOZORDER
    public const nint Bottom = 1;           // HWND_BOTTOM
    public const nint TopMost = -1;         // HWND_TOPMOST

    /// <summary>Where to re-place the window because its layer asks for it, or null to leave it alone.
    /// Idempotent once the layer and position agree, so answering our own repositioning ends it.</summary>
    public static nint? Rewrite(WindowLayer layer, uint flags, nint insertAfter) => layer switch
    {
        WindowLayer.AlwaysInBackground when (flags & NoZOrder) == 0 && insertAfter != Bottom => Bottom,
        WindowLayer.AlwaysInForeground when (flags & NoZOrder) == 0 && insertAfter != TopMost => TopMost,
        _ => null,
    };
}
