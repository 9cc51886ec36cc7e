/*
 * What a view shows in place of characters. ExportScreenMonitor uses Reading, Unsupported,
 * NoAircraft and ExportWaiting, and the Mirror-named ones concern the mirror method.
 */
namespace TouchMcdu.Bridge.Core.Screen;

/// <summary>
/// Why a unit has no characters to show, when it has none.
/// </summary>
public enum ScreenStatus
{
    /// <summary>Characters are present in the state's glyphs.</summary>
    Reading,

    /// <summary>This aircraft gives this unit no screen to read.</summary>
    Unsupported,

    /// <summary>
    /// ExportScreenMonitor reports this when the sim is disconnected, no profile is detected for
    /// the loaded aircraft, or there is no flight.
    /// </summary>
    NoAircraft,

    /// <summary>The mirror monitor was asked to open and its window has not appeared yet.</summary>
    MirrorOpening,

    /// <summary>The mirror monitor is open but its toolbar must be clicked to show the picture.</summary>
    MirrorClickToolbar,

    /// <summary>The package the mirror method rides on is not installed.</summary>
    MirrorNotInstalled,

    /// <summary>The mirror window was closed by the guard.</summary>
    MirrorClosedByGuard,

    /// <summary>The mirror monitor is open but shows no MCDU.</summary>
    MirrorNoMcdu,

    /// <summary>The export is switched off, or has sent nothing fresh yet.</summary>
    ExportWaiting,
}
