#if WINDOWS
using System.Text.Json;

namespace Scry.Services;

/// <summary>The per-device resolution the "Automatic resolution" setting means: Match my screen when on, none when off.</summary>
public static class HostResolutionAutomatic
{
    public static HostResolution.Choice? ChoiceFor(bool enabled) => enabled ? HostResolution.Choice.Match : null;
}

/// <summary>
/// One WPF session's host display resolution: the choice remembered for the device, sent once the
/// host says (host_info) it can change its resolution or turn its display off, and the host's answer
/// (host_display_state) kept for the viewer.
/// </summary>
public sealed class HostResolutionSession(Func<HostResolution.Request, bool> send, IHostResolutionStore store)
{
    public HostResolution.Choice Desired { get; private set; } = HostResolution.Choice.Host;
    public IReadOnlyCollection<string>? Features { get; private set; }
    public HostResolution.State? Applied { get; private set; }

    /// <summary>A connection to <paramref name="deviceId"/> (null for a support session) starts: its remembered choice applies.</summary>
    public void BeginConnection(string? deviceId, HostResolution.Choice? automatic)
    {
        Desired = HostResolution.LoadChoice(deviceId, store, automatic);
        BeginSession();
    }

    /// <summary>A new session: nothing is known about the host yet.</summary>
    public void BeginSession()
    {
        Features = null;
        Applied = null;
    }

    /// <summary>The host's features arrived: send the choice (and whether its display stays off) when it can take them.</summary>
    public void OnHostInfo(JsonElement hostInfo)
    {
        Features = HostResolution.FeaturesFromHostInfo(hostInfo);
        if (!HostResolution.ShouldSendAfterHostInfo(Features)) return;
        if (HostResolution.BuildRequest(Desired, HostResolution.HostStartsOff(hostInfo, Features), PrimaryScreen(), Features) is { } request)
            send(request);
    }

    public void OnState(HostResolution.State state) => Applied = state;

    /// <summary>This PC's main screen in pixels, for Match.</summary>
    private static HostResolution.ClientScreen? PrimaryScreen()
    {
        var bounds = System.Windows.Forms.Screen.PrimaryScreen?.Bounds;
        var dpi = System.Windows.Application.Current?.MainWindow is { } w ? System.Windows.Media.VisualTreeHelper.GetDpi(w).PixelsPerInchX : 96;
        return bounds is { } b ? HostResolution.ScreenFromMonitor(b.Width, b.Height, dpi) : null;
    }
}
#endif
