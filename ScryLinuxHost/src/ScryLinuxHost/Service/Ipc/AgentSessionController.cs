/*
 * Runs one IPC session with a capture worker process. Control messages go out through the
 * IpcFrameWriter, and a background read loop hands every incoming envelope to a state update, an
 * event or a waiting request. Video frames take the path read loop, HandleFrame, an unbounded
 * channel, a forwarder task, then FrameReceived. Each frame is stamped with the capture
 * generation, so frames from a session that was started over or stopped never reach subscribers;
 * slot-2 frames use a second channel of their own. Requests that expect a reply park a
 * TaskCompletionSource matched by seq, where the newest request replaces the older one and a
 * timeout yields null. When the read loop ends, capture is marked off and Disconnected is raised
 * once; Dispose tears down the channels, tasks and transport.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using ScryLinuxHost.Shared.Ipc;
using ScryLinuxHost.Shared.Video;

namespace ScryLinuxHost.Service.Ipc;

/// <summary>
/// Every event is raised from a background task (the read loop or a forwarder), not from the
/// caller's thread, so a slow subscriber holds up whichever loop raised it.
/// </summary>
public sealed class AgentSessionController : IAgentSessionController, IDisposable
{
    private readonly ILogger _log;
    private readonly IpcFrameReader _reader;
    private readonly IpcFrameWriter _writer;
    private readonly IDisposable _transport;
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// Incremented before each HEARTBEAT is sent, so the first heartbeat carries seq 1.
    /// </summary>
    private long _heartbeatSeq;
    /// <summary>
    /// Tick count of the most recent HEARTBEAT_ACK, stored with Interlocked so the 64-bit write is
    /// not torn.
    /// </summary>
    private long _lastAckTicks;
    /// <summary>
    /// Set true only when an expected CAPTURE_STARTED is accepted; cleared by StartSessionAsync,
    /// StopSessionAsync, a failed or timed-out start, and the end of the read loop. Both frame
    /// paths drop frames while it is false.
    /// </summary>
    private volatile bool _capturing;
    /// <summary>
    /// True from StartSessionAsync until its CAPTURE_STARTED arrives or the start is rolled back. A
    /// CAPTURE_STARTED that arrives while this is false is logged as stale and does not turn
    /// capture on.
    /// </summary>
    private volatile bool _captureStartPending;
    // Bumped whenever a session starts or stops. Frames stamped with an
    // older generation belong to a session that is gone and are dropped
    // rather than forwarded.
    private long _captureGeneration;
    /// <summary>
    /// Tracks the worker's lock state from HEARTBEAT_ACK, SESSION_LOCKED and SESSION_UNLOCKED; read
    /// through IsLocked.
    /// </summary>
    private volatile bool _locked;
    private volatile bool _disposed;
    /// <summary>
    /// The single pending start waiter. A newer StartSessionAsync swaps in its own source and
    /// cancels this one, so only the latest start can receive the backend name.
    /// </summary>
    private TaskCompletionSource<string>? _captureStartedTcs;

    // The second capture channel, for the compositor. Tracked apart from
    // the primary pipeline so its backlog and its keyframe throttle never
    // couple to the primary.
    private int _secondFrameBacklog;
    /// <summary>
    /// Tick count of the last slot-2 keyframe request; 0 means none has been sent yet, which lets
    /// the first request through at once.
    /// </summary>
    private long _lastSecondKeyframeReqTicks;
    /// <summary>
    /// The pending second-capture request and the seq it was sent with. A reply completes the
    /// source only when its seq equals _pendingSecondSeq.
    /// </summary>
    private TaskCompletionSource<SecondCaptureStateBody>? _pendingSecond;
    private long _pendingSecondSeq;
    /// <summary>
    /// Starts at 0 and is incremented before use, so the first request gets seq 1 and seq 0 is
    /// never used by a request. OnSecondCaptureState relies on this to treat seq 0 as the worker's
    /// own report.
    /// </summary>
    private long _secondSeq;
    /// <summary>
    /// Same pairing as the second-capture fields: a pending virtual-display request, its seq, and a
    /// counter whose first issued value is 1.
    /// </summary>
    private TaskCompletionSource<VirtualDisplayStateBody>? _pendingVirtual;
    private long _pendingVirtualSeq;
    private long _virtualSeq;
    public event Action<FrameBody, byte[]>? SecondFrameReceived;
    public event Action<SecondCaptureStateBody>? SecondCaptureStateReceived;

    /// <summary>
    /// The counters are read with Interlocked.Read so a 64-bit value is never seen half-written.
    /// </summary>
    public long FramesForwarded => System.Threading.Interlocked.Read(ref _framesForwarded);
    public long BytesForwarded => System.Threading.Interlocked.Read(ref _bytesForwarded);
    public long FramesDropped => System.Threading.Interlocked.Read(ref _framesDropped);
    public string SessionId { get; }
    public string Posture { get; }
    /// <summary>
    /// Holds the pid from HELLO; 0 until HELLO arrives.
    /// </summary>
    public int AgentPid { get; private set; }
    /// <summary>
    /// Written by HELLO, by any CAPTURE_STARTED (a stale one included) and by
    /// CAPTURE_BACKEND_CHANGED; the message read last wins.
    /// </summary>
    public string? Backend { get; private set; }
    /// <summary>Optional worker capabilities reported in CAPTURE_STARTED.</summary>
    public IReadOnlyList<string> WorkerFeatures { get; private set; }
    public event Action<CursorUpdateBody>? CursorUpdateReceived;
    public event Action<HostDisplayStateBody>? HostDisplayStateReceived;

    public bool IsCapturing => _capturing;
    public bool IsLocked => _locked;

    public event Action<string>? Disconnected;
    public event Action<string>? CaptureStarted;
    public event Action<bool>? LockStateChanged;
    public event Action<FrameBody, byte[]>? FrameReceived;
    public event Action<byte[]>? AudioFrameReceived;
    public event Action<string>? AudioCaptureFailed;
    // The audio source, and the reason the microphone gave no audio when
    // system sound was used instead.
    public event Action<string, string?>? AudioSourceReported;
    public event Action<string>? ClipboardUpdated;
    public event Action<DisplayInventoryBody>? DisplayInventoryReceived;
    public event Action<int>? CaptureStallRaised;
    public event Action<string>? CaptureBackendChangedRaised;
    public event Action? InputRefused;
    /// <summary>
    /// Stays true until a CAPTURE_STARTED says otherwise; a CAPTURE_STARTED that leaves the field
    /// out also sets it back to true.
    /// </summary>
    public bool ClipboardAvailable { get; private set; } = true;

    // Never drop a payload frame except for backpressure: dropping a
    // keyframe/reference frame freezes the decoder downstream until the
    // next keyframe arrives.
    private readonly Channel<(FrameBody Body, byte[] Payload, long Generation)> _frameChannel =
        Channel.CreateUnbounded<(FrameBody, byte[], long)>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true,
        });

    /// <summary>
    /// Only the primary forwarder's task is kept; the other three tasks started by Start are
    /// discarded.
    /// </summary>
    private Task _frameForwarder = Task.CompletedTask;
    private int _frameBacklog; // frames written but not yet forwarded
    /// <summary>
    /// FramesForwarded and BytesForwarded count only frames whose FrameReceived call returned
    /// without throwing.
    /// </summary>
    private long _framesForwarded;
    private long _bytesForwarded;
    private long _framesDropped;
    private long _lastKeyframeReqTicks;
    /// <summary>
    /// Set on the first keyframe that qualifies for a dump, so at most one keyframe is written per
    /// controller.
    /// </summary>
    private volatile bool _keyframeDumped;
    private readonly string? _frameDumpPath;
    /// <summary>
    /// The pending move request. MOVE_ACTIVE_WINDOW_RESULT carries no seq, so a result completes
    /// whichever move request is waiting at the time.
    /// </summary>
    private TaskCompletionSource<MoveActiveWindowResultBody>? _pendingMove;
    /// <summary>
    /// Pending host-display request, its seq, and a counter whose first issued value is 1, which
    /// keeps seq 0 free for unsolicited HOST_DISPLAY_STATE.
    /// </summary>
    private TaskCompletionSource<HostDisplayStateBody>? _pendingHostDisplay;
    private long _pendingHostDisplaySeq;
    private long _hostDisplaySeq;
    private TaskCompletionSource<DisplayArrangeStateBody>? _pendingArrange;
    private long _pendingArrangeSeq;
    private long _arrangeSeq;
    /// <summary>
    /// Flips from 0 to 1 the first time Disconnected is raised; later attempts see 1 and return.
    /// </summary>
    private int _disconnectedRaised;

    /// <summary>
    /// Same shape and single-reader, single-writer rules as the primary channel, but it holds only
    /// slot-2 frames and is drained by SecondFrameForwarderAsync.
    /// </summary>
    private readonly Channel<(FrameBody Body, byte[] Payload, long Generation)> _secondFrameChannel =
        Channel.CreateUnbounded<(FrameBody, byte[], long)>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true,
        });

    public AgentSessionController(
        ILogger log,
        string sessionId,
        string posture,
        IpcFrameReader reader,
        IpcFrameWriter writer,
        IDisposable transport,
        CancellationToken serviceToken)
    {
        _log = log;
        SessionId = sessionId;
        Posture = posture;
        _reader = reader;
        _writer = writer;
        _transport = transport;
        // Linking to the service token means a service shutdown cancels the read loop, heartbeat
        // loop and both forwarders along with this session's own Dispose.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(serviceToken);
    }

    /// <summary>
    /// Starts the four background tasks. Each channel is created with SingleReader and gets one
    /// forwarder here, so Start runs once per controller. Subscribe to events before calling it so
    /// the first HELLO and frames are not missed.
    /// </summary>
    public void Start()
    {
        _frameForwarder = Task.Run(() => FrameForwarderAsync(_cts.Token));
        _ = Task.Run(() => SecondFrameForwarderAsync(_cts.Token));
        _ = Task.Run(() => ReadLoopAsync(_cts.Token));
        _ = Task.Run(() => HeartbeatLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Like every Send method, this goes through SendSafeAsync, so the returned task completes even
    /// when the write fails or is cancelled; failures only reach the debug log.
    /// </summary>
    public Task SendInputEventAsync(InputEventBody body, CancellationToken ct = default)
        => SendSafeAsync("INPUT_EVENT", body, ct);

    public Task SendClipboardSetAsync(string text, CancellationToken ct = default)
        => SendSafeAsync("CLIPBOARD_SET", new ClipboardSetBody(text), ct);

    /// <summary>
    /// Null slot in the body asks for a primary keyframe. The slot overload sends slot 2 only for
    /// slot 2; any other value falls back to this primary request.
    /// </summary>
    public Task SendForceKeyframeAsync(CancellationToken ct = default)
        => SendSafeAsync("FORCE_KEYFRAME", new ForceKeyframeBody(null, null), ct);

    /// Force a keyframe on the given slot — the second slot's channel needs
    /// its own refresh.
    public Task SendForceKeyframeAsync(int slot, CancellationToken ct = default)
        => slot == 2
            ? SendSafeAsync("FORCE_KEYFRAME", new ForceKeyframeBody(null, 2), ct)
            : SendForceKeyframeAsync(ct);

    /// Start the worker's second capture. Returns the worker's state reply
    /// (success or its rejection detail), or null on timeout.
    public Task<SecondCaptureStateBody?> StartSecondCaptureAsync(
        SecondCaptureStartBody body, TimeSpan timeout, CancellationToken ct = default)
        => SecondRoundTripAsync(seq => ("SECOND_CAPTURE_START", body with { Seq = seq }), timeout, ct);

    /// <summary>
    /// Stop goes through the same round trip as start, so a stop issued while a start is waiting
    /// supersedes it, and the start caller gets null.
    /// </summary>
    public Task<SecondCaptureStateBody?> StopSecondCaptureAsync(
        string reason, TimeSpan timeout, CancellationToken ct = default)
        => SecondRoundTripAsync(seq => ("SECOND_CAPTURE_STOP", new SecondCaptureStopBody(seq, reason)), timeout, ct);

    /// <summary>
    /// Shared request/reply path for second capture. It takes a new seq, records it, swaps in a
    /// fresh waiter (cancelling any older one), sends the message built with that seq, and waits up
    /// to the timeout. It returns the matching SECOND_CAPTURE_STATE, or null on timeout,
    /// cancellation, supersession or shutdown.
    /// </summary>
    private async Task<SecondCaptureStateBody?> SecondRoundTripAsync(
        Func<long, (string Type, object Body)> build, TimeSpan timeout, CancellationToken ct)
    {
        var seq = System.Threading.Interlocked.Increment(ref _secondSeq);
        var tcs = new TaskCompletionSource<SecondCaptureStateBody>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The seq is published before the waiter so a reply checked against it finds the newest
        // request.
        System.Threading.Interlocked.Exchange(ref _pendingSecondSeq, seq);
        // Cancelling the replaced waiter makes the earlier caller return null. Example: request A
        // gets seq 1, request B gets seq 2; A is cancelled here, and a late reply with seq 1 no
        // longer matches _pendingSecondSeq (now 2), so it is ignored.
        System.Threading.Interlocked.Exchange(ref _pendingSecond, tcs)?.TrySetCanceled();
        var (type, body) = build(seq);
        // SendSafeAsync swallows send errors, so a failed send is not reported here; the caller
        // simply waits out the timeout and gets null.
        await SendSafeAsync(type, body, ct).ConfigureAwait(false);
        // The wait ends on the caller's token, controller shutdown, or the timeout, whichever
        // comes first. If ct was already cancelled during the send, Register runs at once and the
        // method returns null right away.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        limit.CancelAfter(timeout);
        using var reg = limit.Token.Register(() => tcs.TrySetCanceled());
        // The finally clears the pending slot only if it still holds this call's source, so
        // finishing an older call never wipes out a newer request's waiter.
        try { return await tcs.Task.ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
        finally { Interlocked.CompareExchange(ref _pendingSecond, null, tcs); }
    }

    /// Add a virtual display and wait for the worker's state reply. Returns
    /// null on timeout — the caller reports failure rather than hanging the
    /// client on a monitor that may never appear.
    public Task<VirtualDisplayStateBody?> AddVirtualDisplayAsync(
        VirtualDisplayAddBody body, TimeSpan timeout, CancellationToken ct = default)
        => VirtualRoundTripAsync(seq => ("VIRTUAL_DISPLAY_ADD", body with { Seq = seq }), timeout, ct);

    public Task<VirtualDisplayStateBody?> RemoveVirtualDisplayAsync(
        VirtualDisplayRemoveBody body, TimeSpan timeout, CancellationToken ct = default)
        => VirtualRoundTripAsync(seq => ("VIRTUAL_DISPLAY_REMOVE", body with { Seq = seq }), timeout, ct);

    /// <summary>
    /// Identical pattern to SecondRoundTripAsync, with its own seq counter and pending slot, so
    /// virtual-display and second-capture requests never cancel each other.
    /// </summary>
    private async Task<VirtualDisplayStateBody?> VirtualRoundTripAsync(
        Func<long, (string Type, object Body)> build, TimeSpan timeout, CancellationToken ct)
    {
        var seq = System.Threading.Interlocked.Increment(ref _virtualSeq);
        var tcs = new TaskCompletionSource<VirtualDisplayStateBody>(TaskCreationOptions.RunContinuationsAsynchronously);
        System.Threading.Interlocked.Exchange(ref _pendingVirtualSeq, seq);
        System.Threading.Interlocked.Exchange(ref _pendingVirtual, tcs)?.TrySetCanceled();
        var (type, body) = build(seq);
        await SendSafeAsync(type, body, ct).ConfigureAwait(false);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        limit.CancelAfter(timeout);
        using var reg = limit.Token.Register(() => tcs.TrySetCanceled());
        try { return await tcs.Task.ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
        finally { Interlocked.CompareExchange(ref _pendingVirtual, null, tcs); }
    }

    /// <summary>
    /// Unlike second capture, there is no seq-0 event path here: a state is only delivered to a
    /// waiting request whose seq matches.
    /// </summary>
    private void OnVirtualDisplayState(VirtualDisplayStateBody state)
    {
        _log.LogInformation(
            "coordinator: <- VIRTUAL_DISPLAY_STATE session={Session} seq={Seq} ok={Ok} output={Output} display={Display} {W}x{H}+{X}+{Y} detail={Detail}",
            SessionId, state.Seq, state.Ok, state.Output ?? "-", state.DisplayId ?? "-",
            state.Width, state.Height, state.X, state.Y, state.Detail ?? "-");
        // Once a request finishes, its finally clears _pendingVirtual but the seq stays recorded,
        // so a late reply with that seq matches but finds no waiter and is dropped.
        if (state.Seq == System.Threading.Interlocked.Read(ref _pendingVirtualSeq))
        {
            Volatile.Read(ref _pendingVirtual)?.TrySetResult(state);
        }
    }

    /// <summary>
    /// Logs every SECOND_CAPTURE_STATE, then sends it to one of two places: subscribers when seq is
    /// 0, or the pending request when seq matches the newest one.
    /// </summary>
    private void OnSecondCaptureState(SecondCaptureStateBody state)
    {
        _log.LogInformation(
            "coordinator: <- SECOND_CAPTURE_STATE session={Session} seq={Seq} on={On} ok={Ok} display={Display} {W}x{H} detail={Detail}",
            SessionId, state.Seq, state.On, state.Ok, state.DisplayId ?? "-", state.Width, state.Height, state.Detail ?? "-");
        // Seq 0 is the worker's own report — surface it to the host
        // coordinator. A nonzero Seq answers a request: act only if it is
        // the one still being waited for (no later request superseded it).
        if (state.Seq == 0)
        {
            // The try/catch keeps a throwing subscriber from escaping into the read loop, whose
            // catch-all would end the session.
            try { SecondCaptureStateReceived?.Invoke(state); } catch { }
            return;
        }
        // Any other nonzero seq belongs to a superseded or timed-out request and is dropped after
        // logging.
        if (state.Seq == System.Threading.Interlocked.Read(ref _pendingSecondSeq))
        {
            Volatile.Read(ref _pendingSecond)?.TrySetResult(state);
        }
    }

    public Task SendForceReinitAsync(CancellationToken ct = default)
        => SendSafeAsync("FORCE_REINIT_CAPTURE", new ForceReinitCaptureBody(), ct);

    /// <summary>
    /// Carries the optional bitrate limits; UpdateStreamSettingsAsync sends the same message type
    /// with both limits null.
    /// </summary>
    public Task SendStreamSettingsAsync(
        int fps,
        int maxDimension,
        int? maxBitrateKbps = null,
        int? minBitrateKbps = null,
        CancellationToken ct = default)
        => SendSafeAsync(
            "STREAM_SETTINGS",
            new StreamSettingsBody(fps, maxDimension, maxBitrateKbps, minBitrateKbps),
            ct);

    public Task SendCursorModeAsync(bool pointerInVideo, bool sendUpdates, CancellationToken ct = default)
        => SendSafeAsync("SET_CURSOR_MODE", new SetCursorModeBody(pointerInVideo, sendUpdates), ct);

    public Task SendAudioStartAsync(CancellationToken ct = default) =>
        SendSafeAsync("AUDIO_START", new AudioStartBody(), ct);

    public Task SendAudioStopAsync(CancellationToken ct = default) =>
        SendSafeAsync("AUDIO_STOP", new AudioStopBody(), ct);

    public Task SendSwitchDisplayAsync(string id, CancellationToken ct = default)
        => SendSafeAsync("SWITCH_DISPLAY", new SwitchDisplayBody(id), ct);

    public Task SendListDisplaysAsync(CancellationToken ct = default)
        => SendSafeAsync("LIST_DISPLAYS", new ListDisplaysBody(), ct);

    // Its own round trip: the answer arrives as MOVE_ACTIVE_WINDOW_RESULT.
    public async Task<MoveActiveWindowResultBody?> MoveActiveWindowAsync(
        TimeSpan timeout, CancellationToken ct = default)
    {
        // RunContinuationsAsynchronously keeps the caller's continuation off the read loop thread
        // that calls TrySetResult, so a waiting caller cannot stall message reading.
        var tcs = new TaskCompletionSource<MoveActiveWindowResultBody>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A second request replaces a still-unanswered first; the first is
        // cancelled.
        Interlocked.Exchange(ref _pendingMove, tcs)?.TrySetCanceled();

        // Send failures are swallowed, so a failed send ends in the timeout and a null result.
        await SendSafeAsync("MOVE_ACTIVE_WINDOW", new MoveActiveWindowBody(), ct).ConfigureAwait(false);

        // Same wait as the seq-based round trips: caller token, shutdown or timeout cancels the
        // waiter and the method returns null.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        limit.CancelAfter(timeout);
        using var reg = limit.Token.Register(() => tcs.TrySetCanceled());
        try { return await tcs.Task.ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
        finally { Interlocked.CompareExchange(ref _pendingMove, null, tcs); }
    }

    /// <summary>
    /// Seq-matched round trip for HOST_DISPLAY_REQUEST. It follows the same steps as
    /// SecondRoundTripAsync, and a newer request cancels an older waiting one.
    /// </summary>
    public async Task<HostDisplayStateBody?> HostDisplayAsync(
        HostDisplayRequestBody request, TimeSpan timeout, CancellationToken ct = default)
    {
        var seq = System.Threading.Interlocked.Increment(ref _hostDisplaySeq);
        var tcs = new TaskCompletionSource<HostDisplayStateBody>(TaskCreationOptions.RunContinuationsAsynchronously);
        System.Threading.Interlocked.Exchange(ref _pendingHostDisplaySeq, seq);
        System.Threading.Interlocked.Exchange(ref _pendingHostDisplay, tcs)?.TrySetCanceled();

        // The record `with` expression sends a copy of the request carrying this call's seq; the
        // caller's instance is left as it was.
        await SendSafeAsync("HOST_DISPLAY_REQUEST", request with { Seq = seq }, ct).ConfigureAwait(false);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        limit.CancelAfter(timeout);
        using var reg = limit.Token.Register(() => tcs.TrySetCanceled());
        try { return await tcs.Task.ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
        finally { Interlocked.CompareExchange(ref _pendingHostDisplay, null, tcs); }
    }

    /// <summary>
    /// Same seq-matched round trip for DISPLAY_ARRANGE_REQUEST, with its own counter and pending
    /// slot.
    /// </summary>
    public async Task<DisplayArrangeStateBody?> DisplayArrangeAsync(
        DisplayArrangeRequestBody request, TimeSpan timeout, CancellationToken ct = default)
    {
        var seq = System.Threading.Interlocked.Increment(ref _arrangeSeq);
        var tcs = new TaskCompletionSource<DisplayArrangeStateBody>(TaskCreationOptions.RunContinuationsAsynchronously);
        System.Threading.Interlocked.Exchange(ref _pendingArrangeSeq, seq);
        System.Threading.Interlocked.Exchange(ref _pendingArrange, tcs)?.TrySetCanceled();

        await SendSafeAsync("DISPLAY_ARRANGE_REQUEST", request with { Seq = seq }, ct).ConfigureAwait(false);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        limit.CancelAfter(timeout);
        using var reg = limit.Token.Register(() => tcs.TrySetCanceled());
        try { return await tcs.Task.ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
        finally { Interlocked.CompareExchange(ref _pendingArrange, null, tcs); }
    }

    private void OnDisplayArrangeState(DisplayArrangeStateBody state)
    {
        _log.LogInformation(
            "coordinator: <- DISPLAY_ARRANGE_STATE session={Session} seq={Seq} ok={Ok} detail={Detail} changed={Changed}",
            SessionId, state.Seq, state.Ok, state.Detail ?? "-", state.Changed);
        // Only the newest request's seq completes a waiter; there is no unsolicited path for
        // arrange states.
        if (state.Seq == System.Threading.Interlocked.Read(ref _pendingArrangeSeq))
        {
            Volatile.Read(ref _pendingArrange)?.TrySetResult(state);
        }
    }

    public Task SendHostDisplayRestoreAsync(string reason, CancellationToken ct = default)
        => SendSafeAsync("HOST_DISPLAY_RESTORE", new HostDisplayRestoreBody(reason), ct);

    /// <summary>
    /// Seq 0 goes to HostDisplayStateReceived; a nonzero seq goes only to the pending request whose
    /// seq matches.
    /// </summary>
    private void OnHostDisplayState(HostDisplayStateBody state)
    {
        _log.LogInformation(
            "coordinator: <- HOST_DISPLAY_STATE session={Session} seq={Seq} ok={Ok} mode={Mode} {W}x{H} changed={Changed}",
            SessionId, state.Seq, state.Ok, state.Mode, state.Width, state.Height, state.Changed);
        if (state.Seq == 0)
        {
            // Unsolicited: a change the worker made on its own.
            try { HostDisplayStateReceived?.Invoke(state); } catch { }
            return;
        }
        if (state.Seq == System.Threading.Interlocked.Read(ref _pendingHostDisplaySeq))
        {
            Volatile.Read(ref _pendingHostDisplay)?.TrySetResult(state);
        }
    }

    /// <summary>
    /// Builds an envelope tagged with SessionId and writes it. Every exception, cancellation
    /// included, is logged at debug and not rethrown, so callers never see a send failure.
    /// </summary>
    private async Task SendSafeAsync<T>(string type, T body, CancellationToken ct)
    {
        try
        {
            await _writer.WriteAsync(IpcEnvelopeFactory.Build(type, body, SessionId), ct: ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "coordinator: send {Type} failed session={Session}", type, SessionId);
        }
    }

    /// <summary>
    /// Runs on the read loop for every FRAME. It drops empty payloads, sends slot 2 to its own
    /// path, drops frames while capture is off, and applies backpressure before queuing the frame
    /// with the current generation.
    /// </summary>
    private void HandleFrame(FrameBody body, byte[] payload)
    {
        // An empty payload is discarded without counting it as dropped.
        if (payload.Length == 0) return;
        // The second channel forks off here, not in the forwarder: the
        // primary's frame channel, backlog accounting and keyframe
        // throttle must only ever see primary frames.
        if (body.Slot == 2)
        {
            HandleSecondFrame(body, payload);
            return;
        }
        // Frames arriving while capture is not running belong to no live
        // session.
        if (!_capturing)
        {
            Interlocked.Increment(ref _framesDropped);
            return;
        }

        // Capture the generation before deciding: the forwarder drops frames
        // whose generation has gone stale in the meantime.
        var generation = Volatile.Read(ref _captureGeneration);
        // Backlog is the number of queued frames not yet taken by the forwarder;
        // FrameBackpressure.Decide weighs it with whether this frame is a keyframe.
        var backlog = Volatile.Read(ref _frameBacklog);
        // On DropAndRequestKeyframe the frame is counted as dropped and a throttled primary
        // keyframe request goes out, so the decoder can resync from the next keyframe.
        var decision = FrameBackpressure.Decide(backlog, body.IsKeyFrame);
        if (decision == FrameBackpressure.Action.DropAndRequestKeyframe)
        {
            Interlocked.Increment(ref _framesDropped);
            RequestKeyframeThrottled();
            return;
        }

        // The backlog is raised before the write so the forwarder, which lowers it on read, can
        // never take the count below zero. An unbounded channel's TryWrite fails only after the
        // writer is completed by Dispose, and then the increment is undone.
        Interlocked.Increment(ref _frameBacklog);
        if (!_frameChannel.Writer.TryWrite((body, payload, generation)))
            Interlocked.Decrement(ref _frameBacklog);
    }

    /// <summary>
    /// Single reader of the primary channel. For each frame it lowers the backlog, drops it if its
    /// generation or the capture flag has changed, and otherwise raises FrameReceived, updates the
    /// counters and may dump the keyframe.
    /// </summary>
    private async Task FrameForwarderAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var (body, payload, generation) in _frameChannel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // Lowered before the stale check so dropped frames also leave the backlog;
                // otherwise the backlog would stay high and keep triggering backpressure.
                Interlocked.Decrement(ref _frameBacklog);
                // Example: a frame queued with generation 4, then StopSessionAsync raises the
                // generation to 5; the frame is counted as dropped here instead of going to a
                // subscriber.
                if (generation != Volatile.Read(ref _captureGeneration) || !_capturing)
                {
                    // The session this frame belonged to is gone — a start or
                    // stop landed in the forwarding window. The next keyframe
                    // re-establishes the stream.
                    Interlocked.Increment(ref _framesDropped);
                    continue;
                }
                // A throwing subscriber is logged and skipped, and the loop keeps draining. The
                // counters and the dump are skipped for that frame because they follow the invoke.
                try
                {
                    FrameReceived?.Invoke(body, payload);
                    Interlocked.Increment(ref _framesForwarded);
                    Interlocked.Add(ref _bytesForwarded, payload.Length);
                    MaybeDumpKeyframe(body, payload);
                }
                catch (Exception ex)
                {
                    _log.LogDebug(ex, "coordinator: frame forward threw session={Session}", SessionId);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "coordinator: frame forwarder ended session={Session}", SessionId);
        }
    }

    /// <summary>
    /// Slot-2 counterpart of HandleFrame. It shares the capture flag and generation with the
    /// primary but uses its own backlog, keyframe throttle and channel. Frames dropped here are not
    /// added to FramesDropped.
    /// </summary>
    private void HandleSecondFrame(FrameBody body, byte[] payload)
    {
        if (!_capturing) return;
        var generation = Volatile.Read(ref _captureGeneration);
        if (FrameBackpressure.Decide(
                Volatile.Read(ref _secondFrameBacklog),
                body.IsKeyFrame) == FrameBackpressure.Action.DropAndRequestKeyframe)
        {
            // The compositor missed a delta: ride the SECOND channel's
            // throttle and refresh THIS channel, not the primary.
            var now = Environment.TickCount64;
            var last = Interlocked.Read(ref _lastSecondKeyframeReqTicks);
            // Throttle of 2000 ms on Environment.TickCount64. Example: last request at 10000 ms; a
            // drop at 11500 sends nothing (1500 < 2000), a drop at 12000 sends a slot-2 keyframe
            // request and records 12000.
            if (last == 0 || now - last >= 2000)
            {
                Interlocked.Exchange(ref _lastSecondKeyframeReqTicks, now);
                _ = SendForceKeyframeAsync(2);
            }
            return;
        }
        // Same raise-before-write order as the primary path, so the slot-2 backlog never goes
        // negative.
        Interlocked.Increment(ref _secondFrameBacklog);
        if (!_secondFrameChannel.Writer.TryWrite((body, payload, generation)))
            Interlocked.Decrement(ref _secondFrameBacklog);
    }

    /// <summary>
    /// Single reader of the slot-2 channel. Stale frames are skipped silently; frames are not
    /// counted and are never dumped.
    /// </summary>
    private async Task SecondFrameForwarderAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var (body, payload, generation) in _secondFrameChannel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                Interlocked.Decrement(ref _secondFrameBacklog);
                // Stale or post-stop frames are dropped without touching any counter.
                if (generation != Volatile.Read(ref _captureGeneration) || !_capturing)
                    continue;
                try { SecondFrameReceived?.Invoke(body, payload); }
                catch (Exception ex) { _log.LogDebug(ex, "coordinator: second frame forward threw session={Session}", SessionId); }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "coordinator: second frame forwarder ended session={Session}", SessionId);
        }
    }

    /// <summary>
    /// Limits primary keyframe requests to one per 2000 ms; 0 in _lastKeyframeReqTicks means no
    /// request yet, so the first one goes out at once. HandleFrame, its only caller, runs on the
    /// single read loop.
    /// </summary>
    private void RequestKeyframeThrottled()
    {
        var now = Environment.TickCount64;
        var last = Interlocked.Read(ref _lastKeyframeReqTicks);
        if (last != 0 && now - last < 2000) return;
        Interlocked.Exchange(ref _lastKeyframeReqTicks, now);
        _ = SendForceKeyframeAsync();
    }

    private void MaybeDumpKeyframe(FrameBody body, byte[] payload)
    {
        // Needs a non-empty dump path and a keyframe, and fires only once per controller.
        if (_keyframeDumped || string.IsNullOrEmpty(_frameDumpPath) || !body.IsKeyFrame) return;
        // The flag is set before writing, so a failed write is not retried on a later keyframe.
        _keyframeDumped = true;
        try
        {
            File.WriteAllBytes(_frameDumpPath, payload);
            _log.LogInformation(
                "coordinator: service-side keyframe #{Id} ({Bytes}B {W}x{H} {Codec}) dumped -> {Path}",
                body.FrameId, payload.Length, body.Width, body.Height, body.Codec, _frameDumpPath);
        }
        catch (Exception ex) { _log.LogWarning(ex, "coordinator: keyframe dump failed"); }
    }

    /// <summary>
    /// Begins a new capture session and waits up to 5 seconds for CAPTURE_STARTED. Returns the
    /// backend name from that message, or null if the send fails, the wait times out, or the start
    /// is superseded or cancelled.
    /// </summary>
    public async Task<string?> StartSessionAsync(AgentSessionStart start, CancellationToken ct = default)
    {
        var targetFps = start.TargetFps;
        var maxDimension = start.MaxDimension;
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Raising the generation first turns every frame still queued from an earlier session
        // stale, and clearing _capturing drops new frames until the worker confirms the start.
        System.Threading.Interlocked.Increment(ref _captureGeneration);
        _capturing = false;
        _captureStartPending = true;
        // A start already waiting is cancelled and falls into its own cancellation path, where the
        // CompareExchange check lets it return null without undoing this newer start.
        Interlocked.Exchange(ref _captureStartedTcs, tcs)?.TrySetCanceled();
        try
        {
            await _writer.WriteAsync(IpcEnvelopeFactory.Build("START_SESSION",
                new StartSessionBody(Posture, targetFps, maxDimension, start.PreferredOutput,
                    start.MaxBitrateKbps, start.MinBitrateKbps),
                SessionId), ct: ct).ConfigureAwait(false);
            _log.LogInformation("coordinator: -> START_SESSION session={Session} posture={Posture} fps={Fps} maxDim={Max} display={Display}",
                SessionId, Posture, targetFps, maxDimension, start.PreferredOutput ?? "(default)");
        }
        catch (Exception ex)
        {
            // Roll back only if this call still owns the waiter. If StopSessionAsync or a newer
            // start has taken it, their state stands and this call only returns null.
            if (Interlocked.CompareExchange(ref _captureStartedTcs, null, tcs) != tcs) return null;
            _captureStartPending = false;
            _capturing = false;
            System.Threading.Interlocked.Increment(ref _captureGeneration);
            _log.LogWarning(ex, "coordinator: START_SESSION send failed session={Session}", SessionId);
            return null;
        }

        // Caller cancellation, controller shutdown, the 5-second limit, or the read loop ending
        // (its finally cancels the waiter) all end the wait through the catch below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        using var reg = timeout.Token.Register(() => tcs.TrySetCanceled());
        try
        {
            return await tcs.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Same ownership check as after a failed send: a superseded start returns null without
            // clearing the flags of the start or stop that replaced it.
            if (Interlocked.CompareExchange(ref _captureStartedTcs, null, tcs) != tcs) return null;
            _captureStartPending = false;
            _capturing = false;
            // The extra generation bump makes any frames queued during the failed attempt stale.
            System.Threading.Interlocked.Increment(ref _captureGeneration);
            _log.LogWarning("coordinator: START_SESSION timed out (no CAPTURE_STARTED) session={Session}", SessionId);
            return null;
        }
    }

    /// <summary>
    /// Marks capture off and cancels any waiting start before sending STOP_SESSION, so frames and a
    /// late CAPTURE_STARTED from the old session are ignored even if the send fails.
    /// </summary>
    public async Task StopSessionAsync(string reason, CancellationToken ct = default)
    {
        System.Threading.Interlocked.Increment(ref _captureGeneration);
        _capturing = false;
        _captureStartPending = false;
        // The waiting StartSessionAsync sees its source gone from the slot, so it returns null
        // without rolling anything back.
        _captureStartedTcs?.TrySetCanceled();
        _captureStartedTcs = null;
        try
        {
            await _writer.WriteAsync(IpcEnvelopeFactory.Build("STOP_SESSION",
                new StopSessionBody(reason), SessionId), ct: ct).ConfigureAwait(false);
            _log.LogInformation("coordinator: -> STOP_SESSION session={Session} reason={Reason}", SessionId, reason);
        }
        catch (Exception ex)
        {
            // A failed stop send is logged at debug only; local state is already stopped.
            _log.LogDebug(ex, "coordinator: STOP_SESSION send failed (agent likely gone) session={Session}", SessionId);
        }
    }

    /// <summary>
    /// Sends STREAM_SETTINGS with both bitrate limits null; send errors are logged and not
    /// rethrown.
    /// </summary>
    public async Task UpdateStreamSettingsAsync(int fps, int maxDimension, CancellationToken ct = default)
    {
        try
        {
            await _writer.WriteAsync(IpcEnvelopeFactory.Build("STREAM_SETTINGS",
                new StreamSettingsBody(fps, maxDimension, null, null), SessionId), ct: ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "coordinator: STREAM_SETTINGS send failed session={Session}", SessionId);
        }
    }

    /// <summary>
    /// Sends a HEARTBEAT every 2 seconds until cancelled. The first send comes after the first
    /// delay, not at once.
    /// </summary>
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            // Example: the first heartbeat goes out 2 seconds after Start with seq 1, the next at
            // about 4 seconds with seq 2.
            var seq = Interlocked.Increment(ref _heartbeatSeq);
            try
            {
                await _writer.WriteAsync(IpcEnvelopeFactory.Build("HEARTBEAT", new HeartbeatBody(seq), SessionId),
                    ct: ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _log.LogDebug(ex, "coordinator: heartbeat send failed session={Session}", SessionId);
                // A send failure while not cancelled ends the heartbeat loop for good; this does
                // not end the read loop or raise Disconnected.
                break;
            }
        }
    }

    /// <summary>
    /// Reads envelopes one at a time and sends each by type to state fields, events or pending
    /// requests. Subscriber calls are wrapped so a throwing handler cannot reach the outer catch.
    /// Any way out of the loop ends with capture off, the pending start cancelled and Disconnected
    /// raised once.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The payload is the binary part that goes with the envelope; only FRAME and
                // AUDIO_FRAME use it here.
                var (env, payload) = await _reader.ReadAsync(ct).ConfigureAwait(false);
                switch (env.Type)
                {
                    case "HELLO":
                        var hello = IpcEnvelopeFactory.BodyAs<HelloBody>(env);
                        AgentPid = hello.Pid;
                        Backend = hello.Backend;
                        _log.LogInformation("coordinator: <- HELLO session={Session} posture={Posture} backend={Backend} pid={Pid}",
                            hello.SessionId, hello.Posture, hello.Backend, hello.Pid);
                        break;
                    case "HEARTBEAT_ACK":
                        var ack = IpcEnvelopeFactory.BodyAs<HeartbeatAckBody>(env);
                        Interlocked.Exchange(ref _lastAckTicks, Environment.TickCount64);
                        // LockStateChanged is raised only when the acked value differs from the
                        // stored one, so repeated acks with the same state are silent.
                        if (ack.Locked != _locked)
                        {
                            _locked = ack.Locked;
                            RaiseLock(ack.Locked);
                        }
                        _log.LogTrace("coordinator: <- HEARTBEAT_ACK session={Session} seq={Seq} locked={Locked}",
                            ack.SessionId, ack.Seq, ack.Locked);
                        break;
                    case "CAPTURE_STARTED":
                        var started = IpcEnvelopeFactory.BodyAs<CaptureStartedBody>(env);
                        Backend = started.Backend;
                        // Capability fields are updated even when the CAPTURE_STARTED turns out to
                        // be stale below.
                        ClipboardAvailable = started.ClipboardAvailable ?? true;
                        WorkerFeatures = started.Features ?? Array.Empty<string>();
                        // No start is pending, either because none was requested or because it was
                        // stopped, timed out or failed, so this does not turn capture on.
                        if (!_captureStartPending)
                        {
                            _log.LogDebug(
                                "coordinator: ignoring stale CAPTURE_STARTED session={Session} backend={Backend} posture={Posture}",
                                SessionId, started.Backend, started.Posture);
                            break;
                        }
                        // Clearing the pending flag first means a duplicate CAPTURE_STARTED for
                        // the same start is treated as stale.
                        _captureStartPending = false;
                        _capturing = true;
                        // Completes the waiting StartSessionAsync with the backend name; the slot
                        // is then emptied so later cancellations have nothing to cancel.
                        _captureStartedTcs?.TrySetResult(started.Backend);
                        _captureStartedTcs = null;
                        _log.LogInformation("coordinator: <- CAPTURE_STARTED session={Session} backend={Backend} posture={Posture}",
                            SessionId, started.Backend, started.Posture);
                        try { CaptureStarted?.Invoke(started.Backend); } catch { }
                        break;
                    case "SESSION_LOCKED":
                        // Unlike HEARTBEAT_ACK, these raise LockStateChanged even when the state
                        // is already the same, so subscribers may see the same value twice.
                        _locked = true;
                        RaiseLock(true);
                        _log.LogInformation("coordinator: <- SESSION_LOCKED session={Session}", SessionId);
                        break;
                    case "SESSION_UNLOCKED":
                        _locked = false;
                        RaiseLock(false);
                        _log.LogInformation("coordinator: <- SESSION_UNLOCKED session={Session}", SessionId);
                        break;
                    case "SESSION_LOGOFF":
                        _log.LogInformation("coordinator: <- SESSION_LOGOFF session={Session}", SessionId);
                        break;
                    case "FRAME":
                        // Deserializes the frame header and passes it with its payload to
                        // HandleFrame, which decides whether to queue or drop it.
                        HandleFrame(IpcEnvelopeFactory.BodyAs<FrameBody>(env), payload);
                        break;
                    // Forwarded even while the worker's capture backend is still
                    // coming up: audio does not depend on the video path and
                    // must not be held back by it.
                    case "AUDIO_FRAME":
                        // Null or empty audio payloads are skipped without an event.
                        if (payload == null || payload.Length == 0) break;
                        try { AudioFrameReceived?.Invoke(payload); } catch { }
                        break;
                    case "AUDIO_STARTED":
                        _log.LogInformation("coordinator: <- AUDIO_STARTED session={Session}", SessionId);
                        break;
                    case "AUDIO_STOPPED":
                        _log.LogInformation("coordinator: <- AUDIO_STOPPED session={Session}", SessionId);
                        break;
                    case "AUDIO_CAPTURE_FAILED":
                        // Non-fatal: the video feed is unaffected — only sound
                        // stops here.
                        var audioFail = IpcEnvelopeFactory.BodyAs<AudioCaptureFailedBody>(env);
                        _log.LogInformation("coordinator: <- AUDIO_CAPTURE_FAILED session={Session} reason={Reason} (video-only)",
                            SessionId, audioFail.Reason);
                        try { AudioCaptureFailed?.Invoke(audioFail.Reason); } catch { }
                        break;
                    case "AUDIO_SOURCE":
                        // Which source the audible stream came from, and the
                        // microphone fallback reason when the microphone gave
                        // no audio — absent in every other case.
                        var audioSource = IpcEnvelopeFactory.BodyAs<AudioSourceBody>(env);
                        // Values this service does not know: log and move on,
                        // so a newer worker cannot make an old service
                        // disconnect.
                        if (!AudioSourceValues.IsKnown(audioSource.Source, audioSource.MicrophoneFallback))
                        {
                            _log.LogWarning(
                                "coordinator: <- AUDIO_SOURCE session={Session} with values this service does not know; dropped",
                                SessionId);
                            break;
                        }
                        // A non-null fallback reason means the microphone gave no audio and system
                        // sound was used, which is logged as a warning.
                        if (audioSource.MicrophoneFallback is { } fallback)
                        {
                            _log.LogWarning(
                                "coordinator: <- AUDIO_SOURCE session={Session} source={Source}: the microphone gave no audio ({Reason}), system sound instead",
                                SessionId, audioSource.Source, fallback);
                        }
                        else
                        {
                            _log.LogInformation("coordinator: <- AUDIO_SOURCE session={Session} source={Source}",
                                SessionId, audioSource.Source);
                        }
                        try { AudioSourceReported?.Invoke(audioSource.Source, audioSource.MicrophoneFallback); } catch { }
                        break;
                    case "CAPTURE_STALL":
                        var stall = IpcEnvelopeFactory.BodyAs<CaptureStallBody>(env);
                        _log.LogWarning(
                            "coordinator: <- CAPTURE_STALL session={Session} backend={Backend} sinceLastFrame={Secs}s frames={Frames}",
                            SessionId, stall.Backend, stall.SecondsSinceLastFrame, stall.TotalFramesCaptured);
                        // The seconds value is narrowed with a cast to int for the event.
                        try { CaptureStallRaised?.Invoke((int)stall.SecondsSinceLastFrame); } catch { }
                        break;
                    case "CAPTURE_BACKEND_CHANGED":
                        var ev = IpcEnvelopeFactory.BodyAs<CaptureBackendChangedBody>(env);
                        // The new backend replaces whatever HELLO or CAPTURE_STARTED recorded.
                        Backend = ev.Backend;
                        _log.LogInformation("coordinator: <- CAPTURE_BACKEND_CHANGED session={Session} backend={Backend}",
                            SessionId, ev.Backend);
                        try { CaptureBackendChangedRaised?.Invoke(ev.Backend); } catch { }
                        break;
                    case "CLIPBOARD_UPDATE":
                        var cb = IpcEnvelopeFactory.BodyAs<ClipboardUpdateBody>(env);
                        try { ClipboardUpdated?.Invoke(cb.Text); } catch { }
                        break;
                    case "DISPLAY_INVENTORY":
                        var inv = IpcEnvelopeFactory.BodyAs<DisplayInventoryBody>(env);
                        try { DisplayInventoryReceived?.Invoke(inv); } catch { }
                        break;
                    case "CURSOR_UPDATE":
                        var cu = IpcEnvelopeFactory.BodyAs<CursorUpdateBody>(env);
                        try { CursorUpdateReceived?.Invoke(cu); } catch { }
                        break;
                    case "MOVE_ACTIVE_WINDOW_RESULT":
                        var moveResult = IpcEnvelopeFactory.BodyAs<MoveActiveWindowResultBody>(env);
                        _log.LogInformation("coordinator: <- MOVE_ACTIVE_WINDOW_RESULT session={Session} ok={Ok}", SessionId, moveResult.Ok);
                        // With no move request waiting the result is only logged; TrySetResult on
                        // an already-cancelled waiter does nothing.
                        Volatile.Read(ref _pendingMove)?.TrySetResult(moveResult);
                        break;
                    case "HOST_DISPLAY_STATE":
                        OnHostDisplayState(IpcEnvelopeFactory.BodyAs<HostDisplayStateBody>(env));
                        break;
                    case "DISPLAY_ARRANGE_STATE":
                        OnDisplayArrangeState(IpcEnvelopeFactory.BodyAs<DisplayArrangeStateBody>(env));
                        break;
                    case "SECOND_CAPTURE_STATE":
                        OnSecondCaptureState(IpcEnvelopeFactory.BodyAs<SecondCaptureStateBody>(env));
                        break;
                    case "VIRTUAL_DISPLAY_STATE":
                        OnVirtualDisplayState(IpcEnvelopeFactory.BodyAs<VirtualDisplayStateBody>(env));
                        break;
                    case "INPUT_RESULT":
                        var inputResult = IpcEnvelopeFactory.BodyAs<InputResultBody>(env);
                        _log.LogDebug("coordinator: <- INPUT_RESULT session={Session} type={Type} ok={Ok} backend={Backend} error={Error}",
                            SessionId, inputResult.EventType, inputResult.Ok, inputResult.Backend, inputResult.Error);
                        // A denied injection is worth telling the user about —
                        // every other failure reason is operational noise.
                        if (!inputResult.Ok && inputResult.Error == "inject_denied")
                            try { InputRefused?.Invoke(); } catch { }
                        break;
                    default:
                        // Unknown message types are logged at debug and skipped, so the loop keeps
                        // running.
                        _log.LogDebug("coordinator: <- {Type} session={Session}", env.Type, env.SessionId);
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (EndOfStreamException)
        {
            // End of stream means the worker closed its side; this is logged and leads to the same
            // cleanup as any other exit.
            _log.LogInformation("coordinator: agent closed the socket session={Session}", SessionId);
        }
        catch (ProtocolViolationException ex)
        {
            // A protocol violation ends the session; only the message text is logged, not the
            // stack.
            _log.LogWarning("coordinator: protocol_violation session={Session} — {Msg}", SessionId, ex.Message);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "coordinator: read loop error session={Session}", SessionId);
        }
        finally
        {
            // Runs on every exit path: frames stop flowing, a waiting StartSessionAsync returns
            // null, and subscribers learn the session is gone.
            _capturing = false;
            _captureStartedTcs?.TrySetCanceled();
            RaiseDisconnected();
        }
    }

    private void RaiseDisconnected()
    {
        // The exchange lets only the first caller through, so Disconnected fires at most once per
        // controller.
        if (Interlocked.Exchange(ref _disconnectedRaised, 1) != 0) return;
        try { Disconnected?.Invoke(SessionId); } catch { }
    }

    /// <summary>
    /// Swallows subscriber exceptions so a throwing handler cannot break the read loop.
    /// </summary>
    private void RaiseLock(bool locked)
    {
        try { LockStateChanged?.Invoke(locked); } catch { }
    }

    /// <summary>
    /// Completes both channels so the forwarders finish their ReadAllAsync loops, cancels the
    /// shared token to stop the read and heartbeat loops, then disposes the writer, transport and
    /// token source. Each step is wrapped so one failure does not skip the rest.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _frameChannel.Writer.TryComplete(); } catch { }
        try { _secondFrameChannel.Writer.TryComplete(); } catch { }
        // Cancellation comes before the writer and transport are disposed, so the loops see
        // cancellation rather than a disposed object; the read loop's finally then raises
        // Disconnected if it has not yet been raised.
        try { _cts.Cancel(); } catch { }
        try { _writer.Dispose(); } catch { }
        try { _transport.Dispose(); } catch { }
        try { _cts.Dispose(); } catch { }
    }
}
