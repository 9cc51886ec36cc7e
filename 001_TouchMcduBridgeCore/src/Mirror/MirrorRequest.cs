using System.Collections.Generic;
using System.Threading.Tasks;

namespace TouchMcdu.Bridge.Core.Mirror;

/// <summary>One agent <c>Mirror</c> request: where to, and when the bytes were on the wire.</summary>
public sealed record MirrorRequest(string To, Task Sent);

/// <summary>
/// <c>Shown</c>'s numbers: the indexes of the left and right views just put up (either may be empty),
/// whether both views have settled, whether showing failed, and the page, if any.
/// </summary>
public sealed record MirrorShown(int? Left, int? Right, bool Settled = true, bool Failed = false, string? Page = null);

/// <summary>
/// One view's probe: <paramref name="Views"/> are the views seen at capture time,
/// <paramref name="Id"/>/<paramref name="Limit"/> the view actually drawn.
/// </summary>
public sealed record MirrorProbe(int Id, int Limit, IReadOnlyList<LiveView> Views, int Ms = 0);
