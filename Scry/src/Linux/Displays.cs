using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ScryLinuxHost.Services;

/// <summary>A display this machine can share: one monitor, or the whole screen across them.</summary>
public sealed record DisplayInfo(int Id, string Name, int Width, int Height, bool IsPrimary, bool IsWholeScreen = false);

/// <summary>The displays a viewer may be shown.</summary>
public interface IDisplayManager
{
    IReadOnlyList<DisplayInfo> Enumerate();

    /// <summary>Whether one monitor (rather than the whole screen) can be chosen.</summary>
    bool SupportsSwitching { get; }
}

/// <summary>
/// The X displays of this session from <c>xrandr --listmonitors</c>: the whole screen (id 0) first, then each monitor
/// (ids from 1 in xrandr's order).
/// </summary>
public sealed partial class XrandrDisplayManager : IDisplayManager
{
    public bool SupportsSwitching => Enumerate().Count > 2;

    public IReadOnlyList<DisplayInfo> Enumerate()
    {
        var monitors = new List<DisplayInfo>();
        try
        {
            using var process = Process.Start(new ProcessStartInfo("xrandr", "--listmonitors") { RedirectStandardOutput = true, UseShellExecute = false });
            if (process is not null)
            {
                foreach (var line in process.StandardOutput.ReadToEnd().Split('\n'))
                {
                    // " 0: +*DP-1 1920/527x1080/296+0+0  DP-1"
                    var m = MonitorLine().Match(line);
                    if (m.Success)
                        monitors.Add(new DisplayInfo(monitors.Count + 1, m.Groups["name"].Value, int.Parse(m.Groups["w"].Value),
                            int.Parse(m.Groups["h"].Value), m.Groups["flags"].Value.Contains('*')));
                }
                process.WaitForExit(2000);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("info", "displays", "xrandr --listmonitors unavailable", ex);
        }
        int width = monitors.Count == 0 ? 0 : monitors.Max(d => d.Width);
        int height = monitors.Count == 0 ? 0 : monitors.Max(d => d.Height);
        return [new DisplayInfo(0, "Entire screen", width, height, monitors.Count == 0, IsWholeScreen: true), .. monitors];
    }

    [GeneratedRegex(@"^\s*\d+:\s*(?<flags>[+*]*)(?<name>\S+)\s+(?<w>\d+)/\d+x(?<h>\d+)/")]
    private static partial Regex MonitorLine();
}

/// <summary>What this machine is ready to share: screen capture, input and clipboard, the command that sets them up, the
/// display backend and whether capture goes through an interactive (Wayland) portal.</summary>
public sealed record CaptureReadiness(bool CaptureReady, string? CaptureDetail, bool InputReady, string? InputDetail,
    bool ClipboardReady, string? ClipboardDetail, string? InstallCommand, string Backend = "x11", bool PortalInteractive = false);

/// <summary>
/// Probes sharing readiness on Linux: capture and input are the host service's (ready while its control socket is up),
/// the clipboard needs xclip (X11) or wl-clipboard (Wayland) on PATH.
/// </summary>
public sealed class CaptureReadinessProbe
{
    public CaptureReadiness Probe()
    {
        bool service = File.Exists(Scry.Services.HostControlClient.ProbeControlSocketPath());
        bool wayland = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
        string clipboardTool = wayland ? "wl-copy" : "xclip";
        bool clipboard = OnPath(clipboardTool);
        return new CaptureReadiness(
            service, service ? null : "The Scry host service isn't running.",
            service, service ? null : "Input control comes with the Scry host service.",
            clipboard, clipboard ? null : $"Install {clipboardTool} to share the clipboard.",
            service ? null : $"pkexec {Path.Combine(AppContext.BaseDirectory, "Scry.Host")} --install-service",
            wayland ? "wayland" : "x11", PortalInteractive: wayland);
    }

    private static bool OnPath(string tool) =>
        (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => File.Exists(Path.Combine(dir, tool)));
}
