namespace TouchMcdu.Sdk;

/// The cockpit-switch gate a display export reads through: the reading and the value that means on.
public sealed record McduExportSwitch(SimReading Reading, double On);

/// A display export: the areas of the display by index, and their format.
public sealed record McduExport(IReadOnlyDictionary<int, string> Areas, McduExportFormat Format)
{
    /// The cockpit-switch gate; null for a display not wired off a switch.
    public McduExportSwitch? Switch { get; init; }
}

/// The format of an exported display area: Columns x Rows cells, each of CellBytes bytes.
public sealed record McduExportFormat(int Columns, int Rows, byte SmallFont,
    IReadOnlyList<ScreenColour> Colours, IReadOnlyDictionary<char, string> Symbols)
{
    /// One cell reads 3 bytes.
    public const int CellBytes = 3;

    /// The area's byte count: Columns x Rows cells of CellBytes.
    public int Size => Columns * Rows * CellBytes;
}
