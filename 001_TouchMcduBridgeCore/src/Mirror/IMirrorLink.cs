namespace TouchMcdu.Bridge.Core.Mirror;

/// <summary>
/// The conversation with the mirror monitor, as the bridge sees it.
/// </summary>
public interface IMirrorLink
{
    /// <summary>Where the conversation is, from what has been heard back.</summary>
    MirrorLinkState Current { get; }

    /// <summary>Ask the monitor to open.</summary>
    MirrorRequest Open();

    /// <summary>Close everything.</summary>
    MirrorRequest Close();

    /// <summary>Stop the conversation.</summary>
    MirrorRequest Stop();

    /// <summary>
    /// A probe with an id that is echoed back and a limit each side stops at.
    /// </summary>
    MirrorRequest Probe(int id, int limit);

    /// <summary>
    /// Hide or bring back the monitor's own windows. Null leaves a side alone.
    /// </summary>
    MirrorRequest Show(int? left, int? right);

    /// <summary>Ask the monitor to read its files again, mid-session.</summary>
    MirrorRequest Reload();
}
