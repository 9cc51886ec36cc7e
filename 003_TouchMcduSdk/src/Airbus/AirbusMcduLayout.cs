/*
 * Holds one keypad layout as an immutable record whose values are fixed in an object initializer;
 * every member marked required must be given there or the code does not compile, while the rest
 * fall back to the defaults shown. Because it is a record, equality compares each property, but
 * list-typed properties compare by reference, so two layouts built with separate lists of equal
 * contents are unequal.
 */

namespace TouchMcdu.Sdk.Airbus;

public sealed record AirbusMcduLayout
{
    public required string Name { get; init; }

    public required double RefWidth { get; init; }
    public required double RefHeight { get; init; }

    public double BodyInset { get; init; } = 1;
    public double BodyRadius { get; init; } = 10;

    /// <summary>
    /// Optional outlines default to a shared empty array rather than null, so they can be
    /// enumerated without a null check unless null is set explicitly.
    /// </summary>
    public IReadOnlyList<Corner> FrameOutline { get; init; } =
        Array.Empty<Corner>();

    public IReadOnlyList<Corner> Rail { get; init; } = Array.Empty<Corner>();

    public double RailWidth { get; init; } = 7;

    /// <summary>
    /// Each inner list is one separate outline; an empty outer list means no blocks.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Corner>> Blocks { get; init; } =
        Array.Empty<IReadOnlyList<Corner>>();

    public IReadOnlyList<Corner> Island { get; init; } = Array.Empty<Corner>();

    public required BezelRect Screen { get; init; }
    public double ScreenRadius { get; init; } = 5;

    public required BezelRect ScreenFrame { get; init; }

    public double ScreenFrameRadius { get; init; } = 9;
    public double ScreenWall { get; init; } = 11;

    public required KeyGrid Annunciators { get; init; }

    /// <summary>
    /// Line-select keys share one width and height, and their placement is given as two x values
    /// plus a first centre y and a pitch rather than one rectangle per key.
    /// </summary>
    public required double LskLeftX { get; init; }
    public required double LskRightX { get; init; }
    public required double LskWidth { get; init; }
    public required double LskHeight { get; init; }
    public required double LskFirstCenterY { get; init; }
    public required double LskPitch { get; init; }

    /// <summary>
    /// When not set, LeaderStyle takes the enum's zero value, and LeaderDrop, TickOffsetY and
    /// RockerLegendShift default to 0.
    /// </summary>
    public LeaderStyle LeaderStyle { get; init; }
    public double LeaderGap { get; init; } = 4;
    public double LeaderScreenGap { get; init; } = 3;

    public double LeaderDrop { get; init; }

    public IReadOnlyList<BezelRect> TickStrips { get; init; } =
        Array.Empty<BezelRect>();
    public double TickLength { get; init; } = 12;

    public double TickOffsetY { get; init; }
    public double RockerLegendShift { get; init; }

    public IReadOnlyList<BezelRect> LskShelves { get; init; } =
        Array.Empty<BezelRect>();

    public required KeyGrid FunctionKeys { get; init; }
    public required BezelRect Brt { get; init; }
    public required BezelRect Dim { get; init; }
    public bool BrightnessRocker { get; init; }

    public required KeyGrid Cluster { get; init; }
    public required KeyGrid Alpha { get; init; }
    public required RoundKeyGrid Numeric { get; init; }

    public double KeyRadius { get; init; } = 4;
    /// <summary>
    /// Each layout built without setting Legends gets its own new LegendScale instance.
    /// </summary>
    public LegendScale Legends { get; init; } = new();

    public IReadOnlyList<BezelRect> Grips { get; init; } = Array.Empty<BezelRect>();

    public IReadOnlyList<SideStrip> SideStrips { get; init; } = Array.Empty<SideStrip>();

    /// <summary>
    /// Screws and Sensors have no default, so every layout must supply them, even if as empty
    /// lists.
    /// </summary>
    public required IReadOnlyList<Screw> Screws { get; init; }

    public required IReadOnlyList<Circle> Sensors { get; init; }
}
