#if WINDOWS
using Scry.Client;
using SIPSorcery.Net;

namespace Scry.Services;

/// <summary>
/// Plane Mode for the WPF session: the ICE server list a connection uses (the shared
/// <see cref="PlaneModeIce"/> choice) and the one status line the settings show about it.
/// </summary>
public static class PlaneMode
{
    /// <summary>Raised with the new status line (any thread).</summary>
    public static event Action<string?>? StatusChanged;

    public static string? LastStatus { get; private set; }

    public static void SetStatus(string? status)
    {
        LastStatus = status;
        StatusChanged?.Invoke(status);
    }

    /// <summary>The line for a connection that got <paramref name="route"/>.</summary>
    public static string? StatusFor(NetworkRoute route)
    {
        PlaneModeStatus.Shared.ConnectionStarted(route);
        return PlaneModeStatus.Shared.TextOr(HostSettingsStore.PlaneModeEnabled);
    }

    /// <summary>The line right after the switch was flipped.</summary>
    public static string? StatusForToggle(bool enabled)
    {
        PlaneModeStatus.Shared.SwitchChanged(enabled);
        return PlaneModeStatus.Shared.TextOr(enabled);
    }

    /// <summary>
    /// The servers for one connection: Plane Mode's relay list when on and usable, else the
    /// standard list; a retried fetch reads a fresh token from <paramref name="tokenProvider"/>.
    /// </summary>
    public static Task<PlaneModeIce.Resolution> SelectIceServersAsync(bool enabled, string token,
        Func<string, bool, Task<List<RTCIceServer>>> fetch, Func<Task<string?>> tokenProvider)
        => PlaneModeIce.ResolveAsync(enabled,
            async (planeModeList, afterRefresh) => await fetch(afterRefresh ? await tokenProvider() ?? token : token, planeModeList),
            message => Scry.Shared.Logging.DiagnosticLogBuffer.Shared.Add("info", "connect", message));
}
#endif
