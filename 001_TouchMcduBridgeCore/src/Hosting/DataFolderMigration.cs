/*
 * Carries the app's data from an old folder to a new one and reports the outcome as a result
 * record, so the caller can log it. Migrate checks the new folder first, so it wins even while the
 * old folder still exists. Only then does it try renaming the whole folder. If the rename throws
 * an IO or access error, CopySettings creates the new folder and copies just settings.json,
 * passing the move error along so both messages reach the caller.
 */
using System.IO;

namespace TouchMcdu.Bridge.Core.Hosting;

/// <summary>How moving the data folder from its old location turned out.</summary>
public enum DataFolderMigrationOutcome
{
    /// <summary>The new folder already exists; the old one is left alone.</summary>
    AlreadyThere,

    /// <summary>There is no old folder to carry over.</summary>
    NothingToMove,

    /// <summary>The old folder was renamed to the new one.</summary>
    Moved,

    /// <summary>The folder couldn't be moved, so only the settings file was copied into the new folder.</summary>
    CopiedSettings,

    /// <summary>Neither the move nor the copy of the settings file worked.</summary>
    Failed,
}

/// <summary>The outcome of a data folder migration, handed back so the caller can log it.</summary>
/// <param name="Outcome">How it turned out.</param>
/// <param name="Error">Why the folder move fell back to copying, or why the copy failed as well; null otherwise.</param>
public sealed record DataFolderMigrationResult(DataFolderMigrationOutcome Outcome, string Error = null);

/// <summary>
/// Carries the app's data folder over from its old location to the new one.
/// </summary>
public static class DataFolderMigration
{
    /// <summary>
    /// Moves <paramref name="legacyDirectory"/> to <paramref name="directory"/>, unless the new folder already exists or there is nothing to carry.
    /// When the move fails, only the settings file is copied.
    /// </summary>
    public static DataFolderMigrationResult Migrate(string legacyDirectory, string directory)
    {
        // Checking the target first makes repeat runs harmless: once a move or copy has created
        // the new folder, later calls return AlreadyThere and leave the old folder alone.
        if (Directory.Exists(directory))
            return new DataFolderMigrationResult(DataFolderMigrationOutcome.AlreadyThere);
        if (!Directory.Exists(legacyDirectory))
            return new DataFolderMigrationResult(DataFolderMigrationOutcome.NothingToMove);
        try
        {
            // Exceptions other than the two caught below reach the caller.
            Directory.Move(legacyDirectory, directory);
            return new DataFolderMigrationResult(DataFolderMigrationOutcome.Moved);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The folder can't be moved as a whole; carry over the settings file at least.
            return CopySettings(legacyDirectory, directory, ex.Message);
        }
    }

    private static DataFolderMigrationResult CopySettings(string legacyDirectory, string directory, string moveError)
    {
        try
        {
            // The folder is created before the copy, so it stays behind even if the copy fails,
            // and the next Migrate call then returns AlreadyThere. File.Copy without overwrite
            // throws IOException when the target file exists or the source is missing, which ends
            // in Failed.
            Directory.CreateDirectory(directory);
            File.Copy(Path.Combine(legacyDirectory, AppPaths.SettingsFileName), Path.Combine(directory, AppPaths.SettingsFileName));
            return new DataFolderMigrationResult(DataFolderMigrationOutcome.CopiedSettings, moveError);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The move error comes first and the copy error second, joined by one space.
            return new DataFolderMigrationResult(DataFolderMigrationOutcome.Failed, $"{moveError} {ex.Message}");
        }
    }
}
