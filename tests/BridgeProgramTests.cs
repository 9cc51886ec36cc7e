using Microsoft.Extensions.Logging.Abstractions;
using TouchMcdu.Bridge;
using TouchMcdu.Bridge.Core.Routing;
using TouchMcdu.Bridge.Core.Sim;
using TouchMcdu.Bridge.Sim;
using TouchMcdu.Sdk;

namespace TouchMcdu.Tests;

/// <summary>The Windows program's parts that need no window: the command line, the PC keyboard's rules and the sim link.</summary>
public sealed class BridgeProgramTests
{
    [Fact]
    public void Command_line_reads_switches_and_consumes_bad_port_values()
    {
        Assert.Equal(new CommandLine(8080, true, "A340", "ref", true, true),
            CommandLine.Parse(["--PORT", "8080", "--fake-aircraft", "A340", "--dev-reference", "ref", "--open", "--tray", "--unknown"]));
        // A rejected port value is still consumed, so "--fake-sim" after it is not read as a value.
        Assert.Equal(new CommandLine(null, true), CommandLine.Parse(["--port", "70000", "--fake-sim"]));
        Assert.Equal(new CommandLine(FakeSim: true), CommandLine.Parse(["--fake-aircraft"]));
    }

    [Fact]
    public void Pc_keyboard_claims_fresh_downs_only_when_armed_and_pairs_each_up()
    {
        var filter = new PcKeyboardFilter();
        // Not armed, or a shortcut: nothing is taken.
        Assert.Equal(PcKeyEffect.PassThrough, filter.Handle(0x41, false, true, armed: false, modifierHeld: false));
        Assert.Equal(PcKeyEffect.PassThrough, filter.Handle(0x41, false, true, armed: true, modifierHeld: true));
        Assert.Equal(PcKeyEffect.PassThrough, filter.Handle(0x70, false, true, armed: true, modifierHeld: false));

        Assert.Equal(new PcKeyEffect(true, McduKey.Letters[0], KeyPhase.Down), filter.Handle(0x41, false, true, true, false));
        Assert.Equal(PcKeyEffect.CaptureOnly, filter.Handle(0x41, false, true, true, false));
        // The up pairs with its down even after arming is lost.
        Assert.Equal(new PcKeyEffect(true, McduKey.Letters[0], KeyPhase.Up), filter.Handle(0x41, false, false, false, false));

        // Numpad navigation codes read as digits; the extended arrows keep their own keys, held apart.
        Assert.Equal("8", filter.Handle(0x26, false, true, true, false).KeyId);
        Assert.Equal("UP", filter.Handle(0x26, true, true, true, false).KeyId);
        Assert.Equal(["8", "UP"], filter.ReleaseAll().Order());
        Assert.Empty(filter.ReleaseAll());
    }

    [Fact]
    public async Task Sim_link_over_the_stand_in_reports_not_connected_and_drops_actions()
    {
        using var service = new SimConnectService(NullLogger<SimConnectService>.Instance);
        await service.StartAsync(CancellationToken.None);
        await Task.Delay(200);
        Assert.Equal(SimConnectionState.Disconnected, service.State);
        Assert.Null(service.Aircraft);
        Assert.False(service.Submit(new LVarSet("INI_MCDU1_CLR", 1)));
        service.WatchClientData(this, [new ClientDataArea("A340MCDU", 1008)]);
        Assert.Empty(service.ClientData);
        await service.StopAsync(CancellationToken.None);
    }
}
