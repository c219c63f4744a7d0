using System.Diagnostics;
using BravelyAccount.Diagnostics;

namespace ScryLinuxHost.Services;

/// <summary>The system host service as the client sees it.</summary>
public enum HostServiceState
{
    NotInstalled,
    Stopped,
    Running,
}

/// <summary>
/// The client's handle on the system host service (systemd unit <c>scry-host.service</c>, payload in /opt/scry): whether it
/// is installed and running, and installing, removing or restarting it through pkexec (the service's own
/// <c>--install-service</c>/<c>--uninstall-service</c>).
/// </summary>
public sealed class HostServiceControl
{
    public const string UnitName = "scry-host.service";
    public const string InstallDir = "/opt/scry";
    private const string UnitPath = "/etc/systemd/system/" + UnitName;
    private static readonly string ServiceBinary = Path.Combine(InstallDir, "Scry.Host");

    public bool IsSupported => OperatingSystem.IsLinux();

    public bool IsInstalled => File.Exists(UnitPath);

    public HostServiceState State => !IsInstalled ? HostServiceState.NotInstalled
        : File.Exists(Scry.Services.HostControlClient.ProbeControlSocketPath()) ? HostServiceState.Running : HostServiceState.Stopped;

    /// <summary>The version stamped next to the installed payload, when there is one.</summary>
    public string? InstalledVersion
    {
        get
        {
            try { return File.Exists(Path.Combine(InstallDir, "VERSION")) ? File.ReadAllText(Path.Combine(InstallDir, "VERSION")).Trim() : null; }
            catch (IOException) { return null; }
        }
    }

    /// <summary>Installs the service from the payload shipped beside this app; false when the user declined or it failed.</summary>
    public Task<bool> InstallAsync(CancellationToken ct = default)
    {
        var payload = Path.Combine(AppContext.BaseDirectory, "Scry.Host");
        return File.Exists(payload) ? RunElevatedAsync(payload, "--install-service", ct) : Task.FromResult(false);
    }

    public Task<bool> UninstallAsync(CancellationToken ct = default) => RunElevatedAsync(ServiceBinary, "--uninstall-service", ct);

    public Task<bool> RestartAsync(CancellationToken ct = default) => RunElevatedAsync("systemctl", "restart " + UnitName, ct);

    /// <summary>True when <paramref name="running"/> is a lower version than <paramref name="ours"/>; unparsable versions are never older.</summary>
    public static bool IsOlder(string? running, string ours)
    {
        static Version? Parse(string? v) => Version.TryParse((v ?? string.Empty).Split('-', '+')[0], out var parsed) ? parsed : null;
        return Parse(running) is { } r && Parse(ours) is { } o && r < o;
    }

    /// <summary>After a host-service refresh, the app comes forward only for a signed-in, paying user who finished onboarding.</summary>
    public static bool ShouldPresentBackgroundRefresh(bool isAuthenticated, bool isPro, bool onboardingCompleted)
        => isAuthenticated && isPro && onboardingCompleted;

    private static async Task<bool> RunElevatedAsync(string program, string arguments, CancellationToken ct)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("pkexec", program + " " + arguments) { UseShellExecute = false });
            if (process is null) return false;
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            return process.ExitCode == 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "host-service", $"pkexec {program} {arguments} failed", ex);
            return false;
        }
    }
}

/// <summary>Writes the host service's state to the diagnostic log ahead of a report.</summary>
public static class HostServiceDiagnostics
{
    public static Task CaptureToLogAsync(HostServiceState state, bool controlConnected, bool permissionDenied, string socketPath,
        string? runningVersion, string? installedVersion, CancellationToken ct = default, string? hostAudio = null)
    {
        ct.ThrowIfCancellationRequested();
        DiagnosticLogBuffer.Shared.Add("info", "host-service",
            $"state={state} control={(controlConnected ? "connected" : "down")} permissionDenied={permissionDenied} socket={socketPath} " +
            $"exists={File.Exists(socketPath)} running={runningVersion ?? "-"} installed={installedVersion ?? "-"} hostAudio={hostAudio ?? "-"}");
        return Task.CompletedTask;
    }
}

/// <summary>Start at login through an XDG autostart entry (<c>~/.config/autostart/scry.desktop</c>).</summary>
public sealed class AutostartManager
{
    private readonly string _entry = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(GuiSettingsStore.DefaultPath())!)!, "autostart", "scry.desktop");

    public bool IsEnabled() => File.Exists(_entry);

    /// <summary>Writes or removes the entry; false when that failed.</summary>
    public bool SetEnabled(bool enabled)
    {
        try
        {
            if (!enabled)
            {
                File.Delete(_entry);
                return true;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_entry)!);
            File.WriteAllText(_entry,
                "[Desktop Entry]\nType=Application\nName=Scry\nExec=\"" + (Environment.ProcessPath ?? "scry") + "\" --background\nX-GNOME-Autostart-enabled=true\n");
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "settings", "AutostartManager: could not change " + _entry, ex);
            return false;
        }
    }
}

/// <summary>The app's error reporting: its consent, read from the account library's store once the account exists.</summary>
public sealed class ErrorFirehoseService
{
    public ErrorTelemetryConsent? Consent { get; private set; }

    public void Attach(BravelyAccount.IBravelyStorage storage) => Consent ??= new ErrorTelemetryConsent(storage);
}
