using System.Collections.Immutable;

namespace TouchMcdu.Bridge.Core.Sim;

/// <summary>A fixed-size block of bytes an aircraft model publishes through the sim, for an
/// instrument that is not on the flight model.</summary>
/// <remarks>SimConnect's client data. The width is fixed when it is created: every frame of an
/// area has the same size, which is what lets a client be written as a struct.</remarks>
public sealed record ClientDataArea(string Name, int Size);

/// <summary>One frame of a <see cref="ClientDataArea"/>, as the sim last published it.</summary>
/// <param name="Number">Counts the frames of this area, starting at 1. A viewer that sees
/// it go back knows the frames started over and should forget what it had.</param>
public sealed record ClientDataFrame(ImmutableArray<byte> Bytes, DateTimeOffset WrittenAt, int Number);
