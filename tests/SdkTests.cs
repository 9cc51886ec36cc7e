/*
 * Checks the INI Airbus parts of the SDK: matching an aircraft by its model in the path or the
 * title, the key bindings' press and release actions with the unit filled in, and the bezel's SVG
 * and screen placement in viewBox units.
 */
using TouchMcdu.Sdk;
using TouchMcdu.Sdk.Airbus;

namespace TouchMcdu.Tests;

public class SdkTests
{
    [Fact]
    public void Match_takes_the_model_in_path_or_title_and_refuses_other_vendors()
    {
        var match = IniAirbusMatch.For("A340");
        // The model may stand in the path or the title, but "XA340" fails, and a path naming
        // another vendor fails even with A340 in the title.
        Assert.True(match.IsMatch("SimObjects/Airplanes/ini-a340-300/aircraft.cfg", ""));
        Assert.True(match.IsMatch("", "Airbus A340-300 Lufthansa"));
        Assert.False(match.IsMatch("", "Airbus XA340"));
        Assert.False(match.IsMatch("SimObjects/Airplanes/FlyByWire_A340/aircraft.cfg", "A340"));
        Assert.False(match.IsMatch(null, null));
    }

    [Fact]
    public void Bindings_press_and_release_as_the_keys_need()
    {
        var map = IniAirbusBindings.Create();
        // "{unit}" is filled in by ForUnit; FPLAN has no release action, while CLR releases back
        // to 0.
        Assert.Equal(new LVarSet("INI_MCDU{unit}_FPLAN", 1), map[McduKey.FPln].OnPress);
        Assert.Null(map[McduKey.FPln].OnRelease);
        Assert.Equal("L:INI_MCDU2_CLR = 0", map[McduKey.Clr].OnRelease!.ForUnit(2).ToString());
        Assert.Equal(new LVarSet("INI_MCDU{unit}_BRT_SWITCH", 2), map[McduKey.Dim].OnPress);
        Assert.Contains(McduKey.Lsk(6, 'R'), map.Keys);
    }

    [Fact]
    public void Bezel_draws_svg_with_every_key_and_the_screen_in_viewbox_units()
    {
        var bezel = AirbusMcduBezel.Build(AirbusMcduLayouts.IniA32x, AirbusMcduThemes.IniA32x);
        Assert.StartsWith("<svg", bezel.Svg);
        Assert.EndsWith("</svg>", bezel.Svg);
        Assert.Equal(1000, bezel.Width);
        Assert.Contains("LSK1L", bezel.KeyIds);
        Assert.Contains("CLR", bezel.KeyIds);
        // The screen's X is 90 in the 544-wide layout, scaled to the 1000-wide viewBox, about
        // 165.44.
        Assert.Equal(90 * 1000d / 544, bezel.Screen.X, 6);
    }
}
