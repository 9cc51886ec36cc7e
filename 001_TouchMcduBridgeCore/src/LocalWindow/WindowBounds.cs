/*
 * Decides whether a saved window spot can be reused and reads and writes the layer setting as
 * JSON. Restore accepts the saved bounds only when remembering is on and both sides are at least
 * MinimumSize. The top strip of the window must also overlap at least one working area by 64 wide
 * and 16 high. Overlap supplies the intersection for that test. WindowLayerJson converts the layer
 * enum to and from names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TouchMcdu.Bridge.Core.LocalWindow;

/// <summary>Where the local window last sat, as saved.</summary>
public sealed record WindowBounds(int X, int Y, int Width, int Height, bool Maximized = false);

/// <summary>A display's usable area (one monitor's working area), for <see cref="WindowPlacement.Restore"/>.</summary>
public readonly record struct ScreenArea(int X, int Y, int Width, int Height);

/// <summary>Decide a restored placement; no Windows here keeps the rule unit-testable.</summary>
public static class WindowPlacement
{
    public const int DefaultWidth = 440;
    public const int DefaultHeight = 700;
    /// <summary>
    /// Applies to width and height alike: 150 passes, 149 makes Restore return null.
    /// </summary>
    public const int MinimumSize = 150;

    /// <summary>Height of the caption strip the window's own title bar occupies.</summary>
    private const int TitleBarHeight = 32;

    /// <summary>Narrowest and shortest a title-bar overlap may be on some connected display before the
    /// saved spot counts as unreachable.</summary>
    private const int ReachableWidth = 64;
    private const int ReachableHeight = 16;

    /// <summary>The saved bounds when remembering, big enough, and with the title bar overlapping a
    /// connected display's working area enough to still be dragged; null means place as a new window.
    /// The title bar is what carries the drag, so the check looks at it rather than the whole outer
    /// rectangle.</summary>
    public static WindowBounds? Restore(WindowBounds? saved, bool remember, IReadOnlyList<ScreenArea> workingAreas)
    {
        if (!remember || saved == null || saved.Width < MinimumSize || saved.Height < MinimumSize) return null;
        var titleBar = new ScreenArea(saved.X, saved.Y, saved.Width, Math.Min(TitleBarHeight, saved.Height));
        // An empty list of working areas matches nothing, so the saved spot is dropped.
        return workingAreas.Any(area =>
        {
            // With the area at 0,0 sized 1920x1040 and a 440-wide window at X = -400, the strip
            // covers -400 to 40. That is only 40 wide, so it is rejected; at X = -370 it is 70
            // wide and passes. At Y = 1030 only 10 rows are inside, below 16.
            var overlap = Overlap(titleBar, area);
            return overlap.Width >= ReachableWidth && overlap.Height >= ReachableHeight;
        })
            ? saved
            : null;
    }

    /// <summary>The shared rectangle of two areas; empty (zero width or height) when they do not meet.</summary>
    private static ScreenArea Overlap(ScreenArea a, ScreenArea b)
    {
        var left = Math.Max(a.X, b.X);
        var top = Math.Max(a.Y, b.Y);
        // Right and bottom edges are exclusive, so rectangles that only touch give a width or
        // height of 0.
        var right = Math.Min(a.X + a.Width, b.X + b.Width);
        var bottom = Math.Min(a.Y + a.Height, b.Y + b.Height);
        return new ScreenArea(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }
}

/// <summary>Reads <see cref="WindowLayer"/> by name, ignoring case (a non-string value gives None),
/// and writes it in camelCase.</summary>
internal sealed class WindowLayerJson : JsonConverter<WindowLayer>
{
    public override WindowLayer Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
        {
            // Skip consumes the whole value, objects and arrays included, leaving the reader after
            // it as the serializer requires.
            reader.Skip();
            return WindowLayer.None;
        }
        var name = reader.GetString();
        // A string matching no member gives the enum's zero value through FirstOrDefault.
        return Enum.GetValues<WindowLayer>()
            .FirstOrDefault(l => string.Equals(l.ToString(), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// AlwaysInBackground is written as "alwaysInBackground", the same spelling
    /// SettingsStore.Upgrade inserts.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, WindowLayer value, JsonSerializerOptions options) =>
        writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(value.ToString()));
}
