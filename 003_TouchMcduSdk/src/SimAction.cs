/*
 * Models simulator actions as three record kinds, each with its own text form: an L: variable
 * assignment, a K: event with numeric data, and a B: input event assignment. ForUnit returns a
 * `with` copy whose Name has the placeholder expanded for one unit and whose other fields are
 * unchanged, leaving the original untouched.
 */
using System;
using System.Globalization;

namespace TouchMcdu.Sdk;

/// <summary>
/// A simulator action triggered by a key event. Unlike the existing
/// single-string configuration, a value carries its kind and data so the
/// expression serialiser can write each form correctly.
/// </summary>
/// <remarks>
/// Action names may contain the <c>{unit}</c> placeholder, expanded for the
/// targeted unit by <see cref="ForUnit"/>.
/// </remarks>
public abstract record SimAction
{
    public const string UnitPlaceholder = "{unit}";

    /// <summary>Expands <c>{unit}</c> in the action name for a unit index.</summary>
    public abstract SimAction ForUnit(int unit);

    /// <summary>
    /// Replaces every occurrence by ordinal match, e.g. "MCDU{unit}_BTN" with unit 2 gives
    /// "MCDU2_BTN"; a template without the placeholder comes back unchanged.
    /// </summary>
    protected static string Expand(string template, int unit) =>
        template.Replace(UnitPlaceholder, unit.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
}

/// <summary>
/// Set an MSFS local (L) variable — serialised with the <c>L:</c> prefix.
/// </summary>
public sealed record LVarSet(string Name, double Value) : SimAction
{
    public override SimAction ForUnit(int unit) => this with { Name = Expand(Name, unit) };
    /// <summary>
    /// Invariant culture keeps the decimal point a dot, e.g. Value 1.5 always prints "L:Name =
    /// 1.5".
    /// </summary>
    public override string ToString() => $"L:{Name} = {Value.ToString(CultureInfo.InvariantCulture)}";
}

/// <summary>
/// Fire a native SimConnect event — serialised with the <c>K:</c> prefix.
/// </summary>
public sealed record KEvent(string Name, uint Data = 0) : SimAction
{
    public override SimAction ForUnit(int unit) => this with { Name = Expand(Name, unit) };
    public override string ToString() => $"K:{Name} ({Data})";
}

/// <summary>
/// Trigger an MSFS/aircraft input event — serialised with the <c>B:</c> prefix.
/// </summary>
public sealed record InputEvent(string Name, double Value) : SimAction
{
    public override SimAction ForUnit(int unit) => this with { Name = Expand(Name, unit) };
    /// <summary>
    /// Formats Value the same way as LVarSet, differing only in the B: prefix.
    /// </summary>
    public override string ToString() => $"B:{Name} = {Value.ToString(CultureInfo.InvariantCulture)}";
}
