/*
 * Renders a control-unit front plate as a single SVG string. It scales each reference-space
 * coordinate by one factor, 1000 / RefWidth, so the picture keeps its proportions at any size.
 * Build hands a layout and a theme to a private Builder, which appends to one StringBuilder in
 * painter's order: the shared defs, the plate layers inside a body clip, the display, the
 * decorations, then the keys. RectKey and RoundKey record each key id as they draw it. The result
 * carries the markup, the viewBox size, the screen box in viewBox units and those ids in draw
 * order. Shapes are closures taking an offset, so one outline can be stamped several times for
 * shadow, lit edge and face.
 */
using System.Globalization;
using System.Text;

namespace TouchMcdu.Sdk.Airbus;

/// <summary>
/// Draws the bezel of a control and display unit as SVG: the plate, the rail, the raised blocks, the
/// recessed display window, the line-select key furniture, the annunciators, sensors, grips, side
/// strips and screws, and every key with its legend and hit area.
///
/// The drawing is unitless. Everything is drawn in the layout's reference space and scaled once by
/// a single uniform factor, so the aspect ratio (and so key circularity and rounded corners) is
/// preserved at any output width.
/// </summary>
public static class AirbusMcduBezel
{
    /// <summary>The SVG viewBox width. Fixes the coordinate space the container positions the display in.</summary>
    public const double ViewBoxWidth = 1000.0;

    /// <summary>
    /// Builds the bezel for one layout under one theme. All theme-specific values arrive here and only
    /// here.
    /// </summary>
    public static BezelDefinition Build(AirbusMcduLayout layout, AirbusMcduTheme theme) =>
        new Builder(layout, theme).Build();

    /// <summary>
    /// Arrow builds the Right shape and maps its points for the other three directions; Left and
    /// Right take their length from the cap width, Up and Down from its height.
    /// </summary>
    private enum ArrowDirection
    {
        Left = 0,
        Right = 1,
        Up = 2,
        Down = 3,
    }

    /// <summary>
    /// All is the union of Top and Bottom (1 | 2 = 3), so HasFlag(Top) and HasFlag(Bottom) both
    /// hold for All; RectKey treats All as the plain rounded-rect case.
    /// </summary>
    [Flags]
    private enum Corners
    {
        Top = 1,
        Bottom = 2,
        All = 3,
    }

    /// <summary>
    /// Each instance serves one Build call: the StringBuilder and key list are never cleared, and
    /// the public Build makes a fresh instance every time.
    /// </summary>
    private sealed class Builder
    {
        private readonly AirbusMcduLayout _layout;
        private readonly AirbusMcduTheme _theme;
        private readonly double _scale;            // uniform scale, reference length -> viewBox unit
        private readonly string _idPrefix;            // id prefix, unique per variant for the inline sprite
        private readonly StringBuilder _sb;    // SVG fragment
        private readonly List<string> _keys;   // key ids, in draw order
        /// <summary>
        /// Cached outline for FramePath, built on first read and then shared by the plate clip, the
        /// frame fill and the three grain passes.
        /// </summary>
        private string _frame;

        public Builder(AirbusMcduLayout layout, AirbusMcduTheme theme)
        {
            _layout = layout;
            _theme = theme;
            // Example: a RefWidth of 400 gives a scale of 2.5, so a reference length of 12 is
            // written as 30 viewBox units by N.
            _scale = ViewBoxWidth / _layout.RefWidth;
            // The prefix goes on every defs id and on every url(#...) reference built in this
            // class, so the two always match.
            _idPrefix = _theme.Name + "-";
            _sb = new StringBuilder();
            _keys = new List<string>();
        }

        // The plate silhouette used as a clip: the polygon when the bezel has one, else its rect.
        private string FramePath => _frame ??= RoundedPath(FrameOutline, closed: true);

        private IReadOnlyList<Corner> FrameOutline
        {
            get
            {
                // A layout-supplied outline wins; otherwise the body rect's four corners are
                // listed clockwise on screen (top-left, top-right, bottom-right, bottom-left),
                // each to be rounded by BodyRadius.
                if (_layout.FrameOutline.Count > 0) return _layout.FrameOutline;
                BezelRect body = BodyRect;
                return new[]
                {
                    new Corner(body.X, body.Y, _layout.BodyRadius),
                    new Corner(body.Right, body.Y, _layout.BodyRadius),
                    new Corner(body.Right, body.Bottom, _layout.BodyRadius),
                    new Corner(body.X, body.Bottom, _layout.BodyRadius),
                };
            }
        }

        public BezelDefinition Build()
        {
            // Example: RefWidth 400 and RefHeight 560 give a scale of 2.5 and a viewBox height of
            // 1400; the height is rounded to one decimal before being written.
            double height = Math.Round(_layout.RefHeight * _scale, 1);
            _sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {R(ViewBoxWidth)} {R(height)}\" " +
                       $"class=\"mcdu-bezel\" data-variant=\"{Esc(_theme.Name)}\" data-backlight=\"{Esc(_theme.Backlight)}\" data-backlight-glow=\"{Esc(_theme.BacklightGlow)}\" " +
                       $"font-family=\"{Esc(_theme.FontFamily)}\" font-weight=\"{_theme.LegendWeight}\">");
            Defs();
            // The plate layers up to Grain sit in a group clipped to the body rect's rounded
            // outline, and each later call paints over the earlier ones.
            _sb.Append($"<g clip-path=\"url(#{_idPrefix}body-clip)\">");
            Body();
            Rail();
            Frame();
            Blocks();
            Island();
            ScreenRecess();
            LskFurniture();   // the shelves the LSKs sit on
            Grain();          // tints the whole plate and its raised blocks
            _sb.Append("</g>");                // clipped to the plate: nothing here spills past it
            // The display, decorations and keys come after the clip group closes, so the display's
            // wide halo is not cut by the body outline, and the keys, painted last, cover
            // everything else.
            Display();
            Decorations();    // annunciator bars, sensors, front grips, strips, screws
            _sb.Append("<g class=\"keys\">");
            LineSelectKeys();
            FunctionKeys();
            BrightnessKeys();
            Cluster();
            Alpha();
            Numeric();
            _sb.Append("</g></svg>");

            // The screen lived in reference space; the renderer overlays it by positioning against the
            // viewBox, so its box is mapped into viewBox units.
            var screen = new BezelRect(_layout.Screen.X * _scale, _layout.Screen.Y * _scale, _layout.Screen.Width * _scale, _layout.Screen.Height * _scale);
            // Key ids leave in call order: six rows of line-select keys with left before right in
            // each row, the function keys column by column with the top key first, BRT, DIM, the
            // cluster, the alpha grid and the numeric pad.
            return new BezelDefinition(_sb.ToString(), ViewBoxWidth, height, screen, _keys.ToArray());
        }

        // --- defs -------------------------------------------------------------------------------

