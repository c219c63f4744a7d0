using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using Scry.Shared.Displays;
using Scry.Shared.Ipc;

namespace Scry.Services;

/// <summary>
/// Unified client for the control pipe (<see cref="ControlPipeName"/>) served by the Scry host
/// service. Exposes three surfaces:
/// <list type="number">
///   <item>A read loop that tracks live host status (<see cref="CurrentStatus"/>) and raises
///         <see cref="StatusChanged"/> whenever the service pushes a fresh
///         <see cref="HostStatusBody"/>.</item>
///   <item>Outbound control calls <see cref="SetAdvertisingAsync"/> (M2.7) and
///         <see cref="SetPreferredDisplayAsync"/> (M2.8) that let the tray/UI tell the service
///         whether Scry should be advertised and which monitor to stream.</item>
///   <item>M4.4 support-session calls <see cref="StartSupportSessionAsync"/> /
///         <see cref="EndActiveSessionAsync"/> plus the
///         <see cref="SupportSessionStarted"/> / <see cref="SupportSessionEnded"/> events that let
///         the tech-code window start/end a live support session with the service.</item>
/// </list>
/// </summary>
public sealed class HostControlClient : IAsyncDisposable
{
    // The control-pipe name served by the host service, exposed here so call sites
    // (which `using Scry.Services;`) can reference it without an extra using.
    public const string ControlPipeName = "scry-host-control-v1";

    /// <summary>
    /// S2: after this many consecutive connection failures (each a ~5s connect attempt that
    /// missed its window) the client kicks off a single one-shot service self-heal
    /// (<see cref="ServiceEnsurer.EnsureInstalled"/>) on a background task, so a locked-down /
    /// reinstalled plant heals itself instead of forever trickling past the 30s service-down
    /// threshold. One-shot, not a loop: a host genuinely without rights must not get hammered.
    /// </summary>
    private const int SelfHealAfterConsecutiveConnectFailures = 3;

    private readonly string _uiVersion;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly ILogger<HostControlClient>? _log;

    private readonly object _statusLock = new();
    /// <summary>
    /// The seed gives CurrentStatus a value before the first connect. It never shows "unavailable"
    /// until the 30 s threshold has elapsed.
    /// </summary>
    private HostStatusBody _currentStatus = ServiceDownStatus("Connecting to host service...");

    private Task? _runLoop;

    // The active pipe handle. Writes from SetAdvertisingAsync / SetPreferredDisplayAsync
    // read the instance reference, so it's safe to swap it between reconnects as long as
    // the write lock is held.
    private NamedPipeClientStream? _pipe;
    private Exception? _lastConnectionError;

    /// <summary>
    /// Wall-clock of the last successful <see cref="HostStatusBody"/> update. When
    /// stale for more than <see cref="ServiceDownThreshold"/> we surface an
    /// "Unavailable" pseudo-status so the user sees a clear failure rather than a
    /// blank status the minute the service goes away.
    /// </summary>
    private DateTime _disconnectedAtUtc = DateTime.UtcNow;
    /// <summary>
    /// A service outage is surfaced only after this many seconds. Shorter gaps keep the last
    /// status, so brief restarts do not flash an error.
    /// </summary>
    private static readonly TimeSpan ServiceDownThreshold = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ReconnectBaseDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ReconnectMaxDelay = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Fires whenever a new <see cref="HostStatusBody"/> arrives from the service. Handlers
    /// are invoked on the thread-pool thread that read the frame; consumers that touch UI
    /// must marshal onto the UI thread.
    /// </summary>
    public event Action<HostStatusBody>? StatusChanged;

    /// <summary>
    /// The currently-known host status. Seeded with a "connecting" pseudo-status so the first UI
    /// render has something to show before the service has pushed anything.
    /// Thread-safe: read within <c>lock (_statusLock)</c>.
    /// </summary>
    public HostStatusBody CurrentStatus
    {
        get { lock (_statusLock) return _currentStatus; }
    }

    /// <summary>
    /// True iff the control pipe is currently open. Intended for UI affordances (e.g. a
    /// "service offline" badge) and tests.
    /// </summary>
    public bool IsConnected => _pipe?.IsConnected ?? false;

