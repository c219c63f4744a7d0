/*
 * Runs the viewer side of a remote session. It creates a relay session, either unattended by host
 * device id or support by join code, then builds a WebRTC peer connection with receive-only video
 * and audio. Offer, answer and ICE candidates travel over a WebSocket signaling channel, which a
 * background read loop consumes. Every session transition goes through SessionLifecycle.Step under
 * _lifeSync. The effects that step returns (telemetry, pill text, failure cards, teardown,
 * rebuild, keyframe and codec requests) are applied afterwards by LifeApplyAsync, and the
 * UI-facing SessionState is mirrored from the lifecycle phase. Connect, join and rebuild queue on
 * _connectEntryLock, and each tears down the previous peer before building a new one. Data
 * channels announced by the host carry input, coalesced mouse moves and file chunks, and "system"
 * events on the input channel feed the display, clipboard, cursor and host-info handlers that
 * raise the public events.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using System.Net.Http;
using ScryLinuxHost.Services;
using Scry.Shared.FileTransfer;

namespace Scry.Client;

/// <summary>
/// The internal members ending in ForTest are seams. Tests use them to prime the lifecycle, inject
/// signaling frames and capture outgoing input without a live host or relay.
/// </summary>
public sealed class ClientSessionController
{
    /// <summary>
    /// Raised only from SetState, and only when the value actually changes. While a takeover is
    /// latched, only the Disconnected value can reach it.
    /// </summary>
    public event Action<SessionState>? StateChanged;
    /// <summary>
    /// Carries a BGRA pixel buffer, its width and its height from PublishDecodedFrame. It is
    /// invoked directly on the thread that delivered the frame, with no marshalling to a UI thread.
    /// </summary>
    public event Action<byte[], int, int>? VideoFrameReceived;
    /// <summary>
    /// The list holds only entries that had an integer id and a string name. The second argument is
    /// null when the inventory message has no numeric activeDisplayID.
    /// </summary>
    public event Action<IReadOnlyList<RemoteDisplay>, int?>? DisplayInventoryChanged;
    /// <summary>
    /// Carries a one-line human summary built by ApplyStreamSettingsAck: applied or not applied,
    /// followed by any notes the host attached.
    /// </summary>
    public event Action<string>? StreamSettingsStatusChanged;
    /// <summary>
    /// Raised with true when the input channel opens. It is raised with false at the start of each
    /// connect or join attempt, when the input channel closes, and during teardown if input was
    /// ready.
    /// </summary>
    public event Action<bool>? InputReadyChanged;
    /// <summary>
    /// Fires once when the first video frame is decoded for the current session.
    /// Used by the UI layer to drive connected animations.
    /// </summary>
    public event Action? FirstFrameReceived;
    /// <summary>
    /// Fires when remote clipboard text is received and ready to be
    /// applied to the local OS via the platform's clipboard service.
    /// </summary>
    public event Action<string>? RemoteClipboardTextReceived;
    /// <summary>
    /// Fires once per session when it ends unexpectedly, so the UI can offer the diagnostic upload prompt.
    /// </summary>
    public event Action<string>? UnexpectedSessionDeath;

    /// <summary>
    /// The overlay pill's text changed mid-session. Null = hide the pill.
    /// </summary>
    public event Action<string?>? RecoveryPillTextChanged;

    /// <summary>
    /// Fires when the host's secure-desktop (UAC / lock screen) state changes — the viewer reads
    /// this to show the banner and to reveal the Send SAS button.
    /// </summary>
    public event Action<bool, string?>? SecureDesktopStateChanged;

    /// <summary>
    /// A remote audio frame decoded: the host is actually sending sound.
    /// Fires once per session, on the first frame.
    /// </summary>
    public event Action? RemoteAudioActive;

    private const string H264ProfileLevelId = "42E033";

    /// <summary>
    /// Guards _audioSink and _audioSinkFailed. Audio frames that arrive together then create at
    /// most one playback sink, and teardown cannot race the creation of one.
    /// </summary>
    private readonly object _audioOutSync = new();

    /// <summary>
    /// Diagnostics for the connection-info panel: the codec the live stream negotiated. "unknown" until the
    /// negotiation resolves it.
    /// </summary>
    private string _negotiatedVideoCodec = "unknown";

    /// <summary>
    /// Asked for a bearer token when the caller supplies none, after a 401 during session create,
    /// for every support join and for every rebuild. A null or empty result is treated as signed
    /// out (CreateFailure.NoToken).
    /// </summary>
    private readonly Func<Task<string?>> _tokenProvider;
    /// <summary>
    /// Consulted only when the host sends client_info_request. When it is absent or returns nulls,
    /// the response carries empty strings.
    /// </summary>
    private readonly Func<(string? Email, string? DeviceId)>? _clientIdentityProvider;
    private readonly AnalyticsService? _analytics;
    /// <summary>
    /// Stored without trailing slashes, so relay paths and the signaling URL can be appended with a
    /// single separator.
    /// </summary>
    private readonly string _relayBaseUrl;

    private RTCPeerConnection? _pc;
    /// <summary>
    /// Per-session tally of locally gathered ICE candidates by type. The counts are zeroed when a
    /// peer is built, incremented in onicecandidate, and written to the diagnostic log at
    /// connected, failed and disconnected, and on lost or timeout failures.
    /// </summary>
    private int _iceHostCandidates;
    private int _iceSrflxCandidates;
    private int _iceRelayCandidates;
    private int _icePrflxCandidates;

    /// <summary>
    /// Created together with the receive-only Opus track, and used only to decode incoming audio
    /// frames. It is cleared by TeardownAudioPlayback, after which audio frames are ignored until
    /// the next peer adds a track.
    /// </summary>
    private AudioEncoder? _clientAudioEncoder;
    private AudioPlaybackSink? _audioSink;
    /// <summary>
    /// Latched true when the platform sink cannot be created, so later frames skip further creation
    /// attempts. It resets only in TeardownAudioPlayback.
    /// </summary>
    private bool _audioSinkFailed;
    /// <summary>
    /// Volatile because the UI sets it through SetRemoteAudioMuted while the audio callback reads
    /// it on every frame.
    /// </summary>
    private volatile bool _remoteAudioMuted;
    /// <summary>
    /// Both counters change through Interlocked. The transition to 1 is what triggers the one-time
    /// "first frame" and "decode failed" log entries.
    /// </summary>
    private long _audioFramesReceived;
    private long _audioDecodeFailures;

    /// <summary>
    /// The three channels are assigned in ondatachannel by label when the remote peer announces
    /// them, and nulled in DisconnectCoreAsync. Callers read the field once into a local and check
    /// readyState before sending.
    /// </summary>
    private RTCDataChannel? _inputChannel;
    private RTCDataChannel? _moveChannel;
    private RTCDataChannel? _fileChannel;
    private VideoDecoder? _decoder;
    private ClientWebSocket? _signalWs;
    /// <summary>
    /// _signalCts stops the read loop when cancelled in LifeSendByeAndCloseAsync. Its token is
    /// separate from _connectCts, so the setup timeout does not cut off an established signaling
    /// socket.
    /// </summary>
    private CancellationTokenSource? _signalCts;
    private Task? _signalLoop;
    /// <summary>
    /// Created with ConnectTimeout for each connect, join or rebuild. It is cancelled by the next
    /// attempt, by CancelConnectAttempt and by teardown, and its cancellation surfaces as a
    /// timeout-shaped failure.
    /// </summary>
    private CancellationTokenSource? _connectCts;
    /// <summary>
    /// Incremented once per attempt and stamped into each SignalGeneration. The ignore message for
    /// stale signaling frames reports it.
    /// </summary>
    private int _connectAttemptId;
    private string? _activeSessionId;
    private string? _targetDeviceId;
    private bool _isSupportSession;
    private string? _activeSupportCode;
    /// <summary>
    /// Set on the first ICE connected event of a peer (the ??= keeps the earliest time) and cleared
    /// in teardown. ElapsedSeconds reads it.
    /// </summary>
    private DateTime? _startedAt;
    private bool _firstFrameSeen;
    private long _decodedVideoFrames;
    private bool _inputReady;
    /// <summary>
    /// One-shot latch for UnexpectedSessionDeath. It is cleared at the start of each connect or
    /// join by ResetVideoSessionCounters.
    /// </summary>
    private bool _diagnosticAutoUploadFired;
    /// <summary>
    /// The last text sent to the host and the last text applied from it. SendLocalClipboardText
    /// compares against both, so a value that just crossed in either direction is not sent back;
    /// both are cleared at teardown.
    /// </summary>
    private string? _lastSentClipboardText;
    private string? _lastAppliedRemoteClipboardText;

    /// <summary>
    /// Upper bound of _pendingInputBuffer. Once 64 events are queued, each new one evicts the
    /// oldest, so the 65th event removes the 1st and the newest inputs survive.
    /// </summary>
    private const int PendingInputCap = 64;
    /// <summary>
    /// Holds only the latest mouse move, guarded by _sync. Each new move overwrites the previous
    /// one, so a burst of moves between drain ticks collapses into one send.
    /// </summary>
    private PendingInput? _pendingCoalescedMove;
    private Task? _moveDrainTask;
    private CancellationTokenSource? _moveDrainCts;
    /// <summary>
    /// Delay between drain passes of ArmMoveDrain's loop. At 8 ms, at most about 125 coalesced
    /// moves per second leave this client.
    /// </summary>
    private const int MoveCoalesceIntervalMs = 8;

    private SessionState _state;
    private string? _lastError;
    private bool _planeModeEnabled;
    /// <summary>
    /// Identifies the signaling socket whose frames and close events still count. It is replaced
    /// when a new socket connects and set to null in teardown; anything carrying another generation
    /// is ignored.
    /// </summary>
    private SignalGeneration? _currentSignalGeneration;
    /// <summary>
    /// Incremented each time LifeApplyAsync runs a Rebuild effect, counting automatic recoveries
    /// for the controller's lifetime.
    /// </summary>
    internal int AutomaticReconnectAttempts;
    /// <summary>
    /// When set, DisconnectCoreAsync awaits this task before touching any state, which lets tests
    /// hold teardown at a chosen moment.
    /// </summary>
    internal Task? TeardownGateForTest;

    /// <summary>
    /// When set, EstablishPeerAndSignalingAsync reads Plane Mode from this provider at each setup
    /// instead of using the last value passed to SetPlaneModeEnabled.
    /// </summary>
    private Func<bool>? _planeModeProvider;
    /// <summary>
    /// The relay tunnel of the current Plane Mode session. It is swapped only through
    /// AdoptPlaneModeTunnel, which disposes the previous instance, and read with Volatile.Read by
    /// the test accessor.
    /// </summary>
    private IRelayTunnel? _planeModeTunnel;
    /// <summary>
    /// The normalized connect-time platform hint. HostPlatform falls back to it until host_info
    /// reports mac, windows or linux.
    /// </summary>
    private string? _hostPlatformHint;

    /// <summary>
    /// Wired in the constructor to the input and file channels. The service sends control events
    /// through the former and binary chunks through the latter.
    /// </summary>
    public FileTransferService FileTransfer { get; } = new();

    /// <summary>
    /// Guards the pending remote candidates, the pending input buffer, the coalesced move and the
    /// check-and-start of the move drain task. All are touched from data-channel, signaling and UI
    /// threads.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Remote ICE candidates that arrived before the offer was applied. ApplyOfferAsync drains them
    /// once setRemoteDescription succeeds, and teardown clears them.
    /// </summary>
    private readonly List<RTCIceCandidateInit> _pendingRemoteCandidates = new();
    private readonly List<PendingInput> _pendingInputBuffer = new();
    /// <summary>
    /// Admits one connect, join or rebuild body at a time. Each caller first cancels _connectCts so
    /// the holder gives up quickly, then waits its turn.
    /// </summary>
    private readonly SemaphoreSlim _connectEntryLock = new(1, 1);
    /// <summary>
    /// Replaced wholesale by UpdateStreamSettings. It is re-sent on signaling when the host reports
    /// ready or peer_joined, and on the input channel when that channel opens.
    /// </summary>
    private Dictionary<string, object> _streamSettingsPayload = new();
    /// <summary>
    /// Tracks whether another device displaced this session. While displaced, SetState refuses
    /// every state but Disconnected, ICE events are ignored and signaling closure triggers no
    /// recovery.
    /// </summary>
    private readonly HostTakeoverGuard _takeover = new();

    // Lifecycle state. _lifeSync serialises steps of the state machine; _lifeStateSync guards the mirror of its
    // phase into the session state the UI reads.
    private readonly object _lifeSync = new();
    private readonly object _lifeStateSync = new();
    /// <summary>
    /// Replaced only inside _lifeSync, by LifeStepDeferred or the test primer. Readers elsewhere
    /// copy it into a local and use that snapshot without taking the lock.
    /// </summary>
    private volatile LifecycleState _life = LifecycleState.Initial;

    /// <summary>Seconds on the lifecycle's timing clock; a test seam.</summary>
    internal Func<double> LifecycleClock = static () => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    // Sends on the signaling socket come from several tasks, so they funnel through one gate.
    private readonly SemaphoreSlim _lifeSendGate = new(1, 1);

    // The second-display viewer's decoder. The router decides everything about it; this only holds the
    // handle and creates it on demand.
    private readonly SecondDisplayRouter _secondRouter = new();
    /// <summary>
    /// Guards lazy creation and disposal of _secondDecoder. Frames for the second display and
    /// teardown can arrive on different threads.
    /// </summary>
    private readonly object _secondDecoderSync = new();
    private VideoDecoder? _secondDecoder;

    /// <summary>
    /// Set once an inventory with at least one display arrives. ScheduleInventoryReasks stops
    /// re-asking when it sees true.
    /// </summary>
    private bool _displayListKnown;
    /// <summary>
    /// Cancels the pending re-ask task. It is replaced on each input-channel open and cancelled in
    /// ResetViewerState.
    /// </summary>
    private CancellationTokenSource? _inventoryAskCts;
    /// <summary>
    /// Last nominated-pair round trip measured by ReadStatsCounters. It is kept while no new
    /// measurement is available and cleared per session.
    /// </summary>
    private double? _lastStatsRttMs;

    /// <summary>The host pointer picture the view presents client-side.</summary>
    public RemoteCursorCache RemoteCursor { get; } = new();

    // RTP sequence accounting for the video track, keyed by SSRC, for the packet-loss statistics.
    private readonly RtpSequenceTracker _videoRtp = new();
    /// <summary>
    /// Guards _videoRtp. RTP packets are counted on the library's receive path while
    /// ReadStatsCounters and teardown read or reset the tracker from other threads.
    /// </summary>
    private readonly object _videoRtpSync = new();

    /// <summary>
    /// Cancellation deadline for the setup steps that take _connectCts's token: token wait, session
    /// create, ICE server fetch, tunnel open and the WebSocket connect.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Upper bound on waiting for the "bye" send during teardown. After one second the socket is
    /// aborted whether or not the send finished.
    /// </summary>
    private static readonly TimeSpan ByeSendBudget = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Only stores dependencies and wires the file-transfer service; no network work starts until a
    /// connect or join call.
    /// </summary>
    public ClientSessionController(
        Func<Task<string?>> tokenProvider,
        Func<(string? Email, string? DeviceId)>? clientIdentityProvider = null,
        string? relayBaseUrl = null,
        AnalyticsService? analytics = null)
    {
        _tokenProvider = tokenProvider;
        _clientIdentityProvider = clientIdentityProvider;
        _analytics = analytics;
        // Trailing slashes are trimmed so later path joins produce exactly one separator.
        _relayBaseUrl = (relayBaseUrl ?? "https://scry-relay.example").TrimEnd('/');
        // The four callbacks read the channel fields at call time rather than capturing channels
        // now. File transfer therefore follows whichever channels the current session has, and
        // sees "not open" between sessions.
        FileTransfer.Attach(new FileTransferService.Wiring
        {
            SendControl = (eventName, extra) =>
            {
                // Control messages for file transfer ride the input channel as "system" events.
                // Returning false tells the service that nothing was sent.
                var dc = _inputChannel;
                if (dc == null || dc.readyState != RTCDataChannelState.open) return false;
                SendSystemEventOnChannel(dc, eventName, extra);
                return true;
            },
            SendChunk = frame =>
            {
                // A channel that is not open answers false, like a failed send.
                var dc = _fileChannel;
                // A closed or missing file channel and a send that throws both report false, so
                // the service handles them the same way.
                if (dc is null || dc.readyState != RTCDataChannelState.open) return false;
                try { dc.send(frame); return true; }
                catch { return false; }
            },
            BufferedAmount = () => _fileChannel?.bufferedAmount ?? 0,
            IsRelayed = () => FileTransferPathIsRelayed,
        });
    }

    /// <summary>
    /// Copies the entries into a new ordinal-keyed dictionary whose values are typed nullable. It
    /// returns a dictionary in every case, empty for an empty source.
    /// </summary>
    private static IDictionary<string, object?>? ToNullableDict(IReadOnlyDictionary<string, object> source)
    {
        var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var kvp in source) dict[kvp.Key] = kvp.Value;
        return dict;
    }

    public bool IsConnected => _state == SessionState.Connected;
    public string? ActiveSessionId => _activeSessionId;
    public string? TargetDeviceId => _targetDeviceId;
    public bool IsSupportSession => _isSupportSession;
    /// <summary>
    /// While a takeover is latched, the displacement text replaces whatever error the lifecycle
    /// last recorded.
    /// </summary>
    public string? LastError => _takeover.Displaced
        ? "Another device connected to this computer."
        : _lastError;

    /// <summary>True when this controller ended because another device connected to the same host.</summary>
    public bool SessionWasDisplaced => _takeover.Displaced;
    public bool PlaneModeEnabled => _planeModeEnabled;
    public bool IsInputReady => _inputReady;

    /// <summary>Video codec the live stream negotiated — shown in the connection-info panel.</summary>
    public string NegotiatedVideoCodec => _negotiatedVideoCodec;

    /// <summary>
    /// Seconds since ICE first connected, null before that. Drawer time display.
    /// </summary>
    public double? ElapsedSeconds =>
        _startedAt.HasValue
            ? (DateTime.UtcNow - _startedAt.Value).TotalSeconds
            : null;

    // True when the nominated ICE pair uses a relay (TURN) candidate on either side.
    private volatile bool _activeTransportIsRelayed;

    public bool ActiveTransportIsRelayed => _activeTransportIsRelayed;

    /// <summary>
    /// Whether a transfer on the current path should be treated as relayed. Plane Mode wins; until the
    /// nominated pair has been observed there is no path to call direct; after that the pair decides.
    /// </summary>
    private bool FileTransferPathIsRelayed => _planeModeEnabled || !_transportRelayStateKnown || _activeTransportIsRelayed;

    /// <summary>
    /// Whether the nominated pair has been observed on this connection. _activeTransportIsRelayed alone reads
    /// false both for "nominated a direct pair" and "never inspected".
    /// </summary>
    private volatile bool _transportRelayStateKnown;

    /// <summary>
    /// Set by HandleSecureDesktopState. The kind is kept only while active, and
    /// ResetSecureDesktopState clears both at teardown.
    /// </summary>
    private bool _secureDesktopActive;
    private string? _secureDesktopKind;

    // Lifecycle bookkeeping.
    internal bool LifecycleTickerDisabledForTest;

    /// <summary>Replace the reconnect runner (tests).</summary>
    internal Func<Rebuild, Task>? RebuildRunnerForTest;

    /// <summary>
    /// 0 or 1, changed with Interlocked so that at most one ticker loop runs at a time.
    /// </summary>
    private int _lifeTickerRunning;
    /// <summary>
    /// Set to 1 on first use and never reset, so the network-change handlers are subscribed once
    /// for the controller's lifetime.
    /// </summary>
    private int _lifeNetworkWatching;
    /// <summary>
    /// Device id and platform hint of the current lifecycle session. RunRebuildAsync re-creates the
    /// session from these; a support session stores null here.
    /// </summary>
    private string? _lifeTargetDeviceId;
    private string? _lifeHostPlatformHint;

    // The connection the peer setup belongs to.
    private int _lifeEstablishingConnection;

    // The codec the current rebuild prefers in the answer ("vp8" or null).
    private string? _lifePreferCodec;

    /// <summary>
    /// The failure behind the last ended session. FailureCardTitle reads its tone, and LifeBegin
    /// clears it.
    /// </summary>
    private volatile SessionFailure? _lifeLastFailure;

    /// <summary>
    /// The formats offered on the first video track. EnsureVideoReceivers reuses them so that extra
    /// receivers for the offer's additional video sections advertise the same codecs.
    /// </summary>
    private List<SDPAudioVideoMediaFormat>? _clientVideoFormats;

    /// <summary>
    /// Read the connected ICE pair's local/remote candidate types and latch
    /// <see cref="_activeTransportIsRelayed"/>. Called when the ICE connection state reaches Connected.
    /// </summary>
    private void RefreshTransportPath()
    {
        // Reads the nominated pair of the current peer. If the library has not nominated one yet,
        // it returns without marking the path known.
        var pc = _pc;
        if (pc is null) return;
        try
        {
            // The pair counts as relayed when either side's candidate is a TURN relay candidate,
            // for example local=host and remote=relay.
            var entry = pc.GetRtpChannel()?.NominatedEntry;
            var local = entry?.LocalCandidate;
            var remote = entry?.RemoteCandidate;
            if (local is null || remote is null) return;

            bool relayed = local.type == RTCIceCandidateType.relay
                        || remote.type == RTCIceCandidateType.relay;
            _activeTransportIsRelayed = relayed;
            _transportRelayStateKnown = true;
            DiagnosticLogBuffer.Shared.Add("info", "connect", $"ICE nominated pair: local={local.type} remote={remote.type} relayed={relayed}");
            // Notifies file transfer after both flags are set, so its reads of
            // FileTransferPathIsRelayed see the new path.
            FileTransfer.TransportPathChanged();
        }
        catch { /* Defensive — the pair may not be retrievable. */ }
    }

    /// <summary>
    /// Forget which path the connection used and tell the file transfer the path just changed.
    /// </summary>
    private void InvalidateTransportPath()
    {
        // Leaves _activeTransportIsRelayed unchanged. FileTransferPathIsRelayed reads true (treat
        // as relayed) until a new pair is observed, and stats report the path as unknown.
        _transportRelayStateKnown = false;
        try { FileTransfer.TransportPathChanged(); } catch { }
    }

    /// <summary>
    /// Human-initiated connect. Unlike the automatic path, it supersedes any live lifecycle and
    /// clears a latched takeover.
    /// </summary>
    public Task<ConnectResult> ConnectAsync(
        string hostDeviceId,
        string? idToken = null,
        string? hostPlatformHint = null,
        VideoCodecsEnum? pinnedCodec = null)
        => ConnectInternalAsync(hostDeviceId, idToken, hostPlatformHint, pinnedCodec, automaticRecovery: false);

    /// <summary>
    /// Shared body for human connects (automaticRecovery false). Steps: supersede, cancel, queue,
    /// tear down, begin a lifecycle connection, get a token, create the session, then build peer
    /// and signaling. Every failure exit reports to the lifecycle under the connection id returned
    /// by LifeBegin.
    /// </summary>
    private async Task<ConnectResult> ConnectInternalAsync(
        string hostDeviceId,
        string? idToken,
        string? hostPlatformHint,
        VideoCodecsEnum? pinnedCodec,
        bool automaticRecovery)
    {
        // Only a human reconnect supersedes the lifecycle. The self-healing path drives its own reconnect.
        if (!automaticRecovery) LifeSupersede();
        // Cancel any pending attempt before queueing behind it.
        try { _connectCts?.Cancel(); } catch { }

        // Waiting after the cancel lets any attempt already inside the lock abort its setup
        // instead of running to its own timeout.
        await _connectEntryLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Goes through the lifecycle's UserEnded step, so the previous peer, socket and tunnel
            // are released before new ones exist.
            await DisconnectAsync("superseded").ConfigureAwait(false);
            // Only a human attempt clears the takeover latch. An automatic attempt keeps honouring
            // a displacement that happened earlier.
            if (!automaticRecovery) _takeover.Reset();
            _connectAttemptId++;
            // Begins a new lifecycle connection and returns its id. Steps and failures from this
            // attempt are tagged with the id, so they cannot affect a later attempt.
            var lifeConn = LifeBegin(SessionKind.Unattended, hostDeviceId, NormalizeHostPlatform(hostPlatformHint));
            _hostPlatformHint = NormalizeHostPlatform(hostPlatformHint);
            _targetDeviceId = hostDeviceId;
            _isSupportSession = false;
            _activeSupportCode = null;
            _firstFrameSeen = false;
            _inputReady = false;
            ResetVideoSessionCounters();
            // Raised even if input was not ready, so the UI starts each attempt from a known
            // not-ready state.
            InputReadyChanged?.Invoke(false);
            SetState(SessionState.Connecting);
            // The 30-second timer starts here and covers token, create, ICE fetch and socket
            // connect. When it fires, the OperationCanceledException path reports a timeout.
            _connectCts = new CancellationTokenSource(ConnectTimeout);
            var ct = _connectCts.Token;

            try
            {
                var token = idToken;
                // An explicit idToken wins. Only an empty or null one falls back to the provider.
                if (string.IsNullOrEmpty(token)) token = await _tokenProvider();
                // With no token, the lifecycle records NoToken and the caller receives the
                // matching user-facing message.
                if (string.IsNullOrEmpty(token)) return LifeCreateFailed(lifeConn, CreateFailure.NoToken);

                ct.ThrowIfCancellationRequested();
                // Makes one refresh-and-retry on a 401 before giving up. freshToken is the token
                // that succeeded and is the one used for signaling.
                var (created, freshToken, failure) = await LifeCreateSessionAsync(hostDeviceId, token, ct);
                if (failure is { } createFailure) return LifeCreateFailed(lifeConn, createFailure);

                // Re-checked after the awaits above, because a displacement can arrive while an
                // automatic rebuild is still creating its session.
                if (automaticRecovery && !_takeover.MayAutoReconnect)
                {
                    DiagnosticLogBuffer.Shared.Add("info", "session", "Automatic rebuild abandoned: another device took this host over mid-reconnect.");
                    return ConnectResult.Failure("Another device connected to this computer.");
                }

                // created is non-null here because LifeCreateSessionAsync returns a failure
                // whenever it has no response.
                _activeSessionId = created!.SessionId;
                LifeStep(new SessionCreated(lifeConn, created.SessionId));
                ct.ThrowIfCancellationRequested();
                _lifeEstablishingConnection = lifeConn;
                var result = await EstablishPeerAndSignalingAsync(created.SessionId, null, freshToken, ct, pinnedCodec);
                // If another connect superseded this one while it was establishing, the peer just
                // built is torn down without touching the newer session's state.
                await LifeCloseIfAbandonedAsync(lifeConn);
                return result;
            }
            catch (OperationCanceledException)
            {
                // Covers the 30-second timeout, a user cancel and a newer attempt's cancel alike.
                // All three report the timeout-shaped failure for this connection.
                return LifeConnectTimedOut(lifeConn);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("error", "session", "Connect failed.", ex);
                // The exception detail stays in the diagnostic log; the caller and lifecycle get
                // the generic message.
                return Fail("Couldn't complete the connection. Try again.");
            }
        }
        finally
        {
            // Released on every exit path, so the next queued connect, join or rebuild can
            // proceed.
            _connectEntryLock.Release();
        }
    }

    public Task<JoinSupportResult> JoinSupportByCodeAsync(string rawCode, VideoCodecsEnum? pinnedCodec = null)
        => JoinSupportInternalAsync(rawCode, pinnedCodec, automaticRecovery: false);

    /// <summary>
    /// Same queue-and-teardown shape as ConnectInternalAsync. The session comes from resolving a
    /// join code instead of creating one, and each relay outcome maps to a JoinSupportOutcome.
    /// </summary>
    private async Task<JoinSupportResult> JoinSupportInternalAsync(string rawCode, VideoCodecsEnum? pinnedCodec, bool automaticRecovery)
    {
        const string notFoundMessage = "That code didn't match an active session. Codes expire 15 minutes after they're created — ask for a fresh one.";
        // A code that normalizes to empty is rejected as NotFound before the lifecycle, the lock
        // or the network are touched.
        var code = ClientRelayClient.NormalizeSupportCode(rawCode);
        if (code.Length == 0) return JoinSupportResult.Of(JoinSupportOutcome.NotFound, notFoundMessage);

        if (!automaticRecovery) LifeSupersede();
        try { _connectCts?.Cancel(); } catch { }

        await _connectEntryLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await DisconnectAsync("superseded").ConfigureAwait(false);
            if (!automaticRecovery) _takeover.Reset();
            _connectAttemptId++;
            var lifeConn = LifeBegin(SessionKind.Support, null, null);
            _hostPlatformHint = null;
            _isSupportSession = true;
            _firstFrameSeen = false;
            _inputReady = false;
            ResetVideoSessionCounters();
            InputReadyChanged?.Invoke(false);
            SetState(SessionState.Connecting);
            _connectCts = new CancellationTokenSource(ConnectTimeout);
            var ct = _connectCts.Token;

            try
            {
                // Always asks the provider; this path takes no caller-supplied token.
                var token = await _tokenProvider();
                if (string.IsNullOrEmpty(token))
                {
                    LifeCreateFailed(lifeConn, CreateFailure.NoToken);
                    return JoinSupportResult.Of(JoinSupportOutcome.AuthRequired, "Sign in to join a session.");
                }

                ct.ThrowIfCancellationRequested();
                // WaitAsync(ct) stops waiting on the resolve when the attempt is cancelled or
                // times out, even if the call itself keeps running.
                var resolved = await new ClientRelayClient(_relayBaseUrl).ResolveSupportSessionAsync(code, token, ct).WaitAsync(ct);
                // Each non-success status ends the lifecycle connection with its own reason. Any
                // other status falls through as a resolved session.
                switch (resolved.Status)
                {
                    case ClientRelayClient.ResolveSupportStatus.AuthRequired:
                        LifeCreateFailed(lifeConn, CreateFailure.NoToken);
                        return JoinSupportResult.Of(JoinSupportOutcome.AuthRequired, "Sign in to join a session.");
                    case ClientRelayClient.ResolveSupportStatus.ProRequired:
                        FailExpected(lifeConn, "Scry Pro is required to join a session.", "plan_required");
                        return JoinSupportResult.Of(JoinSupportOutcome.ProRequired, "Scry Pro is required to join a session.");
                    case ClientRelayClient.ResolveSupportStatus.NotFound:
                        FailExpected(lifeConn, notFoundMessage, "not_found");
                        return JoinSupportResult.Of(JoinSupportOutcome.NotFound, notFoundMessage);
                    case ClientRelayClient.ResolveSupportStatus.Error:
                        FailExpected(lifeConn, "Couldn't reach the session. Check your connection and try again.", "unreachable");
                        return JoinSupportResult.Of(JoinSupportOutcome.Error, "Couldn't reach the session. Check your connection and try again.");
                }

                var sessionId = resolved.SessionId;
                // Prefers the relay's normalized form of the code, falling back to the locally
                // normalized one. That code goes into the signaling URL.
                var normalizedCode = resolved.NormalizedCode ?? code;
                if (automaticRecovery && !_takeover.MayAutoReconnect)
                {
                    DiagnosticLogBuffer.Shared.Add("info", "session", "Automatic rebuild abandoned: another device took this host over mid-reconnect.");
                    return JoinSupportResult.Of(JoinSupportOutcome.Error, "Another device connected to this computer.");
                }

                // A support session has no device id, so the session id stands in as the target.
                // The lifecycle was begun with a null device id, which stops RunRebuildAsync from
                // rebuilding it.
                _targetDeviceId = sessionId;
                _activeSessionId = sessionId;
                _activeSupportCode = normalizedCode;
                LifeStep(new SessionCreated(lifeConn, sessionId));
                _lifeEstablishingConnection = lifeConn;
                var result = await EstablishPeerAndSignalingAsync(sessionId, normalizedCode, token, ct, pinnedCodec);
                await LifeCloseIfAbandonedAsync(lifeConn);
                // Connecting means peer and signaling setup succeeded; media has not necessarily
                // arrived yet.
                return result.Succeeded
                    ? JoinSupportResult.Of(JoinSupportOutcome.Connecting, null)
                    : JoinSupportResult.Of(JoinSupportOutcome.Error, result.ErrorMessage ?? "Couldn't join the session.");
            }
            catch (OperationCanceledException)
            {
                // LifeConnectTimedOut records the failure and supplies the message; only the
                // outcome type differs from the connect path.
                return JoinSupportResult.Of(JoinSupportOutcome.Error, LifeConnectTimedOut(lifeConn).ErrorMessage);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("error", "session", "Join by code failed.", ex);
                // Called only for its lifecycle side effect; the join outcome is built separately.
                Fail("Couldn't complete the connection. Try again.");
                return JoinSupportResult.Of(JoinSupportOutcome.Error, "Couldn't complete the connection. Try again.");
            }
        }
        finally
        {
            _connectEntryLock.Release();
        }
    }

    /// <summary>
    /// Writes the current per-type counts, labelled with the state or failure reason that prompted
    /// the log.
    /// </summary>
    private void LogIceCandidateTally(string atState)
    {
        DiagnosticLogBuffer.Shared.Add("info", "connect",
            $"ICE candidates at {atState}: host={_iceHostCandidates} srflx={_iceSrflxCandidates} relay={_iceRelayCandidates} prflx={_icePrflxCandidates}");
    }

    /// <summary>
    /// Builds the peer and signaling for one session. It checks decode support, resolves ICE
    /// servers (possibly via a Plane Mode tunnel), creates the peer with video and audio receivers,
    /// hooks all callbacks, then connects the WebSocket and starts its read loop. Success means
    /// signaling is up; the offer, answer and media follow asynchronously through
    /// HandleSignalAsync.
    /// </summary>
    private async Task<ConnectResult> EstablishPeerAndSignalingAsync(
        string sessionId,
        string? code,
        string token,
        CancellationToken ct,
        VideoCodecsEnum? pinnedCodec = null)
    {
        // Read once so that every callback created below keeps this connection's id, even if a
        // later attempt changes the field.
        int lifeConn = _lifeEstablishingConnection;
        try
        {
            // Checked before any network work. Without any decoder the session could only end in a
            // blank view.
            if (!CanDecodeAnyVideo())
            {
                // Fail fast and say what is missing: nothing here can decode the host's stream.
                DiagnosticLogBuffer.Shared.Add("error", "session",
                    $"No video decoder on this machine: the in-process decoders could not load and " +
                    $"'{FfmpegProcessDecoder.ResolveFfmpegPath()}' is not runnable. Refusing to connect.");
                // The message sends the user to the settings page where the missing tool can be
                // installed.
                return Fail("This computer is missing the video tool Scry needs to show another machine. Open Settings, then Permissions to install it.");
            }

            var relay = new ClientRelayClient(_relayBaseUrl);
            // A registered provider overrides the stored flag for this setup, and its answer is
            // stored back so PlaneModeEnabled reflects what this session used.
            _planeModeEnabled = _planeModeProvider?.Invoke() ?? _planeModeEnabled;
            Action<string> connectLog = message => DiagnosticLogBuffer.Shared.Add("info", "connect", message);
            // Resolves the route and ICE server list. The fetch callback may run twice: once with
            // the caller's token and, after a refresh, with a newly read one (falling back to the
            // caller's token if the provider returns null).
            var resolved = await PlaneModeIce.ResolveAsync(
                _planeModeEnabled,
                async (planeModeList, afterRefresh) =>
                {
                    // After a refresh the token is read fresh; otherwise the caller's token is used.
                    var callerToken = afterRefresh ? await _tokenProvider().WaitAsync(ct) ?? token : token;
                    // WaitAsync(ct) keeps a hung fetch from outliving the attempt's deadline.
                    return await relay.FetchIceServersAsync(callerToken, planeModeList, ct).WaitAsync(ct);
                },
                connectLog,
                PlaneModeTunnelOpenerForTest ?? (async (host, port) => await TlsRelayTunnel.OpenAsync(host, port, connectLog, ct)));
            // Store before any return or throw below so the tunnel is always released by teardown.
            AdoptPlaneModeTunnel(resolved.Tunnel);
            var iceServers = resolved.Servers;
            // Plane Mode counts as active only when the resolver actually chose that route; asking
            // for it is not enough.
            PlaneModeActiveForSession = resolved.Route == NetworkRoute.PlaneMode;
            PlaneModeStatus.Shared.ConnectionStarted(resolved.Route);

            // The relay fetch above can run while the user cancels; release the tunnel before giving up.
            if (ct.IsCancellationRequested)
            {
                // Releases the tunnel immediately instead of waiting for teardown, then throws
                // into the caller's cancellation handler.
                AdoptPlaneModeTunnel(null);
                ct.ThrowIfCancellationRequested();
            }
            // Relay-only transport comes from the lifecycle, which can demand it for a rebuild;
            // otherwise all candidate types are allowed.
            var config = new RTCConfiguration
            {
                iceServers = iceServers,
                iceTransportPolicy = LifeIceTransportPolicy(),
            };

            var pc = new RTCPeerConnection(config);
            // Stored before any handlers are attached. The ICE callback compares against _pc to
            // ignore events from a peer that was later replaced.
            _pc = pc;

            if (resolved.Tunnel is not null)
            {
                // The socket list is read lazily, so StartCarrying sees the library's TCP sockets
                // to the relay at the time it runs.
                StartCarrying(resolved.Tunnel, () => pc.GetRtpChannel().RtpTcpSocketByUri.Values, connectLog);
            }

            // Reset per-session candidate counters so the logged tally names this session's candidate mix.
            _iceHostCandidates = 0;
            // Zeroed per peer so each logged tally describes only this session's candidate mix.
            _iceSrflxCandidates = 0;
            _iceRelayCandidates = 0;
            _icePrflxCandidates = 0;

            // Advertise only the codecs this machine can decode.
            var h264DecodeAvailable = CanDecodeH264();
            // Each probe runs once here. The pair decides which codecs are advertised and whether
            // the limited-support warning is logged.
            var vp8DecodeAvailable = CanDecodeVp8();
            if (!h264DecodeAvailable || !vp8DecodeAvailable)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "session",
                    $"Decode support on this machine: h264={h264DecodeAvailable} vp8={vp8DecodeAvailable} — advertising only what can be rendered.");
            }
            // The pinned codec applies only to the first attempt's formats; a rebuild passes none
            // and offers everything decodable.
            var videoFormats = BuildClientVideoFormats(pinnedCodec, h264DecodeAvailable, vp8DecodeAvailable);

            // Kept so that extra receivers added for a multi-video offer advertise the same
            // formats as this first track.
            _clientVideoFormats = videoFormats;
            // Receive-only, so the answer accepts the host's video without offering a local
            // stream.
            var videoTrack = new MediaStreamTrack(SDPMediaTypesEnum.video, false, videoFormats, MediaStreamStatusEnum.RecvOnly);
            pc.addTrack(videoTrack);

            // Client-as-receiver audio track: a receive-only Opus track so the host can attach its audio sender.
            try
            {
                // Used only to decode incoming audio. Its supported list is filtered to Opus, by
                // either name or codec enum.
                var audioEncoder = new AudioEncoder(false, true);
                var opusFormats = new List<AudioFormat>();
                foreach (var f in audioEncoder.SupportedFormats)
                {
                    if (string.Equals(f.FormatName, "OPUS", StringComparison.OrdinalIgnoreCase) ||
                        f.Codec == AudioCodecsEnum.OPUS)
                    {
                        opusFormats.Add(f);
                    }
                }
                // With no Opus format available, no audio track is added and the session runs
                // video-only. A thrown error does the same through the catch below.
                if (opusFormats.Count > 0)
                {
                    var audioTrack = new MediaStreamTrack(opusFormats, MediaStreamStatusEnum.RecvOnly);
                    pc.addTrack(audioTrack);
                    _clientAudioEncoder = audioEncoder;
                    DiagnosticLogBuffer.Shared.Add("info", "audio", $"Audio recv track added (Opus, {opusFormats.Count} formats).");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "audio", "Adding audio recv track failed; session continues without audio.", ex);
            }

            // A null candidate is skipped. The type comes from the " typ X" token of the candidate
            // line, and anything that is not relay, srflx or prflx counts as host, for example
            // "... typ host" or a line with no type token.
            pc.onicecandidate += cand =>
            {
                if (cand is null) return;
                var line = cand.candidate ?? string.Empty;
                if (line.Contains(" typ relay", StringComparison.OrdinalIgnoreCase)) _iceRelayCandidates++;
                else if (line.Contains(" typ srflx", StringComparison.OrdinalIgnoreCase)) _iceSrflxCandidates++;
                else if (line.Contains(" typ prflx", StringComparison.OrdinalIgnoreCase)) _icePrflxCandidates++;
                else _iceHostCandidates++;

                // Forwarded to the host as a signaling "ice" message. A null sdpMid becomes an
                // empty string so the field is always present.
                SendSignal(new
                {
                    type = "ice",
                    candidate = cand.candidate,
                    sdpMid = cand.sdpMid ?? string.Empty,
                    sdpMLineIndex = cand.sdpMLineIndex,
                });
            };

            // Each case hands the lifecycle an event for this peer's connection; the lifecycle
            // decides about grace windows, rebuilds and failure cards.
            pc.oniceconnectionstatechange += state =>
            {
                // Ignore events from a peer we already replaced, and stand down once another device has taken
                // the host over.
                if (!ReferenceEquals(pc, _pc)) return;
                if (_takeover.Displaced) return;

                switch (state)
                {
                    case RTCIceConnectionState.connected:
                        // ??= keeps the first connect time of this peer. An ICE restart that
                        // reconnects does not reset the elapsed clock.
                        _startedAt ??= DateTime.UtcNow;
                        RefreshTransportPath();
                        LogIceCandidateTally("connected");
                        LifeOnIceConnected(lifeConn);
                        break;
                    // The true flag marks a drop as final, as opposed to the transient
                    // disconnected state below.
                    case RTCIceConnectionState.failed:
                        InvalidateTransportPath();
                        LogIceCandidateTally("failed");
                        LifeStep(new IceDropped(lifeConn, true));
                        break;
                    case RTCIceConnectionState.disconnected:
                        // The lifecycle arms its own grace window: short drops usually heal on their own.
                        InvalidateTransportPath();
                        LogIceCandidateTally("disconnected");
                        LifeStep(new IceDropped(lifeConn, false));
                        break;
                    // A closed ICE transport is reported like a failure, but without clearing the
                    // transport path.
                    case RTCIceConnectionState.closed:
                        LifeStep(new IceDropped(lifeConn, true));
                        break;
                }
            };

            // Channels are matched by exact label. Any other label is ignored and never stored.
            pc.ondatachannel += ch =>
            {
                if (ch.label == "scry-input")
                {
                    _inputChannel = ch;
                    HookInputChannel(ch);
                }
                else if (ch.label == "scry-input-move")
                {
                    _moveChannel = ch;
                    HookMoveChannel(ch);
                }
                else if (ch.label == "scry-file")
                {
                    _fileChannel = ch;
                    HookFileChannel(ch);
                }
            };

            // Frames arrive tagged with their video-stream index, so the second-display router can
            // split them from the main display.
            pc.OnVideoFrameReceivedByIndex += OnVideoFrameReceivedByIndexHandler;
            // Receive accounting for the statistics counters.
            pc.OnRtpPacketReceived += OnRtpPacketForStats;
            // Every audio frame of the receive track passes through OnAudioFrameReceivedHandler,
            // which decodes and plays it.
            pc.OnAudioFrameReceived += OnAudioFrameReceivedHandler;
            // Raised once the host's answer is applied: latch the negotiated video codec for the
            // connection-info panel.
            pc.OnVideoFormatsNegotiated += formats =>
            {
                try
                {
                    if (formats is null || formats.Count == 0) return;
                    // Takes the first negotiated format as the live codec and reports it to the
                    // lifecycle. A null or empty list leaves the readout unchanged.
                    _negotiatedVideoCodec = NormalizeNegotiatedCodec(formats[0]);
                    LifeStep(new CodecNegotiated(lifeConn, _negotiatedVideoCodec));
                }
                catch { }
            };

            // The URL carries the session id, the "client" role, the token and, for support
            // sessions, the join code.
            var url = ClientRelayClient.BuildSignalingUrl(_relayBaseUrl, sessionId, "client", token, code);
            var ws = new ClientWebSocket();
            // Stored before connecting, so a teardown running concurrently can abort the socket
            // mid-connect.
            _signalWs = ws;
            _signalCts = new CancellationTokenSource();
            try
            {
                // The attempt token bounds the connect, so a relay that never answers hits the
                // 30-second deadline.
                await ws.ConnectAsync(new Uri(url), ct);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // The timeout or a user abort tripped ct, not a network fault.
                return LifeConnectTimedOut(lifeConn);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("error", "session", "Signaling connect failed.", ex);
                // Reported as a signaling failure through LifeFailureFor's mapping of this exact
                // message.
                return Fail("Couldn't start the connection. Try again.");
            }

            // A new generation object for every socket. Reference identity, not its contents,
            // decides which socket's frames still count.
            var generation = new SignalGeneration(sessionId, _connectAttemptId) { LifeConnection = lifeConn };
            _currentSignalGeneration = generation;

            // The loop runs on the thread pool with the signaling token. The method returns as
            // soon as the socket is connected, before any offer has arrived.
            _signalLoop = Task.Run(() => ListenSignalAsync(ws, generation, _signalCts!.Token));
            return ConnectResult.Success(sessionId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Friendly summary to the UI; full detail goes to DiagnosticLogBuffer.
            DiagnosticLogBuffer.Shared.Add("error", "session", "Session setup failed.", ex);
            // OperationCanceledException is excluded from this handler so it reaches the caller's
            // timeout path.
            return Fail("Couldn't complete the connection. Try again.");
        }
    }

    // The video formats this client offers. A pinned codec that this machine can decode is offered alone;
    // otherwise every decodable codec is offered, H.264 first.
    public static List<SDPAudioVideoMediaFormat> BuildClientVideoFormats(
        VideoCodecsEnum? pinnedCodec, bool h264DecodeAvailable = true, bool vp8DecodeAvailable = true)
    {
        // Payload type 96 carries this fmtp line. Its profile-level-id matches the value that
        // PinH264LevelInSdp later rewrites only in the level byte.
        const string h264FmtpLine =
            "level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=42E033";
        // Both codecs use the 90 kHz RTP video clock; H.264 is listed with payload type 96 and VP8
        // with 97.
        var h264 = new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.video, 96, "H264", 90000, 0, h264FmtpLine);
        var vp8 = new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.video, 97, "VP8", 90000, 1, null);
        // True only when a codec is pinned and this machine can decode it. An undecodable or
        // absent pin behaves as no pin.
        bool pinPresent = pinnedCodec switch
        {
            VideoCodecsEnum.VP8 => vp8DecodeAvailable,
            VideoCodecsEnum.H264 => h264DecodeAvailable,
            _ => false,
        };
        bool vp8OnlyPin = pinnedCodec == VideoCodecsEnum.VP8;

        var formats = new List<SDPAudioVideoMediaFormat>();
        // Examples: a VP8 pin with both decodable gives [VP8]; a VP8 pin without VP8 decode gives
        // [H264]; no pin with both decodable gives [H264, VP8]; neither decodable gives an empty
        // list.
        if (h264DecodeAvailable && (!pinPresent || pinnedCodec == VideoCodecsEnum.H264))
            formats.Add(h264);
        if (vp8DecodeAvailable && (!pinPresent || vp8OnlyPin))
            formats.Add(vp8);
        // Order matters: the caller's track advertises these formats in this sequence.
        return formats;
    }

    /// <summary>Cancel an in-flight ConnectAsync (called by UI when user clicks Cancel link).</summary>
    public Task CancelConnectAttempt()
    {
        // Does nothing once connected or disconnected; only an attempt still in progress can be
        // cancelled this way.
        if (_state != SessionState.Connecting) return Task.CompletedTask;
        try { _connectCts?.Cancel(); }catch{}
        // "user_cancelled" maps to the user_ended lifecycle reason and goes out as the bye reason.
        return DisconnectAsync("user_cancelled");
    }

    // The reason goes out on the signaling socket in the "bye" message.
    public async Task DisconnectAsync(string reason = "user_disconnect")
    {
        // Steps the lifecycle with UserEnded and awaits any teardown it schedules. The reason
        // string is both the bye reason and the teardown reason.
        var (after, tearsDown, runTeardown) = LifeStepDeferred(new UserEnded(LifeEndReasonFor(reason)), reason);
        await runTeardown().ConfigureAwait(false);
        // If the step scheduled no teardown and the machine is not live, the controller tears down
        // itself. A disconnect issued after the lifecycle already ended therefore still clears
        // peer, socket and fields.
        if (!tearsDown && !_life.IsLive) await DisconnectCoreAsync(reason, forRebuild: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Example: "sign_out" gives "signed_out", "plan_required" passes through, and every other
    /// reason, such as "superseded", becomes "user_ended".
    /// </summary>
    internal static string LifeEndReasonFor(string reason) => reason switch
    {
        "sign_out" => "signed_out",
        "plan_required" => "plan_required",
        _ => "user_ended",
    };

    /// <summary>
    /// Releases everything one session holds, in dependency order. Signaling fields are detached
    /// first, the bye starts, channels close, then the peer closes, then the tunnel, decoders and
    /// audio go. forRebuild leaves the UI state alone.
    /// </summary>
    private async Task DisconnectCoreAsync(string reason, bool forRebuild)
    {
        // Test seam: lets a test hold teardown before any field changes.
        if (TeardownGateForTest is { } gate) await gate.ConfigureAwait(false);

        // Raised before the peer goes away, so the viewer drops its secure-desktop banner for the
        // ending session.
        ResetSecureDesktopState();

        // Fields are snapshotted and cleared first, so any send racing teardown finds no socket
        // and returns.
        var ws = _signalWs;
        var cts = _signalCts;
        _signalWs = null;
        _signalCts = null;
        _signalLoop = null;
        // Whatever loop was reading this socket is on its way out; frames it still delivers are ignored.
        _currentSignalGeneration = null;

        // Started now and awaited at the end, so the bye's one-second budget overlaps with the
        // rest of teardown.
        var byeTask = LifeSendByeAndCloseAsync(ws, cts, reason);

        try { _connectCts?.Cancel(); }catch{}
        _connectCts = null;

        try { _inputChannel?.close(); }catch{}
        _inputChannel = null;
        try { _moveChannel?.close(); }catch{}
        _moveChannel = null;
        // Stops the move drain loop. Clearing the task field lets ArmMoveDrain start a fresh loop
        // in the next session.
        try { _moveDrainCts?.Cancel(); }catch{}
        _moveDrainCts = null;
        _moveDrainTask = null;
        lock (_sync) { _pendingCoalescedMove = null; }
        try { _fileChannel?.close(); }catch{}
        _fileChannel = null;
        // Tells file transfer the lane is gone; errors from it are ignored so teardown continues.
        try { FileTransfer.SessionEnded(); }catch{}
        // Both flags reset, so stats report the path as unknown until the next peer nominates a
        // pair.
        _activeTransportIsRelayed = false;
        _transportRelayStateKnown = false;
        // The event fires only if input was actually ready, avoiding a duplicate false after
        // OnInputChannelClose already cleared it.
        if (_inputReady)
        {
            _inputReady = false;
            InputReadyChanged?.Invoke(false);
        }

        // Handlers are removed before close, so frames the library still delivers during close do
        // not reach a decoder being disposed.
        var pc = _pc;
        _pc = null;
        if (pc is not null)
        {
            try { pc.OnVideoFrameReceivedByIndex -= OnVideoFrameReceivedByIndexHandler; } catch { }
            try { pc.OnRtpPacketReceived -= OnRtpPacketForStats; } catch { }
            try { pc.OnAudioFrameReceived -= OnAudioFrameReceivedHandler; } catch { }
            try { pc.close(); } catch { }
        }
        // After the close: the tunnel must not outlive the peer connection it carried.
        AdoptPlaneModeTunnel(null);

        // Disposed after the peer is closed; the next session creates a fresh decoder lazily on
        // its first frame.
        _decoder?.Dispose();
        _decoder = null;
        ResetSecondDisplayMedia();
        // Disposes the sink, drops the Opus decoder and zeroes the audio counters so the next
        // session logs its own first frame.
        TeardownAudioPlayback();
        // Candidates and buffered input belong to this session only. Replaying them into another
        // peer would send stale data.
        lock (_sync)
        {
            _pendingRemoteCandidates.Clear();
            _pendingInputBuffer.Clear();
        }
        _activeSessionId = null;
        _targetDeviceId = null;
        _isSupportSession = false;
        _activeSupportCode = null;
        _startedAt = null;
        _firstFrameSeen = false;
        // Drop state that belongs to this host so the next connection does not inherit it.
        _lastSentClipboardText = null;
        _lastAppliedRemoteClipboardText = null;
        // Host identity is cleared, so HostPlatform falls back to "unknown" until the next
        // session's hint or host_info.
        RemoteHostVersion = null;
        RemoteHostPlatform = null;
        RemoteHostSurface = null;
        _hostPlatformHint = null;
        // Clears per-host viewer state (features, cursor, inventory re-asks, RTP stats) and raises
        // RemoteCursorChanged so the view drops the old pointer.
        ResetViewerState();
        // A rebuild tears the peer down on purpose and the next one is already forming, so the state stays
        // "connecting" rather than flapping to Disconnected mid-recovery.
        if (!forRebuild)
        {
            // Taken under the same lock as LifeSyncState, so a lifecycle mirror cannot interleave
            // with this transition to Disconnected.
            lock (_lifeStateSync)
            {
                if (!_life.IsLive && _state != SessionState.Disconnected) SetState(SessionState.Disconnected);
            }
        }
        // Teardown completes only once the bye has been sent or its budget has expired and the
        // socket is aborted.
        await byeTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Sends {"type":"bye","reason":...} if the socket is still open, waits at most ByeSendBudget,
    /// then cancels the read loop and aborts the socket. A null socket returns at once.
    /// </summary>
    private async Task LifeSendByeAndCloseAsync(ClientWebSocket? ws, CancellationTokenSource? signalCts, string reason)
    {
        if (ws is null) return;
        try
        {
            if (ws.State == WebSocketState.Open)
            {
                // Example: reason "user_disconnect" gives
                // {"type":"bye","reason":"user_disconnect"}.
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type = "bye", reason }));

                // The bye gets a short budget; a dead relay must not hold up the teardown.
                await Task.WhenAny(
                    LifeSendAsync(ws, bytes),
                    Task.Delay(ByeSendBudget)).ConfigureAwait(false);
            }
        }
        catch { /* socket gone */ }
        // Cancelling first lets the read loop exit through its OperationCanceledException path
        // instead of reporting an error close.
        try { signalCts?.Cancel(); } catch {}
        // Abort rather than a close handshake, so a dead relay cannot hold up teardown.
        try { ws.Abort(); } catch {}
    }

    /// <summary>
    /// Every signaling send goes through _lifeSendGate, because a ClientWebSocket allows only one
    /// send in progress at a time.
    /// </summary>
    private async Task LifeSendAsync(ClientWebSocket ws, byte[] bytes)
    {
        await _lifeSendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Re-checked after waiting on the gate, because the socket may have closed while this
            // send was queued.
            if (ws.State != WebSocketState.Open) return;
            // CancellationToken.None: callers bound the wait from outside, as the bye does with
            // Task.WhenAny. Send errors are swallowed.
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
        }
        catch { }
        finally
        {
            _lifeSendGate.Release();
        }
    }

    /// <summary>
    /// Takes effect at the next setup, unless a provider has been set, in which case the provider's
    /// answer replaces this value.
    /// </summary>
    public void SetPlaneModeEnabled(bool enabled) => _planeModeEnabled = enabled;

    public void SetPlaneModeProvider(Func<bool> provider) => _planeModeProvider = provider;

    /// <summary>
    /// True only when the resolver chose the Plane Mode route for this session. It also makes stats
    /// and LifeOnIceConnected report the path as relayed.
    /// </summary>
    public bool PlaneModeActiveForSession { get; private set; }

    internal IRelayTunnel? PlaneModeTunnelForTest => Volatile.Read(ref _planeModeTunnel);

    internal RTCPeerConnection? PeerForTest => _pc;

    /// <summary>
    /// Collects the local ports of the library's TCP sockets to the relay, turns on NoDelay for
    /// each, and lets the tunnel accept connections only from those ports. On an error or an empty
    /// list the tunnel is left accepting nothing.
    /// </summary>
    internal static void StartCarrying(IRelayTunnel tunnel, Func<IEnumerable<Socket>> librarySockets, Action<string> log)
    {
        var ports = new List<int>();
        try
        {
            foreach (var socket in librarySockets())
            {
                if (socket.LocalEndPoint is IPEndPoint endPoint) ports.Add(endPoint.Port);
                socket.NoDelay = true;
            }
        }
        catch (Exception ex)
        {
            // Logs only the exception type name and leaves the tunnel without any accepted ports.
            log("Plane Mode: could not read the relay connection (" + ex.GetType().Name + "); the tunnel accepts nothing and the session goes without the relay.");
            return;
        }
        if (ports.Count == 0)
        {
            log("Plane Mode: the session has no relay connection to carry; the tunnel accepts nothing.");
            return;
        }
        // Example: two library sockets bound locally to ports 50001 and 50002 give
        // AcceptFrom([50001, 50002]).
        tunnel.AcceptFrom(ports);
    }

    /// <summary>
    /// Swaps the tunnel in atomically and disposes the one it replaced. Passing null releases the
    /// current tunnel; passing the same instance again is a no-op.
    /// </summary>
    private void AdoptPlaneModeTunnel(IRelayTunnel? tunnel)
    {
        var previous = Interlocked.Exchange(ref _planeModeTunnel, tunnel);
        if (previous is not null && !ReferenceEquals(previous, tunnel))
        {
            try { previous.Dispose(); } catch { }
        }
    }

    internal void SetPlaneModeActiveForTest(bool active) => PlaneModeActiveForSession = active;

    internal Func<string, int, Task<IRelayTunnel>>? PlaneModeTunnelOpenerForTest { get; set; }

    internal void CancelConnectForTest() => _connectCts?.Cancel();

    /// <summary>
    /// Null becomes an empty payload. The settings go out on signaling as stream_settings_request
    /// and, if the input channel is open, as stream_settings_update.
    /// </summary>
    public void UpdateStreamSettings(Dictionary<string, object>? settingsPayload)
    {
        _streamSettingsPayload = settingsPayload ?? new Dictionary<string, object>();
        SendStreamSettingsOverSignaling("stream_settings_request");
        SendStreamSettingsOverDataChannel("stream_settings_update");
    }

    private void SendStreamSettingsOverSignaling(string eventName)
    {
        // Payload keys are copied first, so a payload key named "type" or "event" is overwritten
        // by the system wrapper.
        var message = new Dictionary<string, object>(_streamSettingsPayload)
        {
            ["type"] = "system",
            ["event"] = eventName,
        };
        SendSignal(message);
    }

    private void SendStreamSettingsOverDataChannel(string eventName)
    {
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return;
        // Unlike the signaling form, the data-channel form nests the payload under a "settings"
        // key.
        SendSystemEventOnChannel(dc, eventName, new Dictionary<string, object?> { ["settings"] = _streamSettingsPayload });
    }

    public void SwitchToDisplay(int displayId)
    {
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return;
        // The host receives {"type":"system","event":"display_switch_request","displayID":id}.
        SendSystemEventOnChannel(dc, "display_switch_request", new Dictionary<string, object?> { ["displayID"] = displayId });
    }

    public void MoveActiveWindowToNextDisplay()
    {
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return;
        SendSystemEventOnChannel(dc, "move_active_window_to_next_display");
    }

    /// <summary>
    /// Drops empty text and sends only when the input channel is open. Example: after the host sent
    /// "abc" and it was applied locally, a local clipboard change to "abc" is not sent back.
    /// </summary>
    public void SendLocalClipboardText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return;
        // Don't echo back what we just sent or just received.
        if (text == _lastSentClipboardText || text == _lastAppliedRemoteClipboardText) return;
        _lastSentClipboardText = text;
        SendSystemEventOnChannel(dc, "clipboard_update", new Dictionary<string, object?> { ["text"] = text });
    }

    /// <summary>
    /// Records the text as both last applied and last sent before raising the event, so the local
    /// clipboard write it causes is not echoed to the host.
    /// </summary>
    private void ApplyRemoteClipboardText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        _lastAppliedRemoteClipboardText = text;
        _lastSentClipboardText = text;
        try { RemoteClipboardTextReceived?.Invoke(text); } catch { }
    }

    public void SendInput(string type, object payload) => SendInput(type, payload, null);

    /// <summary>
    /// Slot 1 is the main display and leaves the payload untouched; any other slot is tagged by
    /// SecondDisplay.WithSlot before sending.
    /// </summary>
    public void SendInput(string type, object payload, int? slot)
    {
        if (slot is { } s && s != 1) payload = SecondDisplay.WithSlot(payload, s);

        // A test sink receives every input first, bypassing the lifecycle gate, coalescing and
        // channels.
        var sink = InputSinkForTest;
        if (sink is not null)
        {
            sink(type, payload);
            return;
        }
        // Input is dropped outright while the lifecycle says the session should not send it.
        if (!_life.SendsInput) return;

        // Mouse moves are coalesced: only the latest position is sent on each drain tick.
        if (type == "mouse-move")
        {
            // Only the newest move is kept. The drain loop sends it at the next 8 ms tick.
            lock (_sync) { _pendingCoalescedMove = new PendingInput(type, payload); }
            ArmMoveDrain();
            return;
        }
        // Flushing the pending move first keeps order. A move followed by a click sends the move
        // before the click, so the click lands where the pointer last went.
        FlushCoalescedMove();
        DispatchInput(type, payload);
    }

    /// <summary>
    /// Routes one input. A mouse move prefers the open move channel, which does not wait for
    /// _inputReady. Other input needs the input channel open and ready. Anything that cannot go now
    /// is queued.
    /// </summary>
    private void DispatchInput(string type, object payload)
    {
        if (type == "mouse-move")
        {
            var move = _moveChannel;
            if (move is not null && move.readyState == RTCDataChannelState.open)
            {
                EmitInput(move, type, payload);
                return;
            }
        }
        var dc = _inputChannel;
        if (dc is not null && dc.readyState == RTCDataChannelState.open && _inputReady)
        {
            EmitInput(dc, type, payload);
            return;
        }
        lock (_sync)
        {
            // At the cap the oldest queued input is evicted, so the buffer holds the 64 newest
            // events.
            if (_pendingInputBuffer.Count >= PendingInputCap) _pendingInputBuffer.RemoveAt(0);
            _pendingInputBuffer.Add(new PendingInput(type, payload));
        }
    }

    /// <summary>
    /// Takes and clears the pending move under the lock, then sends outside it, so a move is
    /// dispatched at most once.
    /// </summary>
    private void FlushCoalescedMove()
    {
        PendingInput? pending;
        lock (_sync)
        {
            pending = _pendingCoalescedMove;
            _pendingCoalescedMove = null;
        }
        if (pending is { } move) DispatchInput(move.Type, move.Payload);
    }

    /// <summary>
    /// Starts the drain loop once per session. The loop keeps running while moves stop arriving,
    /// until teardown cancels it and clears _moveDrainTask.
    /// </summary>
    private void ArmMoveDrain()
    {
        lock (_sync)
        {
            // A loop is already running; the newly stored move will go out on its next tick.
            if (_moveDrainTask is not null) return;
            _moveDrainCts = new CancellationTokenSource();
            var token = _moveDrainCts.Token;
            _moveDrainTask = Task.Run(async () =>
            {
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        // Delay then flush. The first move after arming waits up to one interval
                        // before it is sent.
                        await Task.Delay(MoveCoalesceIntervalMs, token);
                        FlushCoalescedMove();
                    }
                }
                catch (OperationCanceledException) { }
            });
        }
    }

    /// <summary>
    /// Serializes the payload to a JSON object and adds the "type" key. Example: payload { x = 10,
    /// y = 20 } with type "mouse-down" gives {"x":10,"y":20,"type":"mouse-down"}. A payload that
    /// does not serialize to an object throws, and the input is dropped silently.
    /// </summary>
    private static void EmitInput(RTCDataChannel dc, string type, object payload)
    {
        try
        {
            var json = JsonSerializer.SerializeToNode<object>(payload)!.AsObject();
            json["type"] = type;
            dc.send(json.ToJsonString());
        }
        catch { }
    }

    /// <summary>
    /// Sends the queued inputs in arrival order. The list is copied and cleared under the lock, and
    /// the sends happen outside it.
    /// </summary>
    private void FlushPendingInput()
    {
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return;
        List<PendingInput> pending;
        lock (_sync)
        {
            pending = new List<PendingInput>(_pendingInputBuffer);
            _pendingInputBuffer.Clear();
        }
        foreach (var input in pending) EmitInput(dc, input.Type, input.Payload);
    }

    /// <summary>
    /// If the channel is already open when hooked, the open handler runs at once, because its open
    /// event may have fired before the subscription.
    /// </summary>
    private void HookInputChannel(RTCDataChannel ch)
    {
        ch.onmessage += OnInputChannelMessage;
        ch.onopen += OnInputChannelOpen;
        ch.onclose += OnInputChannelClose;
        if (ch.IsOpened || ch.readyState == RTCDataChannelState.open) OnInputChannelOpen();
    }

    /// <summary>
    /// Only closing matters for the move channel. It clears the field only if it still holds this
    /// channel, so a newer channel is not dropped.
    /// </summary>
    private void HookMoveChannel(RTCDataChannel ch)
    {
        ch.onclose += () =>
        {
            if (ReferenceEquals(_moveChannel, ch)) _moveChannel = null;
        };
    }

    /// <summary>
    /// Ready is set and queued input flushed first. Then the host is asked for its display list,
    /// told this client's features and sent the current stream settings, before re-asks are
    /// scheduled and file transfer is checked.
    /// </summary>
    private void OnInputChannelOpen()
    {
        _inputReady = true;
        InputReadyChanged?.Invoke(true);
        FlushPendingInput();
        var dc = _inputChannel;
        if (dc is not null && dc.readyState == RTCDataChannelState.open)
        {
            SendSystemEventOnChannel(dc, "display_inventory_request");
            // Advertises that this client can draw the cursor locally and handle file transfer.
            SendSystemEventOnChannel(dc, "client_capabilities", new Dictionary<string, object?>
            {
                ["features"] = new[] { "local_cursor", "file_transfer" },
            });
            SendSystemEventOnChannel(dc, "stream_settings_update", new Dictionary<string, object?> { ["settings"] = _streamSettingsPayload });
            ScheduleInventoryReasks();
        }
        MaybeEnableFileTransfer();
    }

    /// <summary>
    /// Clears readiness, firing the event only if it was set, and ends any file transfer, which
    /// depends on this channel for control.
    /// </summary>
    private void OnInputChannelClose()
    {
        if (_inputReady)
        {
            _inputReady = false;
            InputReadyChanged?.Invoke(false);
        }
        try { FileTransfer.SessionEnded(); } catch { }
    }

    /// <summary>
    /// Only string messages are parsed. Bare typed messages (secure-desktop state, SAS results,
    /// keyframe and codec replies) are handled here; everything with type "system" goes to
    /// HandleSystemDataChannelMessage; anything else is ignored, and malformed JSON is swallowed.
    /// </summary>
    private void OnInputChannelMessage(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data)
    {
        if (protocol != DataChannelPayloadProtocols.WebRTC_String) return;
        try
        {
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(data));
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeEl)) return;
            var type = typeEl.GetString();
            if (type == "secure-desktop-state")
            {
                HandleSecureDesktopState(root);
                return;
            }
            if (type == "sas-failed")
            {
                try { SasFailed?.Invoke(); } catch { }
                return;
            }
            if (type == "sas-sent") return;
            if (type is "keyframe_forced" or "codec_switched")
            {
                DiagnosticLogBuffer.Shared.Add("info", "session", "Host replied: " + type + ".");
                return;
            }
            if (type != "system") return;
            HandleSystemDataChannelMessage(root, dc);
        }
        catch { }
    }

    /// <summary>
    /// The same open-now check as the input channel, and a close ends any transfer in progress.
    /// </summary>
    private void HookFileChannel(RTCDataChannel ch)
    {
        ch.onmessage += OnFileChannelMessage;
        ch.onopen += OnFileChannelOpen;
        ch.onclose += () =>
        {
            try { FileTransfer.SessionEnded(); } catch { }
        };
        if (ch.IsOpened || ch.readyState == RTCDataChannelState.open) OnFileChannelOpen();
    }

    private void OnFileChannelOpen() => MaybeEnableFileTransfer();

    /// <summary>
    /// File transfer is enabled only when both input and file channels are open. The slot reconcile
    /// is sent only on the transition from disabled to enabled, not on every call.
    /// </summary>
    private void MaybeEnableFileTransfer()
    {
        var input = _inputChannel;
        var file = _fileChannel;
        if (input is null || input.readyState != RTCDataChannelState.open) return;
        if (file is null || file.readyState != RTCDataChannelState.open) return;
        var wasEnabled = FileTransfer.IsEnabled;
        FileTransfer.MarkEnabled();
        if (!wasEnabled && FileTransfer.IsEnabled)
        {
            try { FileTransfer.SendSlotReconcile(); } catch { }
        }
    }

    /// <summary>
    /// String-typed payloads are discarded; every binary payload goes to the file-transfer chunk
    /// handler.
    /// </summary>
    private void OnFileChannelMessage(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data)
    {
        // The file lane carries binary chunk frames only.
        if (protocol is DataChannelPayloadProtocols.WebRTC_String
            or DataChannelPayloadProtocols.WebRTC_String_Partial
            or DataChannelPayloadProtocols.WebRTC_String_Empty) return;
        try { FileTransfer.HandleChunkFrame(data); } catch { }
    }

    /// <summary>
    /// File-transfer control events are offered to FileTransfer first and stop here if it claims
    /// them. The remaining events are dispatched by name; unknown events and a missing or
    /// non-string "event" are ignored.
    /// </summary>
    private void HandleSystemDataChannelMessage(JsonElement payload, RTCDataChannel dc)
    {
        if (!payload.TryGetProperty("event", out var eventEl) || eventEl.ValueKind != JsonValueKind.String) return;
        var eventName = eventEl.GetString();
        if (eventName is not null && FileTransfer.HandleControlEvent(eventName, new JsonElementControlReader(payload))) return;

        switch (eventName)
        {
            case "client_info_request":
                RespondWithClientInfo(dc);
                return;
            case "clipboard_update":
                if (!payload.TryGetProperty("text", out var textEl) || textEl.ValueKind != JsonValueKind.String) break;
                var text = textEl.GetString();
                if (string.IsNullOrEmpty(text)) break;
                ApplyRemoteClipboardText(text);
                return;
            case "display_inventory":
                // One inventory message feeds three consumers: the second-display inventory, the
                // main display list, and the arrangement layout.
                HandleSecondDisplayInventory(payload);
                ApplyDisplayInventory(payload);
                HandleArrangeInventory(payload);
                return;
            case "display_arrange_state":
                HandleDisplayArrangeState(payload);
                return;
            case "second_display_state":
                HandleSecondDisplayState(payload);
                return;
            case "host_info":
                HandleHostInfo(payload);
                NotifyHostFeaturesChanged();
                return;
            case "display_switch_failed":
                // A failure tagged for slot 2 belongs to the second-display viewer; any other slot
                // goes to the main display's handler.
                if (SecondDisplay.SlotOf(payload) == 2)
                {
                    HandleSecondDisplaySwitchFailed(payload);
                    return;
                }
                HandleDisplaySwitchFailed(payload);
                return;
            case "stream_settings_ack":
                ApplyStreamSettingsAck(payload);
                HandleViewerStreamSettingsAck(payload);
                return;
            case "move_active_window_failed":
                HandleMoveActiveWindowFailed(payload);
                return;
            case "cursor_update":
                HandleCursorUpdate(payload);
                return;
            case "host_display_state":
                HandleHostDisplayState(payload);
                break;
        }
    }

    /// <summary>Ask the host to switch to the chosen codec.</summary>
    private void SendCodecSwitch(string codec, string reason)
    {
        // Logged at warn level so codec switches stand out in the diagnostic log.
        DiagnosticLogBuffer.Shared.Add("warn", "session", $"Asking the host to switch codec to {codec} ({reason}).");
        SendBareOnInputChannel(BuildCodecSwitch(codec, reason));
    }

    /// <summary>
    /// Ask the host for a keyframe: an RTCP PLI on the video stream plus a bare request on the input channel.
    /// </summary>
    private void SendKeyframeRequest(string reason)
    {
        // Sends an RTCP picture-loss indication from the local video SSRC to the remote one. It is
        // skipped when either track is missing or the remote SSRC is still 0 (not yet known).
        try
        {
            var pc = _pc;
            var video = pc?.VideoStream;
            uint remoteSsrc = video?.RemoteTrack?.Ssrc ?? 0;
            if (pc is not null && video?.LocalTrack is not null && remoteSsrc != 0)
            {
                pc.SendRtcpFeedback(SDPMediaTypesEnum.video,
                    new RTCPFeedback(video.LocalTrack.Ssrc, remoteSsrc, PSFBFeedbackTypesEnum.PLI));
            }
        }
        catch { }
        DiagnosticLogBuffer.Shared.Add("info", "session", "Asking the host for a keyframe (" + reason + ").");
        // The input-channel request goes out whether or not the PLI could be sent.
        SendBareOnInputChannel(BuildKeyframeRequest(reason));
    }

    /// <summary>
    /// The bare keyframe request: a single input-channel message with no "system" wrapper.
    /// </summary>
    internal static string BuildKeyframeRequest(string reason)
        => JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = "request_keyframe",
            ["reason"] = reason,
        });

    /// <summary>
    /// The codec is sent under both "codec" and "preferred_codec". Example: ("vp8","stall") gives
    /// {"type":"switch_codec","codec":"vp8","preferred_codec":"vp8","reason":"stall"}.
    /// </summary>
    internal static string BuildCodecSwitch(string codec, string reason)
        => JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = "switch_codec",
            ["codec"] = codec,
            ["preferred_codec"] = codec,
            ["reason"] = reason,
        });

    /// <summary>
    /// Send WITHOUT the "system" wrapper — the form the keyframe and codec messages use.
    /// </summary>
    private void SendBareOnInputChannel(string json)
    {
        // Sent as-is when the input channel is open; otherwise the message is dropped, with no
        // queueing.
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return;
        try { dc.send(json); } catch { }
    }

    /// <summary>
    /// Reorder the answer's video payload types so the preferred renderable codec is first.
    /// </summary>
    private string LifeOrderAnswerCodecs(string sdp)
    {
        // VP8 goes first only when a rebuild asked for it and this machine can decode it.
        // Otherwise H.264 goes first when decodable, and the host's order is kept when it is not.
        if (_lifePreferCodec == "vp8" && CanDecodeVp8()) return PreferCodecInAnswerSdp(sdp, "vp8");
        return PreferH264InAnswerSdp(sdp, CanDecodeH264());
    }

    /// <summary>
    /// The timeout-shaped failure, shared by the connect paths.
    /// </summary>
    private ConnectResult LifeConnectTimedOut(int connection)
    {
        // LifeStep applies effects synchronously, so a ShowFailure effect has already set
        // _lastError by the next line. The localized timeout text is the fallback.
        LifeStep(new SetupFailed(connection, SessionFailure.Of(FailureKey.Timeout)));
        return ConnectResult.Failure(_lastError ?? SessionStrings.FailTimeout(TargetDisplayName));
    }

    /// <summary>Fail attributed to the current lifecycle connection.</summary>
    private ConnectResult Fail(string message)
    {
        // The failure is attributed to the lifecycle's current connection, which can differ from
        // the one that called Fail if a newer attempt began in between.
        LifeStep(new SetupFailed(LifeConnection, LifeFailureFor(message)));
        return ConnectResult.Failure(message);
    }

    /// <summary>Maps the generic setup messages onto failure keys; anything else is a custom setup failure.</summary>
    private static SessionFailure LifeFailureFor(string message) => message switch
    {
        "Couldn't start the connection. Try again." => SessionFailure.Of(FailureKey.Signal),
        "Couldn't set up the connection. Try again." => SessionFailure.Of(FailureKey.Setup),
        "Couldn't complete the connection. Try again." => SessionFailure.Of(FailureKey.Generic),
        _ => SessionFailure.Custom(message, "setup_failed"),
    };

    /// <summary>
    /// An expected end with its own message and reason.
    /// </summary>
    private void FailExpected(int lifeConn, string message, string reason)
        => LifeStep(new SetupFailed(lifeConn, SessionFailure.Custom(message, reason)));

    /// <summary>
    /// Reset one session's codec readout and latched per-session flags.
    /// </summary>
    private void ResetVideoSessionCounters()
    {
        // The codec readout returns to "unknown", the upload prompt may fire again and remote
        // audio starts unmuted for each new attempt.
        _negotiatedVideoCodec = "unknown";
        _diagnosticAutoUploadFired = false;
        _remoteAudioMuted = false;
    }

    /// <summary>One-shot per unexpected session death (diagnostic auto-upload).</summary>
    private void FireUnexpectedSessionDeath(string terminateReason)
    {
        // Fires at most once until ResetVideoSessionCounters clears the latch. Handler exceptions
        // are swallowed.
        if (_diagnosticAutoUploadFired) return;
        _diagnosticAutoUploadFired = true;
        try { UnexpectedSessionDeath?.Invoke(terminateReason); } catch { }
    }

    /// <summary>
    /// Interpolated into the connecting, reconnect, timeout and failure messages.
    /// </summary>
    public string? TargetDisplayName { get; set; }

    /// <summary>
    /// The reconnect title is used only while rebuilding a session that had connected at least
    /// once; a first attempt that is retrying still shows the connecting title.
    /// </summary>
    public string ConnectingTitle
    {
        get
        {
            var life = _life;
            return life.Phase == LifecyclePhase.Rebuilding && life.EverConnected
                ? SessionStrings.ReconnectTitle(TargetDisplayName)
                : SessionStrings.ConnectingTitle(TargetDisplayName);
        }
    }

    public bool IsReconnecting
    {
        get
        {
            var life = _life;
            return life.Phase == LifecyclePhase.Rebuilding && life.EverConnected;
        }
    }

    /// <summary>
    /// The card title depends on whether the last failure's tone was an ordinary end; with no
    /// failure recorded, it uses the non-ended title.
    /// </summary>
    public string FailureCardTitle => SessionStrings.CardTitle(_lifeLastFailure?.Tone == FailureTone.Ended);

    internal LifecycleState LifecycleForTest => _life;

    /// <summary>
    /// The lifecycle's current connection id. Events for other ids are stale.
    /// </summary>
    private int LifeConnection => _life.ConnectionId;

    /// <summary>
    /// True only while the lifecycle is live and still on this connection. Rebuild and abandon
    /// checks use it after each await.
    /// </summary>
    private bool LifeIsCurrent(int connection)
    {
        var life = _life;
        return life.IsLive && life.ConnectionId == connection;
    }

    /// <summary>
    /// Computes the next state and effects under _lifeSync and publishes the state, but defers
    /// applying the effects. The caller can therefore act on the result (as the displaced path
    /// does) before running them outside the lock. TearsDown reports whether a Teardown effect is
    /// among them.
    /// </summary>
    private (LifecycleState After, bool TearsDown, Func<Task> Apply) LifeStepDeferred(LifecycleEvent ev, string? teardownReason = null)
    {
        LifecycleState after;
        IReadOnlyList<LifecycleEffect> effects;
        lock (_lifeSync)
        {
            (after, effects) = SessionLifecycle.Step(_life, ev, LifecycleClock());
            _life = after;
        }
        return (after, effects.Any(e => e is Teardown), () => LifeApplyAsync(after, effects, teardownReason));
    }

    /// <summary>
    /// Applies at once and discards the teardown task, for callers that cannot await.
    /// </summary>
    private void LifeStep(LifecycleEvent ev, string? teardownReason = null)
        => _ = LifeStepDeferred(ev, teardownReason).Apply();

    /// <summary>
    /// Applies at once and returns the teardown task, so the caller finishes only after teardown
    /// does.
    /// </summary>
    private Task LifeStepAsync(LifecycleEvent ev, string? teardownReason = null)
        => LifeStepDeferred(ev, teardownReason).Apply();

    /// <summary>The lifecycle's mirror to the UI surfaces when a session ends with a failure card.</summary>
    private void LifeShowFailure(SessionFailure failure)
    {
        // Records the failure, sets the user-facing error text and logs the outcome. Ended-tone
        // failures log at info level, others at warn.
        _lifeLastFailure = failure;
        _lastError = SessionStrings.Message(failure, TargetDisplayName);
        DiagnosticLogBuffer.Shared.Add(
            failure.Tone == FailureTone.Ended ? "info" : "warn",
            "session", $"Session over: {failure.Key} ({failure.Reason}).");
        // Lost and timeout failures also log the candidate tally, labelled with the failure
        // reason.
        if (failure.Key is FailureKey.Lost or FailureKey.Timeout) LogIceCandidateTally(failure.Reason);
        // Only these failure kinds raise the diagnostic-upload prompt: lost, host in use, not
        // found, plan required, setup, and the custom "setup_failed" cases produced by
        // LifeFailureFor.
        if (failure.Key is FailureKey.Lost or FailureKey.HostInUse or FailureKey.NotFound or FailureKey.PlanRequired or FailureKey.Setup
            || (failure.Key == FailureKey.Custom && failure.Reason == "setup_failed"))
            FireUnexpectedSessionDeath(failure.Reason);
    }

    /// <summary>Telemetry events carry the host platform in addition to their own properties.</summary>
    private void LifeTrack(Track track)
    {
        // Without an analytics service, lifecycle telemetry is dropped. Every event carries the
        // current host_platform alongside its own properties.
        if (_analytics is null) return;
        var props = new Dictionary<string, object>(track.Props, StringComparer.Ordinal) { ["host_platform"] = HostPlatform };
        _analytics.Track(track.Name, props);
    }

    // The backstop timer ticks the lifecycle every 250ms while it needs ticks.
    private void LifeEnsureTicker()
    {
        // Starts only when the lifecycle wants ticks. The compare-exchange lets a single caller
        // start the loop while the rest return.
        if (LifecycleTickerDisabledForTest || !_life.NeedsTick) return;
        if (Interlocked.CompareExchange(ref _lifeTickerRunning, 1, 0) != 0) return;

        _ = Task.Run(async () =>
        {
            try
            {
                // Each pass waits 250 ms and then ticks. The loop ends once the lifecycle stops
                // asking for ticks.
                while (_life.NeedsTick && !LifecycleTickerDisabledForTest)
                {
                    await Task.Delay(250).ConfigureAwait(false);
                    // Each tick carries the running count of decoded frames.
                    LifeStep(new Tick(DecodedVideoFrameCount));
                }
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "session", "Lifecycle tick failed.", ex);
            }
            finally
            {
                // The flag is cleared before the re-check below. A transition that needed ticks
                // while the loop was exiting then starts a new loop instead of being missed.
                Interlocked.Exchange(ref _lifeTickerRunning, 0);
            }
            // A transition may have landed while the ticker was exiting; rearm if ticks are still needed.
            LifeEnsureTicker();
        });
    }

    /// <summary>Seam: exactly what one ticker pass does.</summary>
    internal void LifecycleTickForTest() => LifeStep(new Tick(DecodedVideoFrameCount));

    private void LifeEnsureNetworkWatch()
    {
        // The exchange makes subscription happen once, even when several attempts begin
        // concurrently.
        if (Interlocked.Exchange(ref _lifeNetworkWatching, 1) == 1) return;
        try
        {
            // An availability change passes its flag; an address change passes null, so
            // LifeOnNetwork queries the current availability.
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, e) => LifeOnNetwork(e.IsAvailable);
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (_, _) => LifeOnNetwork(null);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "session", "Network change watch unavailable.", ex);
        }
    }

    /// <summary>
    /// Ignored unless a session is live. A failed availability query is treated as no information,
    /// and no event is stepped.
    /// </summary>
    private void LifeOnNetwork(bool? available)
    {
        if (!_life.IsLive) return;
        bool usable;
        try
        {
            usable = available ?? System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        }
        catch { return; }
        LifeStep(usable ? new NetworkUsable() : new NetworkLost());
    }

    /// <summary>Seam: drive the network watch without a host.</summary>
    internal void SimulateNetworkForTest(bool usable)
        => LifeStep(usable ? new NetworkUsable() : new NetworkLost());

    /// <summary>A new connection supersedes whatever was in flight.</summary>
    private void LifeSupersede()
    {
        // Ends a live session as user_ended, with "superseded" as the teardown reason. It does
        // nothing when no session is live.
        if (!_life.IsLive) return;
        LifeStep(new UserEnded("user_ended"), "superseded");
    }

    /// <summary>Create is about to run; the lifecycle clock starts now.</summary>
    private int LifeBegin(SessionKind kind, string? deviceId, string? platformHint)
    {
        // Records the target for rebuilds and clears the previous codec preference and failure
        // before the lifecycle allocates a new connection id.
        LifeEnsureNetworkWatch();
        _lifeTargetDeviceId = deviceId;
        _lifeHostPlatformHint = platformHint;
        _lifePreferCodec = null;
        _lifeLastFailure = null;
        // Decode capabilities go in with the request, so the lifecycle knows which codecs a later
        // recovery can ask for.
        var (state, _, run) = LifeStepDeferred(new ConnectRequested(
            kind,
            CanDecodeH264(),
            CanDecodeVp8()));
        // Set before the effects run, so anything they trigger is attributed to the new
        // connection.
        _lifeEstablishingConnection = state.ConnectionId;
        run();
        return state.ConnectionId;
    }

    /// <summary>
    /// Records the create failure and builds the message from the failure and the lifecycle's
    /// session kind, so support and unattended sessions get their own wording.
    /// </summary>
    private ConnectResult LifeCreateFailed(int connection, CreateFailure failure)
    {
        LifeStep(new CreateFailed(connection, failure));
        return ConnectResult.Failure(SessionStrings.Message(
            SessionFailure.ForCreate(failure, _life.Kind), TargetDisplayName));
    }

    /// <summary>Create the unattended session, refreshing the token once on a 401.</summary>
    private async Task<(ClientRelayClient.CreateSessionResponse? Created, string Token, CreateFailure? Failure)>
        LifeCreateSessionAsync(string hostDeviceId, string token, CancellationToken ct)
    {
        // Retries only once. Example: a 401 on attempt 0 refreshes the token and loops; a second
        // 401 on attempt 1 skips the filtered handler and maps to Unauthorized. Any other status
        // maps directly.
        var relay = new ClientRelayClient(_relayBaseUrl);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // WaitAsync(ct) stops the wait when the attempt is cancelled, even if the request
                // itself is still in progress.
                var created = await relay.CreateUnattendedSessionAsync(hostDeviceId, token, ct).WaitAsync(ct)
                    .ConfigureAwait(false);
                return (created, token, null);
            }
            // Before the generic handler: an abandoned connection is neither a failure to count nor to report.
            catch (OperationCanceledException) { throw; }
            catch (RelayStatusException ex) when (ex.Status == 401 && attempt == 0)
            {
                // Token expired mid-dial. Recover once with a fresh token; if that fails, report unauthorized.
                var t = await _tokenProvider().ConfigureAwait(false);
                // If the refresh produces nothing, the original token is returned with
                // Unauthorized and no retry happens.
                if (string.IsNullOrEmpty(t)) return (null, token, CreateFailure.Unauthorized);
                token = t;
            }
            catch (RelayStatusException ex)
            {
                // Status mapping: 401 Unauthorized, 402 PlanRequired, 403 Forbidden, 404 NotFound;
                // any other status, such as 500, is Other.
                return (null, token, ex.Status switch
                {
                    401 => CreateFailure.Unauthorized,
                    402 => CreateFailure.PlanRequired,
                    403 => CreateFailure.Forbidden,
                    404 => CreateFailure.NotFound,
                    _ => CreateFailure.Other,
                });
            }
            catch (Exception ex) when (ex is HttpRequestException or SocketException or IOException)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "connect", "Session create failed on the network.", ex);
                // Transport-level failures (HTTP, socket, IO) map to Unreachable rather than
                // Other, so the message can point at connectivity.
                return (null, token, CreateFailure.Unreachable);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "connect", "Session create failed.", ex);
                return (null, token, CreateFailure.Other);
            }
        }
    }

    /// <summary>An attempt whose connection was abandoned mid-setup built a peer nobody will use — close it.</summary>
    private async Task LifeCloseIfAbandonedAsync(int connection)
    {
        // Returns at once while this connection is still current. Otherwise it tears down with
        // forRebuild true, so the newer connection's UI state is not flipped to Disconnected.
        if (LifeIsCurrent(connection)) return;
        DiagnosticLogBuffer.Shared.Add("info", "session", $"Connection {connection} was abandoned during setup; closing it.");
        await DisconnectCoreAsync("abandoned", forRebuild: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one automatic rebuild for the connection the effect named. It repeats connect's steps
    /// without the lifecycle begin: tear down, token, create, establish. Currency is re-checked
    /// after each wait, so a newer session or a human connect cancels it silently.
    /// </summary>
    private async Task RunRebuildAsync(Rebuild rebuild)
    {
        var connection = rebuild.Connection;
        if (!LifeIsCurrent(connection)) return;
        // Cancels whatever setup holds the entry lock, so the rebuild does not wait out its full
        // timeout.
        try { _connectCts?.Cancel(); } catch { }

        await _connectEntryLock.WaitAsync().ConfigureAwait(false);
        try
        {
            try
            {
                // Re-checked after waiting for the lock, because a human connect may have
                // superseded this connection meanwhile.
                if (!LifeIsCurrent(connection)) return;
                var deviceId = _lifeTargetDeviceId;
                var platformHint = _lifeHostPlatformHint;
                DiagnosticLogBuffer.Shared.Add("info", "session",
                    $"Rebuilding the session (connection {connection}, relayOnly={rebuild.RelayOnly}, " +
                    $"prefer={rebuild.PreferCodec ?? "default"}).");
                // forRebuild keeps the UI in the connecting state through the teardown instead of
                // flashing Disconnected.
                await DisconnectCoreAsync("reconnect", forRebuild: true).ConfigureAwait(false);
                if (!LifeIsCurrent(connection)) return;
                // Support sessions begin with a null device id, so a rebuild of one reaches this
                // branch and ends with CreateFailure.Other.
                if (string.IsNullOrEmpty(deviceId))
                {
                    LifeStep(new CreateFailed(connection, CreateFailure.Other));
                    return;
                }

                _connectAttemptId++;
                _hostPlatformHint = platformHint;
                _targetDeviceId = deviceId;
                _isSupportSession = false;
                _activeSupportCode = null;
                _firstFrameSeen = false;
                _negotiatedVideoCodec = "unknown";
                _connectCts = new CancellationTokenSource(ConnectTimeout);
                var ct = _connectCts.Token;

                // Each rebuild reads a fresh token instead of reusing the one from the original
                // connect.
                var token = await _tokenProvider().ConfigureAwait(false);
                if (string.IsNullOrEmpty(token))
                {
                    LifeStep(new CreateFailed(connection, CreateFailure.NoToken));
                    return;
                }

                var (created, freshToken, failure) = await LifeCreateSessionAsync(deviceId, token, ct).ConfigureAwait(false);
                if (failure is { } createFailure)
                {
                    LifeStep(new CreateFailed(connection, createFailure));
                    return;
                }
                if (!LifeIsCurrent(connection)) return;

                _activeSessionId = created!.SessionId;
                LifeStep(new SessionCreated(connection, created.SessionId));
                // Set before establishing, so LifeOrderAnswerCodecs sees the rebuild's codec
                // preference when the host's offer arrives.
                _lifePreferCodec = rebuild.PreferCodec;
                _lifeEstablishingConnection = connection;
                // No pinned codec here: a rebuilt session offers every codec this machine can
                // decode.
                await EstablishPeerAndSignalingAsync(created.SessionId, null, freshToken, ct).ConfigureAwait(false);
                await LifeCloseIfAbandonedAsync(connection).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "session", "Rebuild attempt failed.", ex);
                // An unexpected error ends this rebuild as a generic create failure; the lifecycle
                // decides what follows.
                LifeStep(new CreateFailed(connection, CreateFailure.Other));
            }
        }
        finally
        {
            _connectEntryLock.Release();
        }
    }

    private RTCIceTransportPolicy LifeIceTransportPolicy()
        => _life.RelayOnly ? RTCIceTransportPolicy.relay : RTCIceTransportPolicy.all;

    private void LifeOnIceConnected(int connection)
    {
        // The connection counts as relayed when Plane Mode carries it or when the nominated pair
        // is known to use a relay; an unobserved pair counts as direct here.
        bool relayed = PlaneModeActiveForSession || (_transportRelayStateKnown && _activeTransportIsRelayed);
        LifeStep(new IceConnected(connection, relayed, DecodedVideoFrameCount));
    }

    /// <summary>
    /// Effects land through this, each wrapped in its own error boundary.
    /// </summary>
    private Task LifeApplyAsync(LifecycleState after, IReadOnlyList<LifecycleEffect> effects, string? teardownReason)
    {
        Task teardown = Task.CompletedTask;
        // The UI state is mirrored before effects run, so handlers they trigger read the new
        // phase.
        LifeSyncState();
        foreach (var effect in effects)
        {
            try
            {
                switch (effect)
                {
                    case Track track: LifeTrack(track); break;
                    case ShowPill pill:
                        try { RecoveryPillTextChanged?.Invoke(pill.Text); } catch { }
                        break;
                    case ShowFailure show:
                        LifeShowFailure(show.Failure);
                        break;
                    case Teardown:
                        // Only the connection this step belongs to may be torn down.
                        if (_life.ConnectionId != after.ConnectionId) break;
                        // The teardown reason prefers the caller's, then the failure's reason,
                        // then "session_ended".
                        teardown = DisconnectCoreAsync(teardownReason ?? after.Failure?.Reason ?? "session_ended", forRebuild: false);
                        break;
                    case Rebuild rebuild:
                        // Counted before the runner starts, so the count includes rebuilds that
                        // later abandon.
                        AutomaticReconnectAttempts++;
                        var runner = RebuildRunnerForTest;
                        // Runs on the thread pool, so the rebuild's lock wait and network work
                        // never block the caller that stepped the lifecycle.
                        if (runner is null) _ = Task.Run(() => RunRebuildAsync(rebuild));
                        else runner(rebuild);
                        break;
                    case RequestKeyframe keyframe: SendKeyframeRequest(keyframe.Reason); break;
                    case SwitchCodec codec: SendCodecSwitch(codec.Codec, codec.Reason); break;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "session", $"Lifecycle effect {effect.GetType().Name} failed.", ex);
            }
        }

        LifeEnsureTicker();
        return teardown;
    }

    /// <summary>
    /// Mirror the machine's phase into the state property the UI reads while the session is live. An ended
    /// machine passes through DisconnectCoreAsync, which owns the state then.
    /// </summary>
    private void LifeSyncState()
    {
        // Maps Connecting and Rebuilding to SessionState.Connecting, and every other live phase to
        // Connected. An ended machine is left to DisconnectCoreAsync.
        lock (_lifeStateSync)
        {
            var life = _life;
            if (!life.IsLive) return;
            SetState(life.Phase is LifecyclePhase.Connecting or LifecyclePhase.Rebuilding
                ? SessionState.Connecting : SessionState.Connected);
        }
    }

    /// <summary>
    /// Replays a fixed event sequence (end, request, create, codec, ICE connected, optional first
    /// frame) in one locked pass, without applying any effects.
    /// </summary>
    private int LifePrimeConnectedForTest(string sessionId, bool firstFrame)
    {
        lock (_lifeSync)
        {
            var now = LifecycleClock();
            var state = SessionLifecycle.Step(_life, new UserEnded("user_ended"), now).Item1;
            state = SessionLifecycle.Step(state, new ConnectRequested(SessionKind.Unattended, true, true), now).Item1;
            var connection = state.ConnectionId;
            state = SessionLifecycle.Step(state, new SessionCreated(connection, sessionId), now).Item1;
            state = SessionLifecycle.Step(state, new CodecNegotiated(connection, "h264"), now).Item1;
            state = SessionLifecycle.Step(state, new IceConnected(connection, false, 0), now).Item1;
            if (firstFrame) state = SessionLifecycle.Step(state, new FirstFrame(connection), now).Item1;
            _life = state;
            _lifeEstablishingConnection = connection;
            return connection;
        }
    }

    /// <summary>
    /// Puts the controller into a connected session without a peer or socket, and returns the
    /// generation that injected signaling frames must carry to be honoured.
    /// </summary>
    internal SignalGeneration PrimeSessionForTest(string sessionId, string? deviceId = null, bool firstFrame = true)
    {
        _activeSessionId = sessionId;
        _targetDeviceId = deviceId ?? "dev-test";
        _lifeTargetDeviceId = _targetDeviceId;
        _isSupportSession = false;
        _state = SessionState.Connected;
        _lastError = null;
        var connection = LifePrimeConnectedForTest(sessionId, firstFrame);
        var generation = new SignalGeneration(sessionId, ++_connectAttemptId) { LifeConnection = connection };
        _currentSignalGeneration = generation;
        return generation;
    }

    /// <summary>
    /// Attempt id -1 and a fresh object that never equals _currentSignalGeneration, so frames
    /// carrying it are always ignored.
    /// </summary>
    internal static SignalGeneration StaleGenerationForTest(string sessionId) => new(sessionId, -1);

    internal void SimulateSignalingClosedForTest(SignalGeneration generation, bool graceful = true)
        => OnSignalingSocketClosed(generation, graceful, null);

    internal void SimulateIceDropForTest(SignalGeneration generation, bool failed = false)
        => LifeStep(new IceDropped(generation.LifeConnection, failed));

    internal void SimulateIceConnectedForTest(SignalGeneration generation)
        => LifeOnIceConnected(generation.LifeConnection);

    internal bool AutoReconnectSuppressedForTest => _life.Latched;

    internal string? DisplacedSessionIdForTest => _takeover.DisplacedSessionId;

    /// <summary>
    /// The host's build version, from the session's host_info message. Null until the host announces
    /// itself; may stay null for a host that predates the version field.
    /// </summary>
    public string? RemoteHostVersion { get; private set; }

    /// <summary>The host's platform as self-reported; prefer <see cref="HostPlatform"/> (normalized).</summary>
    public string? RemoteHostPlatform { get; private set; }

    /// <summary>"consumer" or "professional"; null for hosts that never said.</summary>
    public string? RemoteHostSurface { get; private set; }

    /// <summary>The host's capability words; consumers gate on the words, never on the version.</summary>
    public IReadOnlyCollection<string>? HostFeatures { get; private set; }

    /// <summary>
    /// Exact, case-sensitive membership in the set reported by the last host_info. False before any
    /// host_info arrives.
    /// </summary>
    public bool HasHostFeature(string feature)
        => HostFeatures is { } f && f.Contains(feature);

    /// <summary>Fired when the host reports that the SAS injection failed.</summary>
    public event Action? SasFailed;

    /// <summary>Which OS the host side of the session runs.
    /// Resolution order: the host's own host_info announcement, then the connect-time hint, then "unknown".</summary>
    public string HostPlatform
        => NormalizeHostPlatform(RemoteHostPlatform) is "mac" or "windows" or "linux"
            ? NormalizeHostPlatform(RemoteHostPlatform)
            : (_hostPlatformHint ?? "unknown");

    /// <summary>darwin→mac, win32/windows→windows, linux→linux, empty/unrecognized→"unknown".</summary>
    public static string NormalizeHostPlatform(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "darwin" or "mac" or "macos" or "osx" => "mac",
        "windows" or "win32" or "win" => "windows",
        "linux" => "linux",
        _ => "unknown",
    };

    /// <summary>The host announces its version, platform, surface and features when the control channel
    /// opens. Hosts predating the version field send only the platform.</summary>
    private void HandleHostInfo(System.Text.Json.JsonElement payload)
    {
        // Every field is replaced on each host_info, not merged. A later message missing "version"
        // sets it back to null.
        RemoteHostVersion = payload.TryGetProperty("version", out var versionEl) && versionEl.ValueKind == System.Text.Json.JsonValueKind.String
            ? versionEl.GetString() : null;
        RemoteHostPlatform = payload.TryGetProperty("platform", out var platformEl) && platformEl.ValueKind == System.Text.Json.JsonValueKind.String
            ? platformEl.GetString() : null;
        RemoteHostSurface = payload.TryGetProperty("surface", out var surfaceEl) && surfaceEl.ValueKind == System.Text.Json.JsonValueKind.String
            ? surfaceEl.GetString() : null;
        HostFeatures = HostFeatureSet.Parse(payload);
        HostHeadless = HostResolution.ReadHeadless(payload);
        DiagnosticLogBuffer.Shared.Add("info", "session",
            $"Session peer versions — host: Scry {RemoteHostVersion ?? "unknown"}" +
            $" ({RemoteHostPlatform ?? "unknown"}{(RemoteHostSurface is { } surface ? ", " + surface : "")})" +
            $"; this client: Scry {ScryLinuxHost.Utilities.Constants.Version}.");
    }

    /// <summary>Answer identity requests over the data channel: email and device id, when this controller has
    /// them; empty strings otherwise.</summary>
    private void RespondWithClientInfo(RTCDataChannel dc)
    {
        // Skipped when the channel has closed. Missing identity values are sent as empty strings
        // so both keys are present.
        if (dc.readyState != RTCDataChannelState.open) return;
        var (email, deviceId) = _clientIdentityProvider?.Invoke() ?? (null, null);
        SendSystemEventOnChannel(dc, "client_info_response", new Dictionary<string, object?>
        {
            ["email"] = email ?? string.Empty,
            ["deviceId"] = deviceId ?? string.Empty,
        });
    }

    private void ApplyDisplayInventory(System.Text.Json.JsonElement payload)
    {
        var displays = new List<RemoteDisplay>();
        if (payload.TryGetProperty("displays", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                // Entries without an integer id or a string name are skipped. Missing or
                // non-integer width and height become 0. Example: {"id":2,"name":"Side"} gives
                // RemoteDisplay(2,"Side",0,0).
                if (!item.TryGetProperty("id", out var idEl) || !idEl.TryGetInt32(out var id)) continue;
                if (!item.TryGetProperty("name", out var nameEl) || nameEl.ValueKind != System.Text.Json.JsonValueKind.String) continue;
                int w = 0, h = 0;
                if (item.TryGetProperty("width", out var wEl)) wEl.TryGetInt32(out w);
                if (item.TryGetProperty("height", out var hEl)) hEl.TryGetInt32(out h);
                displays.Add(new RemoteDisplay(id, nameEl.GetString() ?? $"Display {id}", w, h));
            }
        }
        int? active = null;
        // A numeric activeDisplayID outside the int range makes GetInt32 throw, which the caller's
        // catch turns into a dropped message.
        if (payload.TryGetProperty("activeDisplayID", out var activeEl) && activeEl.ValueKind == System.Text.Json.JsonValueKind.Number)
            active = activeEl.GetInt32();
        // Only a non-empty list stops the scheduled re-asks.
        NoteDisplayInventory(displays.Count);
        DisplayInventoryChanged?.Invoke(displays, active);
    }

    /// <summary>Turn the host's stream-settings acknowledgement into a status line for the UI.</summary>
    private void ApplyStreamSettingsAck(System.Text.Json.JsonElement payload)
    {
        // Example: accepted true with notes ["Capped at 30 fps."] gives "Host applied stream
        // settings. Capped at 30 fps."; a missing or non-true accepted gives the "could not apply"
        // form.
        var accepted = payload.TryGetProperty("accepted", out var acceptedEl) && acceptedEl.ValueKind == System.Text.Json.JsonValueKind.True;
        var notes = new List<string>();
        if (payload.TryGetProperty("notes", out var notesEl) && notesEl.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var note in notesEl.EnumerateArray())
            {
                if (note.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var text = note.GetString();
                    if (!string.IsNullOrEmpty(text)) notes.Add(text);
                }
            }
        }
        var notesSuffix = notes.Count > 0 ? " " + string.Join(" ", notes) : string.Empty;
        var message = accepted
            ? $"Host applied stream settings.{notesSuffix}"
            : $"Host could not apply stream settings.{notesSuffix}";
        StreamSettingsStatusChanged?.Invoke(message);
    }

    // Sends a "system"-wrapped event on the given channel.
    private static void SendSystemEventOnChannel(RTCDataChannel dc, string eventName, IDictionary<string, object?>? extra = null)
    {
        // Wraps the event as {"type":"system","event":name} plus any extra keys. An extra key
        // named type or event overwrites the wrapper, and send errors are swallowed.
        if (dc.readyState != RTCDataChannelState.open) return;
        try
        {
            var dict = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["type"] = "system",
                ["event"] = eventName,
            };
            if (extra is not null) foreach (var kvp in extra) dict[kvp.Key] = kvp.Value;
            dc.send(JsonSerializer.Serialize(dict));
        }
        catch { }
    }

    // -------------------------------------------------------------------
    // Secure desktop / SAS — viewer-side handling of the host's
    // secure-desktop state events.
    // -------------------------------------------------------------------

    /// <summary>True while the host is on its secure desktop (UAC prompt / lock screen).</summary>
    public bool SecureDesktopActive => _secureDesktopActive;

    /// <summary>"uac" or "lock" while a secure desktop is active; null otherwise.</summary>
    public string? SecureDesktopKind => _secureDesktopKind;

    /// <summary>
    /// Handle the host's secure-desktop state event: record it and fire
    /// <see cref="SecureDesktopStateChanged"/> so the viewer window can
    /// show the banner and gate the Send SAS affordance.
    /// </summary>
    private void HandleSecureDesktopState(System.Text.Json.JsonElement payload)
    {
        // Only a literal JSON true counts as active. The kind is read only when active, so an
        // inactive state always reports a null kind.
        var active = payload.TryGetProperty("active", out var aEl) && aEl.ValueKind == System.Text.Json.JsonValueKind.True;
        string? kind = null;
        if (active && payload.TryGetProperty("kind", out var kEl) && kEl.ValueKind == System.Text.Json.JsonValueKind.String)
            kind = kEl.GetString();

        _secureDesktopActive = active;
        _secureDesktopKind = active ? kind : null;
        try { SecureDesktopStateChanged?.Invoke(active, _secureDesktopKind); } catch { }
    }

    private void ResetSecureDesktopState()
    {
        // Raises the event only when a secure desktop was showing, so routine teardowns do not
        // send a spurious false.
        if (!_secureDesktopActive) return;
        _secureDesktopActive = false;
        _secureDesktopKind = null;
        try { SecureDesktopStateChanged?.Invoke(false, null); } catch { }
    }

    /// <summary>
    /// Ask the host to inject Ctrl+Alt+Del: a bare type:"send-sas" message on the input channel
    /// (no "system" wrapper).
    /// </summary>
    public void SendCtrlAltDel()
    {
        // Sent only when the input channel is open. The host's reply arrives as "sas-failed" or
        // "sas-sent" in OnInputChannelMessage.
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return;
        try
        {
            var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["type"] = "send-sas",
            };
            dc.send(JsonSerializer.Serialize(payload));
        }
        catch { }
    }

    private async Task ListenSignalAsync(ClientWebSocket ws, SignalGeneration generation, CancellationToken token)
    {
        // Reads in 16 KiB chunks and joins fragments until EndOfMessage, so a larger frame such as
        // an SDP offer arrives whole.
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        try
        {
            while (!token.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                ms.SetLength(0);
                WebSocketReceiveResult recv;
                do
                {
                    recv = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (recv.MessageType == WebSocketMessageType.Close)
                    {
                        OnSignalingSocketClosed(generation, graceful: true, ex: null);
                        return;
                    }
                    ms.Write(buffer, 0, recv.Count);
                } while (!recv.EndOfMessage);

                // Each frame is handled to completion before the next receive, so signaling
                // messages are processed in the order they arrived.
                await HandleSignalAsync(Encoding.UTF8.GetString(ms.ToArray()), generation);
            }
        }
        catch (OperationCanceledException) { /* normal cleanup */ }
        catch (Exception ex)
        {
            // Any other receive error counts as a dropped socket. Cancellation, seen just above,
            // is the normal teardown path and reports nothing.
            OnSignalingSocketClosed(generation, graceful: false, ex);
        }
    }

    /// <summary>
    /// The signaling socket's read loop ended, cleanly or not. Whether to act is the lifecycle's decision.
    /// </summary>
    private void OnSignalingSocketClosed(SignalGeneration generation, bool graceful, Exception? ex)
    {
        // After a takeover the close is expected, so only a log line is written. A close from a
        // superseded generation is ignored; only the current socket's close reaches the lifecycle.
        if (_takeover.Displaced) { DiagnosticLogBuffer.Shared.Add("info", "session", $"Signaling closed after a takeover ({(graceful ? "graceful" : "dropped")}) — standing down, no reconnect."); return; }
        if (!ReferenceEquals(generation, _currentSignalGeneration)) return;
        DiagnosticLogBuffer.Shared.Add(graceful ? "info" : "warn", "session", $"Signaling socket closed ({(graceful ? "graceful" : "dropped")}).", ex);
        LifeStep(new SignalClosed(generation.LifeConnection), "signal_closed");
    }

    /// <summary>
    /// Dispatch one signaling frame. Frames from a superseded socket generation are ignored.
    /// </summary>
    internal async Task HandleSignalAsync(string text, SignalGeneration generation)
    {
        // Unparseable text is dropped silently. Frames from a generation other than the current
        // one are logged at debug level and ignored before any field is read.
        JsonDocument doc;
        try { doc = JsonDocument.Parse(text); }
        catch { return; }

        using (doc)
        {
            var signalGeneration = generation;
            var signalCurrent = ReferenceEquals(signalGeneration, _currentSignalGeneration);
            if (!signalCurrent)
            {
                DiagnosticLogBuffer.Shared.Add("debug", "session", $"Ignoring signaling frame from a superseded session (attempt {signalGeneration.AttemptId}).");
                return;
            }
            if (!doc.RootElement.TryGetProperty("type", out var typeEl)) return;
            var type = typeEl.GetString();

            switch (type)
            {
                case "system":
                    if (!doc.RootElement.TryGetProperty("event", out var systemEl)) break;
                    var evName = systemEl.GetString();
                    // Each time the host (re)joins, it is sent the current stream settings again.
                    if (evName is "ready" or "peer_joined")
                    {
                        // Re-send the presentation settings whenever the host (re)joins.
                        SendStreamSettingsOverSignaling("stream_settings_request");
                        break;
                    }
                    if (evName == "displaced")
                    {
                        // The event's sessionId, if any, is checked against the active and the
                        // generation's session before anything acts on it.
                        var displacedSession = doc.RootElement.TryGetProperty("sessionId", out var dEl) ? dEl.GetString() : null;
                        // A displaced event meant for a session we already left must not reach the lifecycle.
                        if (!HostTakeoverGuard.ShouldHonourDisplaced(displacedSession, _activeSessionId, signalGeneration.SessionId, signalCurrent))
                        {
                            DiagnosticLogBuffer.Shared.Add("info", "session", "Ignoring a displaced event for a session we already left (frame=" + (displacedSession ?? "none") + ").");
                            return;
                        }
                        // The step is computed first and applied later. The takeover latch and
                        // error text are set only if the lifecycle actually ended this session as
                        // displaced.
                        var deferDisplaced = LifeStepDeferred(new Displaced(signalGeneration.LifeConnection, displacedSession), "displaced");
                        if (deferDisplaced.After.Failure?.Key != FailureKey.EndDisplaced) break;
                        // Latched before the teardown runs, so the socket-closed handler sees the
                        // takeover and does not try to recover.
                        _takeover.MarkDisplaced(displacedSession ?? _activeSessionId);
                        // Stand down before the close so the socket-closed handler knows this end was intended.
                        _lastError = "Another device connected to this computer.";
                        DiagnosticLogBuffer.Shared.Add("warn", "session", "Another device connected to this host — ending this session and standing down (no auto-reconnect).");
                        await deferDisplaced.Apply();
                        return;
                    }
                    if (evName == "peer_left")
                    {
                        // Only the host's departure begins recovery.
                        if (doc.RootElement.TryGetProperty("role", out var roleEl) && roleEl.GetString() == "host")
                        {
                            // The guard records each host departure and returns true when repeated
                            // takeovers should make this client yield. That only adds a log line
                            // here; the HostLeft step follows either way.
                            if (_takeover.NoteHostDisplacement(DateTime.UtcNow))
                                DiagnosticLogBuffer.Shared.Add("warn", "session",
                                    "Host taken over repeatedly (3x in 12s) — yielding instead of reconnecting.");
                            // A peer_left from any role other than host falls through to the
                            // checks below.
                            await LifeStepAsync(new HostLeft(signalGeneration.LifeConnection), "peer_left");
                            return;
                        }
                    }
                    if (evName == "replaced")
                    {
                        // The relay replaced our own socket; the lifecycle decides whether to recover.
                        await LifeStepAsync(new Replaced(signalGeneration.LifeConnection), "replaced");
                        return;
                    }
                    if (evName == "error" && doc.RootElement.TryGetProperty("error", out var errEl))
                    {
                        var relayCode = errEl.GetString() ?? "unknown";
                        var relayMessage = doc.RootElement.TryGetProperty("message", out var remEl) ? remEl.GetString() : null;
                        DiagnosticLogBuffer.Shared.Add("warn", "session", $"Peer/relay error event: code={relayCode}.");
                        // The relay's error code and optional message both go to the lifecycle,
                        // and the code becomes part of the teardown reason.
                        await LifeStepAsync(new SystemError(signalGeneration.LifeConnection, relayCode, relayMessage), $"relay error: {relayCode}");
                        return;
                    }
                    break;

                case "offer":
                {
                    if (!doc.RootElement.TryGetProperty("sdp", out var sdpEl)) break;
                    var sdp = sdpEl.GetString();
                    // An offer without a non-empty sdp string is ignored.
                    if (string.IsNullOrEmpty(sdp)) break;
                    await ApplyOfferAsync(sdp);
                    break;
                }

                case "ice":
                {
                    // With no peer, candidates are dropped. Without a remote description yet, they
                    // are queued for ApplyOfferAsync to add after the offer.
                    var pc = _pc;
                    if (pc is null) break;
                    var candStr = doc.RootElement.TryGetProperty("candidate", out var cEl) ? cEl.GetString() : null;
                    if (string.IsNullOrEmpty(candStr)) break;
                    var sdpMid = doc.RootElement.TryGetProperty("sdpMid", out var mEl) ? mEl.GetString() : null;
                    // sdpMLineIndex defaults to 0 when absent or not a number.
                    ushort sdpMlIndex = 0;
                    if (doc.RootElement.TryGetProperty("sdpMLineIndex", out var iEl) && iEl.ValueKind == JsonValueKind.Number)
                        sdpMlIndex = (ushort)iEl.GetInt32();

                    var init = new RTCIceCandidateInit
                    {
                        candidate = candStr,
                        sdpMid = sdpMid ?? string.Empty,
                        sdpMLineIndex = sdpMlIndex,
                    };

                    if (pc.remoteDescription is null)
                    {
                        lock (_sync) _pendingRemoteCandidates.Add(init);
                    }
                    else
                    {
                        pc.addIceCandidate(init);
                    }
                    break;
                }

                case "bye":
                {
                    // The host's reason is passed through to the lifecycle.
                    var reason = doc.RootElement.TryGetProperty("reason", out var reasonEl) && reasonEl.ValueKind == JsonValueKind.String
                        ? reasonEl.GetString() : null;
                    // The host's reason may be null. The teardown reason passed on is always
                    // "peer_bye".
                    await LifeStepAsync(new ByeReceived(signalGeneration.LifeConnection, reason), "peer_bye");
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Probes both in-process FFmpeg and the ffmpeg process, so either route is enough to advertise
    /// H.264.
    /// </summary>
    internal static bool CanDecodeH264()
    {
        // Either the in-process FFmpeg libraries load, or an ffmpeg process can decode H.264.
        return FFmpegLibInitializer.TryEnsureInitialized()
               || FfmpegProcessDecoder.CanDecode(VideoCodecsEnum.H264);
    }

    /// <summary>
    /// Only the external ffmpeg process is consulted for VP8.
    /// </summary>
    internal static bool CanDecodeVp8()
    {
        // VP8 decodes only through the ffmpeg process.
        return FfmpegProcessDecoder.CanDecode(VideoCodecsEnum.VP8);
    }

    /// <summary>True iff at least one codec on this machine can actually decode a stream. When this is false the
    /// viewer must refuse the session up front.</summary>
    internal static bool CanDecodeAnyVideo() => CanDecodeH264() || CanDecodeVp8();

    /// <summary>
    /// The setRemoteDescription half of the offer step.
    /// </summary>
    internal static SetDescriptionResultEnum ApplyHostOffer(RTCPeerConnection pc, string sdp)
    {
        // The offer is applied through IceDestinationPin rather than calling setRemoteDescription
        // directly.
        return IceDestinationPin.SetRemoteDescription(pc, new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = sdp }, "offer");
    }

    /// <summary>
    /// Ensure the peer connection carries one receive-only video track per video m-line the host's offer
    /// declares, so the answer has an m-line for every offered one.
    ///
    /// Returns the number of receivers added.
    /// </summary>
    internal static int EnsureVideoReceivers(RTCPeerConnection pc, string sdp, List<SDPAudioVideoMediaFormat>? formats)
    {
        // Adds a receive-only video track for each video section beyond those already present.
        // Example: an offer with 2 video sections and 1 existing track adds 1 and returns 1; if
        // tracks already match or exceed the sections, nothing is added.
        int offered = SecondDisplay.VideoMids(sdp).Count;
        int existing = 0;
        foreach (var v in pc.VideoStreamList)
            if (v.LocalTrack is not null) existing++;

        int added = 0;
        for (int i = existing; i < offered; i++)
        {
            pc.addTrack(new MediaStreamTrack(
                SDPMediaTypesEnum.video, false,
                formats ?? BuildClientVideoFormats(null, CanDecodeH264(), CanDecodeVp8()),
                MediaStreamStatusEnum.RecvOnly));
            added++;
        }

        if (added > 0)
            DiagnosticLogBuffer.Shared.Add("info", "session",
                $"Added {added} video receiver(s) for the host's offer ({offered} video sections).");
        return added;
    }

    /// <summary>
    /// Applies the host's offer and answers it. Steps: strip codecs that cannot render, add
    /// receivers, set the remote description, drain queued candidates, create the answer, rewrite
    /// its H.264 level and codec order, verify video survived, then set and send it. Any failure
    /// reports a setup failure and sends no answer.
    /// </summary>
    private async Task ApplyOfferAsync(string sdp)
    {
        var pc = _pc; if (pc is null) return;
        try
        {
            // Codecs this client cannot render are stripped from the offer before it is applied.
            var filteredSdp = StripUnsupportedVideoCodecsFromOfferSdp(sdp);
            DiagnosticLogBuffer.Shared.Add("info", "session",
                $"Offer video codecs: {SummarizeVideoCodecs(filteredSdp)}");

            // One video receiver per m-line the host's offer declares.
            EnsureVideoReceivers(pc, filteredSdp, _clientVideoFormats);

            var applyResult = ApplyHostOffer(pc, filteredSdp);
            // The second-display router learns the offer's video section ids only when the offer
            // applied cleanly.
            if (applyResult == SetDescriptionResultEnum.OK) _secondRouter.OnOffer(SecondDisplay.VideoMids(filteredSdp));
            if (applyResult != SetDescriptionResultEnum.OK)
            {
                DiagnosticLogBuffer.Shared.Add("error", "session", $"setRemoteDescription failed: {applyResult}.");
                Fail("Couldn't set up the connection. Try again.");
                return;
            }

            // Drain ICE candidates that arrived before the remote description.
            List<RTCIceCandidateInit> drain;
            lock (_sync)
            {
                drain = new List<RTCIceCandidateInit>(_pendingRemoteCandidates);
                _pendingRemoteCandidates.Clear();
            }
            // Candidates are added only after the remote description exists, in arrival order.
            foreach (var init in drain) pc.addIceCandidate(init);

            var answer = pc.createAnswer(null);
            // Raise the H.264 level so large frames negotiate H.264.
            answer.sdp = PinH264LevelInSdp(answer.sdp);
            // Ordering runs after level pinning, so it reorders the pinned payload list.
            answer.sdp = LifeOrderAnswerCodecs(answer.sdp);
            var orderedSummary = SummarizeVideoCodecs(answer.sdp);
            DiagnosticLogBuffer.Shared.Add("info", "session", $"Answer video codecs: {orderedSummary}");
            // When no usable video codec survives, the session fails instead of answering, with a
            // message chosen by whether this machine can decode anything.
            if (!HasNegotiatedVideo(answer.sdp))
            {
                var degradedFormats = BuildClientVideoFormats(null, CanDecodeH264(), CanDecodeVp8());
                DiagnosticLogBuffer.Shared.Add("error", "session",
                    $"No video codec in common with the host — offer had [{SummarizeVideoCodecs(filteredSdp)}], this machine can offer [{string.Join(",", degradedFormats.Select(f => f.Name()))}].");
                Fail(CanDecodeAnyVideo()
                    ? "This computer and that one don't share a video format. Update Scry on both machines and try again."
                    : "This computer is missing the video tool Scry needs to show that machine. Open Settings, then Permissions to install it.");
                return;
            }
            // The local description is set before the answer is sent, so ICE gathering for it has
            // started when the host receives it.
            await pc.setLocalDescription(answer);
            SendSignal(new { type = "answer", sdp = answer.sdp });
        }
        catch (Exception ex)
        {
            // Native diagnostic strings stay in the log; the UI gets a friendly message.
            DiagnosticLogBuffer.Shared.Add("error", "session", "Building the answer failed.", ex);
            Fail("Couldn't set up the connection. Try again.");
        }
    }

    /// <summary>
    /// Pin every H.264 fmtp line's profile-level-id level byte to 0x33 (Level 5.1).
    /// </summary>
    public static string PinH264LevelInSdp(string sdp)
    {
        // Replaces the two hex digits after the first four of every profile-level-id. Example:
        // "profile-level-id=ABCD12" becomes "profile-level-id=ABCD33". A null or empty SDP is
        // returned as-is.
        if (string.IsNullOrEmpty(sdp)) return sdp;
        return System.Text.RegularExpressions.Regex.Replace(
            sdp,
            @"(profile-level-id=[0-9A-Fa-f]{4})[0-9A-Fa-f]{2}",
            "${1}33");
    }

    /// <summary>
    /// Client-side video-codec ordering for the ANSWER SDP: when H.264 decode is available, H.264 (and the RTX
    /// payloads that repair it) move to the front of the first video m-line; otherwise the host's order stays.
    /// </summary>
    public static string PreferH264InAnswerSdp(string sdp, bool h264DecodeAvailable)
    {
        // Returns unchanged, or an empty string for null, when the SDP is empty or H.264 cannot be
        // decoded. The input's line-ending style is kept on output.
        if (string.IsNullOrEmpty(sdp) || !h264DecodeAvailable) return sdp ?? string.Empty;

        var newline = sdp.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lines = sdp.Replace("\r\n", "\n").Split('\n');

        // The payload-type maps are gathered from every video section. A payload type seen in a
        // later section overwrites an earlier one's mapping.
        var codecOf = new Dictionary<string, string>(StringComparer.Ordinal); // payload type -> codec name
        var aptOf = new Dictionary<string, string>(StringComparer.Ordinal); // RTX payload type -> wrapped payload type
        bool inVideo = false;
        foreach (var line in lines)
        {
            if (line.StartsWith("m=", StringComparison.Ordinal)) inVideo = line.StartsWith("m=video ", StringComparison.Ordinal);
            else if (inVideo)
            {
                var rt = System.Text.RegularExpressions.Regex.Match(line, @"^a=rtpmap:(\d+)\s+([A-Za-z0-9.\-]+)/");
                if (rt.Success) codecOf[rt.Groups[1].Value] = rt.Groups[2].Value.ToLowerInvariant();
                var fm = System.Text.RegularExpressions.Regex.Match(line, @"^a=fmtp:(\d+)\s+.*apt=(\d+)");
                if (fm.Success) aptOf[fm.Groups[1].Value] = fm.Groups[2].Value;
            }
        }
        if (codecOf.Count == 0) return sdp;

        // RTX keeps the codec it repairs: an apt that resolves to H.264 ranks with H.264.
        int rank(string pt)
        {
            // Example: "a=fmtp:99 apt=96" with 96 mapped to H264 makes 99 rank 0 beside 96. A
            // payload type with no rtpmap ranks 1.
            var wanted = aptOf.TryGetValue(pt, out var apt) ? apt : pt;
            return codecOf.TryGetValue(wanted, out var c) && c == "h264" ? 0 : 1;
        }

        for (int i = 0; i < lines.Length; i++)
        {
            if (!lines[i].StartsWith("m=video ", StringComparison.Ordinal)) continue;
            var parts = lines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length <= 3) continue;
            var header = string.Join(" ", parts.Take(3));
            var pts = parts.Skip(3).ToList();
            // A stable sort: ties keep their original positions. Example: "97 98 96 99" with 96
            // H.264 and 99 its RTX becomes "96 99 97 98".
            var reordered = pts.Select((pt, index) => new { pt, index })
                .OrderBy(x => rank(x.pt))
                .ThenBy(x => x.index)
                .Select(x => x.pt)
                .ToList();
            // Only the first video m-line is rewritten; later video sections keep the host's
            // order.
            if (reordered.SequenceEqual(pts)) break; // already H.264-first — nothing to change
            lines[i] = header + " " + string.Join(" ", reordered);
            break;
        }
        return string.Join(newline, lines);
    }

    /// <summary>Moves the given codec (and its RTX payloads) to the front of the first video m-line.</summary>
    internal static string PreferCodecInAnswerSdp(string sdp, string codec)
    {
        // Same algorithm as PreferH264InAnswerSdp, but for any named codec, compared in lowercase.
        if (string.IsNullOrEmpty(sdp)) return sdp ?? string.Empty;
        var wantedCodec = codec.ToLowerInvariant();

        var newline = sdp.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lines = sdp.Replace("\r\n", "\n").Split('\n');

        var codecOf = new Dictionary<string, string>(StringComparer.Ordinal);
        var aptOf = new Dictionary<string, string>(StringComparer.Ordinal);
        bool inVideo = false;
        foreach (var line in lines)
        {
            if (line.StartsWith("m=", StringComparison.Ordinal)) inVideo = line.StartsWith("m=video ", StringComparison.Ordinal);
            else if (inVideo)
            {
                var rt = Regex.Match(line, @"^a=rtpmap:(\d+)\s+([A-Za-z0-9.\-]+)/");
                if (rt.Success) codecOf[rt.Groups[1].Value] = rt.Groups[2].Value.ToLowerInvariant();
                var fm = Regex.Match(line, @"^a=fmtp:(\d+)\s+.*apt=(\d+)");
                if (fm.Success) aptOf[fm.Groups[1].Value] = fm.Groups[2].Value;
            }
        }
        // Returns the SDP untouched if no video rtpmap names the wanted codec.
        if (!codecOf.ContainsValue(wantedCodec)) return sdp;

        int rank(string pt)
        {
            var resolved = aptOf.TryGetValue(pt, out var apt) ? apt : pt;
            return codecOf.TryGetValue(resolved, out var c) && c == wantedCodec ? 0 : 1;
        }

        for (int i = 0; i < lines.Length; i++)
        {
            if (!lines[i].StartsWith("m=video ", StringComparison.Ordinal)) continue;
            var parts = lines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length <= 3) continue;
            var header = string.Join(" ", parts.Take(3));
            var pts = parts.Skip(3).ToList();
            var reordered = pts.Select((pt, index) => (pt, index))
                .OrderBy(x => rank(x.pt))
                .ThenBy(x => x.index)
                .Select(x => x.pt)
                .ToList();
            if (reordered.SequenceEqual(pts)) break;
            lines[i] = header + " " + string.Join(" ", reordered);
            break;
        }
        return string.Join(newline, lines);
    }

    /// <summary>Comma-separated "codec/pt" list of the video m-line's media codecs, "(none)" when empty.</summary>
    public static string SummarizeVideoCodecs(string sdp)
    {
        // Lists media codecs from every video section in order, skipping repair and redundancy
        // formats. Example: H264/96, rtx/99 and VP8/97 give "H264/96,VP8/97".
        if (string.IsNullOrEmpty(sdp)) return "(none)";
        var codecs = new List<string>();
        bool inVideo = false;
        foreach (var line in sdp.Replace("\r\n", "\n").Split('\n'))
        {
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                inVideo = line.StartsWith("m=video ", StringComparison.Ordinal);
            }
            else if (inVideo && line.StartsWith("a=rtpmap:", StringComparison.Ordinal))
            {
                var match = Regex.Match(line, @"^a=rtpmap:(\d+)\s+([A-Za-z0-9.\-]+)/");
                if (!match.Success) continue;
                var name = match.Groups[2].Value;
                // Repair and redundancy formats are not codecs that render.
                if (name.ToLowerInvariant() is "rtx" or "red" or "ulpfec" or "flexfec-03") continue;
                codecs.Add(name + "/" + match.Groups[1].Value);
            }
        }
        return codecs.Count != 0 ? string.Join(",", codecs) : "(none)";
    }

    /// <summary>True when the first video m-line is not rejected and carries at least one codec.</summary>
    public static bool HasNegotiatedVideo(string sdp)
    {
        // Decides on the first m=video line: fewer than four tokens or port 0 (a rejected section)
        // gives false. Otherwise true when SummarizeVideoCodecs finds any media codec in the SDP's
        // video sections.
        if (string.IsNullOrEmpty(sdp)) return false;
        foreach (var line in sdp.Replace("\r\n", "\n").Split('\n'))
        {
            if (!line.StartsWith("m=video ", StringComparison.Ordinal)) continue;
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4) return false;
            if (parts[1] == "0") return false;
            return SummarizeVideoCodecs(sdp) != "(none)";
        }
        return false;
    }

    /// <summary>
    /// Remove the video codecs this client cannot render (H.265/HEVC, AV1) from the offer, together with the
    /// RTX payloads that repair them and their rtpmap/fmtp/rtcp-fb lines.
    /// </summary>
    public static string StripUnsupportedVideoCodecsFromOfferSdp(string sdp)
    {
        // Makes three passes: collect the payload types of H.265 and AV1, collect the RTX types
        // whose apt points at them, then rebuild the SDP without those types in the m=video lists
        // or their rtpmap, fmtp and rtcp-fb lines. With nothing to strip, the input is returned
        // unchanged.
        if (string.IsNullOrEmpty(sdp)) return sdp ?? string.Empty;

        var lines = sdp.Replace("\r\n", "\n").Split('\n');
        var unsupported = new HashSet<string>();
        var repairs = new HashSet<string>();
        bool inVideo = false;
        foreach (var line in lines)
        {
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                inVideo = line.StartsWith("m=video ", StringComparison.Ordinal);
            }
            else if (inVideo && line.StartsWith("a=rtpmap:", StringComparison.Ordinal))
            {
                var match = Regex.Match(line, @"^a=rtpmap:(\d+)\s+([A-Za-z0-9.\-]+)/");
                if (!match.Success) continue;
                var name = match.Groups[2].Value.ToLowerInvariant();
                // Names are matched in lowercase, so "H265", "HEVC" and "AV1" are all caught.
                if (name is "h265" or "hevc" or "h.265" or "av1" or "av1x") unsupported.Add(match.Groups[1].Value);
            }
        }
        if (unsupported.Count == 0) return sdp;

        inVideo = false;
        foreach (var line in lines)
        {
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                inVideo = line.StartsWith("m=video ", StringComparison.Ordinal);
            }
            else if (inVideo && line.StartsWith("a=fmtp:", StringComparison.Ordinal))
            {
                var match = Regex.Match(line, @"^a=fmtp:(\d+)\s+(.*)$");
                if (!match.Success) continue;
                var apt = Regex.Match(match.Groups[2].Value, @"apt=(\d+)");
                if (apt.Success && unsupported.Contains(apt.Groups[1].Value)) repairs.Add(match.Groups[1].Value);
            }
        }

        var toStrip = new HashSet<string>(unsupported);
        foreach (var pt in repairs) toStrip.Add(pt);

        var kept = new List<string>(lines.Length);
        inVideo = false;
        foreach (var line in lines)
        {
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                if (line.StartsWith("m=video ", StringComparison.Ordinal))
                {
                    // The m-line is split on single spaces without dropping empty entries.
                    // Example: "m=video 9 UDP/TLS/RTP/SAVPF 96 45 97" with 45 stripped becomes
                    // "m=video 9 UDP/TLS/RTP/SAVPF 96 97".
                    var parts = line.Split(' ');
                    if (parts.Length >= 3)
                    {
                        var header = parts.Take(3);
                        var pts = parts.Skip(3).Where(pt => !toStrip.Contains(pt));
                        kept.Add(string.Join(' ', header.Concat(pts)));
                    }
                    else
                    {
                        kept.Add(line);
                    }
                    inVideo = true;
                }
                else
                {
                    inVideo = false;
                    kept.Add(line);
                }
            }
            else if (!inVideo)
            {
                kept.Add(line);
            }
            else
            {
                // Attribute lines without a payload-type prefix, such as a=mid or a=ice-ufrag, are
                // kept in every case.
                var match = Regex.Match(line, @"^a=(?:rtpmap|fmtp|rtcp-fb):(\d+)\b");
                if (!match.Success || !toStrip.Contains(match.Groups[1].Value)) kept.Add(line);
            }
        }
        // Output is always joined with CRLF, whatever line endings the input used.
        return string.Join("\r\n", kept);
    }

    /// <summary>
    /// Sends without waiting: the gate task is discarded. The message is dropped when there is no
    /// open socket, and serialization errors are swallowed.
    /// </summary>
    private void SendSignal(object payload)
    {
        var ws = _signalWs;
        if (ws is null || ws.State != WebSocketState.Open) return;
        try
        {
            var json = JsonSerializer.Serialize(payload);
            var bytes = Encoding.UTF8.GetBytes(json);
            _ = LifeSendAsync(ws, bytes);
        }
        catch { }
    }

    /// <summary>
    /// Main-display decode path. The decoder is created lazily on the first frame, and decoded
    /// pictures reach PublishDecodedFrame through either the FrameDecoded callback or the samples
    /// Decode returns. Decode errors drop the frame.
    /// </summary>
    private void OnVideoFrameReceivedHandler(IPEndPoint remote, uint timestamp, byte[] frame, VideoFormat format)
    {
        try
        {
            var decoder = _decoder;
            if (decoder is null)
            {
                decoder = new VideoDecoder();
                decoder.FrameDecoded = (bgra, w, h) => PublishDecodedFrame(bgra, w, h);
                _decoder = decoder;
            }
            var samples = decoder.Decode(frame, format.Codec);
            if (samples is null) return;
            foreach (var sample in samples)
            {
                PublishDecodedFrame(sample.Sample, (int)sample.Width, (int)sample.Height);
            }
        }
        catch { }
    }

    /// <summary>
    /// Counts every decoded frame. The first one in a session also steps the lifecycle with
    /// FirstFrame and raises FirstFrameReceived, once until teardown resets the flag.
    /// </summary>
    private void PublishDecodedFrame(byte[] bgra, int width, int height)
    {
        Interlocked.Increment(ref _decodedVideoFrames);
        if (!_firstFrameSeen)
        {
            _firstFrameSeen = true;
            LifeStep(new FirstFrame(LifeConnection));
            FirstFrameReceived?.Invoke();
        }
        VideoFrameReceived?.Invoke(bgra, width, height);
    }

    /// <summary>
    /// Read atomically; ticks, ICE-connected events and stats all use it as the decoded-frame
    /// count.
    /// </summary>
    public long DecodedVideoFrameCount => Interlocked.Read(ref _decodedVideoFrames);

    public bool IsRemoteAudioMuted => _remoteAudioMuted;

    public void SetRemoteAudioMuted(bool muted) => _remoteAudioMuted = muted;

    /// <summary>
    /// Decodes Opus to PCM, creates the playback sink on demand, and writes little-endian 16-bit
    /// samples to it. Empty frames, a missing decoder, decode errors and an unavailable sink all
    /// drop the frame.
    /// </summary>
    private void OnAudioFrameReceivedHandler(EncodedAudioFrame audioFrame)
    {
        if (audioFrame is null) return;
        var encoded = audioFrame.EncodedAudio;
        var format = audioFrame.AudioFormat;
        if (encoded is null || encoded.Length == 0) return;
        var encoder = _clientAudioEncoder;
        if (encoder is null) return;

        short[] pcm;
        try
        {
            pcm = encoder.DecodeAudio(encoded, format);
        }
        catch (Exception ex)
        {
            // Only the first decode failure of a session is logged, so a bad stream does not flood
            // the log.
            if (Interlocked.Increment(ref _audioDecodeFailures) == 1)
                DiagnosticLogBuffer.Shared.Add("warn", "audio", "Audio decode failed; frames dropped.", ex);
            return;
        }
        if (pcm is null || pcm.Length == 0) return;

        var sink = EnsureAudioSinkInitialized(format);
        if (sink is null) return;

        // The first played frame of a session logs, records the audio_negotiated telemetry and
        // raises RemoteAudioActive.
        if (Interlocked.Increment(ref _audioFramesReceived) == 1)
        {
            DiagnosticLogBuffer.Shared.Add("info", "audio", $"First remote audio frame decoded (Opus, {format.ClockRate}Hz, {format.ChannelCount}ch).");
            _analytics?.Track("audio_negotiated", new Dictionary<string, object>
            {
                ["direction"] = "recv",
                ["codec"] = "opus",
            });
            try { RemoteAudioActive?.Invoke(); } catch { }
        }
        // The mute check comes after the first-frame accounting, so a muted session still reports
        // that audio is active; frames are decoded but not written.
        if (_remoteAudioMuted) return;

        // 16-bit little-endian PCM for the playback sink.
        var bytes = new byte[pcm.Length * 2];
        // Low byte first. Example: the sample -2 (bits 0xFFFE) becomes bytes 0xFE, 0xFF.
        for (int i = 0; i < pcm.Length; i++)
        {
            bytes[i * 2] = (byte)(pcm[i] & 0xFF);
            bytes[i * 2 + 1] = (byte)((pcm[i] >> 8) & 0xFF);
        }
        sink.Write(bytes);
    }

    private AudioPlaybackSink? EnsureAudioSinkInitialized(AudioFormat format)
    {
        lock (_audioOutSync)
        {
            if (_audioSinkFailed) return null;
            if (_audioSink is not null) return _audioSink;
            // A format reporting zero rate or channels falls back to 48000 Hz stereo.
            int sampleRate = format.ClockRate > 0 ? format.ClockRate : 48000;
            int channels = format.ChannelCount > 0 ? format.ChannelCount : 2;
            var sink = AudioPlaybackSink.TryCreate(sampleRate, channels);
            if (sink is null)
            {
                // Latched, so later frames stop retrying until teardown clears the flag.
                _audioSinkFailed = true;
                DiagnosticLogBuffer.Shared.Add("warn", "audio", "Audio playback unavailable on this machine; session continues without audio.");
                return null;
            }
            _audioSink = sink;
            return sink;
        }
    }

    /// <summary>
    /// The sink is taken under the lock and disposed outside it, so a frame that races teardown
    /// finds no sink rather than a disposed one.
    /// </summary>
    private void TeardownAudioPlayback()
    {
        AudioPlaybackSink? sink;
        lock (_audioOutSync)
        {
            sink = _audioSink;
            _audioSink = null;
            _audioSinkFailed = false;
        }
        try { sink?.Dispose(); } catch { }
        _clientAudioEncoder = null;
        Interlocked.Exchange(ref _audioFramesReceived, 0);
        Interlocked.Exchange(ref _audioDecodeFailures, 0);
    }

    /// <summary>The video codec a negotiated track reports: the numeric codec wins, then the format name.</summary>
    private static string NormalizeNegotiatedCodec(VideoFormat format)
    {
        // The codec enum wins. Otherwise the format name is matched case-insensitively. Example:
        // FormatName "h.264" gives "H264", and an unrecognized name such as "AV1" is returned
        // unchanged.
        if (format.Codec == VideoCodecsEnum.H264) return "H264";
        if (format.Codec == VideoCodecsEnum.VP8) return "VP8";
        var name = format.FormatName;
        if (string.Equals(name, "H264", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "H.264", StringComparison.OrdinalIgnoreCase)) return "H264";
        if (string.Equals(name, "VP8", StringComparison.OrdinalIgnoreCase)) return "VP8";
        return name ?? "unknown";
    }

    private void SetState(SessionState next)
    {
        // Repeated values are not re-announced. While displaced, only Disconnected is accepted.
        // Moving to any state other than Disconnected clears the last error.
        if (_state == next) return;
        if (_takeover.Displaced && next != SessionState.Disconnected) return;
        _state = next;
        if (next != SessionState.Disconnected) _lastError = null;
        StateChanged?.Invoke(next);
    }

    // --- second display -----------------------------------------------------------------

    public event Action<byte[], int, int>? SecondVideoFrameReceived;
    public event Action<SecondDisplayState>? SecondDisplayStateReceived;
    public event Action<SecondDisplayInventory>? SecondDisplayInventoryReceived;
    public event Action<string?>? SecondDisplaySwitchFailed;

    internal SecondDisplayRouter SecondRouter => _secondRouter;

    internal Action<string, object>? InputSinkForTest { get; set; }

    internal Func<IReadOnlyDictionary<string, object>, bool>? SecondDisplaySendForTest { get; set; }

    /// <summary>
    /// The router maps each stream index to the main view, the second display, or neither; frames
    /// with no route are dropped.
    /// </summary>
    private void OnVideoFrameReceivedByIndexHandler(int index, IPEndPoint remote, uint timestamp, byte[] frame, VideoFormat format)
    {
        switch (_secondRouter.Route(index))
        {
            case VideoRoute.Main:
                OnVideoFrameReceivedHandler(remote, timestamp, frame, format);
                return;
            case VideoRoute.Second:
                DecodeSecondFrame(frame, format);
                return;
        }
    }

    /// <summary>
    /// The second decoder is created lazily under its own lock and publishes through
    /// PublishSecondFrame, along the same two paths as the main decoder.
    /// </summary>
    private void DecodeSecondFrame(byte[] frame, VideoFormat format)
    {
        try
        {
            VideoDecoder decoder;
            lock (_secondDecoderSync)
            {
                if (_secondDecoder is null)
                {
                    var created = new VideoDecoder();
                    created.FrameDecoded = PublishSecondFrame;
                    _secondDecoder = created;
                }
                decoder = _secondDecoder;
            }
            var samples = decoder.Decode(frame, format.Codec);
            if (samples is null) return;
            foreach (var sample in samples)
            {
                PublishSecondFrame(sample.Sample, (int)sample.Width, (int)sample.Height);
            }
        }
        catch { }
    }

    private void PublishSecondFrame(byte[] bgra, int width, int height)
    {
        try { SecondVideoFrameReceived?.Invoke(bgra, width, height); } catch { }
    }

    /// <summary>
    /// Disposes the second decoder and clears the router's section and stream mapping at teardown.
    /// </summary>
    private void ResetSecondDisplayMedia()
    {
        lock (_secondDecoderSync)
        {
            _secondDecoder?.Dispose();
            _secondDecoder = null;
        }
        _secondRouter.Reset();
    }

    /// <summary>
    /// Sends a second-display request as raw JSON, or through the test hook. Only a successful send
    /// of a "second_display_request" event moves the router: on=true begins opening, any other
    /// value cancels. Example: {"event":"second_display_request","on":true} calls BeginOpen.
    /// </summary>
    public bool SendSecondDisplayRequest(IReadOnlyDictionary<string, object> request)
    {
        bool sent;
        var testSend = SecondDisplaySendForTest;
        if (testSend is not null)
        {
            sent = testSend(request);
        }
        else
        {
            var dc = _inputChannel;
            if (dc is null || dc.readyState != RTCDataChannelState.open) return false;
            try
            {
                dc.send(JsonSerializer.Serialize(request));
                sent = true;
            }
            catch
            {
                return false;
            }
        }

        if (sent && request.TryGetValue("event", out var ev) && Equals(ev, "second_display_request")
            && request.TryGetValue("on", out var on))
        {
            if (Equals(on, true)) _secondRouter.BeginOpen();
            else _secondRouter.CancelOpen();
        }
        return sent;
    }

    public void CancelSecondDisplayOpen() => _secondRouter.CancelOpen();

    private void HandleSecondDisplayState(JsonElement payload)
    {
        // Unparseable states are ignored. Once the state shows the second display, a keyframe is
        // requested so its first picture decodes without waiting.
        var state = SecondDisplay.ParseState(payload);
        if (state is null) return;
        _secondRouter.OnState(state);
        DiagnosticLogBuffer.Shared.Add("info", "session",
            $"Second display: on={state.On} ok={state.Ok} mid={state.Mid ?? "none"} {state.PixelWidth}x{state.PixelHeight}.");
        if (state.Showing) RequestSecondKeyframe("second_display_open");
        try { SecondDisplayStateReceived?.Invoke(state); } catch { }
    }

    private void HandleSecondDisplayInventory(JsonElement payload)
    {
        var inventory = SecondDisplay.ParseInventory(payload);
        try { SecondDisplayInventoryReceived?.Invoke(inventory); } catch { }
    }

    private void HandleSecondDisplaySwitchFailed(JsonElement payload)
    {
        var message = payload.TryGetProperty("message", out var messageEl) && messageEl.ValueKind == JsonValueKind.String
            ? messageEl.GetString() : null;
        try { SecondDisplaySwitchFailed?.Invoke(message); } catch { }
    }

    /// <summary>
    /// Finds the video stream whose section id is the second display's and sends it a PLI. The
    /// input-channel keyframe request is sent even when no matching stream or SSRC is found.
    /// </summary>
    private void RequestSecondKeyframe(string reason)
    {
        try
        {
            var pc = _pc;
            var mid = _secondRouter.SecondMid;
            if (pc is not null && mid is not null)
            {
                var streams = pc.VideoStreamList;
                for (int i = 0; i < streams.Count; i++)
                {
                    if (_secondRouter.MidOf(i) != mid) continue;
                    var stream = streams[i];
                    uint remoteSsrc = stream.RemoteTrack?.Ssrc ?? 0;
                    if (stream.LocalTrack is null || remoteSsrc == 0) break;
                    stream.SendRtcpFeedback(new RTCPFeedback(stream.LocalTrack.Ssrc, remoteSsrc, PSFBFeedbackTypesEnum.PLI));
                    break;
                }
            }
        }
        catch { }
        SendBareOnInputChannel(SecondDisplay.BuildKeyframeRequest(reason));
    }

    /// <summary>
    /// Mirrors the data-channel routing for second-display events, so tests can drive it with raw
    /// JSON.
    /// </summary>
    internal void ReceiveSecondDisplayMessageForTest(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var eventName = root.TryGetProperty("event", out var eventEl) ? eventEl.GetString() : null;
        switch (eventName)
        {
            case "second_display_state":
                HandleSecondDisplayState(root);
                return;
            case "display_inventory":
                HandleSecondDisplayInventory(root);
                ApplyDisplayInventory(root);
                return;
            case "display_switch_failed":
                if (SecondDisplay.SlotOf(root) == 2)
                {
                    HandleSecondDisplaySwitchFailed(root);
                    return;
                }
                HandleDisplaySwitchFailed(root);
                return;
        }
    }

    internal void ApplyOfferMidsForTest(string sdp) => _secondRouter.OnOffer(SecondDisplay.VideoMids(sdp));

    internal void ReceiveVideoFrameForTest(int index, byte[] frame, VideoFormat format)
        => OnVideoFrameReceivedByIndexHandler(index, new IPEndPoint(IPAddress.Loopback, 0), 0, frame, format);

    // --- viewer state -------------------------------------------------------------------

    public event Action? HostFeaturesChanged;

    /// <summary>Whether the host draws its pointer into the video, as its last settings ack said.</summary>
    public bool? HostPointerInVideo { get; private set; }

    public event Action<StreamSettingsAck>? StreamSettingsAckReceived;
    public event Action? RemoteCursorChanged;
    public event Action<string?>? DisplaySwitchFailed;
    public event Action<string?>? MoveActiveWindowFailed;

    private void NotifyHostFeaturesChanged()
    {
        try { HostFeaturesChanged?.Invoke(); } catch { }
    }

    private void HandleViewerStreamSettingsAck(JsonElement payload)
    {
        // Returns an int only for a JSON number that fits in Int32; anything else, including a
        // missing key, gives null.
        static int? Int(JsonElement element, string name)
            => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
                ? number
                : null;

        var accepted = payload.TryGetProperty("accepted", out var acceptedEl) && acceptedEl.ValueKind == JsonValueKind.True;
        var notes = new List<string>();
        if (payload.TryGetProperty("notes", out var notesEl) && notesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var note in notesEl.EnumerateArray())
            {
                if (note.ValueKind != JsonValueKind.String) continue;
                var text = note.GetString();
                if (!string.IsNullOrEmpty(text)) notes.Add(text);
            }
        }

        bool? showCursor = null;
        if (payload.TryGetProperty("showCursor", out var cursorEl))
        {
            // Only JSON true or false count. Any other value, like a missing key, means the host
            // did not say.
            showCursor = cursorEl.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            };
        }

        var ack = new StreamSettingsAck(
            accepted,
            notes,
            Int(payload, "maxDimension"),
            Int(payload, "fps"),
            Int(payload, "maxBitrateBps"),
            payload.TryGetProperty("h264Level", out var levelEl) && levelEl.ValueKind == JsonValueKind.String ? levelEl.GetString() : null,
            showCursor);

        // The pointer flag changes, and RemoteCursorChanged fires, only when the host states a
        // value different from the current one.
        if (showCursor.HasValue && showCursor != HostPointerInVideo)
        {
            HostPointerInVideo = showCursor;
            try { RemoteCursorChanged?.Invoke(); } catch { }
        }
        try { StreamSettingsAckReceived?.Invoke(ack); } catch { }
    }

    private void HandleCursorUpdate(JsonElement payload)
    {
        // RemoteCursorChanged is raised only when the cache reports that the update changed
        // something.
        if (!RemoteCursor.Apply(payload)) return;
        try { RemoteCursorChanged?.Invoke(); } catch { }
    }

    private void HandleDisplaySwitchFailed(JsonElement payload) => DisplaySwitchFailed?.Invoke(MessageOf(payload));

    private void HandleMoveActiveWindowFailed(JsonElement payload) => MoveActiveWindowFailed?.Invoke(MessageOf(payload));

    /// <summary>
    /// Extracts a string "message" for the failure events; null when it is absent or not a string.
    /// </summary>
    private static string? MessageOf(JsonElement payload)
        => payload.TryGetProperty("message", out var messageEl) && messageEl.ValueKind == JsonValueKind.String
            ? messageEl.GetString()
            : null;

    /// <summary>True when the host reported that it has no display attached.</summary>
    public bool HostHeadless { get; private set; }

    public event Action<HostDisplayState>? HostDisplayStateReceived;

    internal Func<IReadOnlyDictionary<string, object>, bool>? HostDisplaySendForTest { get; set; }

    internal void ReceiveHostDisplayMessageForTest(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var eventName = root.TryGetProperty("event", out var eventEl) ? eventEl.GetString() : null;
        switch (eventName)
        {
            case "host_info":
                HandleHostInfo(root);
                NotifyHostFeaturesChanged();
                return;
            case "host_display_state":
                HandleHostDisplayState(root);
                return;
            case "display_inventory":
                HandleSecondDisplayInventory(root);
                ApplyDisplayInventory(root);
                HandleArrangeInventory(root);
                return;
            case "display_arrange_state":
                HandleDisplayArrangeState(root);
                return;
        }
    }

    public event Action<ArrangeLayout>? DisplayArrangementChanged;
    public event Action<ArrangeState>? DisplayArrangeStateReceived;

    internal Func<IReadOnlyDictionary<string, object>, bool>? DisplayArrangeSendForTest { get; set; }

    private void HandleArrangeInventory(JsonElement payload)
    {
        var layout = DisplayArrange.ParseInventory(payload);
        try { DisplayArrangementChanged?.Invoke(layout); } catch { }
    }

    private void HandleDisplayArrangeState(JsonElement payload)
    {
        var state = DisplayArrange.ParseState(payload);
        if (state is null) return;
        try { DisplayArrangeStateReceived?.Invoke(state); } catch { }
    }

    /// <summary>
    /// Like SendHostDisplayRequest below, the request dictionary is serialized as-is, without a
    /// "system" wrapper. It returns false when the channel is not open or the send throws.
    /// </summary>
    public bool SendDisplayArrangeRequest(IReadOnlyDictionary<string, object> request)
    {
        var testSend = DisplayArrangeSendForTest;
        if (testSend is not null) return testSend(request);
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return false;
        try
        {
            dc.send(JsonSerializer.Serialize(request));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void HandleHostDisplayState(JsonElement payload)
    {
        var state = HostResolution.ParseState(payload);
        if (state is null) return;
        try { HostDisplayStateReceived?.Invoke(state); } catch { }
    }

    public bool SendHostDisplayRequest(IReadOnlyDictionary<string, object> request)
    {
        var testSend = HostDisplaySendForTest;
        if (testSend is not null) return testSend(request);
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return false;
        try
        {
            dc.send(JsonSerializer.Serialize(request));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void RequestDisplayInventory()
    {
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return;
        // Sent only when the input channel is open. The reply arrives as a display_inventory
        // system event.
        SendSystemEventOnChannel(dc, "display_inventory_request");
    }

    // Re-ask for the display list at 2s, 5s and 10s until a non-empty one arrives.
    private void ScheduleInventoryReasks()
    {
        // Cancels any earlier schedule. Re-asks fire at 2 s, 5 s and 10 s after this call: the
        // loop waits 2000, then 3000, then 5000 ms. The schedule stops early once a non-empty list
        // has arrived.
        try { _inventoryAskCts?.Cancel(); } catch { }
        _displayListKnown = false;
        var cts = new CancellationTokenSource();
        _inventoryAskCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                int elapsed = 0;
                foreach (var at in new[] { 2000, 5000, 10000 })
                {
                    await Task.Delay(at - elapsed, cts.Token).ConfigureAwait(false);
                    elapsed = at;
                    if (_displayListKnown) return;
                    RequestDisplayInventory();
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>
    /// An empty list does not count as known, so re-asks continue after a host reports zero
    /// displays.
    /// </summary>
    private void NoteDisplayInventory(int count)
    {
        if (count > 0) _displayListKnown = true;
    }

    /// <summary>
    /// Clears per-host viewer state between sessions and raises RemoteCursorChanged once, so the
    /// view drops any pointer it drew.
    /// </summary>
    private void ResetViewerState()
    {
        try { _inventoryAskCts?.Cancel(); } catch { }
        _inventoryAskCts = null;
        _displayListKnown = false;
        HostFeatures = null;
        HostHeadless = false;
        HostPointerInVideo = null;
        _lastStatsRttMs = null;
        RemoteCursor.Clear();
        lock (_videoRtpSync) { _videoRtp.Reset(); }
        try { RemoteCursorChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// Counts only video packets with a header, adding each payload length by SSRC and sequence
    /// number for the loss and byte totals.
    /// </summary>
    private void OnRtpPacketForStats(IPEndPoint remote, SDPMediaTypesEnum media, RTPPacket packet)
    {
        if (media != SDPMediaTypesEnum.video || packet?.Header is null) return;
        lock (_videoRtpSync)
        {
            _videoRtp.Add(packet.Header.SyncSource, packet.Header.SequenceNumber, packet.Payload?.Length ?? 0);
        }
    }

    /// <summary>
    /// Snapshots the RTP totals under the lock, measures the nominated pair's round trip if one is
    /// available, and reports relayed as true for Plane Mode, the observed value when the pair is
    /// known, and null otherwise.
    /// </summary>
    public StatsCounters ReadStatsCounters(int frameWidth, int frameHeight)
    {
        long bytes, received, lost;
        lock (_videoRtpSync)
        {
            bytes = _videoRtp.Bytes;
            received = _videoRtp.Received;
            lost = _videoRtp.Lost;
        }

        double? rtt = null;
        try
        {
            var entry = _pc?.GetRtpChannel()?.NominatedEntry;
            // The round trip comes from the last check sent and the last connected response on the
            // nominated pair; errors leave it unmeasured.
            if (entry is not null) rtt = ConnectionStatsFormatter.CheckRoundTripMs(entry.LastCheckSentAt, entry.LastConnectedResponseAt);
        }
        catch { }
        // Keep the last measured round trip when no new one is available.
        if (rtt is { } measured) _lastStatsRttMs = measured;

        bool? relayed = PlaneModeActiveForSession
            ? true
            : _transportRelayStateKnown ? _activeTransportIsRelayed : null;

        return new StatsCounters(DateTime.UtcNow, bytes, DecodedVideoFrameCount, received, lost, _lastStatsRttMs,
            _negotiatedVideoCodec, frameWidth, frameHeight, relayed);
    }

    /// <summary>
    /// One queued or coalesced input: the event type and its untouched payload, serialized only
    /// when sent.
    /// </summary>
    private readonly record struct PendingInput(string Type, object Payload);
}