        private void Defs()
        {
            // The inset filter shifts the shape's alpha 1.2 right and 2.2 down, blurs it and
            // subtracts it from the original alpha; what survives lies along the top and left
            // inner edges, and the black flood at the theme's InsetShadow opacity is kept only
            // there and merged over the source.
            BezelRect body = BodyRect;
            // In plastic-noise the matrix copies the noise's red channel into all four channels;
            // the discrete tables then snap colour to black below one half and to white above it.
            // The alpha table makes mid-grey transparent and both extremes opaque, which leaves
            // hard dark and light grains. The pattern's 120-unit tile is written in viewBox units,
            // not through N.
            _sb.Append("<defs>")
               .Append($"<clipPath id=\"{_idPrefix}body-clip\"><rect x=\"{N(body.X)}\" y=\"{N(body.Y)}\" width=\"{N(body.Width)}\" height=\"{N(body.Height)}\" rx=\"{N(_layout.BodyRadius)}\"/></clipPath>")
               .Append($"<clipPath id=\"{_idPrefix}plate-clip\"><path d=\"{FramePath}\"/></clipPath>")
               .Append($"<clipPath id=\"{_idPrefix}screen-clip\"><{RectGeo(_layout.ScreenFrame, _layout.ScreenFrameRadius)(0, 0)}/></clipPath>")
               .Append(Blur("soft", 1.1))
               .Append(Blur("soft-wide", 2.6))

               // The inset shadow: an offset, blurred copy of the shape's alpha, kept only along the
               // inner edge and merged over the source.
               .Append($"<filter id=\"{_idPrefix}inset\" x=\"0\" y=\"0\" width=\"1\" height=\"1\" color-interpolation-filters=\"sRGB\">")
               .Append($"<feOffset in=\"SourceAlpha\" dx=\"{N(1.2)}\" dy=\"{N(2.2)}\" result=\"o\"/>")
               .Append($"<feGaussianBlur in=\"o\" stdDeviation=\"{N(1.8)}\" result=\"b\"/>")
               .Append("<feComposite in=\"SourceAlpha\" in2=\"b\" operator=\"arithmetic\" k2=\"1\" k3=\"-1\" result=\"edge\"/>")
               .Append($"<feFlood flood-color=\"#000\" flood-opacity=\"{R(_theme.InsetShadow)}\"/>")
               .Append("<feComposite in2=\"edge\" operator=\"in\" result=\"shadow\"/>")
               .Append("<feMerge><feMergeNode in=\"SourceGraphic\"/><feMergeNode in=\"shadow\"/></feMerge>")
               .Append("</filter>")

               // Fine grey noise for the plate grain.
               .Append($"<filter id=\"{_idPrefix}paint\" x=\"0\" y=\"0\" width=\"1\" height=\"1\" color-interpolation-filters=\"sRGB\">")
               .Append("<feTurbulence type=\"fractalNoise\" baseFrequency=\"0.8\" numOctaves=\"3\" seed=\"7\" stitchTiles=\"stitch\"/>")
               .Append("<feColorMatrix type=\"matrix\" values=\"0.33 0.33 0.33 0 0 0.33 0.33 0.33 0 0 0.33 0.33 0.33 0 0 0 0 0 0 1\"/>")
               .Append("</filter>")

               // Broad, low-frequency grey noise for the plate mottle.
               .Append($"<filter id=\"{_idPrefix}mottle\" x=\"0\" y=\"0\" width=\"1\" height=\"1\" color-interpolation-filters=\"sRGB\">")
               .Append("<feTurbulence type=\"fractalNoise\" baseFrequency=\"0.045\" numOctaves=\"3\" seed=\"5\" stitchTiles=\"stitch\"/>")
               .Append("<feColorMatrix type=\"matrix\" values=\"0.33 0.33 0.33 0 0 0.33 0.33 0.33 0 0 0.33 0.33 0.33 0 0 0 0 0 0 1\"/>")
               .Append("</filter>")

               // Sparse white speckle.
               .Append($"<filter id=\"{_idPrefix}fleck\" x=\"0\" y=\"0\" width=\"1\" height=\"1\" color-interpolation-filters=\"sRGB\">")
               .Append("<feTurbulence type=\"fractalNoise\" baseFrequency=\"0.9\" numOctaves=\"1\" seed=\"3\" stitchTiles=\"stitch\"/>")
               .Append("<feColorMatrix type=\"matrix\" values=\"0 0 0 0 1 0 0 0 0 1 0 0 0 0 1 14 0 0 0 -10\"/>")
               .Append("</filter>")

               // The plastic keys: one close, hard, granular noise channel, tiled as a pattern.
               .Append($"<filter id=\"{_idPrefix}plastic-noise\" x=\"0\" y=\"0\" width=\"1\" height=\"1\" color-interpolation-filters=\"sRGB\">")
               .Append("<feTurbulence type=\"fractalNoise\" baseFrequency=\"1.3\" numOctaves=\"2\" seed=\"11\" stitchTiles=\"stitch\"/>")
               .Append("<feColorMatrix type=\"matrix\" values=\"1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1 0 0 0 0\"/>")
               .Append("<feComponentTransfer>")
               .Append("<feFuncR type=\"discrete\" tableValues=\"0 1\"/><feFuncG type=\"discrete\" tableValues=\"0 1\"/><feFuncB type=\"discrete\" tableValues=\"0 1\"/>")
               .Append("<feFuncA type=\"table\" tableValues=\"1 0 1\"/>")
               .Append("</feComponentTransfer>")
               .Append("</filter>")
               .Append($"<pattern id=\"{_idPrefix}plastic\" patternUnits=\"userSpaceOnUse\" width=\"120\" height=\"120\">")
               .Append($"<rect width=\"120\" height=\"120\" filter=\"url(#{_idPrefix}plastic-noise)\"/>")
               .Append("</pattern>")
               .Append("</defs>");
        }

        /// <summary>
        /// The filter region is widened by 40% on every side so the blur's spread is not cut off at
        /// the shape's bounding box; the deviation is a reference length and passes through N.
        /// </summary>
        private string Blur(string id, double deviation) =>
            $"<filter id=\"{_idPrefix}{id}\" x=\"-40%\" y=\"-40%\" width=\"180%\" height=\"180%\"><feGaussianBlur stdDeviation=\"{N(deviation)}\"/></filter>";

        /// <summary>
        /// Example: RefWidth 400, RefHeight 560 and an inset of 4 give a body at (4, 4) sized 392
        /// by 552 in reference units.
        /// </summary>
        private BezelRect BodyRect => new(_layout.BodyInset, _layout.BodyInset,
            _layout.RefWidth - 2 * _layout.BodyInset, _layout.RefHeight - 2 * _layout.BodyInset);

        // --- the element stack ------------------------------------------------------------------

        // An element's shape is a closure, so one shape can be drawn at several offsets: the shape is
        // `element-local + (dx, dy)`.
        private delegate string Geo(double dx, double dy);

        /// <summary>
        /// The Geo closure supplies the element name and geometry at the offset, the paint string
        /// supplies the remaining attributes, and together they form one self-closing element.
        /// </summary>
        private void Draw(Geo geo, string paint, double dx = 0, double dy = 0) =>
            _sb.Append('<').Append(geo(dx, dy)).Append(' ').Append(paint).Append("/>");

        /// <summary>
        /// An opacity of 1 or more writes no fill-opacity attribute, so it appears only when the
        /// colour is faded.
        /// </summary>
        private static string Paint(string color, double opacity = 1)
        {
            string fill = $"fill=\"{color}\"";
            return opacity < 1 ? fill + $" fill-opacity=\"{R(opacity)}\"" : fill;
        }

        // A raised element: its shadow below, its lit edge above, then its face.
        private void Raised(Geo geo, string face, double up, double down)
        {
            // The face is drawn last and covers both copies except where they are shifted out: the
            // shadow shows below the face by down units and the light above it by up units.
            Draw(geo, Paint("#000", _theme.EdgeShadow), 0, down);
            Draw(geo, Paint(_theme.EdgeLight, _theme.EdgeLightOpacity), 0, -up);
            Draw(geo, Paint(face));
        }

        // A sunken element: the lit edge below, the shadow above, then its floor with the inset shadow.
        private void Sunken(Geo geo, string floor, double up = 0.8, double down = 0.9, string attributes = null)
        {
            // The order is the reverse of Raised: light shows below the floor and shadow above it.
            // The optional attributes, such as a class or data id, go only on the floor element
            // that carries the inset filter.
            Draw(geo, Paint(_theme.EdgeLight, _theme.EdgeLightOpacity), 0, down);
            Draw(geo, Paint("#000", _theme.EdgeShadow), 0, -up);
            Draw(geo, Paint(floor) + " filter=\"url(#" + _idPrefix + "inset)\"" + (attributes == null ? "" : " " + attributes));
        }

