namespace Scry.Client;

/// <summary>
/// Whether a surface that just became visible may re-pull the device list, judged by how long
/// ago the last successful read was.
/// </summary>
public static class DeviceListFreshness
{
    /// <summary>
    /// Older than this counts as stale.
    /// </summary>
    public static readonly TimeSpan FocusStaleAfter = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Whether a surface that just became visible may re-pull its device list: only once a
    /// successful read exists and is older than <see cref="FocusStaleAfter"/>.
    /// </summary>
    public static bool ShouldReadOnFocus(DateTimeOffset? lastSuccessfulRead, DateTimeOffset now) =>
        lastSuccessfulRead is { } at && now - at > FocusStaleAfter;
}
