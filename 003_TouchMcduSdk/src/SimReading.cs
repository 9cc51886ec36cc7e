/*
 * Scales a raw read into 0..1 brightness: a non-positive FullScale or a NaN read gives 0, so with
 * the default 100 a raw 50 gives 0.5 and 250 clamps to 1. Each derived record writes its wire form
 * with its own prefix.
 */
namespace TouchMcdu.Sdk;

/// One simulator read.
public abstract record SimReading
{
    /// The raw value at full brightness.
    public double FullScale { get; init; } = 100.0;

    /// The raw read scaled to 0..1 against FullScale: 0 is dark, 1 is full intensity.
    public double Normalize(double raw) => FullScale <= 0 || double.IsNaN(raw)
        ? 0
        : Math.Clamp(raw / FullScale, 0.0, 1.0);
}

/// An A: SimVar read with its unit.
public sealed record SimVarReading(string Name, string Unit) : SimReading
{
    /// Wire form of the request: A:NAME, Unit.
    public override string ToString() => "A:" + Name + ", " + Unit;
}

/// An L: variable read.
public sealed record LVarReading(string Name) : SimReading
{
    public override string ToString() => "L:" + Name;
}

/// An input event read.
public sealed record InputEventReading(string Name) : SimReading
{
    /// <summary>
    /// Wire form of an input event: B:NAME, with no unit.
    /// </summary>
    public override string ToString() => "B:" + Name;
}