        // A soft blurred shadow under an element.
        private void Halo(Geo geo, double opacity, double dy = 0, bool wide = false) =>
            Draw(geo, $"{Paint("#000", opacity)} filter=\"url(#{_idPrefix}{(wide ? "soft-wide" : "soft")})\"", 0, dy);

        /// <summary>
        /// Negative radii, which arise when an inset such as radius - 1.4 exceeds a small key
        /// radius, are clamped to 0 and give square corners.
        /// </summary>
        private Geo RectGeo(BezelRect r, double radius) =>
            (dx, dy) => $"rect x=\"{N(r.X + dx)}\" y=\"{N(r.Y + dy)}\" width=\"{N(r.Width)}\" height=\"{N(r.Height)}\" rx=\"{N(Math.Max(0, radius))}\"";

        private Geo CircleGeo(double cx, double cy, double r) =>
            (dx, dy) => $"circle cx=\"{N(cx + dx)}\" cy=\"{N(cy + dy)}\" r=\"{N(r)}\"";

        /// <summary>
        /// Path data is already in viewBox units, so an offset becomes a translate transform,
        /// itself scaled through N, instead of rewritten coordinates; a zero offset writes no
        /// transform.
        /// </summary>
        private Geo PathGeo(string d) =>
            (dx, dy) => dx == 0 && dy == 0 ? $"path d=\"{d}\"" : $"path d=\"{d}\" transform=\"translate({N(dx)} {N(dy)})\"";

        // A rectangle grown outward on every side by the same margin (shrunk for a negative margin).
        private static BezelRect Grow(BezelRect r, double by) =>
            new(r.X - by, r.Y - by, r.Width + 2 * by, r.Height + 2 * by);

        /// <summary>
        /// Traces clockwise from the top edge and rounds only the corners named in the flags. Radii
        /// are clamped to half the height, so a rect 10 high asked for radius 8 gets 5. Corners
        /// left out stay right angles, which keeps a rocker's shared edge square.
        /// </summary>
        private string RoundedRectPath(BezelRect r, double radius, Corners corners)
        {
            double top = corners.HasFlag(Corners.Top) ? Math.Max(0, Math.Min(radius, r.Height / 2)) : 0;
            double bottom = corners.HasFlag(Corners.Bottom) ? Math.Max(0, Math.Min(radius, r.Height / 2)) : 0;
            var sb = new StringBuilder();
            sb.Append($"M{N(r.X + top)} {N(r.Y)}H{N(r.Right - top)}");
            if (top > 0) sb.Append($"A{N(top)} {N(top)} 0 0 1 {N(r.Right)} {N(r.Y + top)}");
            sb.Append($"V{N(r.Bottom - bottom)}");
            if (bottom > 0) sb.Append($"A{N(bottom)} {N(bottom)} 0 0 1 {N(r.Right - bottom)} {N(r.Bottom)}");
            sb.Append($"H{N(r.X + bottom)}");
            if (bottom > 0) sb.Append($"A{N(bottom)} {N(bottom)} 0 0 1 {N(r.X)} {N(r.Bottom - bottom)}");
            sb.Append($"V{N(r.Y + top)}");
            if (top > 0) sb.Append($"A{N(top)} {N(top)} 0 0 1 {N(r.X + top)} {N(r.Y)}");
            return sb.Append('Z').ToString();
        }

        // A moon: two circles of the same radius overlapping, the overlap subtracted. Negative offsets
        // give the shadow.
        private void Crescent(double cx, double cy, double r, double dx, double dy, string paint)
        {
            // Example: r = 5 and offset (0, 6) give d = 6, a midpoint 3 below the centre and a
            // half-chord of √(25 − 9) = 4. The tips sit at (cx − 4, cy + 3) and (cx + 4, cy + 3),
            // and the crescent is the part of the circle above them, on the side away from the
            // offset.
            double d = Math.Sqrt(dx * dx + dy * dy);
            // With no offset the second circle covers the first entirely, so there is nothing to
            // draw.
            if (d <= 0) return;
            // Circles a diameter or more apart do not overlap, so the whole circle is the
            // crescent.
            if (d >= 2 * r)
            {
                Draw(CircleGeo(cx, cy, r), paint);
                return;
            }
            // The two circle-circle intersections, joined by the long arc of the first circle and the
            // short arc of the offset one.
            (double unitX, double unitY) = (dx / d, dy / d);
            double mx = cx + dx / 2, my = cy + dy / 2;
            double half = Math.Sqrt(r * r - d * d / 4);
            double x1 = mx - unitY * half, y1 = my + unitX * half;
            double x2 = mx + unitY * half, y2 = my - unitX * half;
            // Coordinates are written directly, with no offset parameter as in Draw. The first arc
            // takes the large arc of the original circle with sweep 1, and the return arc takes
            // the small arc with sweep 0, which cuts the offset circle's bulge out.
            _sb.Append($"<path d=\"M{N(x1)} {N(y1)}A{N(r)} {N(r)} 0 1 1 {N(x2)} {N(y2)}A{N(r)} {N(r)} 0 0 0 {N(x1)} {N(y1)}Z\" {paint}/>");
        }

        // --- body -------------------------------------------------------------------------------

        private void Body()
        {
            BezelRect body = BodyRect;
            // Frame and Blocks later paint the plate colour over this rect, so the pocket colour
            // shows only where they leave gaps inside the body clip.
            _sb.Append($"<rect class=\"body\" x=\"{N(body.X)}\" y=\"{N(body.Y)}\" width=\"{N(body.Width)}\" height=\"{N(body.Height)}\" " +
                       $"rx=\"{N(_layout.BodyRadius)}\" fill=\"{_theme.Pocket}\"/>");
        }

        // The rail: an open rounded path stroked twice, a lit edge offset up-left and the rail itself.
        private void Rail()
        {
            string Stroke(string color, double opacity) =>
                $"fill=\"none\" stroke=\"{color}\" stroke-opacity=\"{R(opacity)}\" stroke-width=\"{N(_layout.RailWidth)}\" stroke-linecap=\"round\"";
            // A rail needs at least two points to form a segment; with fewer, nothing is drawn.
            if (_layout.Rail.Count < 2) return;
            var route = PathGeo(RoundedPath(_layout.Rail, closed: false));
            // The lit copy is stroked first, half a unit left and one unit up, so the rail stroke
            // covers it except along the rail's upper-left side.
            Draw(route, Stroke(_theme.EdgeLight, _theme.EdgeLightOpacity), -0.5, -1.0);
            Draw(route, Stroke(_theme.Rail, 1), 0, 0);
        }

        // --- the plate edge ---------------------------------------------------------------------

        private void Frame()
        {
            // The lit copy sits 0.9 left and 1.5 up and shows only past the plate's upper-left
            // rim; the class frame marks the plate fill itself.
            var outline = PathGeo(FramePath);
            Draw(outline, Paint(_theme.EdgeLight, _theme.EdgeLightOpacity), -0.9, -1.5);
            Draw(outline, Paint(_theme.Body) + " class=\"frame\"");
        }

        private void Blocks()
        {
            // Blocks get the same lit edge as the frame but no shadow, and RoundedPath rounds each
            // block's corners by their own radii.
            foreach (IReadOnlyList<Corner> block in _layout.Blocks)
            {
                var path = PathGeo(RoundedPath(block, closed: true));
                Draw(path, Paint(_theme.EdgeLight, _theme.EdgeLightOpacity), -0.9, -1.5);
                Draw(path, Paint(_theme.Body));
            }
        }

        // --- the raised island ------------------------------------------------------------------

        private void Island()
        {
            // A closed island needs at least three points; with fewer, nothing is drawn.
            if (_layout.Island.Count < 3) return;
            var island = PathGeo(RoundedPath(_layout.Island, closed: true));
            // Five passes: a blurred shadow, a hard shadow 1.2 down, a lit edge up-left at 80% of
            // the edge-light opacity, the plate-coloured face, and a faint outline stroke at 45%
            // of it.
            Halo(island, 0.7, 1.4);
            Draw(island, Paint("#000", _theme.EdgeShadow), 0, 1.2);
            Draw(island, Paint(_theme.EdgeLight, _theme.EdgeLightOpacity * 0.8), -0.4, -0.9);
            Draw(island, Paint(_theme.Body) + " class=\"island\"");
            Draw(island, $"fill=\"none\" stroke=\"{_theme.EdgeLight}\" stroke-opacity=\"{R(_theme.EdgeLightOpacity * 0.45)}\" stroke-width=\"{N(1.4)}\"");
        }

        // The display's surround is a recessed window, clipped to the screen frame.
        private void ScreenRecess()
        {
            BezelRect r = _layout.ScreenFrame;
            BezelRect scr = _layout.Screen;
            Geo frame = RectGeo(r, _layout.ScreenFrameRadius);
            // Everything up to the closing tag is clipped to the screen frame's rounded rect, so
            // the glow shapes below may overshoot it.
            _sb.Append($"<g clip-path=\"url(#{_idPrefix}screen-clip)\">");
            Draw(frame, Paint(_theme.ScreenRecess) + " class=\"screen-frame\"");

            // The lit slope below the screen, widening toward the frame's bottom edge.
            double inset = _layout.ScreenFrameRadius * (1 - Math.Sqrt(0.5));
            // inset is how far the midpoint of a rounded corner of radius R lies inside its
            // bounding corner along each axis, R(1 − √½); R = 10 gives about 2.93. low is the
            // horizontal gap from that point to the screen's left edge, and span is the vertical
            // gap from the screen's bottom down to it.
            double low = scr.X - (r.X + inset);
            double span = r.Bottom - inset - scr.Bottom;
            // across stretches the slope from span to a depth 20 past the frame bottom, so each
            // side runs from a lower screen corner toward the frame's corner midpoint and ends
            // beyond the clip. Example: low 10, span 40 and a frame bottom 10 below the screen
            // give across = 30 / 40 and a spread of 7.5 per side.
            double across = (r.Bottom + 20 - scr.Bottom) / span;
            string underside = $"M{N(scr.X)} {N(scr.Bottom)}H{N(scr.Right)}L{N(scr.Right + low * across)} {N(r.Bottom + 20)}H{N(scr.X - low * across)}Z";
            Draw(PathGeo(underside), Paint(_theme.ScreenRecessLit, 0.5) + " filter=\"url(#" + _idPrefix + "soft)\"");

            // The lit band at the foot of the wall.
            var footRim = new BezelRect(r.X - 20, r.Bottom - _layout.ScreenWall, r.Width + 40, _layout.ScreenWall + 20);
            // The band reaches 20 past the frame on the left, right and bottom, where the clip
            // trims it, so only its top edge, ScreenWall above the frame bottom, keeps the
            // soft-wide blur.
            Draw(RectGeo(footRim, 0), Paint(_theme.ScreenRecessLit) + " filter=\"url(#" + _idPrefix + "soft-wide)\"");

            // The wall's soft shadow and its crisp edge.
            Draw(frame, $"fill=\"none\" stroke=\"#000\" stroke-opacity=\"{R(0.5)}\" stroke-width=\"{N(5)}\" filter=\"url(#{_idPrefix}soft-wide)\"", 0, 1.5);
            // Both strokes are centred on the frame edge and clipped to it, so only their inner
            // halves show. The blurred 5-wide stroke, 1.5 lower, forms the wall's shadow; the 1.6
            // stroke forms its crisp line.
            Draw(frame, $"fill=\"none\" stroke=\"#000\" stroke-opacity=\"{R(0.35)}\" stroke-width=\"{N(1.6)}\"");
            _sb.Append("</g>");
        }

        // The grain, mottle and fleck passes over the plate silhouette, each only when its theme weight
        // is positive.
        private void Grain()
        {
            // Each pass fills the silhouette in black and lets its filter replace that fill with
            // noise over the silhouette's bounding box. The plate clip then cuts the box back to
            // the outline. Because the passes come after the island, recess and shelves, those
            // layers are tinted too.
            var silhouette = PathGeo(FramePath);
            if (_theme.Grain > 0)
            {
                // paint and mottle average the three noise channels into grey at full alpha;
                // overlay blending then lightens and darkens the layers beneath instead of
                // covering them.
                Draw(silhouette, $"fill=\"#000\" filter=\"url(#{_idPrefix}paint)\" clip-path=\"url(#{_idPrefix}plate-clip)\" opacity=\"{R(_theme.Grain)}\" style=\"mix-blend-mode:overlay\"");
            }
            if (_theme.Mottle > 0)
            {
                Draw(silhouette, $"fill=\"#000\" filter=\"url(#{_idPrefix}mottle)\" clip-path=\"url(#{_idPrefix}plate-clip)\" opacity=\"{R(_theme.Mottle)}\" style=\"mix-blend-mode:overlay\"");
            }
            if (_theme.Flecks > 0)
            {
                // fleck paints pure white with alpha = 14 × red − 10, so only noise values above
                // 10/14 show, which keeps the speckle sparse; this pass uses normal blending.
                Draw(silhouette, $"fill=\"#000\" filter=\"url(#{_idPrefix}fleck)\" clip-path=\"url(#{_idPrefix}plate-clip)\" opacity=\"{R(_theme.Flecks)}\"");
            }
        }

        // --- decorations ------------------------------------------------------------------------

        private void Display()
        {
            // Each grown rect adds its growth to the corner radius as well, so the halo, the
            // one-unit well ring and the screen keep concentric corners.
            BezelRect scr = _layout.Screen;

            // The display well: a wide soft shadow, a ring 1 unit outside the glass, then the screen.
            Halo(RectGeo(Grow(scr, 2.5), _layout.ScreenRadius + 2.5), 0.7, wide: true);
            Draw(RectGeo(Grow(scr, 1), _layout.ScreenRadius + 1), Paint(_theme.DisplayWell));
            // The screen rect sits outside the body clip; Build returns this same box, scaled to
            // viewBox units, for the overlay.
            _sb.Append($"<rect id=\"screen\" data-role=\"screen\" x=\"{N(scr.X)}\" y=\"{N(scr.Y)}\" width=\"{N(scr.Width)}\" height=\"{N(scr.Height)}\" " +
                       $"rx=\"{N(_layout.ScreenRadius)}\" fill=\"{_theme.Display}\"/>");
        }

        private void LskFurniture()
        {
            // seam is 0.003 of the reference width, and N multiplies by 1000 / RefWidth, so
            // leaders always come out 3 viewBox units wide and ticks 3.75, whatever the layout's
            // RefWidth.
            double seam = 0.003 * _layout.RefWidth;
            if (_layout.LeaderStyle == LeaderStyle.Ticks)
            {
                foreach (BezelRect shelf in _layout.TickStrips)
                {
                    Halo(RectGeo(shelf, 5), 0.45, 1.2);
                    Raised(RectGeo(shelf, 5), _theme.Body, 0.6, 0.9);
                    // The ticks slant the opposite way on either side of the display.
                    int side = shelf.CenterX < _layout.Screen.CenterX ? 1 : -1;
                    // Six ticks, one per line-select row, at the row centre moved by TickOffsetY.
                    // With side 1 (strip left of the screen) a tick falls from upper left to lower
                    // right; with −1 the right strip's ticks rise instead.
                    for (int i = 0; i < 6; i++)
                    {
                        double y = _layout.LskFirstCenterY + i * _layout.LskPitch + _layout.TickOffsetY;
                        double xOff = _layout.TickLength / 2;
                        double yOff = _layout.LeaderDrop / 2;
                        Line(shelf.CenterX - xOff, y - yOff * side, shelf.CenterX + xOff, y + yOff * side, _theme.LeaderLine, seam * 1.25);
                    }
                }
            }
            else
            {
                // Each row's left leader starts LeaderGap past the left key and ends
                // LeaderScreenGap short of the screen, dropping by LeaderDrop; the right leader
                // mirrors it, running from the screen back up to row height at the right key.
                for (int i = 0; i < 6; i++)
                {
                    double y = _layout.LskFirstCenterY + i * _layout.LskPitch;

                    // A leader from each left key to the screen, and from the screen to each right key.
                    Line(_layout.LskLeftX + _layout.LskWidth + _layout.LeaderGap, y, _layout.Screen.X - _layout.LeaderScreenGap, y + _layout.LeaderDrop, _theme.LeaderLine, seam);
                    Line(_layout.Screen.Right + _layout.LeaderScreenGap, y + _layout.LeaderDrop, _layout.LskRightX - _layout.LeaderGap, y, _theme.LeaderLine, seam);
                }
            }

            // Each shelf is a stadium: its ends are half circles.
            foreach (BezelRect shelf in _layout.LskShelves)
            {
                // The shelves are drawn under both leader styles, after the ticks or leaders.
                double radius = shelf.Height / 2;
                Halo(RectGeo(shelf, radius), 0.5, 1.4);
                Raised(RectGeo(shelf, radius), _theme.Body, 0.6, 1.0);
            }
        }

        private void Decorations()
        {
            // The annunciator bar: five sunken rounded caps, numbered from 1.
            for (int column = 0; column < 5; column++)
            {
                // Caps come from row 0 of the Annunciators grid, columns 0 to 4, rounded by half
                // their height so their ends are semicircles.
                BezelRect hole = _layout.Annunciators.Cap(column, 0);
                Sunken(RectGeo(hole, hole.Height / 2), _theme.Annunciator, 0.7, 0.8, $"class=\"annunciator\" data-annunciator=\"{column + 1}\"");
            }
            foreach (Circle c in _layout.Sensors) Sensor(c);

            // Grips are rounded by half their width, which makes their short ends semicircular
            // when they are taller than wide.
            foreach (BezelRect grip in _layout.Grips) Sunken(RectGeo(grip, grip.Width / 2), _theme.Grip);
            foreach (SideStrip strip in _layout.SideStrips) SideStrip(strip);
            foreach (Screw s in _layout.Screws) Screw(s);
        }

        private void Sensor(Circle c)
        {
            // A ring 1.2 larger than the sensor is drawn twice: the lit copy 0.7 lower peeks out
            // below the black one. The shine crescent, offset down-right, lands at the upper left;
            // the dark one, offset up-left, lands at the lower right.
            Draw(CircleGeo(c.Cx, c.Cy, c.R + 1.2), Paint(_theme.EdgeLight, _theme.EdgeLightOpacity), 0, 0.7);
            Draw(CircleGeo(c.Cx, c.Cy, c.R + 1.2), Paint("#000", 0.8));
            Draw(CircleGeo(c.Cx, c.Cy, c.R), Paint(_theme.Sensor));
            Crescent(c.Cx, c.Cy, c.R, c.R * 0.28, c.R * 0.34, Paint("#fff", _theme.SensorShine));
            Crescent(c.Cx, c.Cy, c.R, -c.R * 0.2, -c.R * 0.26, Paint("#000", 0.3));
        }

        private void SideStrip(SideStrip strip)
        {
            BezelRect r = strip.Rect;
            // The strip is rounded by at most 5, or by half its width when that is smaller.
            Sunken(RectGeo(r, Math.Min(5, r.Width / 2)), _theme.StripFill);
            // Letters are sized to 56% of the strip width and stepped 1.25 times that apart; end
            // is the margin kept clear at the top and at the bottom.
            double band = r.Width * 0.56;
            double step = band * 1.25;
            double end = r.Width * 0.45;
            for (int g = 0; g < strip.Labels.Count; g++)
            {
                StripLabel label = strip.Labels[g];
                char[] letters = label.Text.ToCharArray();
                // A single label is centred; the first of several starts below the top margin, and
                // every later one ends above the bottom margin. Example: width 10 gives band 5.6,
                // step 7 and end 4.5. A three-letter first label sits at r.Y + 8, 15 and 22, and a
                // three-letter second label at r.Bottom − 22, 15 and 8.
                double first = strip.Labels.Count == 1 ? r.CenterY - (letters.Length - 1) * step / 2
                    : g == 0 ? r.Y + end + step / 2
                    : r.Bottom - end - step / 2 - (letters.Length - 1) * step;
                // Any lamp other than Amber uses the white lamp colour; it goes out only as
                // data-lit, while the letters are filled with StripText.
                string lamp = label.Lamp == LampColor.Amber ? _theme.LampAmber : _theme.LampWhite;
                _sb.Append($"<g class=\"annunciator-label\" data-annunciator=\"{Esc(label.Id)}\" " +
                           $"data-lit=\"{lamp}\" fill=\"{_theme.StripText}\" font-weight=\"600\">");
                for (int j = 0; j < letters.Length; j++)
                {
                    // Spaces still take a step, so they leave a gap in the column without drawing
                    // anything.
                    if (letters[j] != ' ') Text(letters[j].ToString(), r.CenterX, first + j * step, band);
                }
                _sb.Append("</g>");
            }
        }

        private void Screw(Screw s)
        {
            // Slotted head: a collar, its lit crescent at the upper left and dark crescent at the
            // lower right, a groove disc, the head, a faint lit crescent at the head's lower
            // right, and the slot.
            if (s.Head == ScrewHead.Slotted)
            {
                Draw(CircleGeo(s.Cx, s.Cy, s.R), Paint(_theme.DzusCollar));
                Crescent(s.Cx, s.Cy, s.R, s.R * 0.1, s.R * 0.14, Paint(_theme.EdgeLight, _theme.EdgeLightOpacity));
                Crescent(s.Cx, s.Cy, s.R, -s.R * 0.08, -s.R * 0.12, Paint("#000", 0.4));
                Draw(CircleGeo(s.Cx, s.Cy, s.R * 0.77), Paint(_theme.DzusGroove));
                // The head at 0.71 R covers the groove disc at 0.77 R, leaving a thin groove ring
                // between head and collar.
                double headRadius = s.R * 0.71;
                Draw(CircleGeo(s.Cx, s.Cy, headRadius), Paint(_theme.DzusHead));
                Crescent(s.Cx, s.Cy, headRadius, -headRadius * 0.06, -headRadius * 0.08, Paint(_theme.EdgeLight, _theme.EdgeLightOpacity * 0.5));
                // The slot spans the full head diameter at the screw's own angle, with butt caps
                // so its ends stop at the head edge instead of bulging past it.
                SlotLine(s, s.AngleDegrees, headRadius, s.R * 0.27, "butt");
                return;
            }
            // A cross-head screw: a ring, a shaded face and a cross recess.
            Draw(CircleGeo(s.Cx, s.Cy, s.R), Paint(_theme.CrossRing));
            // The face is 0.68 of the radius, so the ring shows as the outer band; its highlight
            // crescent sits at the upper left and its shadow at the lower right.
            double faceRadius = s.R * 0.68;
            Draw(CircleGeo(s.Cx, s.Cy, faceRadius), Paint(_theme.CrossHead));
            Crescent(s.Cx, s.Cy, faceRadius, faceRadius * 0.22, faceRadius * 0.28, Paint("#fff", 0.14));
            Crescent(s.Cx, s.Cy, faceRadius, -faceRadius * 0.2, -faceRadius * 0.25, Paint("#000", 0.35));

            // The cross recess, axis-aligned: its two bars standing vertical and horizontal.
            SlotLine(s, 0, faceRadius * 0.6, s.R * 0.24);
            // Each bar reaches 0.6 of the face radius either side of centre, is 0.24 R wide, and
            // ends in round caps.
            SlotLine(s, 90, faceRadius * 0.6, s.R * 0.24);
        }

        // One straight slot, centred on the head and rotated by the given angle.
        private void SlotLine(Screw s, double degrees, double arm, double width, string cap = "round")
        {
            // Angles are in degrees; because y grows downward, positive angles turn clockwise on
            // screen and 90 gives a vertical bar. Example: arm 4 at 0 degrees spans cx − 4 to cx +
            // 4 on the centre line.
            double radians = degrees * Math.PI / 180;
            double dx = Math.Cos(radians) * arm, dy = Math.Sin(radians) * arm;
            Line(s.Cx - dx, s.Cy - dy, s.Cx + dx, s.Cy + dy, _theme.ScrewSlot, width, cap);
        }

        // --- line-select keys -------------------------------------------------------------------

        private void LineSelectKeys()
        {
            // Row centres use LskFirstCenterY plus a multiple of LskPitch, the same formula
            // LskFurniture uses, so keys, leaders and ticks line up row by row.
            for (int row = 1; row <= 6; row++)
            {
                double centreY = _layout.LskFirstCenterY + (row - 1) * _layout.LskPitch;
                foreach ((char side, double x) in new[] { ('L', _layout.LskLeftX), ('R', _layout.LskRightX) })
                {
                    // The hit pad is 6 units wider on each side and covers the full row pitch.
                    var cap = new BezelRect(x, centreY - _layout.LskHeight / 2, _layout.LskWidth, _layout.LskHeight);
                    // The first rect is the drawn cap and this one the touch area, matching
                    // RectKey's cap-then-hit order. Pads are one pitch tall and centred on the
                    // rows, so neighbouring rows' pads meet without gap or overlap; the left edge
                    // is clamped at 0.
                    var pad = new BezelRect(Math.Max(0, x - 6), centreY - _layout.LskPitch / 2, _layout.LskWidth + 12, _layout.LskPitch);
                    string id = McduKey.Lsk(row, side);
                    RectKey(id, cap, pad, Dash);
                }
            }
        }

        // --- function keys ----------------------------------------------------------------------

        private void FunctionKeys()
        {
            // The four arrays are indexed by column: topKeys and bottomKeys give the ids of the top
            // and bottom rows, top and bottom their legends. A newline splits a legend onto two
            // lines in Label, and the sixth column's null top legend draws nothing.
            string[] topKeys = { "DIR", "PROG", "PERF", "INIT", "DATA", "BLANK1" };
            string[] top = { "DIR", "PROG", "PERF", "INIT", "DATA", null };
            string[] bottomKeys = { "FPLN", "RADNAV", "FUEL", "SECFPLN", "ATC", "MENU" };
            string[] bottom = { "F-PLN", _theme.RadNavLabel, "FUEL\nPRED", "SEC\nF-PLN", "ATC\nCOMM", "MCDU\nMENU" };
            for (int col = 0; col < 6; col++)
            {
                string topLabel = top[col];
                // The legend is laid out on the cap, while FunctionCell gives the touch area,
                // which is trimmed on the last column.
                RectKey(topKeys[col], _layout.FunctionKeys.Cap(col, 0), FunctionCell(col, 0), r => Label(topLabel, r));
                string bottomLabel = bottom[col];
                RectKey(bottomKeys[col], _layout.FunctionKeys.Cap(col, 1), FunctionCell(col, 1), r => Label(bottomLabel, r));
            }
        }

        // The split between the last function key column and the brightness keys.
        private double BrightnessSplitX =>
            (_layout.FunctionKeys.Cap(5, 0).Right + Math.Min(_layout.Brt.X, _layout.Dim.X)) / 2;

        // A function key's hit area, clamped on the last column so it stops at the brightness split.
        private BezelRect FunctionCell(int col, int row)
        {
            BezelRect cell = _layout.FunctionKeys.Cell(col, row);
            // Example: a sixth-column cap ending at 300 and BRT starting at 320 put the split at
            // 310, so a cell spanning 280 to 315 is cut to width 30; cells already short of the
            // split are left as they are.
            if (col >= 5 && cell.Right > BrightnessSplitX)
            {
                cell.Width = BrightnessSplitX - cell.X;
            }
            return cell;
        }

        // --- brightness -------------------------------------------------------------------------

        private void BrightnessKeys()
        {
            // Each hit area reaches 2.5 units past the key, but never left of the brightness split.
            double start = BrightnessSplitX;
            double left = Math.Max(_layout.Brt.X - 2.5, start);
            double dimLeft = Math.Max(_layout.Dim.X - 2.5, start);
            // The legend size is a fraction of the cap height, the same for BRT and DIM.
            double size = _layout.Legends.Brightness;

            // On a rocker the legends shift away from the shared edge.
            double shift = _layout.BrightnessRocker ? _layout.RockerLegendShift : 0;
            // BRT's touch area grows 2.5 upward and DIM's 2.5 downward, and neither grows on its
            // other vertical side. On a rocker BRT rounds only its top corners and DIM only its
            // bottom ones, and the legends move by −shift and +shift times the cap height.
            RectKey("BRT", _layout.Brt, new BezelRect(left, _layout.Brt.Y - 2.5, _layout.Brt.Right + 2.5 - left, _layout.Brt.Height + 2.5),
                cap => Text("BRT", cap.CenterX, cap.CenterY - cap.Height * shift, cap.Height * size), _layout.BrightnessRocker ? Corners.Top : Corners.All);
            RectKey("DIM", _layout.Dim, new BezelRect(dimLeft, _layout.Dim.Y, _layout.Dim.Right + 2.5 - dimLeft, _layout.Dim.Height + 2.5),
                cap => Text("DIM", cap.CenterX, cap.CenterY + cap.Height * shift, cap.Height * size), _layout.BrightnessRocker ? Corners.Bottom : Corners.All);
        }

        // --- cluster ----------------------------------------------------------------------------

        private void Cluster()
        {
            // A grid two columns wide and three rows tall: AIRPORT and the legend-free BLANK2 on
            // top, then PREV and UP, then NEXT and DOWN; each key draws on the grid's cap and
            // touches on its cell.
            KeyGrid cluster = _layout.Cluster;

            RectKey("AIRPORT", cluster.Cap(0, 0), cluster.Cell(0, 0), r => Label("AIR\nPORT", r));
            RectKey("BLANK2", cluster.Cap(1, 0), cluster.Cell(1, 0), r => { });
            RectKey("PREV", cluster.Cap(0, 1), cluster.Cell(0, 1), r => Arrow(ArrowDirection.Left, r));
            RectKey("UP", cluster.Cap(1, 1), cluster.Cell(1, 1), r => Arrow(ArrowDirection.Up, r));
            RectKey("NEXT", cluster.Cap(0, 2), cluster.Cell(0, 2), r => Arrow(ArrowDirection.Right, r));
            RectKey("DOWN", cluster.Cap(1, 2), cluster.Cell(1, 2), r => Arrow(ArrowDirection.Down, r));
        }

        // --- alphanumeric grid ------------------------------------------------------------------

        private void Alpha()
        {
            KeyGrid grid = _layout.Alpha;
            double size = _layout.Legends.Alpha;

            // E, N, S and W are drawn boxed.
            var boxed = new HashSet<string>(StringComparer.Ordinal) { "E", "N", "S", "W" };
            for (int i = 0; i < 25; i++)
            {
                string letter = McduKey.Letters[i];
                // Letters fill five columns by five rows, left to right and then down; i = 13
                // gives column 3, row 2.
                int col = i % 5, row = i / 5;
                RectKey(letter, grid.Cap(col, row), grid.Cell(col, row), r =>
                {
                    double s = r.Height * size;
                    Text(letter, r.CenterX, r.CenterY, s);
                    // The box is a square 1.02 times the font size with a stroke of 7% of it,
                    // centred on the letter and stroked in the legend's currentColor.
                    if (boxed.Contains(letter)) Box(r.CenterX, r.CenterY, s * 1.02, s * 0.07);
                });
            }

            // The sixth grid row holds Z, slash, space, overfly and clear; SP and CLR take their
            // own legend sizes from the layout.
            RectKey("Z", grid.Cap(0, 5), grid.Cell(0, 5), r => Text("Z", r.CenterX, r.CenterY, r.Height * size));
            RectKey("SLASH", grid.Cap(1, 5), grid.Cell(1, 5), r => Text("/", r.CenterX, r.CenterY, r.Height * size));
            RectKey("SP", grid.Cap(2, 5), grid.Cell(2, 5), r => Text("SP", r.CenterX, r.CenterY, r.Height * _layout.Legends.Space));
            RectKey("OVFY", grid.Cap(3, 5), grid.Cell(3, 5), Overfly);
            RectKey("CLR", grid.Cap(4, 5), grid.Cell(4, 5), r => Text("CLR", r.CenterX, r.CenterY, r.Height * _layout.Legends.Clear));
        }

        // --- numeric keypad ---------------------------------------------------------------------

        private void Numeric()
        {
            RoundKeyGrid pad = _layout.Numeric;

            string[] keys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "DOT", "0", "PLUSMINUS" };
            for (int i = 0; i < keys.Length; i++)
            {
                int col = i % 3;
                int row = i / 3;
                // pad.CenterX and CenterY are the first key's centre, and each further column or
                // row adds one pitch, so "0" (i = 10) sits at column 1, row 3.
                double x = pad.CenterX + col * pad.PitchX;
                double y = pad.CenterY + row * pad.PitchY;

                // The hit area covers the key's pitch cell, less half a unit on each side.
                var hit = new BezelRect(x - pad.PitchX / 2 + 0.5, y - pad.PitchY / 2, pad.PitchX - 1, pad.PitchY);
                // Neighbouring touch areas keep a one-unit gap horizontally but meet vertically,
                // since each is a full pitch tall.
                string key = keys[i];
                RoundKey(key, x, y, pad.Radius, hit, () =>
                {
                    switch (key)
                    {
                        case "DOT":
                            // The dot is a circle of 13% of the key radius, nudged 5% of the
                            // radius below centre; it takes its fill from the legend group.
                            _sb.Append($"<circle cx=\"{N(x)}\" cy=\"{N(y + pad.Radius * 0.05)}\" r=\"{N(pad.Radius * 0.13)}\"/>");
                            break;
                        case "PLUSMINUS":
                            // The three-character "+/-" is set at 68% of the digit size.
                            Text("+/-", x, y, pad.Radius * _layout.Legends.Numeric * 0.68);
                            break;
                        default:
                            Text(key, x, y, pad.Radius * _layout.Legends.Numeric);
                            break;
                    }
                });
            }
        }

