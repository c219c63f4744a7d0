/*
 * Adapts one IPC transport for the signaling layer. A single background read loop pulls envelopes
 * from the inner transport, decodes each body according to its type string, and raises the
 * matching event. Each send method builds an envelope stamped with the inner session id and writes
 * it. Some send methods return the envelope's MessageId so a caller can match the worker's reply,
 * which carries that id as its CorrelationId. Events only fire after StartReadLoop. DisposeAsync
 * cancels the loop, waits for it to finish, and then disposes the inner transport, which this
 * adapter therefore owns.
 */
using Microsoft.Extensions.Logging;
using Scry.Shared.Ipc;

namespace Scry.Host.Relay;

/// <summary>
/// Adapter from the IPC-layer <see cref="AgentSessionTransport"/> to the
/// signaling-layer <see cref="IAgentSessionTransport"/>. Owns a background
/// read loop started by <see cref="StartReadLoop"/>; on a read-loop
/// exception fires <see cref="OnDisconnected"/> and winds down.
/// </summary>
public sealed class AgentSessionTransportAdapter : IAgentSessionTransport, IAsyncDisposable
{
    /// <summary>
    /// Owned by this adapter. DisposeAsync disposes it, so callers must not keep using it
    /// independently after handing it over.
    /// </summary>
    private readonly AgentSessionTransport _inner;
    private readonly Microsoft.Extensions.Logging.ILogger? _logger;
    /// <summary>
    /// Its token is handed to ReadAsync, so cancelling it in DisposeAsync makes the loop exit
    /// through OperationCanceledException, which the loop treats as a normal shutdown.
    /// </summary>
    private readonly CancellationTokenSource _readCts = new();
    /// <summary>
    /// Stays null until StartReadLoop runs. It also serves as the marker that the loop has already
    /// been started, and it is the task DisposeAsync waits on.
    /// </summary>
    private Task? _readLoop;

    public int SessionId => _inner.SessionId;

    /// <summary>
    /// Reports the inner transport's authentication state, not whether the read loop is running.
    /// </summary>
    public bool IsConnected => _inner.IsAuthenticated;

    /// <summary>
    /// The decoded body and the raw payload bytes are passed separately, so frame data is not
    /// copied into the body object.
    /// </summary>
    public event Action<VideoFrameBody, ReadOnlyMemory<byte>>? OnVideoFrame;
    public event Action<CaptureStatsBody>? OnCaptureStats;
    public event Action<DisplayInventoryBody, string?>? OnDisplayInventory;
    public event Action<MoveActiveWindowResultBody>? OnMoveActiveWindowResult;
    public event Action<HostDisplayModeStateBody, string?>? OnHostDisplayModeState;
    public event Action<ClipboardUpdateBody>? OnClipboardUpdate;
    public event Action<AgentErrorBody>? OnAgentError;
    public event Action<AgentCredentialOfferBody>? OnCredentialOffer;
    public event Action<SecureDesktopStateBody>? OnSecureDesktopState;
    public event Action<AudioFrameBody, ReadOnlyMemory<byte>>? OnAudioFrame;
    public event Action<AudioStartedBody>? OnAudioStarted;
    public event Action<AudioStoppedBody>? OnAudioStopped;
    public event Action<AudioCaptureFailedBody>? OnAudioCaptureFailed;
    public event Action<CursorUpdateBody>? OnCursorUpdate;
    public event Action<FileSaveResponseBody>? OnFileSaveResponse;
    /// <summary>
    /// Raised from two sources: the inner transport's LinkDied event, with its reason, and the read
    /// loop ending on an unexpected exception, with "read_loop_terminated".
    /// </summary>
    public event Action<string>? OnDisconnected;

    /// <summary>
    /// The worker's CaptureSlotState envelope, with the envelope's CorrelationId.
    /// </summary>
    public event Action<CaptureSlotStateBody, string?>? OnCaptureSlotState;

    /// <summary>
    /// The worker's VirtualDisplayModeState envelope, with the envelope's CorrelationId.
    /// </summary>
    public event Action<VirtualDisplayModeStateBody, string?>? OnVirtualDisplayModeState;

    /// <summary>
    /// Worker's ArrangeDisplays result: correlated to the request that produced
    /// the matching ArrangeDisplays envelope by this envelope's own CorrelationId.
    /// </summary>
    public event Action<DisplayArrangeResultBody, string?>? OnDisplayArrangeResult;

