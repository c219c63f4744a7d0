using System.IO.Pipes;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Scry.Host.Relay;
using Scry.Shared.FileTransfer;
using Scry.Shared.Ipc;

namespace Scry.Host;

/// <summary>
/// The control pipe (<c>scry-host-control-v1</c>, SYSTEM + signed-in users, one client at a time)
/// through which the user's app drives the service: after ControlHello it gets HostStatus pushes;
/// it can switch advertising, host audio / microphone and the preferred display, start and stop a
/// support session, and end the active session. Incoming files of the session come as HostFileReceiveSnapshot
/// pushes; the app's receive window answers with resolve (save path or decline), cancel and dismiss.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class IpcServer(ILogger<IpcServer> log, HostSupervisor supervisor, AgentManagerAdapter agents)
{
    public const string ControlPipeName = "scry-host-control-v1";
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private NamedPipeServerStream? _client;

    public async Task RunAsync(CancellationToken ct)
    {
        supervisor.StatusChanged += PushStatus;
        supervisor.SupportSessionEnded += reason => Push(HostControlMessage.SupportSessionEnded, new SupportSessionEndedBody(reason));
        supervisor.HostFileReceiveSnapshotChanged += PushFileReceive;
        supervisor.PreferredDisplayChangedByViewer += name =>
        {
            if (name is not null) Push(HostControlMessage.PreferredDisplayChanged, new PreferredDisplayChangedBody(name));
        };
        while (!ct.IsCancellationRequested)
        {
            await using var pipe = NamedPipeServerStreamAcl.Create(ControlPipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, ControlPipeSecurity.Options, 0, 0, ControlPipeSecurity.Build());
            try
            {
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                _client = pipe;
                supervisor.ControlClientConnected = true;
                while (true)
                {
                    var (json, _) = await PipeFraming.ReadAsync(pipe, ct).ConfigureAwait(false);
                    await HandleAsync(IpcEnvelopeFactory.Deserialize(json)).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is IOException or ProtocolViolationException or System.Text.Json.JsonException)
            {
                log.LogInformation("Control pipe client left ({Reason})", ex.GetType().Name);
            }
            finally
            {
                _client = null;
                supervisor.ControlClientConnected = false;
            }
        }
    }

    private async Task HandleAsync(IpcEnvelope envelope)
    {
        switch (envelope.Type)
        {
            case HostControlMessage.ControlHello:
                log.LogInformation("Control client connected (ui {Version})", IpcEnvelopeFactory.BodyAs<ControlHelloBody>(envelope).UiVersion);
                PushStatus();
                PushFileReceive(supervisor.GetHostFileReceiveSnapshot());
                break;
            case HostControlMessage.SetAdvertising:
                await supervisor.Advertising.SetEnabledAsync(IpcEnvelopeFactory.BodyAs<SetAdvertisingBody>(envelope).Enabled).ConfigureAwait(false);
                PushStatus();
                break;
            case HostControlMessage.SetHostAudioStreaming:
                await supervisor.SetHostAudioEnabledAsync(IpcEnvelopeFactory.BodyAs<SetHostAudioStreamingBody>(envelope).Enabled).ConfigureAwait(false);
                break;
            case HostControlMessage.SetHostMicrophoneSharing:
                await supervisor.SetHostMicrophoneEnabledAsync(IpcEnvelopeFactory.BodyAs<SetHostMicrophoneSharingBody>(envelope).Enabled).ConfigureAwait(false);
                break;
            case HostControlMessage.SetPreferredDisplay:
                supervisor.SetPreferredDisplay(IpcEnvelopeFactory.BodyAs<SetPreferredDisplayBody>(envelope).DeviceName);
                break;
            case HostControlMessage.StartSupportSession:
                SupportSessionStartedBody started;
                try
                {
                    var created = await supervisor.StartSupportSessionAsync(IpcEnvelopeFactory.BodyAs<StartSupportSessionBody>(envelope).IdToken).ConfigureAwait(false);
                    started = new SupportSessionStartedBody(created.SessionId, created.JoinCode, created.ExpiresAtMs, null);
                }
                catch (Exception ex)
                {
                    log.LogWarning(ex, "Support session could not start");
                    started = new SupportSessionStartedBody(null, null, null, ex.Message);
                }
                Push(HostControlMessage.SupportSessionStarted, started);
                break;
            case HostControlMessage.StopSupportSession:
                await supervisor.StopSupportSessionAsync().ConfigureAwait(false);
                break;
            case HostControlMessage.EndActiveSession:
                await supervisor.EndActiveSessionAsync().ConfigureAwait(false);
                break;
            case HostControlMessage.HostFileReceiveResolve:
                var resolve = IpcEnvelopeFactory.BodyAs<HostFileReceiveResolveBody>(envelope);
                supervisor.ResolveHostFileReceive(resolve.FileId, resolve.SavePath, resolve.DeclineReason);
                break;
            case HostControlMessage.HostFileReceiveCancel:
                var cancel = IpcEnvelopeFactory.BodyAs<HostFileReceiveCancelBody>(envelope);
                supervisor.CancelHostFileReceive(cancel.FileId, cancel.Reason);
                break;
            case HostControlMessage.HostFileReceiveDismiss:
                supervisor.DismissHostFileReceive(IpcEnvelopeFactory.BodyAs<HostFileReceiveDismissBody>(envelope).FileId);
                break;
            default:
                log.LogDebug("Control pipe: {Type} not handled", envelope.Type);
                break;
        }
    }

    private void PushStatus()
    {
        var transport = agents.CurrentTransport;
        Push(HostControlMessage.HostStatus, new HostStatusBody(
            supervisor.Advertising.Enabled, supervisor.RelayDeviceId is not null, null, supervisor.HasActiveSession ? 1 : 0,
            supervisor.ConnectedClientEmail, supervisor.StatusLabel, transport?.SessionId,
            transport is not null && agents.IsSessionLocked(transport.SessionId),
            supervisor.SupportGuestConnected, supervisor.ViewerConnected, supervisor.SessionKind));
    }

    private void PushFileReceive(IReadOnlyList<FileTransferService.TransferItem> items) =>
        Push(HostControlMessage.HostFileReceiveSnapshot, new HostFileReceiveSnapshotBody(items.Select(i => new HostFileReceiveItemBody(
            i.Id, i.Name, i.Size, HostFileReceiveState.ToToken(i.State), i.Progress, i.DetailReason ?? "")).ToList()));

    private void Push<T>(string type, T body)
    {
        if (_client is not { IsConnected: true } pipe) return;
        _ = Send();
        async Task Send()
        {
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try { await PipeFraming.WriteAsync(pipe, IpcEnvelopeFactory.Serialize(IpcEnvelopeFactory.Build(type, body)), ReadOnlyMemory<byte>.Empty, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { log.LogDebug(ex, "Control pipe push of {Type} failed", type); }
            finally { _writeLock.Release(); }
        }
    }
}
