namespace TouchMcdu.Bridge.Core.Hosting;

/// <summary>Where a folder move ended.</summary>
public enum DataFolderMigrationOutcome
{
    /// <summary>There was nothing to move.</summary>
    NothingToMove,

    /// <summary>Already done before, on an earlier launch. Nothing to do.</summary>
    AlreadyThere,

    /// <summary>The whole folder moved.</summary>
    Moved,

    /// <summary>
    /// Moving was not possible, so the settings alone were copied across and the old folder
    /// was left in place.
    /// </summary>
    CopiedSettings,

    /// <summary>Neither could be done. The folder stays where it was.</summary>
    Failed,
}