    public AgentSessionTransportAdapter(
        AgentSessionTransport inner,
        Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        _inner = inner;
        _logger = logger;
        // Subscribed in the constructor, so a link death is reported even before StartReadLoop.
        // The lambda reads OnDisconnected when it fires, so handlers added later are still
        // reached.
        _inner.LinkDied += (_, args) => OnDisconnected?.Invoke(args.Reason);
    }

    /// <summary>
    /// Starts exactly one agent read loop. Re-adoption/replacement paths must
    /// call this only after the transport has been adopted by the new owner.
    /// </summary>
    public void StartReadLoop()
    {
        // A second call returns here without starting another loop.
        if (_readLoop is not null) return;
        // Task.Run moves the loop onto the thread pool, so the caller returns at once while
        // envelopes are read in the background.
        _readLoop = Task.Run(() => ReadLoopAsync(_readCts.Token));
    }

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            // Envelopes are handled one at a time on this loop, so every event handler runs in
            // order, and a slow handler delays the next envelope. If the stream ends normally, the
            // method returns without raising OnDisconnected.
            await foreach (var received in _inner.ReadAsync(ct).ConfigureAwait(false))
            {
                // The try is per envelope, so a body that fails to decode or a handler that throws
                // costs only that one envelope and the loop keeps reading.
                try
                {
                    DispatchEnvelope(received.Envelope, received.Payload);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex,
                        "Agent envelope dispatch failed (type={Type})",
                        received.Envelope.Type);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // expected on Dispose
        }
        catch (Exception ex)
        {
            // Any failure other than cancellation ends the loop for good; StartReadLoop will not
            // restart it because _readLoop is already set.
            _logger?.LogWarning(ex, "Agent read loop terminated");
            OnDisconnected?.Invoke("read_loop_terminated");
        }
    }

    private void DispatchEnvelope(IpcEnvelope env, byte[] payload)
    {
        // The type string selects both the body type passed to BodyAs and the event raised. An
        // event with no subscribers still has its body decoded.
        switch (env.Type)
        {
            // Video and audio frames are the only types that forward the payload bytes; every
            // other case ignores the payload.
            case IpcMessageTypes.VideoFrame:
                var vf = IpcEnvelopeFactory.BodyAs<VideoFrameBody>(env);
                OnVideoFrame?.Invoke(vf, payload);
                break;
            case IpcMessageTypes.CaptureStats:
                OnCaptureStats?.Invoke(IpcEnvelopeFactory.BodyAs<CaptureStatsBody>(env));
                break;
            case IpcMessageTypes.CursorUpdate:
                OnCursorUpdate?.Invoke(IpcEnvelopeFactory.BodyAs<CursorUpdateBody>(env));
                break;
            case IpcMessageTypes.DisplayInventory:
                // Reply-style types pass env.CorrelationId so subscribers can pair the reply with
                // the MessageId returned by the matching send method.
                OnDisplayInventory?.Invoke(IpcEnvelopeFactory.BodyAs<DisplayInventoryBody>(env), env.CorrelationId);
                break;
            case IpcMessageTypes.MoveActiveWindowResult:
                OnMoveActiveWindowResult?.Invoke(IpcEnvelopeFactory.BodyAs<MoveActiveWindowResultBody>(env));
                break;
            case IpcMessageTypes.HostDisplayModeState:
                OnHostDisplayModeState?.Invoke(IpcEnvelopeFactory.BodyAs<HostDisplayModeStateBody>(env), env.CorrelationId);
                break;
            case IpcMessageTypes.ClipboardUpdate:
                OnClipboardUpdate?.Invoke(IpcEnvelopeFactory.BodyAs<ClipboardUpdateBody>(env));
                break;
            case IpcMessageTypes.AgentError:
                OnAgentError?.Invoke(IpcEnvelopeFactory.BodyAs<AgentErrorBody>(env));
                break;
            case IpcMessageTypes.AgentCredentialOffer:
                OnCredentialOffer?.Invoke(IpcEnvelopeFactory.BodyAs<AgentCredentialOfferBody>(env));
                break;
            case IpcMessageTypes.SecureDesktopState:
                OnSecureDesktopState?.Invoke(IpcEnvelopeFactory.BodyAs<SecureDesktopStateBody>(env));
                break;
            case IpcMessageTypes.AudioFrame:
                var af = IpcEnvelopeFactory.BodyAs<AudioFrameBody>(env);
                OnAudioFrame?.Invoke(af, payload);
                break;
            case IpcMessageTypes.AudioStarted:
                OnAudioStarted?.Invoke(IpcEnvelopeFactory.BodyAs<AudioStartedBody>(env));
                break;
            case IpcMessageTypes.AudioStopped:
                OnAudioStopped?.Invoke(IpcEnvelopeFactory.BodyAs<AudioStoppedBody>(env));
                break;
            case IpcMessageTypes.AudioCaptureFailed:
                OnAudioCaptureFailed?.Invoke(IpcEnvelopeFactory.BodyAs<AudioCaptureFailedBody>(env));
                break;
            case IpcMessageTypes.VirtualDisplayModeState:
                OnVirtualDisplayModeState?.Invoke(
                    IpcEnvelopeFactory.BodyAs<VirtualDisplayModeStateBody>(env),
                    env.CorrelationId);
                break;
            case IpcMessageTypes.DisplayArrangeResult:
                OnDisplayArrangeResult?.Invoke(
                    IpcEnvelopeFactory.BodyAs<DisplayArrangeResultBody>(env),
                    env.CorrelationId);
                break;
            case IpcMessageTypes.CaptureSlotState:
                OnCaptureSlotState?.Invoke(
                    IpcEnvelopeFactory.BodyAs<CaptureSlotStateBody>(env),
                    env.CorrelationId);
                break;
            case IpcMessageTypes.FileSaveResponse:
                OnFileSaveResponse?.Invoke(IpcEnvelopeFactory.BodyAs<FileSaveResponseBody>(env));
                break;
            // Heartbeats are consumed here, so they are not logged as unknown types.
            case IpcMessageTypes.AgentHeartbeat:
                // Liveness ping; nothing to dispatch.
                break;
            // Unrecognised types are logged at debug level and dropped instead of failing, so a
            // worker that sends newer message types does not stop the loop.
            default:
                _logger?.LogDebug("Ignoring agent envelope type={Type}", env.Type);
                break;
        }
    }

    /// <summary>
    /// Sends that need no reply return only the write task and expose no MessageId.
    /// </summary>
    public Task SendPrepareSessionAsync(PrepareSessionBody body, CancellationToken ct = default) =>
        SendBodyAsync(IpcMessageTypes.PrepareSession, body, ct);

    public Task SendStartCaptureAsync(StartCaptureBody body, CancellationToken ct = default) =>
        SendBodyAsync(IpcMessageTypes.StartCapture, body, ct);

    public Task SendStopCaptureAsync(StopCaptureBody body, CancellationToken ct = default) =>
        SendBodyAsync(IpcMessageTypes.StopCapture, body, ct);

    /// <summary>
    /// Sends the same StartCapture type as SendStartCaptureAsync. The only difference is that this
    /// one returns the MessageId after the write completes, for correlation.
    /// </summary>
    public async Task<string> SendSecondCaptureStartAsync(StartCaptureBody body, CancellationToken ct = default)
    {
        var env = IpcEnvelopeFactory.Build(
            IpcMessageTypes.StartCapture, body, sessionId: _inner.SessionId);
        await _inner.WriteAsync(env, ct).ConfigureAwait(false);
        return env.MessageId;
    }

    public async Task<string> SendSetVirtualDisplayModeAsync(SetVirtualDisplayModeBody body, CancellationToken ct = default)
    {
        var env = IpcEnvelopeFactory.Build(
            IpcMessageTypes.SetVirtualDisplayMode, body, sessionId: _inner.SessionId);
        await _inner.WriteAsync(env, ct).ConfigureAwait(false);
        return env.MessageId;
    }

    /// <summary>
    /// Sends an ArrangeDisplays envelope and returns its MessageId, which the
    /// worker's DisplayArrangeResult envelope carries back as its CorrelationId.
    /// </summary>
    public async Task<string> SendArrangeDisplaysAsync(ArrangeDisplaysBody body, CancellationToken ct = default)
    {
        // The returned id lets a DisplayArrangeResult, raised with its CorrelationId, be matched
        // to this request.
        var env = IpcEnvelopeFactory.Build(
            IpcMessageTypes.ArrangeDisplays, body, sessionId: _inner.SessionId);
        await _inner.WriteAsync(env, ct).ConfigureAwait(false);
        return env.MessageId;
    }

    /// <summary>
    /// Sends a StopCapture envelope for this transport's session and returns
    /// its MessageId.
    /// </summary>
    public async Task<string> SendSecondCaptureStopAsync(StopCaptureBody body, CancellationToken ct = default)
    {
        // Mirrors SendSecondCaptureStartAsync for StopCapture: same envelope as
        // SendStopCaptureAsync, but the id is returned.
        var env = IpcEnvelopeFactory.Build(
            IpcMessageTypes.StopCapture, body, sessionId: _inner.SessionId);
        await _inner.WriteAsync(env, ct).ConfigureAwait(false);
        return env.MessageId;
    }

    public Task SendInputEventAsync(InputEventBody body, CancellationToken ct = default) =>
        SendBodyAsync(IpcMessageTypes.InputEvent, body, ct);
    public Task SendSetQualityAsync(SetQualityBody body, CancellationToken ct = default) =>
        SendBodyAsync(IpcMessageTypes.SetQuality, body, ct);
    public Task SendForceKeyFrameAsync(ForceKeyFrameBody body, CancellationToken ct = default) =>
        SendBodyAsync(IpcMessageTypes.ForceKeyFrame, body, ct);

    /// <summary>
    /// Declared as string? but returns the built envelope's MessageId. The reply is expected as a
    /// DisplayInventory event carrying the CorrelationId.
    /// </summary>
    public async Task<string?> SendSwitchDisplayAsync(SwitchDisplayBody body, CancellationToken ct = default)
    {
        var env = IpcEnvelopeFactory.Build(
            IpcMessageTypes.SwitchDisplay, body, sessionId: _inner.SessionId);
        await _inner.WriteAsync(env, ct).ConfigureAwait(false);
        return env.MessageId;
    }
    public Task SendMoveActiveWindowAsync(MoveActiveWindowBody body, CancellationToken ct = default) =>
        SendBodyAsync(IpcMessageTypes.MoveActiveWindow, body, ct);

    /// <summary>
    /// The returned id pairs with the CorrelationId of a later OnHostDisplayModeState event.
    /// </summary>
    public async Task<string?> SendSetHostDisplayModeAsync(SetHostDisplayModeBody body, CancellationToken ct = default)
    {
        var env = IpcEnvelopeFactory.Build(
            IpcMessageTypes.SetHostDisplayMode, body, sessionId: _inner.SessionId);
        await _inner.WriteAsync(env, ct).ConfigureAwait(false);
        return env.MessageId;
    }
    public Task SendReleaseHostDisplayModeAsync(ReleaseHostDisplayModeBody body, CancellationToken ct = default) =>
        SendBodyAsync(IpcMessageTypes.ReleaseHostDisplayMode, body, ct);
    public Task SendSetCursorModeAsync(SetCursorModeBody body, CancellationToken ct = default) =>
        SendBodyAsync(IpcMessageTypes.SetCursorMode, body, ct);
    public Task SendClipboardSetAsync(ClipboardSetBody body, CancellationToken ct = default) =>
        SendBodyAsync(IpcMessageTypes.ClipboardSet, body, ct);
    /// <summary>
    /// ClipboardGet carries no caller data, so a new empty body is sent. The answer arrives through
    /// OnClipboardUpdate.
    /// </summary>
    public Task SendClipboardGetAsync(CancellationToken ct = default) =>
        SendBodyAsync(IpcMessageTypes.ClipboardGet, new ClipboardGetBody(), ct);
    public Task SendAudioStartAsync(AudioStartBody body, CancellationToken ct = default) =>
        SendBodyAsync(IpcMessageTypes.AudioStart, body, ct);
    public Task SendAudioStopAsync(AudioStopBody body, CancellationToken ct = default) =>
        SendBodyAsync(IpcMessageTypes.AudioStop, body, ct);
    public Task SendFileSaveRequestAsync(FileSaveRequestBody body, CancellationToken ct = default) =>
        SendBodyAsync(IpcMessageTypes.FileSaveRequest, body, ct);
    public Task SendFileSaveCancelAsync(FileSaveCancelBody body, CancellationToken ct = default) =>
        SendBodyAsync(IpcMessageTypes.FileSaveCancel, body, ct);

    /// <summary>
    /// Every envelope built here carries the inner transport's SessionId, so callers never supply a
    /// session themselves.
    /// </summary>
    private Task SendBodyAsync<T>(string type, T body, CancellationToken ct)
    {
        var env = IpcEnvelopeFactory.Build(type, body, sessionId: _inner.SessionId);
        return _inner.WriteAsync(env, ct);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so ReadAsync stops. Then wait for the loop; its exceptions are swallowed
        // because it has already logged them.
        _readCts.Cancel();
        if (_readLoop is not null)
        {
            try { await _readLoop.ConfigureAwait(false); } catch { }
        }
        // The inner transport is disposed only after the loop has finished, so the loop never
        // reads from a disposed transport. The token source is disposed last for the same reason.
        await _inner.DisposeAsync().ConfigureAwait(false);
        _readCts.Dispose();
    }
}
