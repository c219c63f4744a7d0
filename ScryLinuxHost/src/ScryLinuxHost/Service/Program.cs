/*
 * Runs a root daemon under systemd, or hands off to the service installer, or prints usage,
 * depending on the command-line flags. HostRuntime holds per-process state. It makes a boot id and
 * secret when it is constructed, and it resolves the socket directory once and then caches it.
 * Main registers HostRuntime and the other components as singletons in the generic host.
 * HostSupervisor is the hosted service that the host starts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScryLinuxHost.Service.Ipc;
using ScryLinuxHost.Shared.Ipc;

namespace ScryLinuxHost.Service;

/// <summary>
/// Host-daemon runtime state: socket resolution + identities minted at startup.
/// </summary>
public sealed class HostRuntime
{
    private readonly ILogger<HostRuntime> _log;
    /// <summary>
    /// Null until the first ResolveSocketDir call. After that it holds the chosen directory for the
    /// life of this instance.
    /// </summary>
    private string? _socketDir;

    /// <summary>Short per-boot identifier.</summary>
    public string BootId { get; } = Guid.NewGuid().ToString("N")[..8];

    /// <summary>Per-boot secret.</summary>
    public byte[] BootSecret { get; } = HandshakeCrypto.GenerateSecret();

    public HostRuntime(ILogger<HostRuntime> log)
    {
        _log = log;
    }

    /// <summary>
    /// Root socket dir: prefer <c>/run/scry/</c>; fall back to a dir under
    /// <c>$XDG_RUNTIME_DIR</c> (or temp) when not root (dev/unit-test runs).
    /// </summary>
    public string ResolveSocketDir()
    {
        // Later calls return the cached path without touching the filesystem again.
        if (_socketDir is not null) return _socketDir;

        try
        {
            // Succeeds if the directory already exists. It throws when the process may not create
            // it there, which sends control to the fallback.
            Directory.CreateDirectory("/run/scry");
            _socketDir = "/run/scry";
            _log.LogInformation("socket dir: {Dir}", _socketDir);
        }
        catch (Exception ex)
        {
            var basev = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            // With XDG_RUNTIME_DIR=/run/user/1000 the result is /run/user/1000/scry. If the
            // variable is unset or empty, the result is <temp>/scry-run/scry.
            var root = !string.IsNullOrEmpty(basev) ? basev : Path.Combine(Path.GetTempPath(), "scry-run");
            _socketDir = Path.Combine(root, "scry");
            // Not caught, so a failure here propagates to the caller.
            Directory.CreateDirectory(_socketDir);
            _log.LogWarning(ex, "socket dir: {Root} not writable (not root?); using dev fallback {Fallback}",
                "/run/scry", _socketDir);
        }

        return _socketDir;
    }
}

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Installer flags are checked before help, so "--install-service --help" runs the
        // installer.
        if (args.Contains("--install-service") || args.Contains("--uninstall-service"))
            return ScryLinuxHost.Service.Install.ServiceInstaller.Run(args);
        if (args.Contains("--help") || args.Contains("-h"))
        {
            Console.WriteLine("Scry.Host — root host service (scry-host.service).");
            Console.WriteLine("  (no args)             run the service (systemd Type=notify)");
            Console.WriteLine("  --install-service     install + enable scry-host.service (root; via pkexec/sudo)");
            Console.WriteLine("  --uninstall-service   stop + remove scry-host.service (root; via pkexec/sudo)");
            Console.WriteLine("      [--dry-run]       log actions without changing anything");
            Console.WriteLine("      [--root <dir>]    stage all files under <dir> (isolated validation)");
            Console.WriteLine("      [--from <dir>]    source payload dir (default: this binary's dir)");
            return 0;
        }

        // The content root is the binary's directory, so default configuration files load from
        // there whatever the working directory is.
        using var host = Host.CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .UseSystemd() // Type=notify: READY=1 on start, STOPPING=1 on graceful shutdown
            .ConfigureServices((_, services) =>
            {
                // As a singleton, one HostRuntime exists per process, so BootId and BootSecret
                // stay fixed until the process exits.
                services.AddSingleton<HostRuntime>();
                services.AddSingleton<ScryLinuxHost.Service.Services.MachineCredentialStore>();
                services.AddSingleton<AgentSocketListener>();
                services.AddSingleton<ScryLinuxHost.Service.Services.AgentLauncher>();
                services.AddSingleton<ScryLinuxHost.Service.Services.LogindSeatWatcher>();

                services.AddHostedService<ScryLinuxHost.Service.Services.HostSupervisor>();
            })
            .Build();

        // Returns once the host has shut down, and then the exit code is 0.
        await host.RunAsync();
        return 0;
    }
}
