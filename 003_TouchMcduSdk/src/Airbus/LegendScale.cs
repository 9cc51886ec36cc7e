/*
 * Declares one immutable settings record whose init-only factors can be overridden by object
 * initializer or with-expression, leaving the rest at their defaults.
 */
namespace TouchMcdu.Sdk.Airbus;

public sealed record LegendScale
{
    public double FunctionSingle { get; init; } = 0.5;
    public double FunctionDouble { get; init; } = 0.4;
    public double DoubleLineOffset { get; init; } = 0.22;
    public double Alpha { get; init; } = 0.6;
    /// <summary>
    /// The only default above 1.0.
    /// </summary>
    public double Numeric { get; init; } = 1.02;
    public double Brightness { get; init; } = 0.48;
    public double Space { get; init; } = 0.54;
    public double Clear { get; init; } = 0.5;
    public double Overfly { get; init; } = 0.3;
}