        // --- keys -------------------------------------------------------------------------------
        //
        // A key is a transparent hit rect, a soft well shadow and the well, then the cap: its shadow,
        // a lit rim, the rim, the face, an inner dish (full-cornered keys only), the plastic grain and
        // the legend.
        private void RectKey(string id, BezelRect cap, BezelRect hit, Action<BezelRect> legend, Corners corners = Corners.All)
        {
            // Fully rounded keys use a plain rect; any other corner set needs a path so that the
            // unrounded corners stay square.
            Geo Shape(BezelRect box, double radius) => corners == Corners.All
                ? RectGeo(box, radius)
                : PathGeo(RoundedRectPath(box, radius, corners));
            // The id joins the returned list in call order; a repeated id is kept as a repeated
            // entry.
            _keys.Add(id);
            // Example: KeyRadius 6 on a cap 12 high gives radius 4, so the face radius becomes
            // 2.6; on a cap 3 high the radius is 1 and the face radius −0.4 is clamped to 0 by
            // RectGeo.
            double radius = Math.Min(_layout.KeyRadius, cap.Height / 3);
            _sb.Append($"<g class=\"key\" data-key=\"{Esc(id)}\">");

            _sb.Append($"<rect class=\"hit\" x=\"{N(hit.X)}\" y=\"{N(hit.Y)}\" width=\"{N(hit.Width)}\" height=\"{N(hit.Height)}\" fill=\"transparent\"/>");
            // The halo and the well both grow the cap and its radius by the same amount, 2.2 and
            // 0.9, so their corners stay concentric with the cap.
            Halo(Shape(Grow(cap, 2.2), radius + 2.2), _theme.WellShadow, 0.6);
            Draw(Shape(Grow(cap, 0.9), radius + 0.9), Paint(_theme.KeyWell));
            _sb.Append($"<g class=\"cap\">");

            // A key with only some corners rounded carries its cap bounds as data.
            string bounds = corners == Corners.All ? "" : $" data-bounds=\"{N(cap.X)} {N(cap.Y)} {N(cap.Width)} {N(cap.Height)}\"";
            // data-bounds passes through N, so it is in viewBox units like the drawing.
            Draw(Shape(cap, radius), Paint(_theme.KeyShadow) + bounds);
            BezelRect floor = Grow(cap, -0.55);
            _sb.Append("<g class=\"rim\">");
            // The rim group holds only the highlight; the rim copy 0.4 lower covers all of it but
            // a sliver along the top.
            Draw(Shape(floor, radius - 0.55), Paint(_theme.KeyHighlight), 0, 0);
            _sb.Append("</g>");
            Draw(Shape(floor, radius - 0.55), Paint(_theme.KeyRim), 0, 0.4);
            // The face is inset 1.4 on the top and sides but 1.6 at the bottom, so slightly more
            // rim shows below it.
            BezelRect face = new(cap.X + 1.4, cap.Y + 1.4, cap.Width - 2.8, cap.Height - 3.0);
            Draw(Shape(face, radius - 1.4), Paint(_theme.KeyFace));
            if (corners == Corners.All)
            {
                // The inner dish, inset from the face by a tenth of the cap height, at most 3.6.
                double rim = Math.Min(3.6, cap.Height * 0.1);
                // Example: a cap 20 high gives rim 2, so the dish is the face shrunk by 2, with
                // radius max(1, radius − 3.4). The rim-coloured copy 0.45 lower and the dark copy
                // 0.45 higher leave a light lower lip and a dark upper lip.
                BezelRect dish = Grow(face, -rim);
                double dishRadius = Math.Max(1, radius - 1.4 - rim);
                Draw(Shape(dish, dishRadius), Paint(_theme.KeyRim, 0.8), 0, 0.45);
                Draw(Shape(dish, dishRadius), Paint("#000", 0.3), 0, -0.45);
                Draw(Shape(dish, dishRadius), Paint(_theme.KeyDish));
            }

            // The grain pattern covers exactly the face at the theme's PlasticGrain opacity,
            // beneath the legend.
            Draw(Shape(face, radius - 1.4), $"fill=\"url(#{_idPrefix}plastic)\" opacity=\"{R(_theme.PlasticGrain)}\"");
            OpenLegend();
            // The legend callback gets the cap rect, not the touch area; the three closing tags
            // end the legend, cap and key groups.
            legend(cap);
            _sb.Append("</g></g></g>");
        }

