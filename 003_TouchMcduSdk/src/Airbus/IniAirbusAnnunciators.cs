/*
 * Lists the three MCDU warning lights for the A32x; each light variable is the shared prefix
 * followed by its own suffix.
 */
namespace TouchMcdu.Sdk.Airbus;

/// <summary>
/// INI/IFlyByWire-family MCDU annunciators (FAIL, FM, MCDU MENU), read from the <c>INI_FMC{unit}_</c> light variables.
/// </summary>
public static class IniAirbusAnnunciators
{
    /// <summary>
    /// The {unit} placeholder is kept as literal text in the variable names.
    /// </summary>
    public const string Prefix = "INI_FMC{unit}_";

    public static IReadOnlyList<AnnunciatorLight> A32x { get; } = new[]
    {
        new AnnunciatorLight(Id: "FAIL", LVar: Prefix + "FAIL"),
        new AnnunciatorLight(Id: "FM", LVar: Prefix + "FM"),
        new AnnunciatorLight(Id: "MCDU_MENU", LVar: Prefix + "MCDU"),
    };
}
