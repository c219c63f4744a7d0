using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Scry.Host.VirtualDisplay;
using Scry.Shared.Displays;
using Scry.Shared.FileTransfer;
using Scry.Shared.Ipc;
using Scry.Shared.Session;
using Scry.Shared.State;
using SIPSorcery.Media;
using SIPSorcery.Net;

namespace Scry.Host.Relay;

/// <summary>
/// Bridges the RelayClient signaling channel and the local capture agent.
///
/// Responsibilities:
///   1. On SessionStarted: create a PeerConnection + offer.
///   2. Pipe SDP offer back through RelayClient.SendOfferAsync.
///   3. When RelayClient receives an Answer, set the remote description on the
///      local PC and start forwarding frames into the video track.
///   4. When RelayClient receives an IceCandidate, add it to the PC.
///   5. When PC emits local candidates, forward to RelayClient.
///   6. On SessionEnded: close PC and end the WebRTC session.
/// </summary>
public partial class WebRtcSessionCoordinator
{
    /// <summary>
    /// H.264 profile-level-id that is advertised when the video track is negotiated.
    /// </summary>
    private const string H264ProfileLevelId = "42e033";
    // Default request shape.
    private const string DefaultStartCodec = "H264";
    private const int DefaultFps = 30;
    private const int DefaultMaxDimension = 1920;
    /// <summary>
    /// 8 * 1000 * 1000 gives 8,000,000 bps (8 Mbps), which is both the starting bitrate and the
    /// default ceiling.
    /// </summary>
    private const int DefaultMaxBitrateBps = 8 * 1000 * 1000;

    private readonly IAgentSessionTransport _agentTransport;
    private readonly Func<Task<string?>> _tokenProvider;
    private readonly RelayCredential? _deviceCredential;
    private readonly RelayClient _relay;
    private State _state;
    private string? _stateMessage;

    private volatile string? _preferredDisplayDeviceName;
    private readonly bool _isSupportSession;

    /// <summary>
    /// Rendezvous for a proactive
    /// <see cref="MessageTypes.DisplayMoveWindowResult"/> reply.
    /// </summary>
    private volatile TaskCompletionSource<bool>? _moveWindowResult;

    /// <summary>
    /// Single-flight gate for arrange requests, so two of them cannot share one correlated reply
    /// slot.
    /// </summary>
    private readonly SemaphoreSlim _arrangeLock = new(1, 1);
    private readonly CorrelatedAgentReply<DisplayArrangeResultBody> _arrangeReply = new();

    private volatile HostDisplayModeStateBody? _lastHostDisplayState;
    private string? _lastSentHostFeatures;


    /// <summary>
    /// single-flight gate for the user-initiated display switch.
    /// The viewer can fire rapid clicks; without this two
    /// overlapping requests race the same pending-response slot.
    /// </summary>
    private readonly SemaphoreSlim _displaySwitchLock = new(1, 1);
    private readonly CorrelatedAgentReply<DisplayInventoryBody> _displaySwitchReply = new();
    /// <summary>
    /// Serialises move-window requests around the single _moveWindowResult rendezvous.
    /// </summary>
    private readonly SemaphoreSlim _moveWindowLock = new(1, 1);

    /// <summary>
    /// host-display: serialises host widget changes.
    /// </summary>
    private readonly SemaphoreSlim _hostDisplayLock = new(1, 1);
    private readonly CorrelatedAgentReply<HostDisplayModeStateBody> _hostDisplayReply = new();

    /// <summary>
    /// File-transfer service.
    /// </summary>
    private readonly FileTransferService _fileTransfer = new();

    /// <summary>
    /// The host↔viewer file-transfer data channel.
    /// </summary>
    private SIPSorcery.Net.RTCDataChannel? _fileChannel;
    private bool _clientSupportsFileTransfer;

    /// <summary>
    /// file transfer must not cross a public relay,
    /// direct and LAN are end-to-end. We classify locally from the selected
    /// candidate pair: candidate type relay = TURN.
    /// </summary>
    private bool _activeTransportIsRelayed;
    private bool _transportRelayStateKnown;
    private readonly object _fileIoTokenLock = new();
    private Microsoft.Win32.SafeHandles.SafeAccessTokenHandle? _fileIoUserToken;

    /// <summary>
    /// File transfer counts as relayed until the selected candidate pair has been classified, so an
    /// unknown path is treated the same as a TURN path and never as direct.
    /// </summary>
    private bool FileTransferPathIsRelayed =>
        !_transportRelayStateKnown || _activeTransportIsRelayed;