        private void RoundKey(string id, double cx, double cy, double radius, BezelRect hit, Action legend)
        {
            _keys.Add(id);
            _sb.Append($"<g class=\"key round\" data-key=\"{Esc(id)}\">");
            _sb.Append($"<rect class=\"hit\" x=\"{N(hit.X)}\" y=\"{N(hit.Y)}\" width=\"{N(hit.Width)}\" height=\"{N(hit.Height)}\" fill=\"transparent\"/>");
            Halo(CircleGeo(cx, cy, radius + 2.2), _theme.WellShadow, 0.6);
            Draw(CircleGeo(cx, cy, radius + 0.9), Paint(_theme.KeyWell));
            _sb.Append("<g class=\"cap\">");

            // The same bevel as the rectangular keys, round: shadow, lit rim, rim, face.
            Draw(CircleGeo(cx, cy, radius), Paint(_theme.KeyShadow));
            _sb.Append("<g class=\"rim\">");
            // The highlight is the part of the rim circle left uncovered by a copy 0.5 lower, a
            // thin lit sliver at the top, matching the rim disc drawn 0.5 lower next.
            Crescent(cx, cy, radius - 0.55, 0, 0.5, Paint(_theme.KeyHighlight));
            _sb.Append("</g>");
            Draw(CircleGeo(cx, cy + 0.5, radius - 0.55), Paint(_theme.KeyRim));
            // The face is 1.5 smaller than the cap and 0.1 lower, so a little more rim shows at
            // its top than at its bottom.
            Draw(CircleGeo(cx, cy + 0.1, radius - 1.5), Paint(_theme.KeyFace));

            // The round key's inner dish.
            double dishRadius = radius * 0.8;
            // The dish is 80% of the key radius. The crescent from an upward offset lies at its
            // bottom in rim colour, and the one from a downward offset lies at its top in black,
            // giving the same light lower and dark upper lip as the rectangular dish; the disc 0.2
            // smaller covers their inner parts.
            Crescent(cx, cy, dishRadius, 0, -0.8, Paint(_theme.KeyRim, 0.6));
            Crescent(cx, cy, dishRadius, 0, 0.8, Paint("#000", 0.25));
            Draw(CircleGeo(cx, cy, dishRadius - 0.2), Paint(_theme.KeyDish));

            Draw(CircleGeo(cx, cy + 0.1, radius - 1.5), $"fill=\"url(#{_idPrefix}plastic)\" opacity=\"{R(_theme.PlasticGrain)}\"");
            OpenLegend();
            legend();
            _sb.Append("</g></g></g>");
        }