    /// <summary>
    /// The pipe name to connect to. Production uses <see cref="ControlPipeName"/>; tests point
    /// this at a throwaway per-instance name so they don't collide with a host service that is
    /// already listening on the real pipe (which would otherwise give the client two servers).
    /// Set via init so it can't be swapped out from under a running client.
    /// </summary>
    internal string PipeName { get; init; } = ControlPipeName;

    /// <summary>
    /// Server-identity hook for the security audit's IPC-spoofing leg. On every connection --
    /// BEFORE any byte ran through <see cref="PipeFraming"/> -- captures
    /// <c>GetNamedPipeServerProcessId</c> plus the owner of the server process's primary token
    /// and calls this with the connected (but otherwise untouched) stream; false triggers an
    /// immediate disconnect (fail-closed, warn logged once, reconnect loop retries). Named-pipe
    /// integrity (ML_NO_WRITE_UP) already blocks a Medium client TALKING to a higher-integrity
    /// squatter; this catches the read direction and the equal/unknown-integrity cases (F1).
    /// Default is the real Win32 check; tests inject a permissive stub because their ad-hoc
    /// server runs in the runner's elevation (not LocalSystem) and their throwaway pipes are
    /// per-instance so there's no live host process to spoof.
    /// </summary>
    internal Func<PipeStream, bool> VerifyServerIsTrusted { get; set; }
        = WindowsPipeServerIdentity.ServerIsTrusted;

    /// <summary>Gate for the one-shot untrusted-server warning: a CouldNotOpen squatter otherwise
    /// makes the backoff loop log once per reconnect for the entire window it squats.</summary>
    private bool _untrustedServerLogged;

    /// <summary>
    /// Invoked at the end of every successful connection+handshake. The settings window uses
    /// this to re-sync its backend-derived state (which monitors are mid-custom-range for the
    /// checkbox lists, the Start-at-login registry state) from the service after startup or a
    /// pipe reconnect. The pushed host status alone cannot trigger that sync: the service only
    /// pushes on change, and on a steady reconnect unchanged status frames are suppressed, so
    /// change-driven UI refresh would otherwise never fire for state that changed while the
    /// pipe was down. Null until a consumer wires it (the tray); must not throw.
    /// </summary>
    public Func<CancellationToken, Task>? OnConnectedSyncSettings { get; set; }

    public HostControlClient(string uiVersion, ILogger<HostControlClient>? logger = null)
    {
        // A null version is replaced, so the hello always carries a non-null string.
        _uiVersion = uiVersion ?? "0.0.0";
        _log = logger;
    }

