/*
 * Loads the embedded icon, throwing if the resource is missing, and makes a copy sized for the
 * notification area; the caller disposes both.
 */
namespace TouchMcdu.Bridge.Tray;

/// <summary>The application's icon, embedded in the assembly.</summary>
internal static class AppIcon
{
    public static Icon Load()
    {
        using var stream = typeof(AppIcon).Assembly.GetManifestResourceStream("TouchMcdu.ico")
            ?? throw new InvalidOperationException("TouchMcdu.ico is not embedded in the bridge.");
        return new Icon(stream);
    }

    /// <summary>The icon at the size the notification area draws.</summary>
    public static Icon ForTray(Icon icon) => new(icon, SystemInformation.SmallIconSize);
}
