using TouchMcdu.Bridge.Core.Mirror;
using TouchMcdu.Bridge.Core.Screen;
using TouchMcdu.Bridge.Core.Sim;

namespace TouchMcdu.Bridge.Core.Status;

/// <summary>One aircraft status row.</summary>
/// <param name="Label">Row label ("Aircraft", "Profile", …).</param>
/// <param name="Tone">The row dot's colour.</param>
/// <param name="Text">The row text.</param>
public sealed record StatusRow(string Label, StatusTone Tone, string Text);

/// <summary>
/// The inputs every Status block is built from. Everything the user sees is derived from these, deterministically.
/// </summary>
/// <param name="Sim">The connection level with the game.</param>
/// <param name="Demo">The demo-data mode switch.</param>
/// <param name="Aircraft">The detected aircraft variant, or <see langword="null"/> when none is loaded.</param>
/// <param name="Profile">The effective changeover profile file name, or <see langword="null"/> when none is installed.</param>
/// <param name="Link">The mirror-package link verdict.</param>
/// <param name="Package">Installed / current / installing / busy.</param>
/// <param name="Screens">The screens currently open on the two units.</param>
/// <param name="Port">The bound remote-display port, for the top bar.</param>
public sealed record StatusInputs(
	SimConnectionState Sim,
	bool Demo,
	AircraftInfo? Aircraft,
	string? Profile,
	MirrorLinkState Link,
	MirrorPackageStatus Package,
	IReadOnlyCollection<ScreenShown> Screens,
	int Port);
