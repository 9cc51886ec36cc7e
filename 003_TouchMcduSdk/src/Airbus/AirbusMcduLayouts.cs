/*
 * Builds two fixed cockpit keypad layouts, each an AirbusMcduLayout created once by a static
 * property initializer and then shared by every reader. Each factory fills its layout with literal
 * reference-space coordinates. It also passes hand-written left-half corner lists through three
 * mirroring helpers, which reflect X about the panel width to produce the right half.
 * SymmetricOutline turns a left edge into a closed outline, SymmetricPath turns a left half into
 * one open path that runs across the bottom, and SymmetricPair returns left and right copies as
 * separate shapes. The helpers keep no state, so the order they are called in does not matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TouchMcdu.Sdk.Airbus;

/// <summary>
/// Factory functions for the Airbus MCDU layout variants.
/// </summary>
public static class AirbusMcduLayouts {
    /// <summary>
    /// "Ini A32x" — the A32x MCDU layout.
    /// </summary>
    public static AirbusMcduLayout IniA32x { get; } = CreateIniA32x();

    /// <summary>
    /// Coordinates are in the 544 by 835 reference space given by RefWidth and RefHeight. Only the
    /// LSK shelves are computed in a loop; everything else is literal numbers or mirrored halves.
    /// </summary>
    private static AirbusMcduLayout CreateIniA32x() {
        var shelves = new List<BezelRect>();
        for (var i = 0; i < 5; ++i) {
            // The half-pitch offset puts each shelf midway between centers 106 + i*42.1 and the
            // next one. For i = 0 that is 106 + 0.5*42.1 = 127.05.
            var centerY = 106d + (i + .5) * 42.1; // LSK pitch: 5 keys at 42.1
            // Subtracting half of the 7-unit height centers the shelf on centerY, so 127.05 - 3.5
            // = 123.55.
            var shelfY = centerY - 3.5;
            // Shelves are added in left/right pairs per row, giving 10 in row order. The right x
            // of 491 equals 544 - 4 - 49, so the right shelf mirrors the left one, which spans x 4
            // to 53.
            shelves.Add(new BezelRect(4, shelfY, 49, 7));
            shelves.Add(new BezelRect(491, shelfY, 49, 7));
        }
        // This is the frame's left edge, listed from just below the top corner downward.
        // SymmetricOutline mirrors it for the right edge and reverses it to climb back up, so
        // these corners must stay in top-to-bottom order.
        var frameLeft = new[] {
            new Corner(5, 30.5, 2), new Corner(42.5, 30.5, 20.5),
            new Corner(42.5, 71.5, 20.5), new Corner(5, 71.5, 2),
            new Corner(5, 403, 2), new Corner(35, 403, 18),
            new Corner(35, 531, 4), new Corner(11, 531, 5),
            new Corner(11, 768, 12), new Corner(45, 768, 16),
            new Corner(45, 819, 8),
        };
        // Frame, rail and blocks are mirrored about 544, the same value as RefWidth. Passing any
        // other width to the helpers would shift every right half relative to the body.
        return new AirbusMcduLayout {
            Name = "a32x",
            RefWidth = 544, RefHeight = 835, BodyInset = .5, BodyRadius = 8,
            FrameOutline = SymmetricOutline(544, new Corner(5, 1, 7), frameLeft),
            Rail = SymmetricPath(544, new[] {
                new Corner(4.5, 470, 0), new Corner(4.5, 774.5, 18.5),
                new Corner(38.5, 774.5, 9.5), new Corner(38.5, 825.5, 14.5),
            }),
            RailWidth = 7,
            Blocks = SymmetricPair(544, new[] {
                new Corner(4, 451, 2), new Corner(33, 451, 2),
                new Corner(33, 505, 2), new Corner(11, 505, 2),
                new Corner(11, 466, 1.5), new Corner(4, 466, 1.5),
            }),
            Island = [
                new(47, 394, 7), new(443, 394, 7), new(443, 489, 7),
                new(185, 489, 7), new(185, 630, 7), new(47, 630, 7),
            ],
            Screen = new BezelRect(90, 56, 363, 310), ScreenRadius = 4,
            ScreenFrame = new BezelRect(60, 28, 424, 360), ScreenFrameRadius = 24,
            ScreenWall = 11, Annunciators = new(133.5, 5, 41, 15.5, 58.25),
            LskLeftX = 10.5, LskRightX = 499.5, LskWidth = 31.5,
            LskHeight = 23, LskFirstCenterY = 106, LskPitch = 42.1,
            LeaderStyle = LeaderStyle.Ticks,
            TickStrips = [
                new(63, 88, 24, 254), new(455, 88, 24, 254),
            ],
            TickLength = 12, TickOffsetY = 4, LeaderDrop = 3, RockerLegendShift = .12,
            LskShelves = shelves,
            FunctionKeys = new(53, 400, 60, 37, 65.2, 44.3),
            Brt = new BezelRect(445.5, 402.5, 45, 39),
            Dim = new BezelRect(445.5, 441.5, 45, 39),
            BrightnessRocker = true,
            Cluster = new KeyGrid(52.5, 490, 60, 37.5, 65, 46),
            Alpha = new KeyGrid(225, 513.5, 41, 36.5, 54.1, 52.4),
            Numeric = new RoundKeyGrid(79.5, 657, 18, 55.75, 46),
            KeyRadius = 5.5, Legends = new() {
                FunctionSingle = .43, FunctionDouble = .38, DoubleLineOffset = .19,
                Alpha = .6, Numeric = 1.22, Brightness = .38,
                Space = .54, Clear = .48, Overfly = .3,
            },
            SideStrips = [
                new SideStrip(new BezelRect(22.5, 563, 17, 129), [
                    new StripLabel("FAIL", "FAIL", LampColor.Amber),
                    new StripLabel("FM", "FM", LampColor.Amber)]),
                new SideStrip(new BezelRect(504.5, 563, 17, 129), [
                    new StripLabel("MCDU MENU", "MCDU_MENU", LampColor.White)]),
            ],
            Screws = [
                new(24.5, 14, 9.5, ScrewHead.Phillips), new(517.5, 15, 9.5, ScrewHead.Phillips),
                new(22, 51, 15), new(522, 51, 15),
                new(21.5, 384.5, 9.5, ScrewHead.Phillips), new(522.5, 385.5, 9.5, ScrewHead.Phillips),
                new(17, 421, 15.0), new(527, 421, 15.0),
                new(29.5, 750, 9.5, ScrewHead.Phillips), new(515, 751, 9.5, ScrewHead.Phillips),
                new(15.5, 797.5, 15), new(528.5, 797.5, 15),
            ],
            Sensors = [new(57, 14, 12.5), new(483, 15, 12.5)],
        };
    }

    /// <summary>
    /// "Ini A330" — the A330 MCDU layout.
    /// </summary>
    public static AirbusMcduLayout IniA330 { get; } = CreateIniA330();

    /// <summary>
    /// Uses the same scheme as the A32x factory in a 653 by 1024 space. It sets grips and leader
    /// gaps instead of tick strips, shelves, side strips, rocker and legends, so those keep
    /// whatever defaults AirbusMcduLayout gives them.
    /// </summary>
    private static AirbusMcduLayout CreateIniA330() {
        var frameLeft = new[] {
            new Corner(4, 41, 2), new Corner(48, 41, 24),
            new Corner(48, 89, 24), new Corner(4, 89, 2),
            new Corner(4, 507, 2), new Corner(48, 507, 24),
            new Corner(48, 662, 5), new Corner(22, 662, 8),
            new Corner(22, 925, 10), new Corner(62, 925, 14),
            new Corner(62, 1001, 10),
        };
        // This is the open rail half, top to bottom. SymmetricPath appends its mirror in reverse,
        // giving 8 points that run from (10.5, 662) down, across the bottom and up to (642.5,
        // 662).
        var railLeft = new[] {
            new Corner(10.5, 662, 0), new Corner(10.5, 936.5, 14),
            new Corner(50.5, 936.5, 10), new Corner(50.5, 1012.5, 12),
        };
        // Only the left block is listed here; SymmetricPair adds the right block spanning x 609 to
        // 649, since 653 - 44 = 609 and 653 - 4 = 649.
        var blocksLeft = new[] {
            new Corner(4, 592, 3), new Corner(44, 592, 3),
            new Corner(44, 652, 4), new Corner(4, 652, 2),
        };
        return new AirbusMcduLayout {
            Name = "a330",
            RefWidth = 653, RefHeight = 1024, BodyInset = 2, BodyRadius = 18,
            FrameOutline = SymmetricOutline(653, new Corner(4, 2, 16), frameLeft),
            Rail = SymmetricPath(653, railLeft), RailWidth = 13,
            Blocks = SymmetricPair(653, blocksLeft),
            Island = [
                new(64, 513, 8), new(540, 513, 8), new(540, 623, 6),
                new(225, 623, 6), new(225, 788, 8), new(64, 788, 8),
            ],
            Screen = new BezelRect(95, 61, 463, 439), ScreenRadius = 6,
            ScreenFrame = new BezelRect(66, 48, 521, 466), ScreenFrameRadius = 20,
            ScreenWall = 8, Annunciators = new(161, 15, 48, 23, 70.75),
            LskLeftX = 14, LskRightX = 594, LskWidth = 44,
            LskHeight = 30, LskFirstCenterY = 153, LskPitch = 57.4,
            LeaderGap = 4, LeaderScreenGap = 3, LeaderDrop = 0,
            FunctionKeys = new(72, 517, 68, 47, 79.4, 54),
            Brt = new BezelRect(542, 513, 56, 46),
            Dim = new BezelRect(542, 569, 56, 46),
            Cluster = new KeyGrid(72, 625, 68, 47, 79.4, 54),
            Alpha = new KeyGrid(262, 641, 50, 48, 67.5, 61),
            Numeric = new RoundKeyGrid(96, 813.5, 22.5, 62.3, 53),
            KeyRadius = 6,
            Grips = [
                new BezelRect(34, 702, 23, 155), new BezelRect(595, 702, 24, 155),
            ],
            Screws = [
                new(29, 22, 13, ScrewHead.Phillips), new(624, 22, 13, ScrewHead.Phillips),
                new(24, 65, 17), new(629, 65, 17),
                new(28, 488, 13, ScrewHead.Phillips), new(625, 488, 13, ScrewHead.Phillips),
                new(24, 531, 17), new(629, 531, 17),
                new(45, 905, 13, ScrewHead.Phillips), new(608, 905, 13, ScrewHead.Phillips),
                new(23, 965, 17), new(630, 965, 17),
            ],
            Sensors = [new(66, 31, 16), new(587, 31, 16)],
        };
    }

    /// <summary>Mirrors a path corner across a horizontal range.</summary>
    private static Corner Reflect(Corner c, double width) {
        var mirrored = c;
        // Only X changes; Y and the third constructor value carry over, so (5, 1) mirrored across
        // 544 becomes (539, 1).
        mirrored.X = width - c.X;
        return mirrored;
    }

    /// <summary>A full outline from the left half plus the top corners.</summary>
    private static Corner[] SymmetricOutline(double width, Corner topLeft,
        Corner[] leftSide) {
        // The outline starts with the top edge: the given corner, then its mirror. For the A32x
        // these are (5, 1, 7) and (539, 1, 7).
        var outline = new List<Corner> { topLeft, Reflect(topLeft, width) };
        // This walks down the right side by mirroring the left corners in their given
        // top-to-bottom order.
        outline.AddRange(leftSide.Select(c => Reflect(c, width)));
        // Reversing the left side climbs it bottom to top, so the last mirrored corner and the
        // last left corner sit next to each other across the bottom. Eleven left corners give 2 +
        // 2*11 = 24 points.
        outline.AddRange(Enumerable.Reverse(leftSide));
        return outline.ToArray();
    }

    /// <summary>A full open path (rail) from the left half.</summary>
    private static Corner[] SymmetricPath(double width, Corner[] leftHalf) {
        var path = new List<Corner>();
        path.AddRange(leftHalf);
        // The mirrored half is reversed so the path continues across the bottom and up the right
        // side. Without the reversal it would jump from the bottom-left back to the top-right.
        path.AddRange(Enumerable.Reverse(leftHalf).Select(c => Reflect(c, width)));
        return path.ToArray();
    }

    /// <summary>A left/mirrored-right pair of blocks.</summary>
    private static IReadOnlyList<Corner>[] SymmetricPair(double width, Corner[] left)
        => new IReadOnlyList<Corner>[] { left, left.Select(c => Reflect(c, width)).ToArray() };
}
