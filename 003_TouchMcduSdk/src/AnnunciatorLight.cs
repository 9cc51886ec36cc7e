using System.Globalization;

namespace TouchMcdu.Sdk;

/// An annunciator light. Lit while its LVar is non-zero.
public sealed record AnnunciatorLight(string Id, string LVar)
{
    /// The LVar with the unit number written in.
    public LVarReading ForUnit(int unit) =>
        new(LVar.Replace("{unit}", unit.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal));

    /// Whether a read value lights the light: any non-zero value does.
    public static bool IsOn(double raw) => raw != 0 && !double.IsNaN(raw);
}