        // The legend is a group of its own, so its fill and currentColor apply to every shape in it.
        private void OpenLegend() =>
            _sb.Append($"<g class=\"legend\" fill=\"{_theme.Legend}\" color=\"{_theme.Legend}\">");

        // --- legends ----------------------------------------------------------------------------

        // A two line legend stacks above and below the key's centre by a per-line offset.
        private void Label(string label, BezelRect c)
        {
            if (string.IsNullOrEmpty(label)) return;
            // Only the first two lines are drawn; any third or later line is ignored.
            string[] lines = label.Split('\n');
            if (lines.Length == 1)
            {
                Text(lines[0], c.CenterX, c.CenterY, c.Height * _layout.Legends.FunctionSingle);
                return;
            }
            double size = c.Height * _layout.Legends.FunctionDouble;
            double offset = c.Height * _layout.Legends.DoubleLineOffset;
            Text(lines[0], c.CenterX, c.CenterY - offset, size);
            Text(lines[1], c.CenterX, c.CenterY + offset, size);
        }

        private void Text(string text, double cx, double cy, double fontSize)
        {
            // text-anchor centres the text on cx, and dy of 0.35em lowers the baseline by about a
            // third of the font size, so the glyphs sit around cy instead of resting on it.
            _sb.Append($"<text x=\"{N(cx)}\" y=\"{N(cy)}\" font-size=\"{N(fontSize)}\" text-anchor=\"middle\" dy=\"0.35em\">{Esc(text)}</text>");
        }

