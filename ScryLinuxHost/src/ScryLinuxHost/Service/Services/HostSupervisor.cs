using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScryLinuxHost.Service.Ipc;

namespace ScryLinuxHost.Service.Services;

/// <summary>
/// The service's hosted worker. Start order: composition root, agent socket, launcher binding,
/// presence, control socket, then the source of the active desktop session: the pinned session
/// (<c>SCRY_HOST_PIN_*</c>) when configured, else the logind seat watcher. Stop puts a virtual
/// display back and disposes the context and the launcher.
/// </summary>
public sealed class HostSupervisor : BackgroundService
{
    private readonly ILogger<HostSupervisor> _log;
    private readonly ILoggerFactory _loggers;
    private readonly HostRuntime _runtime;
    private readonly MachineCredentialStore _machineStore;
    private readonly AgentSocketListener _sockets;
    private readonly AgentLauncher _launcher;
    private readonly LogindSeatWatcher _seatWatcher;
    private readonly IHostApplicationLifetime _lifetime;
    private HostServiceContext? _ctx;
    private HostPresenceService? _presence;

    public HostSupervisor(ILogger<HostSupervisor> log, ILoggerFactory loggers, HostRuntime runtime,
        MachineCredentialStore machineStore, AgentSocketListener sockets, AgentLauncher launcher,
        LogindSeatWatcher seatWatcher, IHostApplicationLifetime lifetime)
    {
        _log = log;
        _loggers = loggers;
        _runtime = runtime;
        _machineStore = machineStore;
        _sockets = sockets;
        _launcher = launcher;
        _seatWatcher = seatWatcher;
        _lifetime = lifetime;
    }

    /// <summary>The presence service once started (null before).</summary>
    public HostPresenceService? Presence => _presence;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("host: starting (boot {Boot})", _runtime.BootId);
        _ctx = await HostServiceContext.CreateAsync(_log, stoppingToken).ConfigureAwait(false);
        await _sockets.StartAsync(stoppingToken).ConfigureAwait(false);
        _launcher.Bind(stoppingToken);

        _presence = new HostPresenceService(_loggers.CreateLogger<HostPresenceService>(), _ctx, _machineStore, _sockets)
        {
            StartAppInUserSession = _launcher.TryStartAppInUserSession,
            DesktopOwnerUid = () => _launcher.CurrentDesktopOwnerUid,
            DesktopOwnerUidNoWait = () => _launcher.CachedDesktopOwnerUid,
        };
        _presence.Start();
        await new ControlSocketListener(_loggers.CreateLogger<ControlSocketListener>(), _runtime, _presence)
            .StartAsync(stoppingToken).ConfigureAwait(false);

        var pin = PinnedSessionConfig.Resolve(Environment.GetEnvironmentVariable,
            File.Exists("/etc/passwd") ? File.ReadAllLines("/etc/passwd") : Array.Empty<string>());
        switch (pin.State)
        {
            case PinnedSessionConfig.State.Invalid:
                _log.LogCritical("host: pinned session misconfigured: {Error}; stopping", pin.Error);
                Environment.ExitCode = 1;
                _lifetime.StopApplication();
                return;
            case PinnedSessionConfig.State.Pinned:
                _log.LogInformation("host: pinned to {User} on {Display}; logind is not followed", pin.Session!.User, pin.Session.Display);
                _launcher.OnActiveSessionChanged(pin.Session.ToActiveSessionInfo());
                break;
            default:
                _seatWatcher.ActiveSessionChanged += _launcher.OnActiveSessionChanged;
                try { await _seatWatcher.StartAsync(stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                break;
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        if (_presence is not null)
            try { await _presence.StopVirtualDisplayAsync().ConfigureAwait(false); }
            catch (Exception ex) { _log.LogWarning(ex, "host: virtual display restore on stop failed"); }
        if (_ctx is not null) await _ctx.DisposeAsync().ConfigureAwait(false);
        _seatWatcher.Dispose();
        _launcher.Dispose();
        _log.LogInformation("host: stopped");
    }
}
