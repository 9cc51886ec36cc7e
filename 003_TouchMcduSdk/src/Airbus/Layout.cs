/*
 * Describes panel geometry as value records in millimetres: key grids, circles, screw markers and
 * rounded corners. KeyGrid is the only one with behaviour. It places each cap by stepping from the
 * (0,0) cap's origin by whole multiples of the pitch. It then derives a touch cell from that cap.
 * Column and row are never range-checked, so any integer, including negatives, extends the grid
 * beyond its edges.
 */
namespace TouchMcdu.Sdk.Airbus;

using TouchMcdu.Sdk;

/// <summary>
/// Uniform grid of key caps / keyswitch cells on the panel.
/// All geometry is in panel mm.
/// </summary>
/// <param name="X">Left edge of the (0,0) cap.</param>
/// <param name="Y">Top edge of the (0,0) cap.</param>
/// <param name="Width">Cap width (mm).</param>
/// <param name="Height">Cap height (mm).</param>
/// <param name="PitchX">Horizontal cap-to-cap centre spacing (mm).</param>
/// <param name="PitchY">Vertical cap-to-cap centre spacing (mm).</param>
public readonly record struct KeyGrid(
    double X,
    double Y,
    double Width,
    double Height,
    double PitchX,
    double PitchY = 0)
{
    /// <summary>The visible cap <see cref="BezelRect"/> at (<paramref name="column"/>,
    /// <paramref name="row"/>).</summary>
    public BezelRect Cap(int column, int row) =>
        new(this.X + column * this.PitchX, this.Y + row * this.PitchY, this.Width, this.Height);

    /// <summary>
    /// The pitch-based cell <see cref="BezelRect"/> at (<paramref name="column"/>,
    /// <paramref name="row"/>), centred on the matching cap centre. Use this for
    /// hit-testing — it tiles the panel seamlessly at <c>PitchX</c> × <c>PitchY</c>.
    /// </summary>
    public BezelRect Cell(int column, int row)
    {
        // The cell is built from the cap so that both share one centre. A change to how caps are
        // placed then moves the touch areas with them.
        var cap = this.Cap(column, row);
        // The cell spans a full pitch around the cap centre, so cells in adjacent columns or rows
        // meet exactly and a touch in the gap between two narrower caps still lands on a key. For
        // example, with PitchX 10 and a cap centre at 24, this cell runs from 19 to 29. The next
        // column's centre is 34, so its cell starts at 29.
        return new BezelRect(cap.CenterX - (this.PitchX / 2), cap.CenterY - (this.PitchY / 2), this.PitchX, this.PitchY);
    }
}

/// <summary>
/// Uniform grid of round key switches. Same coordinate convention as
/// <see cref="KeyGrid"/>: (0,0) is top-left, column increases to the right, row downward.
/// </summary>
/// <param name="CenterX">X of the (0,0) switch centre.</param>
/// <param name="CenterY">Y of the (0,0) switch centre.</param>
/// <param name="Radius">Switch cap radius (mm).</param>
/// <param name="PitchX">Horizontal centre spacing (mm).</param>
/// <param name="PitchY">Vertical centre spacing (mm).</param>
public readonly record struct RoundKeyGrid(
    double CenterX,
    double CenterY,
    double Radius,
    double PitchX,
    double PitchY);

/// <summary>
/// A circle on the panel.
/// </summary>
/// <param name="Cx">Panel X centre (mm).</param>
/// <param name="Cy">Panel Y centre (mm).</param>
/// <param name="R">Radius (mm).</param>
public readonly record struct Circle(double Cx, double Cy, double R);

/// <summary>
/// A screw / fastener marker. This is a visual marker, not a button.
/// </summary>
/// <param name="Cx">Panel X centre (mm).</param>
/// <param name="Cy">Panel Y centre (mm).</param>
/// <param name="R">Marker radius (mm).</param>
/// <param name="Head">Fastener head shape.</param>
/// <param name="AngleDegrees">Head angle in degrees.</param>
public readonly record struct Screw(
    double Cx,
    double Cy,
    double R,
    ScrewHead Head = ScrewHead.Phillips,
    double AngleDegrees = 90);

/// <summary>
/// A rounded panel corner.
/// </summary>
/// <param name="X">Panel X at the rounded corner (mm).</param>
/// <param name="Y">Panel Y at the rounded corner (mm).</param>
/// <param name="R">Fillet radius (mm).</param>
public record struct Corner(double X, double Y, double R = 0);