        // The line-select key legend: a rounded bar half the cap's width.
        private void Dash(BezelRect c)
        {
            // Example: a cap 30 wide and 10 high gives a bar 15 wide and 1.3 high, because 0.11 ×
            // 10 = 1.1 falls below the 1.3 floor; rx of half the height rounds the ends fully.
            double width = c.Width * 0.5;
            double height = Math.Max(1.3, c.Height * 0.11);
            _sb.Append($"<rect x=\"{N(c.CenterX - width / 2)}\" y=\"{N(c.CenterY - height / 2)}\" width=\"{N(width)}\" height=\"{N(height)}\" rx=\"{N(height / 2)}\"/>");
        }

        private void Box(double cx, double cy, double size, double stroke)
        {
            // The outline uses currentColor, which the enclosing legend group sets to the legend
            // colour.
            _sb.Append($"<rect x=\"{N(cx - size / 2)}\" y=\"{N(cy - size / 2)}\" width=\"{N(size)}\" height=\"{N(size)}\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"{N(stroke)}\"/>");
        }

        private void Overfly(BezelRect c)
        {
            // The text sits 0.2 of the cap height above centre; below it, an outlined triangle
            // runs from an apex just below centre to a base 0.32 below, 0.44 of the height wide.
            Text("OVFY", c.CenterX, c.CenterY - c.Height * 0.2, c.Height * _layout.Legends.Overfly);
            double half = c.Height * 0.22;
            double apexY = c.CenterY + c.Height * 0.04;
            double baseY = c.CenterY + c.Height * 0.32;
            _sb.Append($"<path d=\"M{N(c.CenterX - half)} {N(baseY)}L{N(c.CenterX + half)} {N(baseY)}L{N(c.CenterX)} {N(apexY)}Z\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"{N(c.Height * 0.05)}\" stroke-linejoin=\"round\"/>");
        }

