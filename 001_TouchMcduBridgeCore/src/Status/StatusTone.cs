/*
 * Three tones a status row can take, kept apart from colour.
 */
namespace TouchMcdu.Bridge.Core.Status;

/// <summary>
/// How a status row should read at a glance. Deliberately not a colour.
/// </summary>
public enum StatusTone
{
    Good,

    Warn,

    Muted,
}
