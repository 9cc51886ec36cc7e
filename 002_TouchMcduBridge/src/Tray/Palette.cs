/*
 * Supplies the colour sets for the tray interface: a fixed light palette, a dark palette derived
 * from it, and a high-contrast palette built from the system colours.
 */
using System.Drawing;

namespace TouchMcdu.Bridge.Tray;

/// <summary>
/// Hand-picked light and dark palettes, plus a Windows High Contrast variant that
/// leaves every colour to the user's system theme.
/// </summary>
internal sealed record Palette(
    bool Dark, bool UseSystemColors, Color Bg, Color Surface, Color Strip, Color Border,
    Color Text, Color Heading, Color Muted, Color Accent, Color OnAccent, Color Link,
    Color Good, Color Warn, Color Bad)
{
    public static readonly Palette LightMode = new(
        Dark: false, UseSystemColors: false,
        Bg: Rgb(0xF5F7FA), Surface: Rgb(0xFFFFFF), Strip: Rgb(0xE4EBF4), Border: Rgb(0xD8E0EA),
        Text: Rgb(0x0A1628), Heading: Rgb(0x1D3557), Muted: Rgb(0x4A5B70),
        Accent: Rgb(0xF4A259), OnAccent: Rgb(0x0A1628), Link: Rgb(0xA4531A),
        Good: Rgb(0x1E7A4C), Warn: Rgb(0xA4531A), Bad: Rgb(0xB3261E));

    /// <summary>
    /// Copies LightMode and overrides only the colours that differ, so Accent and OnAccent are
    /// shared and UseSystemColors stays false.
    /// </summary>
    public static readonly Palette DarkMode = LightMode with
    {
        Dark = true,
        Bg = Rgb(0x0A1628), Surface = Rgb(0x11233D), Strip = Rgb(0x1A3354), Border = Rgb(0x23426A),
        Text = Rgb(0xE9EEF5), Heading = Rgb(0xFFFFFF), Muted = Rgb(0xA9B8CC),
        Link = Rgb(0xF4A259), Good = Rgb(0x5FD38D), Warn = Rgb(0xF4A259), Bad = Rgb(0xFF8A80),
    };

    /// <summary>
    /// A method rather than a field, so SystemColors are read at call time and follow the current
    /// theme; Good, Warn and Bad all map to WindowText, so status is not shown by colour here.
    /// </summary>
    public static Palette HighContrast() => new(
        Dark: false, UseSystemColors: true,
        Bg: SystemColors.Control, Surface: SystemColors.Window, Strip: SystemColors.Control, Border: SystemColors.WindowFrame,
        Text: SystemColors.WindowText, Heading: SystemColors.WindowText, Muted: SystemColors.GrayText,
        Accent: SystemColors.Highlight, OnAccent: SystemColors.HighlightText, Link: SystemColors.HotTrack,
        Good: SystemColors.WindowText, Warn: SystemColors.WindowText, Bad: SystemColors.WindowText);

    /// <summary>
    /// Splits a 0xRRGGBB value into bytes, with the shift binding tighter than the mask; 0xF4A259
    /// gives red 244, green 162 and blue 89, and three-argument FromArgb makes the colour fully
    /// opaque.
    /// </summary>
    private static Color Rgb(int rgb) =>
        Color.FromArgb(rgb >> 16 & 0xFF, rgb >> 8 & 0xFF, rgb & 0xFF);
}