    // The codec the shipped video track was negotiated as.
    private SIPSorceryMedia.Abstractions.VideoCodecsEnum _activeCodec = SIPSorceryMedia.Abstractions.VideoCodecsEnum.H264;

    public event Action<State, string?>? StateChanged;
    public event Action<string?>? ClientIdentityChanged;
    public event Action<string?>? UnexpectedSessionDeath;
    public event Action<IReadOnlyList<FileTransferService.TransferItem>>? HostFileReceiveSnapshotChanged;

    public Func<bool>? UiReceiveClientConnected { get; set; }

    public State CurrentState
    {
        get { return _state; }
    }
    private void SetState(State next, string? message = null)
    {
        // Repeated reports of the same state and message are dropped, so StateChanged fires only
        // on a real change; a new message alone is enough to fire it again.
        if (_state == next && string.Equals(_stateMessage, message, StringComparison.Ordinal))
            return;
        _state = next;
        _stateMessage = message;
        StateChanged?.Invoke(next, message);
    }


    /// <summary>
    /// This session's id.
    /// </summary>
    private string? _sessionId;


    private SIPSorcery.Net.RTCPeerConnection? _pc;
    private SIPSorcery.Net.RTCDataChannel? _inputChannel;
    private SIPSorcery.Net.MediaStreamTrack? _videoTrack;
    private SIPSorcery.Net.MediaStreamTrack? _audioTrack;

    // ===== Host→viewer audio ==========================================
    // Encoded with SIPSorcery's AudioEncoder.
    private SIPSorcery.Media.AudioEncoder? _audioEncoder;
    private SIPSorceryMedia.Abstractions.AudioFormat? _negotiatedAudioFormat;
    private readonly HostAudioSession _audio;
    private readonly object _audioSync = new();
    private long _audioFramesEncoded;
    private long _audioBytesEncoded;

    private System.Net.WebSockets.ClientWebSocket? _signalWs;
    private CancellationTokenSource? _signalCts;
    private Task? _signalLoop;
    private CancellationTokenSource? _iceDisconnectCts;
    private CancellationTokenSource? _iceRestartCts;
    private CancellationTokenSource? _statsCts;
    private Task? _statsLoop;
    private bool _offerSent;
    private bool _ended;
    private bool _diagnosticAutoUploadFired;
    private readonly Scry.Shared.Session.ViewerIdentity _viewerIdentity = new();
    private string? _connectedClientEmail;
    private CancellationTokenSource? _viewerIdentityRetryCts;

    // Incremented inside ForwardInputEventAsync, which runs on the single
    // reader of the input channel, so plain fields suffice.
    private long _inputMessagesReceived;
    private long _inputForwardFailures;
    private Task? _inputDrainTask;

    private DisplayInventoryBody? _lastDisplayInventory;
    private CaptureStatsBody? _lastCaptureStats;

    // Requested encode shape; a session may explicitly raise or lower it.
    private volatile bool _pendingNegotiation = true;

    // Effective per-session options, read at every encoder build (connect-time
    // codec switch, rebuild). Defaults = current behavior.
    private int _requestedFps = DefaultFps;
    private int _requestedMaxDim = DefaultMaxDimension;

    private readonly object _congestionLock = new();
    private long _framesEncoded;
    // Actual encoder target.
    private uint _lastReportedBitrateBps;

    // Throttle for on-demand (RTCP-feedback) keyframe regeneration.
    private int _lastForcedKeyframeTickMs;

    // Throttle for DataChannel-requested keyframes. Feeders can request on every
    // stale frame after lock/sleep; this prevents a decoder-catchup loop.
    private int _lastDataChannelForcedKeyframeTickMs;

    // Quality adaptation state. RTCP loss fraction (0..1), EWMA-smoothed;
    // hysteresis keeps adaptation smooth.
    private double _lossEwma;
    private bool _lossEwmaSeeded;
    private int _lastQualityAdaptTickMs;
    private int _lowLossStreak;

    /// <summary>
    /// The current adapted values start at the defaults and move between MinAdaptBitrateBps and the
    /// requested ceiling.
    /// </summary>
    private int _currentBitrate = DefaultMaxBitrateBps;
    private int _currentMaxDim = DefaultMaxDimension;
    private int _requestedMaxBitrate = DefaultMaxBitrateBps;
    /// <summary>
    /// Quality adaptation will not lower the bitrate below 1.2 Mbps, however high the loss.
    /// </summary>
    private const int MinAdaptBitrateBps = 1_200_000;