        // A seven-point arrow: a shaft and a head, drawn pointing right and rotated to its direction.
        private void Arrow(ArrowDirection direction, BezelRect c)
        {
            bool horizontal = direction is ArrowDirection.Left or ArrowDirection.Right;

            // ArrowWeight scales the arrow's length and thickness.
            double weight = _theme.ArrowWeight;
            // Example with weight 1 and a horizontal 40 by 20 cap: length 40 × 0.4 = 16, tail
            // 5.76, halfShaft 3.2, halfTail 1. Length follows the width for horizontal arrows and
            // the height for vertical ones; thickness always follows the height.
            double length = horizontal ? c.Width * (0.28 + 0.12 * weight) : c.Height * (0.5 + 0.16 * weight);
            double tail = length * (horizontal ? 0.36 : 0.42);
            double halfShaft = c.Height * (horizontal ? 0.16 : 0.17) * (0.6 + 0.4 * weight);
            double halfTail = c.Height * (horizontal ? 0.05 : 0.045) * weight;

            // The points run along the shaft's upper edge to the head, out to its upper barb, to
            // the tip, back to the lower barb and along the shaft's lower edge; the head takes the
            // last tail of the length.
            var shape = new[]
            {
                (-length / 2, -halfTail), (length / 2 - tail, -halfTail), (length / 2 - tail, -halfShaft),
                (length / 2, 0.0), (length / 2 - tail, halfShaft), (length / 2 - tail, halfTail), (-length / 2, halfTail),
            };
            var sb = new StringBuilder();
            for (int i = 0; i < shape.Length; i++)
            {
                (double x, double y) = shape[i];
                (double dx, double dy) = direction switch
                {
                    ArrowDirection.Right => (x, y),
                    ArrowDirection.Left => (-x, y),
                    ArrowDirection.Down => (y, x),
                    _ => (y, -x),
                };
                // Left mirrors x. Down swaps the axes, so the tip at +x lands at +y, downward on
                // screen. Up swaps and negates, so the tip lands at −y.
                sb.Append(i == 0 ? 'M' : 'L').Append(N(c.CenterX + dx)).Append(' ').Append(N(c.CenterY + dy));
            }
            // The path has no fill of its own and takes the legend group's fill.
            _sb.Append($"<path d=\"{sb.Append('Z')}\"/>");
        }

        // --- primitives -------------------------------------------------------------------------

        private void Line(double x1, double y1, double x2, double y2, string color, double width, string cap = "round")
        {
            // Coordinates and width pass through N, so callers give reference units.
            _sb.Append($"<line x1=\"{N(x1)}\" y1=\"{N(y1)}\" x2=\"{N(x2)}\" y2=\"{N(y2)}\" stroke=\"{color}\" stroke-width=\"{N(width)}\" stroke-linecap=\"{cap}\"/>");
        }

        /// <summary>
        /// Each rounded corner is replaced by a line to the point where its arc starts, followed by
        /// the arc to where it ends; the straight run to the next corner comes from that corner's
        /// own line command. The first corner opens the path with M.
        /// </summary>
        private string RoundedPath(IReadOnlyList<Corner> corners, bool closed)
        {
            var sb = new StringBuilder();
            int n = corners.Count;
            for (int i = 0; i < n; i++)
            {
                Corner cur = corners[i];

                // An open path's end points are never rounded; any point with radius 0 stays a point.
                if (closed || (i > 0 && i < n - 1))
                {
                    // A corner with a zero or negative radius stays a sharp point.
                    if (cur.R <= 0)
                    {
                        sb.Append(i == 0 ? 'M' : 'L').Append(N(cur.X)).Append(' ').Append(N(cur.Y));
                        continue;
                    }
                    Corner prev = corners[(i + n - 1) % n];
                    Corner next = corners[(i + 1) % n];
                    // Example: corners 100 apart with radius 60 each leave 100 − 60 = 40, so r =
                    // 40, and Toward still stops each tangent point at half the segment, 50, so
                    // neighbouring arcs never cross.
                    double r = Math.Max(0, Math.Min(cur.R, Math.Min(Distance(cur, prev) - prev.R, Distance(cur, next) - next.R)));
                    (double x1, double y1) = Toward(cur, prev, r);
                    (double x2, double y2) = Toward(cur, next, r);

                    // Sweep direction follows the turn (display y grows downward, so cross > 0 arcs the
                    // way that reads as clockwise on screen).
                    double cross = (cur.X - prev.X) * (next.Y - cur.Y) - (cur.Y - prev.Y) * (next.X - cur.X);
                    // A positive cross product means a clockwise turn on screen, which takes sweep
                    // flag 1.
                    int sweep = cross > 0 ? 1 : 0;
                    sb.Append(i == 0 ? 'M' : 'L').Append(N(x1)).Append(' ').Append(N(y1))
                      .Append($"A{N(r)} {N(r)} 0 0 {sweep} {N(x2)} {N(y2)}");
                }
                else
                {
                    sb.Append(i == 0 ? 'M' : 'L').Append(N(cur.X)).Append(' ').Append(N(cur.Y));
                }
            }
            // Closing with Z joins the last corner's arc end back to the first corner's start
            // point.
            return closed ? sb.Append('Z').ToString() : sb.ToString();
        }

        private static double Distance(Corner a, Corner b) =>
            Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

        private static (double X, double Y) Toward(Corner from, Corner to, double distance)
        {
            double dx = to.X - from.X, dy = to.Y - from.Y;
            double d = Math.Sqrt(dx * dx + dy * dy);
            // The point moves along the segment by the asked distance but never past the segment's
            // midpoint.
            double t = Math.Min(distance, d / 2) / d;
            return (from.X + dx * t, from.Y + dy * t);
        }

        /// <summary>
        /// Example at scale 2.5: N(1.2) gives 3 and is written "3".
        /// </summary>
        private string N(double referenceValue) => R(referenceValue * _scale);

        /// <summary>
        /// Rounds to two decimals and drops trailing zeros, so 12.3456 is written "12.35" and 3.10
        /// as "3.1"; the invariant culture always writes a decimal point.
        /// </summary>
        private static string R(double value) =>
            Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Ampersands are replaced first, so the entities added by the later replacements are not
        /// escaped a second time.
        /// </summary>
        private static string Esc(string value) => value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
    }
}
