/*
 * Puts the two ways of reading a screen behind one front, addressed by ScreenRequest: Native asks
 * the export monitor, Mirror the Mirror monitor. Their per-unit events come back out tagged with
 * the method, raised under one lock that WithCurrent shares, so a view that reads a unit's state
 * through WithCurrent never sends it after a newer one that a change event sent.
 */
using TouchMcdu.Bridge.Core.Export;

namespace TouchMcdu.Bridge.Core.Screen;

/// <summary>Every unit's screen, by the method a view chose to read it with.</summary>
public sealed class ScreenMonitor : IDisposable
{
    private readonly ExportScreenMonitor _export;
    private readonly IMirrorScreenMonitor _mirror;
    private readonly Lock _gate = new();

    public ScreenMonitor(ExportScreenMonitor export, IMirrorScreenMonitor mirror)
    {
        _export = export;
        _mirror = mirror;
        _export.Changed += OnExportChanged;
        _mirror.Changed += OnMirrorChanged;
        _mirror.PictureChanged += OnMirrorPictureChanged;
    }

    /// <summary>A unit's state changed under one method.</summary>
    public event Action<ScreenRequest>? Changed;

    /// <summary>A unit's picture changed; only the Mirror has pictures.</summary>
    public event Action<ScreenRequest>? PictureChanged;

    /// <summary>The screens views are showing, each read by its own method.</summary>
    public void SetDemand(IEnumerable<ScreenRequest> requests)
    {
        var all = requests.ToList();
        _export.SetDemand(UnitsOf(all, ScreenMethod.Native));
        _mirror.SetDemand(UnitsOf(all, ScreenMethod.Mirror));
    }

    /// <summary>The screens views show as pictures.</summary>
    public void SetPictureDemand(IEnumerable<ScreenRequest> requests) =>
        _mirror.SetPictureDemand(UnitsOf(requests, ScreenMethod.Mirror));

    public ScreenState Current(ScreenRequest request) => Of(request.Method).Current(request.Unit);

    /// <summary>Hands the current state to <paramref name="use"/> while no change event can go out.</summary>
    public void WithCurrent(ScreenRequest request, Action<ScreenState> use)
    {
        lock (_gate) use(Current(request));
    }

    /// <summary>Whether this method gives pictures at all.</summary>
    public bool HasPictures(ScreenRequest request) => request.Method == ScreenMethod.Mirror;

    /// <summary>The unit's picture; null when it has none.</summary>
    public ScreenFrame? Picture(ScreenRequest request) =>
        HasPictures(request) ? _mirror.Picture(request.Unit) : null;

    private IScreenMonitor Of(ScreenMethod method) => method == ScreenMethod.Mirror ? _mirror : _export;

    private static List<int> UnitsOf(IEnumerable<ScreenRequest> requests, ScreenMethod method) =>
        [.. requests.Where(r => r.Method == method).Select(r => r.Unit).Distinct()];

    private void OnExportChanged(int unit) => Raise(Changed, new ScreenRequest(unit, ScreenMethod.Native));

    private void OnMirrorChanged(int unit) => Raise(Changed, new ScreenRequest(unit, ScreenMethod.Mirror));

    private void OnMirrorPictureChanged(int unit) => Raise(PictureChanged, new ScreenRequest(unit, ScreenMethod.Mirror));

    private void Raise(Action<ScreenRequest>? handlers, ScreenRequest request)
    {
        lock (_gate) handlers?.Invoke(request);
    }

    public void Dispose()
    {
        _export.Changed -= OnExportChanged;
        _mirror.Changed -= OnMirrorChanged;
        _mirror.PictureChanged -= OnMirrorPictureChanged;
    }
}
