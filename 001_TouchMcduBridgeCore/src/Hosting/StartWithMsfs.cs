/*
 * Turns the app's auto-start entry in MSFS's exe.xml on or off across every candidate location.
 * The candidates come from MsfsCommunityFolder's userCfg.opt paths, and a file counts as installed
 * only when its folder exists. TrySet runs each installed file through Write. Write loads the file
 * or creates it, compares this app's entries with the wanted state, rewrites them if needed and
 * saves through a temporary file. IsOn reads the same files, so it reports on when any readable
 * file has an entry with this app's name, even a disabled or mismatched one.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using TouchMcdu.Bridge.Core.Mirror;
using Microsoft.Extensions.Logging;

namespace TouchMcdu.Bridge.Core.Hosting;

/// <summary>
/// Registers the app in MSFS's exe.xml, so that MSFS starts it together with itself.
/// </summary>
/// <remarks>
/// Writing what the file already says is skipped, so enabling it twice is no different from once; turning it off removes the entry again.
/// </remarks>
public sealed class StartWithMsfs
{
    /// <summary>The root element of MSFS's list of programs to start.</summary>
    private const string Root = "SimBase.Document";

    /// <summary>One program the sim starts with itself.</summary>
    private const string Addon = "Launch.Addon";

    /// <summary>The name the entry is listed under, and the key this app's own entry is found by again.</summary>
    public const string EntryName = "TouchMCDU";

    /// <summary>The command line the sim starts the app with.</summary>
    public const string Arguments = "--tray";

    /// <summary>
    /// The order given here decides which failure TrySet reports.
    /// </summary>
    private readonly IReadOnlyList<string> _exeXmlFiles;
    private readonly ILogger _log;

    /// <param name="exeXmlFiles">Every exe.xml this could be written to, see <see cref="Locations"/>.</param>
    public StartWithMsfs(IReadOnlyList<string> exeXmlFiles, ILogger log)
    {
        _exeXmlFiles = exeXmlFiles;
        _log = log;
    }

    // exe.xml is usually declared as Windows-1252, which needs the code pages provider to be read and written.
    static StartWithMsfs()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// The exe.xml beside each userCfg.opt location MSFS 2024 may use.
    /// </summary>
    /// <param name="roamingAppData">The AppData\Roaming folder, see <see cref="MsfsCommunityFolder.UserCfgLocations"/>.</param>
    /// <param name="localAppData">The AppData\Local folder, see <see cref="MsfsCommunityFolder.UserCfgLocations"/>.</param>
    public static IReadOnlyList<string> Locations(string roamingAppData, string localAppData) =>
        [.. MsfsCommunityFolder.UserCfgLocations(roamingAppData, localAppData).Select(f => Path.Combine(Path.GetDirectoryName(f), "exe.xml"))];

    /// <summary>
    /// Uses the current user's own roaming and local profile folders.
    /// </summary>
    public static IReadOnlyList<string> DefaultLocations() => Locations(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    /// <summary>True when any exe.xml in an existing folder holds an entry for this app.</summary>
    public bool IsOn => Installed().Any(file => File.Exists(file) && TryLoad(file, out XDocument doc, out _) && Entries(doc).Any());

    /// <param name="exePath">The executable MSFS is to start.</param>
    /// <param name="problem">What stopped it on any of the files, or null. The rest are still written; the first failure is reported.</param>
    public bool TrySet(bool on, string exePath, out string problem)
    {
        problem = null;
        List<string> installed = Installed();
        // With no installed location, turning on fails with a message, but turning off succeeds,
        // since there is no entry anywhere to remove.
        if (installed.Count == 0)
        {
            if (on)
                problem = "MSFS 2024 wasn't found on this PC.";
            return !on;
        }
        foreach (string file in installed)
        {
            string result = Write(file, on, exePath);
            if (result == null)
                continue;
            // Every failure is logged, and only the first one is kept for the caller.
            _log.LogWarning("Start with MSFS: {Problem}", result);
            problem ??= result;
        }
        return problem is null;
    }

    /// <summary>
    /// The folder marks an MSFS install; the exe.xml in it may not exist yet.
    /// </summary>
    private List<string> Installed() => [.. _exeXmlFiles.Where(f => Directory.Exists(Path.GetDirectoryName(f)))];

    private string Write(string file, bool on, string exePath)
    {
        XDocument doc;
        if (File.Exists(file))
        {
            // A file that can't be parsed, or that has a different root, is reported and never
            // overwritten.
            if (!TryLoad(file, out doc, out string problem))
                return problem;
        }
        else if (on)
        {
            doc = NewDocument();
        }
        else
        {
            // Turning off with no file there is already the wanted state.
            return null;
        }

        // Takes a copy of the entries, so they can be removed one by one while looping.
        List<XElement> existing = [.. Entries(doc)];
        // Nothing to write when there is already exactly one enabled entry for this path and command line, or none when turning it off.
        if (on ? existing.Count == 1 && Names(existing[0], exePath) : existing.Count == 0)
            return null;

        foreach (XElement entry in existing)
            entry.Remove(); // duplicates as well, so they don't accumulate.
        if (on)
            doc.Root.Add(Entry(exePath));

        // Saving to a sibling file and moving it over exe.xml replaces the file in one step, so a
        // failed save leaves the original whole.
        string temp = file + ".touchmcdu.tmp";
        try
        {
            Save(doc, temp);
            File.Move(temp, file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The temp file's own delete errors are ignored, so the message returned is always the
            // save or move error.
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return $"Could not write {file}: {ex.Message}";
        }
        _log.LogInformation("Start with MSFS {State}: {File}", on ? "on" : "off", file);
        return null;
    }

    private static bool TryLoad(string file, out XDocument doc, out string problem)
    {
        doc = null;
        problem = null;
        try
        {
            // Declared Windows-1252 files load only because the static constructor registered the
            // code pages provider.
            doc = XDocument.Load(file);
        }
        catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            problem = $"{file} can't be read, so it was left as it is. {ex.Message}";
            return false;
        }
        // Only the local name is compared, so a root in a namespace still passes.
        if (doc.Root?.Name.LocalName != Root)
        {
            problem = $"{file} isn't a list of programs for MSFS to start, so it was left as it is.";
            doc = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Entries are matched by Name alone, trimmed and case-insensitive, so this app's entry is
    /// found whatever its path or state, and other programs' entries are never removed.
    /// </summary>
    private static IEnumerable<XElement> Entries(XDocument doc) => doc.Root.Elements(Addon).Where(e =>
        string.Equals(e.Element("Name")?.Value.Trim(), EntryName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An entry is current only if the path matches ignoring case, the command line equals --tray
    /// after trimming, and Disabled is missing or anything but True. For example, Disabled "true"
    /// fails, while a missing Disabled passes.
    /// </summary>
    private static bool Names(XElement entry, string exePath) =>
        string.Equals(entry.Element("Path")?.Value.Trim(), exePath, StringComparison.OrdinalIgnoreCase) &&
        entry.Element("CommandLine")?.Value.Trim() == Arguments &&
        !string.Equals(entry.Element("Disabled")?.Value.Trim(), bool.TrueString, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Disabled is written out explicitly as False.
    /// </summary>
    private static XElement Entry(string exePath) => new(Addon,
        new XElement("Name", EntryName),
        new XElement("Disabled", bool.FalseString),
        new XElement("Path", exePath),
        new XElement("CommandLine", Arguments));

    // A new, empty exe.xml in the shape MSFS uses.
    private static XDocument NewDocument() => new(new XDeclaration("1.0", "Windows-1252", null),
        new XElement(Root,
            new XAttribute("Type", "SimConnect"),
            new XAttribute("version", "1,0"),
            new XElement("Descr", "Auto launch external applications on MSFS start"),
            new XElement("Filename", "exe.xml"),
            new XElement("Disabled", bool.FalseString),
            new XElement("Launch.ManualLoad", bool.FalseString)));

    // Writes in the encoding the document declares (Windows-1252 when it declares none or one that isn't known), and UTF-8 without a byte order mark.
    private static void Save(XDocument doc, string file)
    {
        Encoding encoding;
        try
        {
            string name = doc.Declaration?.Encoding;
            // An unknown name such as "foo" makes GetEncoding throw ArgumentException, which falls
            // back to Windows-1252 below.
            encoding = Encoding.GetEncoding(string.IsNullOrEmpty(name) ? "Windows-1252" : name);
        }
        catch (ArgumentException)
        {
            encoding = Encoding.GetEncoding("Windows-1252");
        }
        if (encoding is UTF8Encoding)
            encoding = new UTF8Encoding(false);
        using XmlWriter writer = XmlWriter.Create(file, new() { Encoding = encoding, Indent = true, IndentChars = "  " });
        // Indent set to two spaces reformats the whole file, not just the changed entry.
        doc.Save(writer);
    }
}