    /// <summary>
    /// One reader drains this queue, which is what lets the input counters stay plain fields; any
    /// number of callers may enqueue, so writers are not restricted.
    /// </summary>
    private readonly Channel<InputEventBody> _inputQueue = Channel.CreateUnbounded<InputEventBody>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });

    // Per-type counter for diagnostics. A "type" is the event with
    // its distinguishing detail — "key:vk=VK_SHIFT",
    // "mousebtn:button=1", etc. — so we can tell from the log which
    // exact event the filter is rejecting.
    private readonly ConcurrentDictionary<string, long> _inputTypeCounts = new();
    /// <summary>
    /// Remote ICE candidates are kept here under _sync until they can be added to the peer
    /// connection.
    /// </summary>
    private readonly List<RTCIceCandidateInit> _pendingRemoteCandidates = new();
    private readonly object _sync = new();

    // ===== Windows secure-desktop (UAC) capture =====
    private readonly ILogger<WebRtcSessionCoordinator>? _logger;
    private readonly ISecureAgentManager? _secureAgentManager;
    private volatile bool _secureDesktopActive;
    private volatile string _secureDesktopKind = "default";
    private string _secureCaptureBackend = "none";
    private readonly SemaphoreSlim _secureStateLock = new(1, 1);

    // The agent capable of capturing the CURRENT desktop: the user agent in
    // the default state, the SYSTEM agent while the secure desktop is up.
    // Cached at state switches (refreshed from the manager) so the input
    // pump's per-event send never touches the secure manager.
    private IAgentSessionTransport? _secureAgentTransport;
    private StartCaptureBody? _lastAgentStartCapture;
    private long _secureFramesEncoded;
    private volatile bool _secureInputHold;
    private IAgentSessionTransport? _lastInputTarget;

    // Held modifier keys, tracked the way the agent's injector does.
    private readonly HashSet<int> _heldModifierVks = new();
    /// <summary>
    /// Guards _heldModifierVks, which the input pump and state switches can both reach.
    /// </summary>
    private readonly object _modifierSync = new();

    /// <summary>
    /// Serialises codec switches so two renegotiations cannot overlap.
    /// </summary>
    private readonly SemaphoreSlim _codecSwitchLock = new(1, 1);

    /// <summary>
    /// When a mid-session codec switch last renegotiated.
    /// </summary>
    private DateTimeOffset? _lastCodecSwitchAt;
    private volatile TaskCompletionSource<bool>? _codecRenegotiated;

    private bool _clientSupportsLocalCursor;
    private bool _showCursorRequested;
    /// <summary>
    /// Starts true, so the pointer is drawn into the video until the viewer negotiates a local
    /// cursor.
    /// </summary>
    private bool _appliedPointerInVideo = true;

    // ===== Second display stream =====
    private SIPSorcery.Net.MediaStreamTrack? _secondTrack;
    private SIPSorceryMedia.Abstractions.VideoCodecsEnum? _secondCodec;
    private volatile int _secondDisplayIdOrZero;
    private int _secondWidth;
    private int _secondHeight;
    private string? _secondMid;
    private volatile bool _secondFramesFlow;
    private volatile bool _secondPausedForLock;
    /// <summary>
    /// Identifies the current second-stream run, so results from an earlier run can be told apart.
    /// </summary>
    private int _secondSessionToken;
    private volatile bool _secondStartSent;
    private long _secondFramesSent;
    private int _lastSecondKeyframeTickMs;
    private CaptureStatsBody? _lastSecondCaptureStats;
    private volatile TaskCompletionSource<bool>? _answerArrived;
    private volatile bool _secondOfferInFlight;
    /// <summary>
    /// Serialises second-stream setup and teardown around the single _secondReply slot.
    /// </summary>
    private readonly SemaphoreSlim _secondLock = new(1, 1);
    private readonly CorrelatedAgentReply<CaptureSlotStateBody> _secondReply = new();

    // ===== Virtual display =====
    private readonly IVirtualDisplayHost? _virtualDisplays;
    private volatile bool _virtualFailedThisSession;
    /// <summary>
    /// Sequence number attached to display inventories sent to the viewer, letting it discard older
    /// ones.
    /// </summary>
    private int _inventorySequence;
    private readonly CorrelatedAgentReply<VirtualDisplayModeStateBody> _virtualModeReply = new();

    private readonly object _secureRespawnSync = new();
    private readonly WorkerRespawnPolicy _secureRespawn = new();

    public event Action<string>? PreferredDisplayChangedByViewer;

    /// <summary>True when this host is serving a support session.</summary>
    public bool IsSupportSession => _isSupportSession;

    public WebRtcSessionCoordinator(
        IAgentSessionTransport agentTransport,
        Func<Task<string?>> tokenProvider,
        ILogger<WebRtcSessionCoordinator>? logger = null,
        ISecureAgentManager? secureAgentManager = null,
        HostAudioSwitchState? audioSwitches = null,
        RelayCredential? deviceCredential = null,
        string? preferredDisplayDeviceName = null,
        bool isSupportSession = false,
        IVirtualDisplayHost? virtualDisplays = null)
    {
        _agentTransport = agentTransport;
        _virtualDisplays = virtualDisplays;
        _tokenProvider = tokenProvider;
        _deviceCredential = deviceCredential;
        _logger = logger;
        _secureAgentManager = secureAgentManager;
        // Without switch settings, audio starts from a default switch state. Start and stop
        // requests go through SafeAgentSend, so a failing agent send does not escape into the
        // audio session.
        _audio = new HostAudioSession(
            audioSwitches ?? new HostAudioSwitchState(true, false),
            body => SafeAgentSend(() => _agentTransport.SendAudioStopAsync(body)),
            body => SafeAgentSend(() => _agentTransport.SendAudioStartAsync(body)));
        // The preferred display name is normalized once here, so later comparisons use a single
        // form.
        _preferredDisplayDeviceName = PreferredDisplay.Normalize(preferredDisplayDeviceName);
        _isSupportSession = isSupportSession;
        // This RelayClient is built with no endpoint or credentials.
        _relay = new RelayClient(RelayConstants.RelayBaseUrl, platform: RelayConstants.Platform);
        // The drain loop starts here, before any session exists, so input enqueued early is held
        // in order until the loop forwards it.
        _inputDrainTask = Task.Run(DrainInputQueueAsync);
        AttachWindowsLockHandlers();
    }

    private static bool IsModifierVk(int vk) => Scry.Shared.Input.WireModifiers.IsModifierVk(vk);

    /// <summary>
    /// Arrangement is offered only outside support sessions, while the secure desktop is down and
    /// with the agent connected; display count and whether a Scry display exists also decide the
    /// answer.
    /// </summary>
    private bool DisplaysArrangeable() =>
        DisplayArrangeWire.Listed(
            !_isSupportSession,
            !_secureDesktopActive,
            RealDisplayCount(),
            _agentTransport.IsConnected,
            ScryDisplayExists());

    /// <summary>
    /// Either a known virtual display id or the virtual-display host reporting one counts; with no
    /// host and no id this is false.
    /// </summary>
    private bool ScryDisplayExists() =>
        VirtualDisplayId.HasValue || (_virtualDisplays?.Exists ?? false);

    /// <summary>
    /// Requests that do not parse are ignored with no reply. Arranging is started without awaiting,
    /// so the signaling handler returns at once.
    /// </summary>
    private void HandleDisplayArrangeRequest(JsonElement payload)
    {
        var request = DisplayArrangeWire.ParseRequest(payload);
        if (request == null)
            return;
        _ = HandleDisplayArrangeAsync(request);
    }

    /// <summary>
    /// A reply is accepted only when its correlation id matches a waiting request; late or stray
    /// replies are logged and dropped.
    /// </summary>
    private void OnAgentDisplayArrangeResult(DisplayArrangeResultBody body, string correlationId)
    {
        if (_arrangeReply.TryAccept(correlationId, body))
            return;
        _logger?.LogDebug("DisplayArrangeResult with no request waiting (ok={Ok})", body.Ok);
    }

    /// <summary>
    /// A refusal is logged here and then reported to the viewer like a success, using the same
    /// event.
    /// </summary>
    private void SendDisplayArrangeState(bool ok, string? detail)
    {
        if (!ok)
            _logger?.LogInformation("arrange: request refused ({Detail})", detail);
        SendSystemEvent("display_arrange_state", DisplayArrangeWire.BuildState(ok, detail));
    }

    /// <summary>
    /// Runs for the coordinator's whole lifetime and forwards events strictly in arrival order, one
    /// at a time, so a slow agent send delays later input instead of reordering it. If anything
    /// throws out of the loop it is logged and the loop ends, after which queued input is no longer
    /// forwarded.
    /// </summary>
    private async Task DrainInputQueueAsync()
    {
        try
        {
            await foreach (var evt in _inputQueue.Reader.ReadAllAsync().ConfigureAwait(false))
                await ForwardInputEventAsync(evt).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Input drain loop exited unexpectedly");
        }
    }
}
