namespace Scry.HostAgent.Capture;

/// <summary>
/// The display the viewer last picked (GDI device name), kept for the agent's lifetime so a capture
/// that restarts opens on it again. Cleared when that display is gone.
/// </summary>
internal static class HostSettingsBridge
{
    private static volatile string? _preferredDisplayDeviceName;

    public static string? PreferredDisplayDeviceName
    {
        get => _preferredDisplayDeviceName;
        set => _preferredDisplayDeviceName = value;
    }
}
