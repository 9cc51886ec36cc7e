namespace TouchMcdu.Bridge.Core.LocalWindow;

/// <summary>What a point on the title bar hits: a zone, and the button when the zone is Button.</summary>
public readonly record struct BarHit(BarZone Zone, BarButton? Button = null);