    /// <summary>
    /// Starts the background connect/read/reconnect loop. Idempotent: a second call is a
    /// no-op if the loop task is already running.
    /// </summary>
    public void Start()
    {
        // This check is not synchronized. Two concurrent first calls could both start a loop, so
        // Start is meant to be called from a single thread.
        if (_runLoop is not null) return;
        _runLoop = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Sends a <c>SetAdvertising</c> envelope over the control pipe. If the pipe is currently
    /// disconnected the call logs and returns -- the next reconnect after the host service
    /// comes back will pick up the new preference (advertising state is idempotent on replay,
    /// so losing the write is safe from a correctness standpoint).
    /// </summary>
    public async Task SetAdvertisingAsync(bool enabled, CancellationToken ct = default)
    {
        // The field is read once into a local, so the check and the write use the same instance
        // even if the run loop swaps or clears _pipe in between.
        var pipe = _pipe;
        if (pipe is null || !pipe.IsConnected)
        {
            _log?.LogDebug("SetAdvertisingAsync({Enabled}) skipped -- pipe not connected", enabled);
            return;
        }

        var envelope = IpcEnvelopeFactory.Build(
            HostControlMessage.SetAdvertising,
            new SetAdvertisingBody(enabled));
        var envelopeBytes = IpcEnvelopeFactory.Serialize(envelope);

        // The write lock serialises framed writes from concurrent callers and the handshake.
        // Without it, the frames of two messages could interleave on the pipe.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await PipeFraming.WriteAsync(pipe, envelopeBytes, ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(false);
            _log?.LogInformation("SetAdvertising sent (enabled={Enabled})", enabled);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            _log?.LogWarning(ex, "SetAdvertising write failed -- pipe likely broken; reconnect loop will recover");
            // Closing the broken stream makes the read loop fail too, which starts the reconnect
            // sooner than waiting for the read to notice. Exceptions from Close are ignored
            // because the stream may already be disposed.
            try { pipe.Close(); } catch { }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Sends a <c>SetHostMicrophoneSharing</c> envelope over the control pipe (3b.8). Same
    /// fire-and-forget contract as <see cref="SetAdvertisingAsync"/>: a disconnected pipe or a
    /// broken write just logs; the service holds the effective value until the next sync
    /// replays it on reconnect.
    /// </summary>
    public async Task SetHostMicrophoneSharingAsync(bool enabled, CancellationToken ct = default)
    {
        var pipe = _pipe;
        if (pipe is null || !pipe.IsConnected)
        {
            _log?.LogDebug("SetHostMicrophoneSharingAsync({Enabled}) skipped -- pipe not connected", enabled);
            return;
        }

        var envelope = IpcEnvelopeFactory.Build(
            HostControlMessage.SetHostMicrophoneSharing,
            new SetHostMicrophoneSharingBody(enabled));
        var envelopeBytes = IpcEnvelopeFactory.Serialize(envelope);

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await PipeFraming.WriteAsync(pipe, envelopeBytes, ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(false);
            _log?.LogInformation("SetHostMicrophoneSharing sent (enabled={Enabled})", enabled);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            _log?.LogWarning(ex, "SetHostMicrophoneSharing write failed -- pipe likely broken; reconnect loop will recover");
            try { pipe.Close(); } catch { }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Sends a <c>SetHostAudioStreaming</c> envelope over the control pipe -- the on-call audio
    /// default (<c>HostConfig.AudioStreaming</c>). Same fire-and-forget contract as
    /// <see cref="SetAdvertisingAsync"/>: a disconnected pipe or a broken write just logs, and
    /// opening a NEW session keeps whatever the service last held (the next Settings sync replays
    /// the current choice on reconnect).
    /// </summary>
    public async Task SetHostAudioStreamingAsync(bool enabled, CancellationToken ct = default)
    {
        var pipe = _pipe;
        if (pipe is null || !pipe.IsConnected)
        {
            _log?.LogDebug("SetHostAudioStreamingAsync({Enabled}) skipped -- pipe not connected", enabled);
            return;
        }

        var envelope = IpcEnvelopeFactory.Build(
            HostControlMessage.SetHostAudioStreaming,
            new SetHostAudioStreamingBody(enabled));
        var envelopeBytes = IpcEnvelopeFactory.Serialize(envelope);

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await PipeFraming.WriteAsync(pipe, envelopeBytes, ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(false);
            _log?.LogInformation("SetHostAudioStreaming sent (enabled={Enabled})", enabled);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            _log?.LogWarning(ex, "SetHostAudioStreaming write failed -- pipe likely broken; reconnect loop will recover");
            try { pipe.Close(); } catch { }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Sends a <c>SetPreferredDisplay</c> envelope over the control pipe. Same fire-and-forget
    /// contract as <see cref="SetAdvertisingAsync"/>.
    /// </summary>
    public Task SetPreferredDisplayAsync(string deviceName, CancellationToken ct = default)
        => SendBodyAsync(HostControlMessage.SetPreferredDisplay,
            new SetPreferredDisplayBody(PreferredDisplay.Normalize(deviceName)), ct);

    /// <summary>
    /// Sends a <c>StartSupportSession</c> envelope carrying the tech's verified Firebase ID token
    /// (<paramref name="idToken"/>) to the service, which forwards it to SignalR over the existing
    /// agent connection and so determines which website user gets the resulting handshake invite.
    /// Fire-and-forget per the same fire-and-forget contract as
    /// <see cref="SetAdvertisingAsync"/>: a disconnected pipe logs and returns, and the tech-code
    /// window's status drives animate any error response the service sends back (unknown/expired/
    /// blocked code, etc.).
    /// </summary>
    public Task StartSupportSessionAsync(string idToken, CancellationToken ct)
        => SendBodyAsync(HostControlMessage.StartSupportSession, new StartSupportSessionBody(idToken), ct);

    /// <summary>
    /// Ends whatever session is active on the underlying connection, whichever kind it is --
    /// the same single-click "stop controlling my screen" the host bar fires, but now
    /// kind-aware: a support session still sends the historical
    /// <c>StopSupportSession</c> envelope (so the service-side wire contract is unchanged
    /// and the chat window keeps working exactly as before), while any OTHER session kind
    /// -- terminal, file transfer, or a support session that elevated its screen share via
    /// the offered button -- sends <c>EndActiveSession</c>, which the service tears
    /// down the same way regardless of kind (SupportSessionController.StopAsync ignores the
    /// body). The split key is <c>HostBar.EndMessageType</c>; the not-connected no-op and
    /// fire-and-forget contract are unchanged.
    /// </summary>
    public Task EndActiveSessionAsync(CancellationToken ct = default)
        => Scry.Shared.Session.HostBar.EndMessageType(CurrentStatus) == HostControlMessage.StopSupportSession
            ? StopSupportSessionAsync(ct)
            : SendBodyAsync(HostControlMessage.EndActiveSession, new EndActiveSessionBody(), ct);

    /// <summary>
    /// Sends a <c>StopSupportSession</c> envelope to end whatever support session the service is
    /// currently driving for this host. Same fire-and-forget contract as
    /// <see cref="SetAdvertisingAsync"/>: a disconnected pipe or a broken write just logs; the
    /// service keeps its own session state regardless, and the reconnect loop recovers the pipe.
    /// </summary>
    public Task StopSupportSessionAsync(CancellationToken ct)
        => SendBodyAsync(HostControlMessage.StopSupportSession, new EmptyBody(), ct);

    /// <summary>
    /// A null savePath or declineReason is passed through unchanged. The service interprets which
    /// one is set.
    /// </summary>
    public Task ResolveHostFileReceiveAsync(string fileId, string? savePath, string? declineReason, CancellationToken ct)
        => SendBodyAsync(HostControlMessage.HostFileReceiveResolve,
            new HostFileReceiveResolveBody(fileId, savePath, declineReason), ct);

    public Task CancelHostFileReceiveAsync(string fileId, string? reason, CancellationToken ct)
        => SendBodyAsync(HostControlMessage.HostFileReceiveCancel,
            new HostFileReceiveCancelBody(fileId, reason), ct);

    public Task DismissHostFileReceiveAsync(string fileId, CancellationToken ct)
        => SendBodyAsync(HostControlMessage.HostFileReceiveDismiss, new HostFileReceiveDismissBody(fileId), ct);

    /// <summary>Envelope-build + length-prefixed write shared by every outbound body message.</summary>
    private async Task SendBodyAsync<T>(string type, T body, CancellationToken ct)
    {
        // This is the same snapshot-then-lock pattern as the Set* methods. A disconnected pipe
        // drops the message silently and leaves nothing queued for a later connection.
        var pipe = _pipe;
        if (pipe is null || !pipe.IsConnected)
        {
            _log?.LogDebug("Send {Type} skipped -- pipe not connected", type);
            return;
        }

        var envelope = IpcEnvelopeFactory.Build(type, body);
        var envelopeBytes = IpcEnvelopeFactory.Serialize(envelope);

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await PipeFraming.WriteAsync(pipe, envelopeBytes, ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(false);
            _log?.LogInformation("Sent {Type} to host service", type);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            _log?.LogWarning(ex, "Send {Type} write failed -- pipe likely broken; reconnect loop will recover", type);
            try { pipe.Close(); } catch { }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Converts <paramref name="envelope"/>'s body to <typeparamref name="T"/> and invokes
    /// <paramref name="handler"/> if the handler is non-null. Swallows deserialisation failures
    /// and subscriber exceptions so one bad envelope can't kill the whole read loop -- matches the
    /// established pattern for every other message type (HostStatus, SupportSessionStarted/Ended).
    /// </summary>
    private void RaiseSupport<T>(IpcEnvelope envelope, Action<T>? handler, string label)
    {
        // With no subscriber, the body is not even deserialized.
        if (handler is null) return;
        T typed;
        try
        {
            typed = IpcEnvelopeFactory.BodyAs<T>(envelope);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "{Label} body did not deserialize -- skipping", label);
            return;
        }

        try
        {
            handler(typed);
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "{Label} subscriber threw -- not re-raising", label);
        }
    }

    public event Action<SupportSessionStartedBody>? SupportSessionStarted;
    public event Action<SupportSessionEndedBody>? SupportSessionEnded;
    public event Action<HostFileReceiveSnapshotBody>? HostFileReceiveSnapshotReceived;

    /// <summary>
    /// The service confirms the host-wide preferred-display choice --
    /// the SERVICE is the authority, this fires when it accepts a selection
    /// (<see cref="PreferredDisplayChangedBody"/>), carrying the SAME grouped/sanitized pushed
    /// state label a manual Settings applier shows. Idempotent: a selection matching the current
    /// choice fires nothing (no confirmation spam). See the contract's PreferredDisplayChangedBody
    /// note on why this is separate from <see cref="StatusChanged"/>.
    /// </summary>
    public event Action<PreferredDisplayChangedBody>? PreferredDisplayChanged;

    /// <summary>
    /// Continuously reads host-status frames from the service. On read completion (EOF /
    /// pipe-broken / cancellation) the caller's reconnect loop decides what to do next.
    /// </summary>
    private async Task ReadLoopAsync(NamedPipeClientStream pipe, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && pipe.IsConnected)
        {
            // The second tuple element, a binary payload, is discarded. No inbound message type
            // here uses it.
            var (envelopeBytes, _) = await PipeFraming.ReadAsync(pipe, ct).ConfigureAwait(false);

            IpcEnvelope envelope;
            try
            {
                envelope = IpcEnvelopeFactory.Deserialize(envelopeBytes);
            }
            catch (Exception ex)
            {
                // Wire contract (hostcontrol-ipc.md 'Resilience'): a malformed envelope on a
                // ESTABLISHED connection is a protocol violation -- log it and treat the
                // connection as dead; the connect loop's backoff + on-connect handshake
                // recover. (Version mismatch, echoed on the inbound side by the service, is
                // instead logged and the connection kept.)
                _log?.LogWarning(ex, "Dropping malformed envelope on control pipe");
                // Throwing instead of continuing drops the whole connection. The run loop's
                // generic catch records the error, and the next connect repeats the handshake.
                throw new ProtocolViolationException("Malformed envelope on control pipe");
            }

            if (envelope.Type == HostControlMessage.HostStatus)
            {
                HostStatusBody status;
                try
                {
                    status = IpcEnvelopeFactory.BodyAs<HostStatusBody>(envelope);
                }
                catch (Exception ex)
                {
                    _log?.LogWarning(ex, "HostStatus body did not deserialize -- skipping");
                    // A bad status body skips only this frame. The envelope itself parsed, so the
                    // connection is kept, and the last good status stays current.
                    continue;
                }

                // Any valid status frame marks the service as reachable. The run loop then
                // restarts the down-timer from the next failed iteration, not from this value.
                _disconnectedAtUtc = DateTime.MinValue; // clear the stale marker
                UpdateStatus(status);
            }
            else if (envelope.Type == HostControlMessage.SupportSessionStarted)
            {
                RaiseSupport<SupportSessionStartedBody>(envelope, SupportSessionStarted, nameof(SupportSessionStarted));
            }
            else if (envelope.Type == HostControlMessage.SupportSessionEnded)
            {
                RaiseSupport<SupportSessionEndedBody>(envelope, SupportSessionEnded, nameof(SupportSessionEnded));
            }
            else if (envelope.Type == HostControlMessage.HostFileReceiveSnapshot)
            {
                RaiseSupport<HostFileReceiveSnapshotBody>(envelope, HostFileReceiveSnapshotReceived, "HostFileReceiveSnapshot");
            }
            else if (envelope.Type == HostControlMessage.PreferredDisplayChanged)
            {
                RaiseSupport<PreferredDisplayChangedBody>(envelope, PreferredDisplayChanged, nameof(PreferredDisplayChanged));
            }
            else
            {
                // Unknown types are ignored instead of treated as a violation, so the service can
                // add message types without breaking this client.
                _log?.LogDebug("Ignoring unexpected control envelope type={Type} messageId={MessageId}", envelope.Type, envelope.MessageId);
            }
        }
    }

    /// <summary>
    /// Atomically swap in the new status and raise the change event. Using a single
    /// lock for both means subscribers always see complete snapshots; property
    /// getters block readers while the swap is in progress.
    /// </summary>
    private void UpdateStatus(HostStatusBody status)
    {
        // Only the assignment is under the lock. The event is raised outside it, so a handler that
        // reads CurrentStatus cannot deadlock, though it may see a newer value than the one
        // passed.
        lock (_statusLock)
        {
            _currentStatus = status;
        }
        // A throwing subscriber is logged and swallowed. Otherwise the exception would escape into
        // ReadLoopAsync and drop the pipe.
        try
        {
            StatusChanged?.Invoke(status);
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "HostStatus subscriber threw -- not re-raising");
        }
    }

    /// <summary>
    /// The pseudo-status we surface while the service pipe is not available (and, once it has
    /// been gone for longer than <see cref="ServiceDownThreshold"/>, as "Host service
    /// unavailable"). StatusLabel is the user-visible string.
    /// </summary>
    private static HostStatusBody ServiceDownStatus(string label) => new(
        Advertising: false,
        Registered: false,
        PairingCode: null,
        ActiveSessionCount: 0,
        ConnectedClientEmail: null,
        StatusLabel: label,
        AgentSessionId: null,
        AgentLocked: false);

    /// <summary>
    /// Main loop: connect → read until pipe breaks or token cancels → back off → repeat.
    /// Reconnect backoff is 1 s base, doubling to a 60 s cap via
    /// <c>1s * 2^min(n,6)</c>. Resets after a successful connection.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken ct)
    {
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            NamedPipeClientStream? pipe = null;
            var connected = false;
            try
            {
                pipe = new NamedPipeClientStream(
                    ".",
                    PipeName,
                    PipeDirection.InOut,
                    PipeOptions.WriteThrough | PipeOptions.Asynchronous);

                _log?.LogDebug("HostControlClient connecting to {Pipe} (attempt={Attempt})", PipeName, attempt + 1);
                using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The link preserves caller cancellation, and this adds the per-attempt 5 s
                    // cap. A missing server costs up to 5 s plus the backoff delay per iteration.
                    connectCts.CancelAfter(TimeSpan.FromSeconds(5));
                    try
                    {
                        await pipe.ConnectAsync(connectCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new TimeoutException("Connect timed out (5s)");
                    }
                }

                // Security audit (pipe surface): prove the server's process identity -- owner
                // LocalSystem/Administrators -- BEFORE a single wire byte. A planted
                // first-instance squatter reads our hello, then dies on its ProtocolViolation
                // and the forged content may already have driven decisions; failing closed here
                // makes the victim immune. Only the out-of-band SID facts are logged, once, and
                // the backoff loop is already the retry (a privilege change re-verifies by
                // design -- trust on every connection, never latch).
                if (!VerifyServerIsTrusted(pipe))
                {
                    // This is logged once per outage. Without this gate, a squatting server would
                    // produce an error on every backoff retry for as long as it holds the pipe
                    // name.
                    if (!_untrustedServerLogged)
                    {
                        _untrustedServerLogged = true;
                        _log?.LogError(
                            "Control pipe was not created by the Scry service (its owner is neither LocalSystem nor " +
                            "Administrators); refusing to use it. Logged once until the service is reachable again");
                    }
                    // Throwing sends the attempt through the ordinary failure path. connected is
                    // still false, so finally disposes the stream, and the attempt counts as a
                    // connect failure for both backoff and self-heal.
                    throw new IOException("control pipe server identity check failed");
                }

                // _pipe is published only after verification, so outbound Send* calls can never
                // write to an unverified server.
                _pipe = pipe;
                connected = true;

                // Every retry counter and one-shot gate is reset only after the identity check
                // passes. An untrusted server therefore keeps counting toward the self-heal, and
                // it cannot re-arm the warning.
                attempt = 0;
                _consecutiveConnectFailures = 0;
                _selfHealAttempted = false; // a later outage gets its own one-shot heal attempt
                _untrustedServerLogged = false; // re-arm the one-shot: a transient late-race verification failure must not silence a recovered service forever
                _log?.LogInformation("HostControlClient connected to {Pipe}", PipeName);

                // The hello must be the first frame after the identity check and before any read.
                // It goes through the write lock because outbound calls can already see _pipe,
                // which was published above.
                await HandshakeAsync(pipe, ct).ConfigureAwait(false);

                // Settings-window re-sync: whatever the backend already knows (mid-custom-range
                // monitors, launch-at-login registration) must reach the checkboxes even when
                // the pushed host status doesn't change. A failing handler is logged and
                // swallowed -- the reconnect must not die on it.
                if (OnConnectedSyncSettings is { } onConnected)
                {
                    try { await onConnected(ct).ConfigureAwait(false); }
                    catch (Exception ex) { _log?.LogDebug(ex, "OnConnectedSyncSettings handler threw"); }
                }

                // This returns only by throwing, or when the pipe reports disconnected or the
                // token is cancelled. Each of these falls through to finally, which tears this
                // pipe down before any reconnect.
                await ReadLoopAsync(pipe, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _lastConnectionError = ex;
                _log?.LogDebug(ex, "HostControlClient connection iteration failed (will retry)");
            }
            finally
            {
                // Both branches clear _pipe and dispose the stream, so each iteration owns exactly
                // one stream and never leaks it into the next one.
                if (!connected)
                {
                    // Always null out a failed connect attempt so the property is
                    // never observable in a half-wired state.
                    _pipe = null;
                    try { pipe?.Dispose(); } catch { }
                }
                // On the success path, the read-loop-originated throw (IOException on
                // read cancellation) is expected; in that case we also need to null
                // _pipe and release the handle.
                if (connected)
                {
                    _pipe = null;
                    try { pipe?.Dispose(); } catch { }
                }
            }

            // Checked again after the finally block so that a cancellation observed during
            // teardown ends the loop without another status flip, heal attempt or backoff delay.
            if (ct.IsCancellationRequested) break;

            // Flip to ServiceDown once the service has been gone for more than the threshold.
            if (_disconnectedAtUtc == DateTime.MinValue)
                _disconnectedAtUtc = DateTime.UtcNow;
            // The label comparison keeps this from re-raising StatusChanged and logging on every
            // retry. Once the pseudo-status is up, it stays until a real HostStatus frame replaces
            // it.
            if (DateTime.UtcNow - _disconnectedAtUtc > ServiceDownThreshold
                && CurrentStatus.StatusLabel != "Host service unavailable")
            {
                _log?.LogWarning(
                    _lastConnectionError,
                    "HostControlClient: host service unreachable for >{Threshold}s; surfacing unavailable",
                    (int)ServiceDownThreshold.TotalSeconds);
                UpdateStatus(ServiceDownStatus("Host service unavailable"));
            }

            // S2 self-heal: a run of consecutive connect timeouts (NOT a mid-session pipe loss --
            // the read loop resets nothing here because this block only runs when the connect
            // attempt itself failed, i.e. !connected; a dropped-but-established session is healed
            // by the service's own crash-recovery path) means the service pipe is genuinely not
            // there. Kick ONE background EnsureInstalled after SelfHealAfterConsecutiveConnectFailures
            // in a row; if that doesn't bring the service up (or the box never allowed repair), we
            // keep backing off exactly as before -- this is a one-shot nudge, not a retry loop.
            if (!connected)
            {
                _consecutiveConnectFailures++;
                // With a threshold of 3, the heal is triggered on the third consecutive failure.
                // _selfHealAttempted keeps it to at most one attempt until a successful connect
                // clears the flag.
                if (_consecutiveConnectFailures >= SelfHealAfterConsecutiveConnectFailures && !_selfHealAttempted)
                {
                    // A prior nudge that's still running (slow admin prompt) counts as the one
                    // attempt; don't stack a second elevation prompt on top of it.
                    if (_selfHealTask is null || _selfHealTask.IsCompleted)
                    {
                        _selfHealAttempted = true;
                        _log?.LogInformation(
                            "HostControlClient: {N} consecutive connect failures -- attempting one-shot service self-heal (EnsureInstalled)",
                            _consecutiveConnectFailures);
                        // Off the read/connect loop: EnsureInstalled can show a UAC prompt and
                        // block for most of its 120s cap, which must not stall reconnect or status
                        // updates. Fire-and-forget; the loop keeps retrying the pipe independently,
                        // so a successful heal is picked up on the very next connect attempt.
                        _selfHealTask = Task.Run(() =>
                        {
                            try
                            {
                                var healResult = ServiceEnsurer.EnsureInstalled(_log);
                                _log?.LogInformation(
                                    "HostControlClient: self-heal EnsureInstalled result={Result}",
                                    healResult);
                            }
                            catch (Exception ex)
                            {
                                _log?.LogWarning(ex, "HostControlClient: self-heal EnsureInstalled threw (non-fatal)");
                            }
                        }, ct);
                    }
                }
            }

            // The delay is computed from the pre-increment value, so the first retry after a drop
            // or a reset waits 1 s.
            var delay = NextReconnectDelay(attempt);
            attempt++;
            try
            {
                // Cancellation during the backoff ends the loop immediately, instead of waiting up
                // to 60 s.
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private Task? _selfHealTask;
    private int _consecutiveConnectFailures;
    private bool _selfHealAttempted;

    /// <summary>
    /// Pure helper: the reconnect backoff curve for the given attempt number.
    /// </summary>
    private static TimeSpan NextReconnectDelay(int attempt)
    {
        // The attempt number is clamped before shifting, so the shift never exceeds 6 and cannot
        // overflow. For example, attempt 0→1 s, 3→8 s and 6→64 s, which the cap below reduces to
        // 60 s. Every attempt from 6 onward waits 60 s.
        var clampedAttempt = Math.Min(attempt, 6);
        var baseSeconds = ReconnectBaseDelay.TotalSeconds * (1L << clampedAttempt);
        // The infinity check is defensive. With the clamp and a 1 s base, the product is at most
        // 64.
        if (baseSeconds > ReconnectMaxDelay.TotalSeconds || double.IsInfinity(baseSeconds))
            return ReconnectMaxDelay;
        return TimeSpan.FromSeconds(baseSeconds);
    }

    private async Task HandshakeAsync(NamedPipeClientStream pipe, CancellationToken ct)
    {
        var envelope = IpcEnvelopeFactory.Build(
            HostControlMessage.ControlHello,
            new ControlHelloBody(_uiVersion));
        var envelopeBytes = IpcEnvelopeFactory.Serialize(envelope);

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await PipeFraming.WriteAsync(pipe, envelopeBytes, ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
        _log?.LogDebug("ControlHello sent (uiVersion={Version})", _uiVersion);
    }

    /// <summary>
    /// Stops the run loop, closes any open pipe, and releases the write lock. Safe to call
    /// multiple times.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            // Cancelling first makes the run loop, the read loop and any pending backoff unwind
            // before the pipe is disposed below.
            _cts.Cancel();
        }
        catch { /* already disposed */ }

        if (_runLoop is not null)
        {
            try
            {
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // The wait is bounded at about 2 s. If the loop has not finished by then, disposal
                // continues anyway, and the loop may still be running while the lock and token
                // source are disposed.
                await Task.WhenAny(_runLoop, Task.Delay(Timeout.Infinite, timeoutCts.Token)).ConfigureAwait(false);
            }
            catch { /* timeout or cancel - fine */ }
        }

        // This disposes whatever pipe is still published. That covers the case where the run loop
        // was not started, or did not finish within the wait.
        try { _pipe?.Dispose(); } catch { }

        // Disposal order follows the cancel above. Callers that are still awaiting the write lock
        // after this point will get ObjectDisposedException.
        _cts.Dispose();
        _writeLock.Dispose();
    }

    /// <summary>Body-less payload for envelopes that carry no data.</summary>
    private sealed record EmptyBody;
}
