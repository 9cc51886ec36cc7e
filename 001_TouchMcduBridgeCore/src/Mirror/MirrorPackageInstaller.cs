/*
 * Finds the simulator's Community folder from the user config files on every call, then compares
 * the bundled manifest version with whatever copy sits there and copies, patches or deletes
 * package folders to match. Install removes legacy folders first, keeps an installed copy that is
 * newer than the bundled one and only rewrites its port, and otherwise replaces the folder with a
 * fresh copy and stamps the port into it. Writing the port edits every matching script line, then
 * corrects layout.json entries and the manifest's total size so they agree with the bytes on disk.
 * I/O, access and JSON errors inside the main steps become Failed results with a user-facing
 * message instead of escaping.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace TouchMcdu.Bridge.Core.Mirror;

/// <summary>Puts the app's bundled <c>seldevo-touchmcdu-mirror</c> package into MSFS's
/// Community folder as a copy, seats it on the given port, and removes it again.</summary>
public sealed class MirrorPackageInstaller(string bundledDirectory, IReadOnlyList<string> userCfgFiles, ILogger log)
{
    /// <summary>
    /// Returned by both Install and Remove when no config file yields an existing packages folder.
    /// </summary>
    private const string NoCommunityMessage =
        "Couldn't find MSFS 2024's Community folder: no UserCfg.opt names an existing packages folder. Start MSFS 2024 once, then try again.";

    // BOM-less, for the package's JSON and scripts.
    private static readonly UTF8Encoding Utf8 = new(false);
    /// <summary>
    /// Used when layout.json and manifest.json are written back, so the rewritten files stay
    /// indented.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// With no Community folder, only the bundled version is filled in and nothing counts as
    /// installed.
    /// </summary>
    public MirrorPackageStatus Status()
    {
        var community = MsfsCommunityFolder.Find(userCfgFiles);
        var bundled = ReadVersion(bundledDirectory);
        if (community is null)
            return new MirrorPackageStatus(null, bundled, false, null, null, false);
        var legacyCopies = LegacyCopies(community);
        var target = Path.Combine(community, MirrorPackage.Name);
        // The current folder wins. If only a legacy folder exists, its manifest and scripts supply
        // the installed version and port, and both Installed and LegacyCopy come out true.
        var installed = Directory.Exists(target) ? target : legacyCopies.FirstOrDefault();
        return new MirrorPackageStatus(community, bundled, installed is not null,
            installed is null ? null : ReadVersion(installed),
            installed is null ? null : ReadPort(installed),
            legacyCopies.Count > 0);
    }

    /// <summary>
    /// Builds a new list on each call, so Remove can append the current folder to it without side
    /// effects.
    /// </summary>
    private static List<string> LegacyCopies(string community)
        => MirrorPackage.LegacyNames.Select(name => Path.Combine(community, name)).Where(Directory.Exists).ToList();

    /// <summary>Installs the bundled package at <paramref name="port"/>. Installing into a running
    /// MSFS takes effect once it restarts; the message says so.</summary>
    public MirrorPackageResult Install(int port, bool simRunning)
    {
        // A missing or unparseable bundled manifest counts as no package at all, and this is
        // checked before any folder search.
        var bundled = ReadVersion(bundledDirectory);
        if (bundled is null)
            return new(MirrorPackageOutcome.NotBundled, "This TouchMCDU doesn't carry the Mirror's package, so there's nothing to install.");
        var community = MsfsCommunityFolder.Find(userCfgFiles);
        if (community is null)
            return new(MirrorPackageOutcome.NoCommunityFolder, NoCommunityMessage);
        var target = Path.Combine(community, MirrorPackage.Name);
        // Suffix for the success messages below. Only the KeptNewer branch uses its own restart
        // hint instead.
        var nextFlight = simRunning ? " Restart MSFS to load it." : " MSFS loads it when it starts.";
        try
        {
            // Legacy folders are deleted before the current folder is inspected, so they are
            // removed even when a newer copy is kept.
            var legacyCopies = LegacyCopies(community);
            foreach (var legacy in legacyCopies)
            {
                Delete(legacy);
                log.LogInformation("Removed SugarMCDU's Mirror package {Legacy}", legacy);
            }
            var existed = Directory.Exists(target);
            var installed = existed ? ReadVersion(target) : null;
            // Example: installed 1.2.0 against bundled 1.1.0 keeps the installed folder. Equal
            // versions, or an unreadable installed manifest (null), fall through to a fresh copy.
            if (installed is not null && installed > bundled)
            {
                // The kept copy still gets this bridge's port. patched is true only if some script
                // changed, and that, or a legacy removal, decides whether the restart hint is
                // added.
                var patched = WritePort(target, port);
                log.LogInformation("Kept the newer Mirror package {Installed} in {Target} (bundled {Bundled}); port {Port} written", installed, target, bundled, port);
                return new(MirrorPackageOutcome.KeptNewer,
                    $"MSFS already has a newer Mirror ({installed}), so it was kept, set to find this bridge on port {port}." +
                    (legacyCopies.Count > 0 ? " SugarMCDU's Mirror was removed." : "") +
                    ((patched || legacyCopies.Count > 0) && simRunning ? " Restart MSFS to load the change." : ""));
            }
            // The old folder is deleted rather than overwritten, so files that are not in the
            // bundled copy don't linger.
            if (existed)
                Delete(target);
            Directory.CreateDirectory(community);
            Copy(bundledDirectory, target);
            // The port is stamped into the copy only, leaving the bundled folder untouched. The
            // return value is ignored because the messages below don't depend on it.
            WritePort(target, port);
            log.LogInformation("Installed the Mirror package {Bundled} into {Target} (was {Installed}), port {Port}",
                bundled, target, existed ? installed?.ToString() ?? "unreadable" : "not installed", port);
            // An unreadable or equal installed version reads as a reinstall, and any other version
            // reads as an update from that version.
            if (existed)
                return new(MirrorPackageOutcome.Replaced,
                    (installed is null || installed == bundled
                        ? $"Installed the Mirror {bundled} into MSFS again."
                        : $"Updated the Mirror in MSFS from {installed} to {bundled}.") + nextFlight);
            // A first install that also removed a legacy folder still reports Replaced, with a
            // hint about the toolbar entry.
            return legacyCopies.Count > 0
                ? new(MirrorPackageOutcome.Replaced,
                    $"Replaced SugarMCDU's Mirror in MSFS with TouchMCDU's {bundled}.{nextFlight} If MCDU Mirror is missing from the MSFS toolbar, add it again.")
                : new(MirrorPackageOutcome.Installed, $"Installed the Mirror {bundled} into MSFS.{nextFlight}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            log.LogWarning(ex, "Could not install the Mirror package into {Target}", target);
            return new(MirrorPackageOutcome.Failed, "Couldn't install the Mirror: " + ex.Message
                + (simRunning ? " Close MSFS and try again." : ""));
        }
    }

    /// <summary>Removes the Mirror, and the packages it replaced, from the Community folder.</summary>
    public MirrorPackageResult Remove(bool simRunning)
    {
        var community = MsfsCommunityFolder.Find(userCfgFiles);
        if (community is null)
            return new(MirrorPackageOutcome.NoCommunityFolder, NoCommunityMessage);
        var target = Path.Combine(community, MirrorPackage.Name);
        // Legacy folders and the current one are gathered into one list. If none exist, the result
        // is NotInstalled and nothing on disk is touched.
        var targets = LegacyCopies(community);
        if (Directory.Exists(target))
            targets.Add(target);
        if (targets.Count == 0)
            return new(MirrorPackageOutcome.NotInstalled, "The Mirror isn't installed in MSFS.");
        try
        {
            // The first failure stops the loop, and folders already deleted stay deleted.
            foreach (var found in targets)
            {
                Delete(found);
                log.LogInformation("Removed the Mirror package from {Target}", found);
            }
            return new(MirrorPackageOutcome.Removed, "Removed the Mirror from MSFS." + (simRunning ? " Restart MSFS to take MCDU Mirror off its toolbar." : ""));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogWarning(ex, "Could not remove the Mirror package from {Target}", target);
            return new(MirrorPackageOutcome.Failed, "Couldn't remove the Mirror: " + ex.Message
                + (simRunning ? " Close MSFS and try again." : ""));
        }
    }

    /// <summary>
    /// Yields null when the manifest is missing, lacks package_version, holds a non-string there
    /// (GetValue throws InvalidOperationException, which is caught), or holds text that
    /// Version.TryParse rejects. Example: "1.2.3" parses; "1.x" gives null.
    /// </summary>
    private static Version? ReadVersion(string packageDirectory)
    {
        try
        {
            var manifest = Path.Combine(packageDirectory, "manifest.json");
            if (!File.Exists(manifest))
                return null;
            return JsonNode.Parse(File.ReadAllText(manifest))?["package_version"]?.GetValue<string>() is { } v
                    && Version.TryParse(v, out var parsed)
                ? parsed : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the port from the first .js file, in enumeration order, whose text matches the port
    /// line. Digits too large for int fall through to the next file. A missing folder or an
    /// unreadable file gives null.
    /// </summary>
    private static int? ReadPort(string packageDirectory)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(packageDirectory, "*.js", SearchOption.AllDirectories))
                if (MirrorPackage.PortLine.Match(File.ReadAllText(file)) is { Success: true } m
                    && int.TryParse(m.Groups["port"].Value, out var port))
                    return port;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>Rewrites the port in every script that has one, keeping the layout's sizes in step
    /// with the bytes actually written. Returns whether anything changed.</summary>
    private static bool WritePort(string packageDirectory, int port)
    {
        // growth is the summed byte change. Example: changing port 8080 to 12345 in two scripts
        // adds one byte to each, so growth is 2.
        var changed = new List<string>();
        long growth = 0;
        foreach (var file in Directory.EnumerateFiles(packageDirectory, "*.js", SearchOption.AllDirectories))
        {
            // The file is read as bytes so its old length can be compared in bytes with the
            // re-encoded text, which is the unit layout.json and the manifest record.
            var existing = File.ReadAllBytes(file);
            var text = Utf8.GetString(existing);
            var rewritten = MirrorPackage.PortLine.Replace(text,
                m => $"{m.Groups["head"].Value}{port}{m.Groups["tail"].Value}");
            // The text is unchanged when every match already holds this port (or nothing matches).
            // Such files are not rewritten and are not counted.
            if (rewritten == text)
                continue;
            var bytes = Utf8.GetBytes(rewritten);
            File.WriteAllBytes(file, bytes);
            growth += bytes.Length - existing.Length;
            changed.Add(file);
        }
        // With no script changed, layout.json and manifest.json stay exactly as they were, and the
        // method returns false.
        if (changed.Count == 0)
            return false;
        UpdateLayout(packageDirectory, changed);
        UpdateTotalSize(packageDirectory, growth);
        return true;
    }

    /// <summary>
    /// For each changed script, finds the content entry whose path matches case-insensitively and
    /// sets its size and date (a UTC Windows file time) from the file as written. Scripts without
    /// an entry are skipped. A missing file or a missing content array leaves layout.json alone.
    /// </summary>
    private static void UpdateLayout(string packageDirectory, IReadOnlyList<string> changedFiles)
    {
        var path = Path.Combine(packageDirectory, "layout.json");
        if (!File.Exists(path))
            return;
        if (JsonNode.Parse(File.ReadAllText(path))?["content"] is not JsonArray content)
            return;
        foreach (var file in changedFiles)
        {
            // Layout paths use forward slashes, so a Windows relative path such as a\b.js is
            // matched as a/b.js.
            var rel = Path.GetRelativePath(packageDirectory, file).Replace('\\', '/');
            if (content.OfType<JsonObject>().FirstOrDefault(e => string.Equals(e["path"]?.GetValue<string>(), rel, StringComparison.OrdinalIgnoreCase)) is not { } entry)
                continue;
            var info = new FileInfo(file);
            entry["size"] = info.Length;
            entry["date"] = info.LastWriteTimeUtc.ToFileTimeUtc();
        }
        // The whole document is serialised from the root, because content is only a node inside
        // it.
        File.WriteAllText(path, content.Root.ToJsonString(Indented), Utf8);
    }

    /// <summary>
    /// Stops at any missing piece: no growth, no manifest, a non-object root, or a
    /// total_package_size that is not a string holding a number.
    /// </summary>
    private static void UpdateTotalSize(string packageDirectory, long growth)
    {
        var path = Path.Combine(packageDirectory, "manifest.json");
        if (growth == 0 || !File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject manifest)
            return;
        if (manifest["total_package_size"]?.GetValue<string>() is not { } current || !long.TryParse(current, out var value))
            return;
        // The total is kept as a zero-padded digit string. Example: "00000123" plus growth 2
        // becomes "00000125". PadLeft never truncates, so a longer result keeps all its digits.
        manifest["total_package_size"] = (value + growth).ToString().PadLeft(current.Length, '0');
        File.WriteAllText(path, manifest.ToJsonString(Indented), Utf8);
    }

    /// <summary>
    /// Creates every directory first, including empty ones, then copies the files with overwrite.
    /// The ReadOnly flag is cleared on each copy so that WritePort and a later Delete can change
    /// the files.
    /// </summary>
    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var directory in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory)));
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(to, Path.GetRelativePath(from, file));
            File.Copy(file, destination, overwrite: true);
            var attributes = File.GetAttributes(destination);
            if (attributes.HasFlag(FileAttributes.ReadOnly))
                File.SetAttributes(destination, attributes & ~FileAttributes.ReadOnly);
        }
    }

    /// <summary>
    /// A folder that is a link (LinkTarget set) is removed as the link itself, without recursing
    /// into its target. Otherwise ReadOnly is cleared on every file so the recursive delete can
    /// remove them.
    /// </summary>
    private static void Delete(string target)
    {
        if (new DirectoryInfo(target).LinkTarget is not null)
            Directory.Delete(target);
        else
        {
            foreach (var file in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories))
            {
                var attributes = File.GetAttributes(file);
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                    File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
            }
            Directory.Delete(target, recursive: true);
        }
    }
}
