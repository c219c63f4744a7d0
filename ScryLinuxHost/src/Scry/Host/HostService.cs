using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Scry.Host.Relay;
using Scry.Host.VirtualDisplay;

namespace Scry.Host;

/// <summary>
/// The Windows service (ScryHost, LocalSystem): runs the agent manager (one user agent per active
/// session, plus the secure-desktop worker), hands the agent's account credential to the relay
/// supervisor (registration, presence, invites → sessions) and serves the control pipe.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HostService(
    ILogger<HostService> log,
    AgentManager agents,
    AgentManagerAdapter agentTransports,
    HostCredentialStore credentials,
    HostSupervisor supervisor,
    IpcServer control) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        agentTransports.TransportChanged += transport =>
        {
            if (transport is not null) transport.OnCredentialOffer += credentials.Accept;
        };
        var controlPipe = control.RunAsync(stoppingToken);
        var active = await agents.EnsureAgentForActiveSessionAsync(stoppingToken).ConfigureAwait(false);
        log.LogInformation("Scry host service started (active session {SessionId}, relay {Relay})",
            active?.ToString() ?? "none", RelayConstants.RelayBaseUrl);
        await supervisor.Advertising.ApplyAsync().ConfigureAwait(false);
        try { await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        await supervisor.StopAsync().ConfigureAwait(false);
        await agents.StopAllAgentsAsync(CancellationToken.None).ConfigureAwait(false);
        await controlPipe.ConfigureAwait(false);
    }
}

/// <summary>Forwards the service control manager's session changes to <see cref="IAgentLifecycle"/>.</summary>
[SupportedOSPlatform("windows")]
public sealed class HostServiceLifetime : WindowsServiceLifetime
{
    private readonly IAgentLifecycle _lifecycle;

    public HostServiceLifetime(IHostEnvironment environment, IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory, IOptions<HostOptions> optionsAccessor, IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor,
        IAgentLifecycle lifecycle)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
        _lifecycle = lifecycle;
        CanHandleSessionChangeEvent = true;
    }

    protected override void OnSessionChange(System.ServiceProcess.SessionChangeDescription change)
    {
        int id = change.SessionId;
        switch (change.Reason)
        {
            case System.ServiceProcess.SessionChangeReason.SessionLogon: _lifecycle.OnSessionLogon(id); break;
            case System.ServiceProcess.SessionChangeReason.SessionLogoff: _lifecycle.OnSessionLogoff(id); break;
            case System.ServiceProcess.SessionChangeReason.SessionLock: _lifecycle.OnSessionLock(id); break;
            case System.ServiceProcess.SessionChangeReason.SessionUnlock: _lifecycle.OnSessionUnlock(id); break;
            case System.ServiceProcess.SessionChangeReason.ConsoleConnect:
            case System.ServiceProcess.SessionChangeReason.RemoteConnect: _lifecycle.OnSessionConnect(id); break;
            case System.ServiceProcess.SessionChangeReason.ConsoleDisconnect:
            case System.ServiceProcess.SessionChangeReason.RemoteDisconnect: _lifecycle.OnSessionDisconnect(id); break;
        }
    }
}

[SupportedOSPlatform("windows")]
public static class Program
{
    public static async Task Main(string[] args)
    {
        // The relay is a setting: SCRY_RELAY_URL, else the built-in address.
        if (Environment.GetEnvironmentVariable("SCRY_RELAY_URL") is { Length: > 0 } relay) RelayConstants.RelayBaseUrl = relay;
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = "ScryHost");
        builder.Services.AddSingleton(BootSecret.Instance);
        builder.Services.AddSingleton<AgentManager>();
        builder.Services.AddSingleton<AgentManagerAdapter>();
        builder.Services.AddSingleton<IAgentManager>(sp => sp.GetRequiredService<AgentManagerAdapter>());
        builder.Services.AddSingleton<ISecureAgentManager>(sp => sp.GetRequiredService<AgentManagerAdapter>());
        builder.Services.AddSingleton<IAgentLifecycle>(sp => new AgentManagerLifecycle(
            sp.GetRequiredService<ILogger<AgentManagerLifecycle>>(), sp.GetRequiredService<AgentManager>(),
            sp.GetRequiredService<ISecureAgentManager>()));
        builder.Services.AddSingleton<IVirtualDisplayPlatform, WindowsVirtualDisplayPlatform>();
        builder.Services.AddSingleton<IVirtualDisplayHost, VirtualDisplayHost>();
        builder.Services.AddScryRelay();
        builder.Services.AddSingleton<IpcServer>();
        if (WindowsServiceHelpers.IsWindowsService())
            builder.Services.AddSingleton<Microsoft.Extensions.Hosting.IHostLifetime, HostServiceLifetime>();
        builder.Services.AddHostedService<HostService>();
        await builder.Build().RunAsync().ConfigureAwait(false);
    }
}
