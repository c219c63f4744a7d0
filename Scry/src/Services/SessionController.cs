/*
 * Runs the viewer side of a remote-control session, which is driven by the SessionLifecycle state
 * machine. Each public call, network callback and timer tick becomes a lifecycle event that is
 * stepped under _lcGate; the effects that come back are queued and executed one after another by a
 * single drainer. A StartConnection effect assigns a connection id and runs RunConnectionAsync,
 * which gets a token, creates or joins a session, and builds a peer connection and a signaling
 * WebSocket; the host's offer is then answered in ApplyOfferAsync. Callbacks from older transports
 * are filtered by comparing their connection id or socket with _transportConnId under
 * _transportGate. Incoming video is decoded to BGRA frames for one or two displays, Opus audio is
 * played through NAudio, and input, clipboard, file and settings traffic travel over the
 * host-opened data channels.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using Scry.Services.Input;
using Scry.Shared.FileTransfer;
using Scry.Shared.Logging;
using Scry.Shared.Session;
using Scry.Shell;
using Scry.Utilities;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;
using SIPSorceryMedia.FFmpeg;
using DataChan = SIPSorcery.Net.RTCDataChannel;
using System.Windows.Media.Imaging;

namespace Scry.Services;

/// <summary>
/// Work arrives from the caller's thread, thread-pool timers, the signaling loop and
/// peer-connection callbacks, so shared state is split across several locks: _sync for the pending
/// candidate and input lists, _lcGate for lifecycle state and its work queue, _transportGate for
/// the current connection id and signaling socket, _audioOutSync for playback, and
/// _inputFeaturesSync for the host feature set.
/// </summary>
public class SessionController
{
    /// <summary>
    /// Called once per connection attempt, and again when session creation gets a 401 on its first
    /// try; a null or empty result becomes a NoToken setup failure rather than an exception.
    /// </summary>
    private readonly Func<Task<string?>> _tokenProvider;
    private readonly AnalyticsService? _analytics;
    private RTCPeerConnection? _pc;
    private RTCDataChannel? _inputChannel;
    private RTCDataChannel? _fileChannel;
    /// <summary>
    /// One decoder slot per codec for the main display. Each StartConnection opens the slot and
    /// ReleaseTransport retires it, so a decoder never carries state from one connection into the
    /// next.
    /// </summary>
    private readonly DecoderSlot<IVideoEncoder> _vp8Decoder;
    private readonly DecoderSlot<IVideoEncoder> _h264Decoder;
    private AudioEncoder? _clientAudioEncoder;
    private WaveOutEvent? _audioOutDevice;
    private BufferedWaveProvider? _audioOutBuffer;
    /// <summary>
    /// Guards _audioOutDevice, _audioOutBuffer and _remoteAudioMuted, because frames arrive on a
    /// media callback while muting comes from the caller's thread.
    /// </summary>
    private readonly object _audioOutSync = new();
    private long _audioFramesReceived;
    private long _audioBytesPlayed;
    private bool _remoteAudioMuted;
    private string _negotiatedVideoCodec = "unknown";
    /// <summary>
    /// Counts video RTP packets checked against the negotiated payload types; after 50 packets per
    /// connection the check stops. ResetVideoSessionCounters sets it back to zero.
    /// </summary>
    private int _videoRtpProbeCount;
    private readonly object _videoNegotiationProbeSync = new();
    /// <summary>
    /// Payload type numbers from the last OnVideoFormatsNegotiated callback; written and read only
    /// under _videoNegotiationProbeSync, because the RTP callback reads it concurrently.
    /// </summary>
    private readonly HashSet<int> _videoNegotiatedPayloadTypes = new();
    private HostKeyTranslator.HostPlatformKind _hostPlatform =
        HostKeyTranslator.HostPlatformKind.Unknown;

    public FileTransferService FileTransfer { get; } = new();

    /// <summary>
    /// Reports whether file chunks travel over a TURN relay. Plane mode always counts as relayed,
    /// and so does an unknown path, so FileTransfer sees true until RefreshTransportRelayState has
    /// read a nominated candidate pair and found both ends direct.
    /// </summary>
    private bool FileTransferPathIsRelayed
    {
        get
        {

            if (_planeModeActiveForSession)
                return true;

            if (!_transportRelayStateKnown)
                return true;
            return _activeTransportIsRelayed;
        }
    }

    public HostKeyTranslator.HostPlatformKind HostPlatform => _hostPlatform;

    /// <summary>
    /// Overwrites the platform even with Unknown; in contrast, ApplyHostInfoForInput changes it
    /// only when the host reports a recognised platform.
    /// </summary>
    public void SetHostPlatform(string? raw) => _hostPlatform = HostKeyTranslator.ParsePlatform(raw);

    private ClientWebSocket? _signalWs;
    private CancellationTokenSource? _signalCts;
    private Task? _signalLoop;
    private CancellationTokenSource? _connectCts;
    private System.Threading.Timer? _clipboardTimer;
    private System.Threading.Timer? _statsTimer;
    private DateTime _lastStatsAt = DateTime.UtcNow;
    /// <summary>
    /// Remote ICE candidates that arrive before the offer has been applied. addIceCandidate needs a
    /// remote description, so they wait here until ApplyOfferAsync drains them; ReleaseTransport
    /// clears any that remain.
    /// </summary>
    private readonly List<RTCIceCandidateInit> _pendingRemoteCandidates = new();
    /// <summary>
    /// Input sent before the input channel is open and ready. It holds at most PendingInputCap
    /// entries, is flushed in order by OnInputChannelOpen, and is cleared on each new connection
    /// and on release.
    /// </summary>
    private readonly List<PendingInput> _pendingInputBuffer = new();
    private string? _activeSessionId;
    /// <summary>
    /// Mirrors the lifecycle Latch after every step. While set, all signaling messages are ignored,
    /// display-switch failures are not raised and unexpected-death reports are suppressed.
    /// </summary>
    private volatile bool _sessionDisplaced;
    private string? _targetDeviceId;
    private bool _isSupportSession;
    private string? _activeSupportCode;
    private StreamQualitySettings _streamSettings = StreamQualitySettings.CurrentDefault;
    private DateTime? _startedAt;
    private bool _firstFrameSeen;
    private bool _inputReady;
    private string? _lastSentClipboardText;
    private string? _lastAppliedRemoteClipboardText;
    private long _framesDecoded;
    private long _framesDropped;
    private bool _loggedUnknownCodec;
    private bool _loggedFirstFrameEntry;
    private readonly object _sync = new();
    private readonly object _inputFeaturesSync = new();
    private HashSet<string> _hostFeatures = new(StringComparer.Ordinal);

    private long _inboundVideoRtpPacketsReceived;
    private bool _diagnosticAutoUploadFired;
    private uint _lastPacketsReceivedSnapshot;
    private uint _lastOctetsReceivedSnapshot;
    /// <summary>
    /// Cap on queued input; the 65th item evicts one older entry, preferring a mouse move (see
    /// EvictOnePendingLocked).
    /// </summary>
    private const int PendingInputCap = 64;

    private SessionState _state = SessionState.Disconnected;
    internal SessionState StateForTests => _state;

    private string? _lastError;
    /// <summary>
    /// True when ICE servers came from the plane-mode route; it is set anew on every
    /// EstablishPeerAndSignalingAsync and forces the path to count as relayed.
    /// </summary>
    private bool _planeModeActiveForSession;
    private bool _activeTransportIsRelayed;
    /// <summary>
    /// False until a nominated candidate pair has been read for the current transport;
    /// ReleaseTransport resets it so a new connection starts as unknown.
    /// </summary>
    private bool _transportRelayStateKnown;

    /// <summary>
    /// When set, SendInput hands the serialized JSON to this delegate and skips every state and
    /// channel check.
    /// </summary>
    internal Action<string>? InputSendForTests;

    private DisplayArrangeSession? _displayArrange;
    internal Func<string, bool>? DisplayArrangeSendForTests;

    private HostResolutionSession? _hostResolution;
    internal Func<string, bool>? HostDisplaySendForTests;

    private readonly object _lcGate = new();
    private SessionLifecycle.State _lc = new();
    /// <summary>
    /// Lifecycle effects waiting to run. They are enqueued under _lcGate and run outside it by
    /// DrainLifecycleWork, so an effect can dispatch further events without deadlocking.
    /// </summary>
    private readonly Queue<Action> _lcWork = new();
    /// <summary>
    /// True while one thread is emptying _lcWork; other dispatching threads only enqueue, which
    /// keeps effects in the order the state machine produced them.
    /// </summary>
    private bool _lcDraining;
    private readonly Stopwatch _lcClock = Stopwatch.StartNew();
    private System.Threading.Timer? _lcTimer;
    /// <summary>
    /// Socket on which EndSessionNow already sent a bye frame; TeardownTransport compares against
    /// it so the same socket does not get a second bye.
    /// </summary>
    private ClientWebSocket? _byeSentOn;
    /// <summary>
    /// Completed once, by the first successful setup or by the session ending, to finish the task
    /// returned from BeginSessionAsync.
    /// </summary>
    private TaskCompletionSource<ConnectResult>? _firstSetup;
    private bool _networkWatchOn;

    internal Func<long>? ClockForTests;
    internal Func<SessionLifecycle.Effect, bool>? EffectInterceptorForTests;
    internal Func<VideoCodecsEnum, IVideoEncoder?>? VideoDecoderFactoryForTests;
    /// <summary>
    /// Period of the lifecycle timer; each tick dispatches a Tick event with the current frame and
    /// packet counters.
    /// </summary>
    private static readonly TimeSpan LifecycleTick = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan ByeSendTimeout = TimeSpan.FromSeconds(1);
    private static readonly byte[] ByeFrame = Encoding.UTF8.GetBytes("{\"type\":\"bye\"}");
    private readonly object _transportGate = new();
    /// <summary>
    /// Id of the connection currently allowed to own _pc and _signalWs, or -1 when none does.
    /// Handlers built for a connection carry its id and do nothing once this value has moved on.
    /// </summary>
    private int _transportConnId = -1;
    /// <summary>
    /// Last connection id for which FrameDecoded was dispatched, so the lifecycle hears about the
    /// first decoded frame only once per connection.
    /// </summary>
    private int _frameReportedConnId = -1;
    /// <summary>
    /// Bye-and-close task from the latest Teardown effect; DisconnectAsync awaits it so callers
    /// return after the bye had its chance to go out.
    /// </summary>
    private Task _lastByeTask = Task.CompletedTask;
    private string _targetName = string.Empty;
    /// <summary>
    /// Used in the H.264 fmtp line this client offers and by PinH264LevelInSdp, which copies its
    /// last two characters ("33") into every profile-level-id in the answer.
    /// </summary>
    private const string H264ProfileLevelId = "42E033";

    private DecoderSlot<IVideoEncoder>? _secondVp8;
    private DecoderSlot<IVideoEncoder>? _secondH264;
    private SecondDisplaySession? _secondWindow;
    private readonly SecondVideoRouter _videoRouter = new();
    private long _secondFramesDecoded;
    internal Func<string, bool>? SecondDisplaySendForTests;
    /// <summary>
    /// Video mids in offer order, so that index i of the peer's video stream list maps to
    /// _videoMids[i]; it is replaced as a whole array so readers on media threads never see a
    /// partial update.
    /// </summary>
    private volatile string[] _videoMids = Array.Empty<string>();
    /// <summary>
    /// Formats offered on the first video track, kept so that extra receive tracks added for
    /// multi-display offers use the same list.
    /// </summary>
    private List<SDPAudioVideoMediaFormat>? _clientVideoFormats;
    private RTCDataChannel? _moveChannel;
    private readonly MoveCoalescer _moveCoalescer = new();
    private readonly MoveLaneAnchor _moveAnchor = new();
    private System.Threading.Timer? _moveDrainTimer;
    /// <summary>
    /// 1 while a move-drain timer shot is pending, 0 otherwise; swapped with Interlocked so
    /// concurrent moves arm at most one shot.
    /// </summary>
    private int _moveDrainArmed;
    /// <summary>
    /// Display slot (1 or 2) of the pointer moves currently being coalesced; the held move is
    /// flushed when the slot changes.
    /// </summary>
    private volatile int _moveSlot = 1;
    /// <summary>
    /// Slot of the last move sent on the unordered move lane, used when that move has to be
    /// repeated on the ordered input channel.
    /// </summary>
    private volatile int _anchorSlot = 1;
    private readonly Stopwatch _inputClock = Stopwatch.StartNew();

    /// <summary>
    /// Long-edge size that Native Fit asks the host for; null when the preset is something else or
    /// no viewer size is known yet.
    /// </summary>
    private int? _nativeFitTarget;
    private readonly NativeFitThrottle _nativeFit = new();
    /// <summary>
    /// Last long edge reported by the viewer window; it survives between sessions so
    /// BeginViewSession can seed Native Fit at once.
    /// </summary>
    private int _viewerLongEdge;
    private System.Threading.Timer? _nativeFitTimer;

    /// <summary>
    /// The VP8 slot falls back to the library's VPX codec when no test factory is set; the H.264
    /// slot uses CreateH264Decoder, which may yield null if FFmpeg cannot load.
    /// </summary>
    public SessionController(Func<Task<string?>> tokenProvider, AnalyticsService? analytics = null)
    {
        _tokenProvider = tokenProvider;
        _analytics = analytics;

        _vp8Decoder = new DecoderSlot<IVideoEncoder>(() =>
            VideoDecoderFactoryForTests?.Invoke(VideoCodecsEnum.VP8)
            ?? new VpxVideoEncoder());

        _h264Decoder = new DecoderSlot<IVideoEncoder>(CreateH264Decoder);
    }

    public event Action<SessionState>? StateChanged;
    public event Action<byte[], int, int>? VideoFrameReceived;
    public event Action<IReadOnlyList<RemoteDisplay>, int?>? DisplayInventoryChanged;
    public event Action<string>? StreamSettingsStatusChanged;
    public event Action<bool>? InputReadyChanged;
    public event Action? FirstFrameReceived;
    public event Action<RecoveryState>? RecoveryStateChanged;
    public event Action? RemoteAudioActive;
    public event Action<string>? UnexpectedSessionDeath;

    public bool IsConnected => _state == SessionState.Connected;
    public string? ActiveSessionId => _activeSessionId;
    public string? TargetDeviceId => _targetDeviceId;
    public string? LastError => _lastError;
    public StreamQualitySettings StreamSettings => _streamSettings;
    public bool PlaneModeEnabled => HostSettingsStore.PlaneModeEnabled;

    public bool PlaneModeActiveForSession => _planeModeActiveForSession;
    public bool IsInputReady => _inputReady;

    public bool WasDisplaced => _sessionDisplaced;

    /// <summary>
    /// Null until the lifecycle first reaches Connected; recoveries keep the original start, and
    /// EndSessionBookkeeping clears it.
    /// </summary>
    public double? ElapsedSeconds => _startedAt is { } s ? (DateTime.UtcNow - s).TotalSeconds : null;

    /// <summary>
    /// Builds the transport for one connection id: it picks ICE servers, creates and adopts the
    /// peer, adds receive tracks and handlers, then adopts and connects the signaling socket and
    /// starts its listen loop. It returns success before any offer arrives. Cancellation propagates
    /// as OperationCanceledException; an HttpRequestException maps to Unreachable, a failure after
    /// peer construction began maps to Setup, and an earlier failure maps to Server.
    /// </summary>
    private async Task<ConnectResult> EstablishPeerAndSignalingAsync(
        string sessionId, string code, string token, CancellationToken ct, int connId,
        bool relayOnly = false, VideoCodecsEnum? preferredCodec = null)
    {
        bool buildingPeer = false;
        try
        {
            var relay = new ClientRelayClient();
            // WaitAsync lets the connect token end the wait even if the server fetch itself
            // ignores cancellation; the token provider is passed on so the selection can request a
            // fresh token.
            var selection = await PlaneMode.SelectIceServersAsync(
                    HostSettingsStore.PlaneModeEnabled,
                    token,
                    (t, planeMode) => relay.FetchIceServersStrictAsync(t, planeMode),
                    _tokenProvider)
                .WaitAsync(ct);
            var iceServers = selection.Servers;
            // Recorded before the peer exists because FileTransferPathIsRelayed, the ICE-connected
            // report and the stats rows all read it for this session.
            _planeModeActiveForSession = selection.Route == IceRoute.PlaneMode;
            PlaneMode.SetStatus(PlaneMode.StatusFor(selection.Route));
            DiagnosticLogBuffer.Shared.Add(
                "info", "session",
                $"Connection servers: route={selection.Route} count={iceServers.Count}", null);
            ct.ThrowIfCancellationRequested();

            var config = new RTCConfiguration { iceServers = iceServers };
            // A relay-only attempt (requested by the lifecycle through StartConnection.RelayOnly)
            // restricts ICE to TURN candidates.
            config.iceTransportPolicy = relayOnly ? RTCIceTransportPolicy.relay : RTCIceTransportPolicy.all;
            // From here on, an unexpected exception is classified as a Setup failure instead of a
            // Server failure.
            buildingPeer = true;
            var pc = new RTCPeerConnection(config);
            // Fails if another StartConnection has taken the transport meanwhile; this peer is
            // then closed and never stored, so it cannot overwrite the newer one.
            if (!AdoptPeer(connId, pc))
            {
                try { pc.close(); } catch { }
                return ConnectResult.SetupFailure(SessionLifecycle.SetupFailure.Setup);
            }

            var videoFormats = BuildClientVideoFormats(preferredCodec);
            // Stored for ApplyOfferAsync, which clones this list for any extra receive tracks a
            // multi-display offer needs.
            _clientVideoFormats = videoFormats;
            var videoTrack = new MediaStreamTrack(SDPMediaTypesEnum.video, false, videoFormats,
                MediaStreamStatusEnum.RecvOnly);
            pc.addTrack(videoTrack);

            try
            {
                // Only Opus formats are advertised. If the encoder offers none, no audio track is
                // added and _clientAudioEncoder stays null, so OnAudioFrameReceivedHandler drops
                // every audio frame.
                var audioEncoder = new AudioEncoder(false, true);
                var audioFormats = new List<AudioFormat>();
                foreach (var fmt in audioEncoder.SupportedFormats)
                {
                    if (string.Equals(fmt.FormatName, "OPUS", StringComparison.OrdinalIgnoreCase)
                        || fmt.Codec == AudioCodecsEnum.OPUS)
                        audioFormats.Add(fmt);
                }
                if (audioFormats.Count > 0)
                {
                    var audioTrack = new MediaStreamTrack(audioFormats, MediaStreamStatusEnum.RecvOnly);
                    pc.addTrack(audioTrack);
                    _clientAudioEncoder = audioEncoder;
                }
            }
            catch (Exception ex)
            {
                // Audio is an enhancement; a failure here must not break
                // video-only sessions.
                DiagnosticLogBuffer.Shared.Warn(
                    "SessionController",
                    "Adding audio recv track failed; session continues without audio",
                    ex);
            }

            pc.onicecandidate += cand =>
            {
                // A null candidate signals the end of gathering and has nothing to send.
                if (cand == null) return;
                SendSignal(new
                {
                    type = "ice",
                    candidate = Scry.Shared.Net.IceCandidateWire.ToWire(cand.candidate),
                    sdpMid = cand.sdpMid ?? "",
                    sdpMLineIndex = (ushort)cand.sdpMLineIndex
                });
            };
            // The captured connId lets OnIceConnectionStateChanged ignore state changes from a
            // peer that is no longer current.
            pc.oniceconnectionstatechange += state => OnIceConnectionStateChanged(connId, state);

            // The host opens the data channels; they are told apart by label, and channels with
            // any other label are left unhooked.
            pc.ondatachannel += ch =>
            {
                if (ch.label == "scry-input")
                {
                    _inputChannel = ch;
                    HookInputChannel(ch);
                }
                else if (ch.label == "scry-input-move")
                    ClaimMoveChannel(ch);
                else if (ch.label == "scry-file")
                {
                    _fileChannel = ch;
                    HookFileChannel(ch);
                }
            };

            pc.OnVideoFrameReceivedByIndex += OnVideoFrameReceivedByIndexHandler;
            pc.OnAudioFrameReceived += OnAudioFrameReceivedHandler;

            pc.OnVideoFormatsNegotiated += formats =>
            {
                try
                {
                    if (formats == null || formats.Count == 0) return;
                    var summary = string.Join(", ", formats.Select(f =>
                        $"{(f.FormatName ?? f.Codec.ToString())}/PT={f.FormatID}"));
                    // The first negotiated format is taken as the session codec, e.g. [H264/PT=96,
                    // VP8/PT=97] gives "H264", and the lifecycle is told at once so it can decide
                    // on codec switching.
                    _negotiatedVideoCodec = NormalizeNegotiatedCodec(formats[0]);
                    LifecycleNotifyCodecNegotiated(connId);
                    lock (_videoNegotiationProbeSync)
                    {
                        _videoNegotiatedPayloadTypes.Clear();
                        foreach (var f in formats)
                            _videoNegotiatedPayloadTypes.Add(f.FormatID);
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Warn("SessionController",
                        "Video codec negotiation callback failed; video decode may not initialize correctly", ex);
                }
            };

            pc.OnRtpPacketReceived += (remote, media, packet) =>
            {
                // Only video packets are counted; they feed the loss counter, the byte total for
                // stats and the packet count read by lifecycle ticks.
                if (media != SDPMediaTypesEnum.video) return;
                Interlocked.Increment(ref _inboundVideoRtpPacketsReceived);
                CountVideoPacket(packet.Header.SequenceNumber, (int)packet.GetPayloadLength());

                // Beyond the first 50 packets of a connection the payload-type check is skipped so
                // it does not cost a lock on every packet.
                if (Interlocked.Increment(ref _videoRtpProbeCount) > 50) return;
                int pt = packet.Header.PayloadType;
                bool matched;
                lock (_videoNegotiationProbeSync)
                    matched = _videoNegotiatedPayloadTypes.Contains(pt);
            };

            // Configuration is loaded on every attempt, so a changed relay base URL takes effect
            // on the next connection.
            var signalingUrl = ClientRelayClient.BuildSignalingUrl(ConfigLoader.Load().RelayBaseUrl, sessionId, "client", token, code);
            var ws = new ClientWebSocket();
            var signalCts = new CancellationTokenSource();
            // The socket is adopted before it connects so a teardown during the connect can still
            // find, cancel and abort it.
            if (!AdoptSignaling(connId, ws, signalCts))
            {
                try { ws.Dispose(); } catch { }
                return ConnectResult.SetupFailure(SessionLifecycle.SetupFailure.Signal);
            }

            try
            {
                await ws.ConnectAsync(new Uri(signalingUrl), ct);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException(ct);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("SessionController", "Signaling WebSocket connect failed", ex);
                return ConnectResult.SetupFailure(SessionLifecycle.SetupFailure.Signal);
            }

            // The listen loop runs on the thread pool with its own token source, which
            // CloseSignalingAsync cancels; the connect token is not used for it.
            _signalLoop = Task.Run(() => ListenSignalAsync(ws, signalCts.Token));
            return ConnectResult.Success(sessionId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Warn("SessionController", "EstablishPeerAndSignaling failed", ex);

            if (ex is System.Net.Http.HttpRequestException)
                return ConnectResult.SetupFailure(SessionLifecycle.SetupFailure.Unreachable);
            return ConnectResult.SetupFailure(buildingPeer
                ? SessionLifecycle.SetupFailure.Setup
                : SessionLifecycle.SetupFailure.Server);
        }
    }

    /// <summary>
    /// Payload type 96 is H.264 and 97 is VP8, both with a 90000 Hz clock. A VP8 preference lists
    /// VP8 first; null or H264 puts H.264 first, e.g. BuildClientVideoFormats(null) yields
    /// [H264/96, VP8/97].
    /// </summary>
    internal static List<SDPAudioVideoMediaFormat> BuildClientVideoFormats(VideoCodecsEnum? preferredCodec)
    {
        var h264 = new SDPAudioVideoMediaFormat(
            SDPMediaTypesEnum.video, 96, "H264", 90000, 0,
            $"level-asymmetry-allowed=1;packetization-mode=1;profile-level-id={H264ProfileLevelId}");
        var vp8 = new SDPAudioVideoMediaFormat(
            SDPMediaTypesEnum.video, 97, "VP8", 90000, 1);
        return preferredCodec == VideoCodecsEnum.VP8
            ? new List<SDPAudioVideoMediaFormat> { vp8, h264 }
            : new List<SDPAudioVideoMediaFormat> { h264, vp8 };
    }

    /// <summary>
    /// Frees everything tied to the current connection. Each release is wrapped separately so one
    /// failing close does not leave the rest open. The connect token is cancelled first so an
    /// in-flight setup stops, and frame handlers are removed before the peer closes so late frames
    /// no longer reach retired decoders.
    /// </summary>
    private void ReleaseTransport()
    {
        try { _connectCts?.Cancel(); } catch { }
        _connectCts = null;
        StopClipboardTimer();
        StopStatsTimer();
        try { _inputChannel?.close(); } catch { }
        _inputChannel = null;
        ReleaseMoveLane();
        ReleaseNativeFitTimer();
        try { _fileChannel?.close(); } catch { }
        _fileChannel = null;
        FileTransfer.SessionEnded();
        _activeTransportIsRelayed = false;
        _transportRelayStateKnown = false;
        // InputReadyChanged(false) is raised only if input was ready, so subscribers see no repeat
        // false.
        if (_inputReady)
        {
            _inputReady = false;
            InputReadyChanged?.Invoke(false);
        }
        if (_pc != null)
        {
            try { _pc.OnVideoFrameReceivedByIndex -= OnVideoFrameReceivedByIndexHandler; } catch { }
            try { _pc.OnAudioFrameReceived -= OnAudioFrameReceivedHandler; } catch { }
            try { _pc.close(); } catch { }
            _pc = null;
        }
        try { _vp8Decoder.Retire(); } catch { }
        try { _h264Decoder.Retire(); } catch { }
        RetireSecondDisplayDecoders();

        TeardownAudioPlayback();
        try { _clientAudioEncoder?.Dispose(); } catch { }
        _clientAudioEncoder = null;
        // Both buffers belong to the connection being released; queued candidates or input must
        // not reach the next one.
        lock (_sync)
        {
            _pendingRemoteCandidates.Clear();
            _pendingInputBuffer.Clear();
        }
        // With _pc and the session id both null, CaptureStatsSnapshot returns null.
        _activeSessionId = null;
        _firstFrameSeen = false;
        _lastSentClipboardText = null;
        _lastAppliedRemoteClipboardText = null;
    }

    public void SetPlaneModeEnabled(bool enabled) => HostSettingsStore.PlaneModeEnabled = enabled;

    /// <summary>
    /// Nothing goes to the host when only ScalingMode changed or nothing changed;
    /// ApplyStreamSettingsChange then returns false. Otherwise the request goes out on signaling
    /// and, if open, on the input channel.
    /// </summary>
    public void UpdateStreamSettings(StreamQualitySettings next)
    {
        if (!ApplyStreamSettingsChange(next)) return;
        SendStreamSettingsOverSignaling("stream_settings_request");
        SendStreamSettingsOverDataChannel("stream_settings_update");
    }

    private void SendStreamSettingsOverSignaling(string eventName)
    {
        // Uses the effective settings, so a Native Fit viewer size replaces the preset's
        // MaxDimension in what the host receives.
        var payload = EffectiveStreamSettings.SignalingPayload();
        payload["type"] = "system";
        payload["event"] = eventName;
        SendSignal(payload);
    }

    private void SendStreamSettingsOverDataChannel(string eventName)
    {
        var dc = _inputChannel;
        if (dc == null || dc.readyState != RTCDataChannelState.open)
            return;
        SendSystemEventOnChannel(dc, eventName, new System.Collections.Generic.Dictionary<string, object>
        {
            ["settings"] = EffectiveStreamSettings.SignalingPayload
        });
    }

    /// <summary>
    /// Unlike SendInput, these requests are not queued; they are dropped when the input channel is
    /// not open.
    /// </summary>
    public void SwitchToDisplay(int displayId)
    {
        var dc = _inputChannel;
        if (dc == null || dc.readyState != RTCDataChannelState.open)
            return;
        SendSystemEventOnChannel(dc, "display_switch_request", new Dictionary<string, object>
        {
            ["displayID"] = displayId
        });
    }

    public void MoveActiveWindowToNextDisplay()
    {
        var dc = _inputChannel;
        if (dc == null || dc.readyState != RTCDataChannelState.open)
            return;
        SendSystemEventOnChannel(dc, "move_active_window_to_next_display", null);
    }

    /// <summary>
    /// The text is also recorded as last-sent so the 350 ms poller does not echo it back to the
    /// host. The clipboard is set through the WPF dispatcher because the clipboard APIs need the UI
    /// thread; any failure is swallowed and the remote change is lost.
    /// </summary>
    private void ApplyRemoteClipboardText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;

        _lastAppliedRemoteClipboardText = text;
        _lastSentClipboardText = text;
        try
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            dispatcher.BeginInvoke(new Action(() =>
            {
                try { System.Windows.Clipboard.SetText(text); } catch { }
            }));
        }
        catch { }
    }

    /// <summary>
    /// The poll runs every 350 ms from when the input channel opens until it closes or the
    /// transport is released.
    /// </summary>
    private void StartClipboardTimer()
    {
        StopClipboardTimer();
        _clipboardTimer = new System.Threading.Timer(_ =>
        {
            PollClipboardForUpdates();
        }, null, TimeSpan.FromMilliseconds(350), TimeSpan.FromMilliseconds(350));
    }

    private void StopClipboardTimer()
    {
        try { _clipboardTimer?.Dispose(); } catch { }
        _clipboardTimer = null;
    }

    /// <summary>
    /// The clipboard is read on the UI thread. Empty text and text equal to the last sent or last
    /// applied value is skipped, e.g. after the host sets "abc", a local poll that sees "abc" sends
    /// nothing; only text content is synced.
    /// </summary>
    private void PollClipboardForUpdates()
    {
        var dc = _inputChannel;
        if (dc == null || dc.readyState != RTCDataChannelState.open)
            return;

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null) return;

        dispatcher.BeginInvoke(new Action(() =>
        {
            string? local;
            try
            {
                local = System.Windows.Clipboard.ContainsText()
                    ? System.Windows.Clipboard.GetText()
                    : null;
            }
            catch
            {
                return;
            }

            if (string.IsNullOrEmpty(local)) return;
            if (local == _lastSentClipboardText || local == _lastAppliedRemoteClipboardText) return;

            // Recorded before sending so the next poll does not resend the same text while this
            // send is in flight.
            _lastSentClipboardText = local;
            SendSystemEventOnChannel(dc, "clipboard_update", new Dictionary<string, object>
            {
                ["text"] = local
            });
        }));
    }

    /// <summary>
    /// Starts when ICE connects and fires every 2 seconds; ReleaseTransport stops it.
    /// </summary>
    private void StartStatsTimer()
    {
        StopStatsTimer();
        _statsTimer = new System.Threading.Timer(async _ =>
        {
            await LogInboundStatsAsync();
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    private void StopStatsTimer()
    {
        try { _statsTimer?.Dispose(); } catch { }
        _statsTimer = null;
    }

    /// <summary>
    /// Publishes the connection-stats rows first, then reads the RTCP receive counters of the first
    /// open video stream and updates the rate snapshot. Each step logs its own failure, so a stats
    /// error does not block the snapshot update.
    /// </summary>
    private async Task LogInboundStatsAsync()
    {
        var pc = _pc;
        if (pc == null) return;
        try
        {
            PublishConnectionStats();
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SessionController", "Connection stats failed", ex);
        }

        try
        {
            var videoStreams = pc.VideoStreamList;
            if (videoStreams == null || videoStreams.Count == 0) return;
            var stream = videoStreams.FirstOrDefault(s => !s.IsClosed);
            if (stream == null) return;
            var rtcp = stream.RtcpSession;
            if (rtcp == null) return;

            var now = DateTime.UtcNow;
            var dtSec = (now - _lastStatsAt).TotalSeconds;
            // Guards against a zero or backwards time step by assuming the timer period of 2
            // seconds.
            if (dtSec <= 0) dtSec = 2.0;
            var pkts = rtcp.PacketsReceivedCount;
            var octets = rtcp.OctetsReceivedCount;
            // Unchecked subtraction keeps the delta right across counter wraparound, e.g. previous
            // 4294967290 and now 5 give 11.
            var deltaPkts = (uint)unchecked(pkts - _lastPacketsReceivedSnapshot);
            var deltaOctets = (uint)unchecked(octets - _lastOctetsReceivedSnapshot);
            _lastPacketsReceivedSnapshot = pkts;
            _lastOctetsReceivedSnapshot = octets;
            _lastStatsAt = now;
            var bitsPerSec = (deltaOctets * 8) / dtSec;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SessionController", "LogInboundStatsAsync failed", ex);
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Input is dropped unless the session state is Connected. With an open, ready channel it goes
    /// out at once; otherwise it is queued for FlushPendingInput.
    /// </summary>
    public void SendInput(string type, object payload)
    {
        var probe = InputSendForTests;
        if (probe is not null)
        {
            probe(InputJson(type, payload));
            return;
        }
        if (_state != SessionState.Connected) return;
        var dc = _inputChannel;
        if (dc != null && dc.readyState == RTCDataChannelState.open && _inputReady)
        {
            // A held, coalesced pointer move is sent first so a click or key lands where the
            // pointer last was.
            if (type != "mouse-move")
                FlushPendingMove(type);
            EmitInput(dc, type, payload);
        }
        else
        {
            lock (_sync)
            {
                // At the cap one entry is evicted before adding, so the buffer never grows beyond
                // 64.
                if (_pendingInputBuffer.Count >= PendingInputCap)
                    EvictOnePendingLocked();
                _pendingInputBuffer.Add(new PendingInput(type, payload));
            }
        }
    }

    internal static string InputJson(string type, object payload)
    {
        // The payload must serialize to a JSON object. "type" is set last and overrides any type
        // in the payload, e.g. ("key-down", new { code = "A" }) gives
        // {"code":"A","type":"key-down"}.
        var node = System.Text.Json.JsonSerializer.SerializeToNode(payload)!.AsObject();
        node["type"] = type;
        return node.ToJsonString();
    }

    /// <summary>
    /// Send errors are swallowed; the message is neither retried nor queued.
    /// </summary>
    private static void EmitInput(DataChan dc, string type, object payload)
    {
        try
        {
            dc.send(InputJson(type, payload));
        }
        catch
        {
        }
    }

    private void FlushPendingInput()
    {
        var dc = _inputChannel;
        if (dc == null || dc.readyState != RTCDataChannelState.open) return;

        List<PendingInput> toSend;
        lock (_sync)
        {
            // The buffer is copied and cleared under the lock, then sent outside it, so new input
            // queued during the flush is not lost and the send never holds _sync.
            toSend = new List<PendingInput>(_pendingInputBuffer);
            _pendingInputBuffer.Clear();
        }
        foreach (var item in toSend)
            EmitInput(dc, item.Type, item.Payload);
    }

    /// <summary>
    /// Both channel hooks attach the file-transfer wiring, so it exists whichever of the two
    /// channels appears first.
    /// </summary>
    private void HookInputChannel(RTCDataChannel ch)
    {
        ch.onmessage += OnInputChannelMessage;
        ch.onopen += OnInputChannelOpen;
        ch.onclose += OnInputChannelClose;

        AttachFileTransferWiring();

        // The channel may already be open when it is announced, and then no open event follows;
        // calling the handler here covers that case.
        if (ch.IsOpened || ch.readyState == RTCDataChannelState.open)
        {
            OnInputChannelOpen();
        }
    }

    private void HookFileChannel(RTCDataChannel ch)
    {
        ch.onmessage += OnFileChannelMessage;
        ch.onopen += OnFileChannelOpen;
        AttachFileTransferWiring();
        if (ch.IsOpened || ch.readyState == RTCDataChannelState.open)
            OnFileChannelOpen();
    }

    /// <summary>
    /// Enables file transfer and asks FileTransfer to reconcile its transfer slots once the chunk
    /// channel can carry data.
    /// </summary>
    private void OnFileChannelOpen()
    {
        FileTransfer.MarkEnabled();
        FileTransfer.SendSlotReconcile();
    }

    private void OnFileChannelMessage(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data)
    {

        // Only binary frames carry file chunks; text frames on this channel are ignored.
        if (protocol == DataChannelPayloadProtocols.WebRTC_String)
            return;
        FileTransfer.HandleChunkFrame(data);
    }

    /// <summary>
    /// Control messages go as system events on the input channel, and binary chunks on the file
    /// channel. Each sender returns false when its channel is not open or the send throws, and
    /// buffered amount reads 0 when there is no file channel.
    /// </summary>
    private void AttachFileTransferWiring()
    {
        FileTransfer.Attach(new FileTransferService.Wiring
        {
            SendControl = (eventName, extra) =>
            {
                var dc = _inputChannel;
                if (dc == null || dc.readyState != RTCDataChannelState.open) return false;
                try
                {
                    var payload = new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["type"] = "system",
                        ["event"] = eventName
                    };
                    // Extra entries can override "type" and "event".
                    foreach (var kv in extra) payload[kv.Key] = kv.Value;
                    dc.send(System.Text.Json.JsonSerializer.Serialize(payload));
                    return true;
                }
                catch { return false; }
            },
            SendChunk = frame =>
            {
                var dc = _fileChannel;
                if (dc == null || dc.readyState != RTCDataChannelState.open) return false;
                try { dc.send(frame); return true; }
                catch { return false; }
            },
            BufferedAmount = () => _fileChannel?.bufferedAmount ?? 0,
            IsRelayed = () => FileTransferPathIsRelayed
        });
    }

    /// <summary>
    /// The path counts as relayed if either end of the nominated candidate pair is a relay
    /// candidate. Before a pair is nominated nothing changes, so the state stays unknown; on
    /// success FileTransfer is told the path may have changed.
    /// </summary>
    private void RefreshTransportRelayState()
    {
        var pc = _pc;
        if (pc is null) return;

        try
        {
            var entry = pc.GetRtpChannel()?.NominatedEntry;
            if (entry is null) return;

            var localRelay = entry.LocalCandidate?.type == RTCIceCandidateType.relay;
            var remoteRelay = entry.RemoteCandidate?.type == RTCIceCandidateType.relay;
            var relayed = localRelay || remoteRelay;
            _transportRelayStateKnown = true;
            _activeTransportIsRelayed = relayed;
            FileTransfer.TransportPathChanged();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The order matters: input is marked ready and the queued input is flushed before
    /// capabilities, an inventory request and the current stream settings go to the host, and
    /// clipboard polling starts last.
    /// </summary>
    private void OnInputChannelOpen()
    {
        _inputReady = true;
        InputReadyChanged?.Invoke(true);
        FlushPendingInput();

        var dc = _inputChannel;
        if (dc != null && dc.readyState == RTCDataChannelState.open)
        {
            SendSystemEventOnChannel(dc, "client_capabilities", new Dictionary<string, object>
            {
                ["features"] = new[] { "local_cursor", "file_transfer" }
            });

            SendSystemEventOnChannel(dc, "display_inventory_request");

            SendSystemEventOnChannel(dc, "stream_settings_update", new Dictionary<string, object>
            {
                ["settings"] = EffectiveStreamSettings.SignalingPayload
            });
        }
        StartClipboardTimer();
    }

    private void OnInputChannelClose()
    {
        if (_inputReady)
        {
            _inputReady = false;
            InputReadyChanged?.Invoke(false);
        }
        StopClipboardTimer();
        ClearRemoteCursor();
    }

    /// <summary>
    /// Only text frames are parsed. Messages are tried as recovery acknowledgements, then flat
    /// input messages such as secure-desktop state, then system events. Malformed JSON or handler
    /// exceptions are swallowed.
    /// </summary>
    private void OnInputChannelMessage(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data)
    {

        if (protocol != DataChannelPayloadProtocols.WebRTC_String) return;
        try
        {
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(data));
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeProp)) return;
            var typeStr = typeProp.GetString();

            // Acknowledgements of request_keyframe and switch_codec are only logged.
            if (typeStr == "keyframe_forced" || typeStr == "codec_switched")
            {

                DiagnosticLogBuffer.Shared.Info("SessionController",
                    $"Host acknowledged recovery request: {typeStr}");
                return;
            }
            if (TryHandleInputFlatMessage(typeStr, root))
                return;

            if (typeStr != "system") return;
            HandleSystemDataChannelMessage(root, dc);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A system event without a string "event" is ignored. File transfer, host resolution, second
    /// display and display arrangement each get the event in turn and stop the chain by returning
    /// true. host_info and display_switch_failed return false from all of them, so they also reach
    /// the switch below.
    /// </summary>
    private void HandleSystemDataChannelMessage(JsonElement payload, RTCDataChannel dc)
    {
        if (!payload.TryGetProperty("event", out var eventProp)
            || eventProp.ValueKind != JsonValueKind.String)
            return;
        var eventName = eventProp.GetString();

        // A null event name skips file transfer but still passes through the remaining handlers.
        if (eventName != null
            && FileTransfer.HandleControlEvent(eventName, new JsonElementControlReader(payload)))
            return;
        if (TryHandleHostResolutionEvent(eventName, payload))
            return;
        if (TryHandleSecondDisplayEvent(eventName, payload))
            return;
        if (TryHandleDisplayArrangeEvent(eventName, payload))
            return;

        switch (eventName)
        {
            case "client_info_request":
                RespondWithClientInfo(dc);
                break;

            case "clipboard_update":
                if (payload.TryGetProperty("text", out var textProp)
                    && textProp.ValueKind == JsonValueKind.String)
                {
                    var text = textProp.GetString();
                    if (!string.IsNullOrEmpty(text))
                        ApplyRemoteClipboardText(text);
                }
                break;

            case "display_inventory":
                ApplyDisplayInventory(payload);
                break;

            case "host_info":

                HandleHostInfo(payload);
                ReadHostFeatures(payload);
                break;

            case "cursor_update":
                ApplyCursorUpdate(payload);
                break;

            case "display_switch_failed":

                // Once displaced, display-switch failures are no longer shown.
                if (_sessionDisplaced) break;
                RaiseDisplaySwitchFailed(payload);
                break;

            case "stream_settings_ack":

                ApplyStreamSettingsAckView(payload);
                break;

            case "move_active_window_failed":

                RaiseMoveWindowFailed(payload);
                break;
        }
    }

    /// <summary>
    /// Decoded cursor shapes keyed by cursor id, so an update without shape data reuses an earlier
    /// shape; when 32 shapes are cached and a new id arrives, the cache is cleared.
    /// </summary>
    private readonly Dictionary<long, RemoteCursorInfo> _cursorCache = new();

    public RemoteCursorInfo? RemoteCursor { get; private set; }
    public bool RemoteCursorVisible { get; private set; }

    public bool RemoteCursorActive { get; private set; }

    public event Action? RemoteCursorChanged;

    /// <summary>
    /// Missing numeric fields default to 0, and "visible" is true unless it is JSON false. A PNG in
    /// the update is decoded and cached under its id; the cached shape for the id, or null, then
    /// becomes RemoteCursor. For example, {"cursorId":7,"visible":false} with 7 cached shows that
    /// shape hidden.
    /// </summary>
    private void ApplyCursorUpdate(JsonElement payload)
    {
        long cursorId = payload.TryGetProperty("cursorId", out var idProp)
                        && idProp.TryGetInt64(out var idValue)
            ? idValue
            : 0L;
        bool visible = !payload.TryGetProperty("visible", out var visProp)
                       || visProp.ValueKind != JsonValueKind.False;
        double hotspotX = payload.TryGetProperty("hotspotX", out var hxProp)
                          && hxProp.TryGetDouble(out var hxValue)
            ? hxValue
            : 0;
        double hotspotY = payload.TryGetProperty("hotspotY", out var hyProp)
                          && hyProp.TryGetDouble(out var hyValue)
            ? hyValue
            : 0;
        double wProp = payload.TryGetProperty("width", out var wp)
                       && wp.TryGetDouble(out var wv)
            ? wv
            : 0;
        double hProp = payload.TryGetProperty("height", out var hp)
                       && hp.TryGetDouble(out var hv)
            ? hv
            : 0;

        if (payload.TryGetProperty("shapePngBase64", out var pngProp)
            && pngProp.ValueKind == JsonValueKind.String)
        {
            var b64 = pngProp.GetString();
            if (!string.IsNullOrEmpty(b64))
            {
                try
                {
                    var pngBytes = Convert.FromBase64String(b64);
                    var img = new BitmapImage();
                    using (var ms = new MemoryStream(pngBytes))
                    {
                        img.BeginInit();
                        // OnLoad reads the pixels during EndInit, so the memory stream can be
                        // disposed right after; Freeze lets the image be used from the UI thread
                        // although it was built on this one.
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.StreamSource = ms;
                        img.EndInit();
                        img.Freeze();

                        // Clearing the whole cache instead of evicting one entry keeps it simple
                        // and bounded at 32 entries.
                        if (_cursorCache.Count >= 32 && !_cursorCache.ContainsKey(cursorId))
                            _cursorCache.Clear();
                        _cursorCache[cursorId] = new RemoteCursorInfo
                        {
                            Image = img,
                            HotspotX = hotspotX,
                            HotspotY = hotspotY,
                            Width = wProp > 0 ? wProp : img.PixelWidth,
                            Height = hProp > 0 ? hProp : img.PixelHeight
                        };
                    }
                }
                catch
                {
                }
            }
        }

        // A failed or missing decode leaves the cursor null but still marks the remote cursor
        // active, so the viewer does not fall back to the local cursor.
        _cursorCache.TryGetValue(cursorId, out var chosen);
        RemoteCursor = chosen;
        RemoteCursorVisible = visible;
        RemoteCursorActive = true;
        RemoteCursorChanged?.Invoke();
    }

    /// <summary>
    /// Called when the input channel closes; it empties the cache so shapes from one host never
    /// show for another.
    /// </summary>
    public void ClearRemoteCursor()
    {
        _cursorCache.Clear();
        RemoteCursor = null;
        RemoteCursorVisible = false;
        RemoteCursorActive = false;
        RemoteCursorChanged?.Invoke();
    }

    public string? RemoteHostVersion { get; private set; }
    public string? RemoteHostPlatform { get; private set; }

    /// <summary>
    /// Values that are not strings are stored as null, and the log shows "unknown" for them.
    /// </summary>
    private void HandleHostInfo(JsonElement payload)
    {
        RemoteHostVersion = payload.TryGetProperty("version", out var v)
                            && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
        RemoteHostPlatform = payload.TryGetProperty("platform", out var p)
                             && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;
        ApplyHostInfoForInput(payload);
        try
        {
            var factory = App.LoggerFactory;
            if (factory == null) return;
            var log = factory.CreateLogger("SessionController");
            if (log == null) return;
            log.LogInformation(
                "Session peer versions — host: Scry {HostVersion} ({HostPlatform}); this client: Scry {ClientVersion}",
                RemoteHostVersion ?? "unknown",
                RemoteHostPlatform ?? "unknown",
                Constants.Version);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Empty strings go out when no device id or email can be found, so the host always gets both
    /// keys.
    /// </summary>
    private void RespondWithClientInfo(RTCDataChannel dc)
    {
        if (dc.readyState != RTCDataChannelState.open) return;

        var deviceId = ResolveDeviceIdFromApp();
        var email = ResolveEmailFromApp();
        SendSystemEventOnChannel(dc, "client_info_response", new Dictionary<string, object>
        {
            ["email"] = email ?? string.Empty,
            ["deviceId"] = deviceId ?? string.Empty
        });
    }

    /// <summary>
    /// The licensed email is preferred over the signed-in email; any error while reading the app
    /// yields null.
    /// </summary>
    private static string? ResolveEmailFromApp()
    {
        try
        {
            if (System.Windows.Application.Current is App a)
            {
                return a.TryGetActivation()?.LicensedEmail
                       ?? a.TryGetClientDevice()?.SignedInEmail;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// The client device id is tried before the general device id.
    /// </summary>
    private static string? ResolveDeviceIdFromApp()
    {
        try
        {
            if (System.Windows.Application.Current is App a)
            {
                return a.TryGetClientDevice()?.DeviceId ?? a.TryGetDevice()?.DeviceId;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Entries without an integer id or a string name are skipped; a missing width or height stays
    /// 0. For example, [{"id":1,"name":"Main","width":1920}] gives one display of 1920x0. The
    /// active id is null unless it is a JSON number.
    /// </summary>
    private void ApplyDisplayInventory(JsonElement payload)
    {
        var displays = new List<RemoteDisplay>();

        if (payload.TryGetProperty("displays", out var arr)
            && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in arr.EnumerateArray())
            {
                if (!d.TryGetProperty("id", out var idProp) || !idProp.TryGetInt32(out var id)) continue;
                if (!d.TryGetProperty("name", out var nameProp) || nameProp.ValueKind != JsonValueKind.String) continue;

                int width = 0, height = 0;
                if (d.TryGetProperty("width", out var wProp)) wProp.TryGetInt32(out width);
                if (d.TryGetProperty("height", out var hProp)) hProp.TryGetInt32(out height);

                displays.Add(new RemoteDisplay(id, nameProp.GetString() ?? $"Display {id}", width, height));
            }
        }

        int? active = null;
        if (payload.TryGetProperty("activeDisplayID", out var actProp)
            && actProp.ValueKind == JsonValueKind.Number)
        {
            active = actProp.GetInt32();
        }
        // The second-display and arrangement views are updated before DisplayInventoryChanged, so
        // subscribers find those views current.
        NoteSecondDisplayInventory(displays, active, payload);
        NoteDisplayArrangeInventory(payload);
        DisplayInventoryChanged?.Invoke(displays, active);
    }

    /// <summary>
    /// Sends nothing unless the channel is open; entries in extra can override "type" and "event",
    /// and send errors are swallowed.
    /// </summary>
    private static void SendSystemEventOnChannel(RTCDataChannel dc, string eventName,
        IDictionary<string, object>? extra = null)
    {
        if (dc.readyState != RTCDataChannelState.open) return;
        try
        {
            var payload = new Dictionary<string, object?>
            {
                ["type"] = "system",
                ["event"] = eventName
            };
            if (extra != null)
            {
                foreach (var kv in extra) payload[kv.Key] = kv.Value;
            }
            dc.send(JsonSerializer.Serialize(payload));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Recovery messages use their own top-level "type" instead of a system event. The result is
    /// false when the channel is closed or the send throws.
    /// </summary>
    private bool SendRecoveryControlMessage(IDictionary<string, object?> payload)
    {
        var dc = _inputChannel;
        if (dc == null || dc.readyState != RTCDataChannelState.open)
            return false;
        try
        {
            dc.send(JsonSerializer.Serialize(payload));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private bool SendRequestKeyframe(string reason)
    {
        return SendRecoveryControlMessage(new Dictionary<string, object?>
        {
            ["type"] = "request_keyframe",
            ["reason"] = reason
        });
    }

    /// <summary>
    /// The codec goes out under both "codec" and "preferred_codec".
    /// </summary>
    private bool SendSwitchCodec(string codec, string reason)
    {
        return SendRecoveryControlMessage(new Dictionary<string, object?>
        {
            ["type"] = "switch_codec",
            ["codec"] = codec,
            ["preferred_codec"] = codec,
            ["reason"] = reason
        });
    }

    /// <summary>
    /// Repeated states are ignored. Moving to any state other than Disconnected clears LastError.
    /// The second-display and arrangement views are updated before StateChanged so subscribers read
    /// consistent state.
    /// </summary>
    private void SetState(SessionState next)
    {
        if (_state == next) return;

        _state = next;
        if (next != SessionState.Disconnected)
            _lastError = null;
        NoteSecondDisplaySessionState(next);
        NoteDisplayArrangeSessionState(next);
        StateChanged?.Invoke(next);
    }

    /// <summary>
    /// Runs for every StartConnection so frame, packet and probe counters, the negotiated codec and
    /// the one-time death report all start fresh for each connection.
    /// </summary>
    private void ResetVideoSessionCounters()
    {

        Interlocked.Exchange(ref _framesDecoded, 0);
        Interlocked.Exchange(ref _framesDropped, 0);
        Interlocked.Exchange(ref _inboundVideoRtpPacketsReceived, 0);
        Interlocked.Exchange(ref _videoRtpProbeCount, 0);
        _lastPacketsReceivedSnapshot = 0;
        _lastOctetsReceivedSnapshot = 0;
        _lastStatsAt = DateTime.UtcNow;
        _loggedUnknownCodec = false;
        _loggedFirstFrameEntry = false;
        _negotiatedVideoCodec = "unknown";
        _diagnosticAutoUploadFired = false;

        lock (_videoNegotiationProbeSync)
        {
            _videoNegotiatedPayloadTypes.Clear();
        }
    }

    /// <summary>
    /// Raised at most once per connection, because the flag is cleared only by
    /// ResetVideoSessionCounters, and never for a displaced session; subscriber exceptions are
    /// swallowed.
    /// </summary>
    private void FireUnexpectedSessionDeath(string terminateReason)
    {
        if (_sessionDisplaced) return;
        if (_diagnosticAutoUploadFired) return;
        _diagnosticAutoUploadFired = true;
        try { UnexpectedSessionDeath?.Invoke(terminateReason); } catch { }
    }

    /// <summary>
    /// Returns null only when there is neither a peer nor a session id; otherwise absent states
    /// read "n/a".
    /// </summary>
    public DiagnosticClientStats? CaptureStatsSnapshot()
    {
        var pc = _pc;
        if (pc is null && _activeSessionId is null)
            return null;

        var sessionId = _activeSessionId;
        var codec = _negotiatedVideoCodec;
        var framesDecoded = Interlocked.Read(ref _framesDecoded);
        var framesDropped = Interlocked.Read(ref _framesDropped);
        var inboundPackets = InboundVideoPacketsReceived;
        var iceState = pc?.iceConnectionState.ToString() ?? "n/a";
        var connectionState = pc?.connectionState.ToString() ?? "n/a";
        var lastError = _lastError;

        return new DiagnosticClientStats(
            sessionId,
            codec,
            framesDecoded,
            framesDropped,
            inboundPackets,
            iceState,
            connectionState,
            lastError);
    }

    internal long FramesDecoded => Interlocked.Read(ref _framesDecoded);
    private long FramesDropped => Interlocked.Read(ref _framesDropped);

    /// <summary>
    /// Takes the larger of this class's own RTP count and the RTCP receive count of the first open
    /// video stream, e.g. own 120 and RTCP 118 give 120; errors reading RTCP fall back to the own
    /// count.
    /// </summary>
    private long InboundVideoPacketsReceived
    {
        get
        {
            var own = Interlocked.Read(ref _inboundVideoRtpPacketsReceived);
            try
            {
                var pc = _pc;
                var firstVideo = pc?.VideoStreamList?.FirstOrDefault(s => !s.IsClosed);
                var rtcpCount = firstVideo?.RtcpSession?.PacketsReceivedCount ?? 0u;

                own = Math.Max(own, rtcpCount);
            }
            catch
            {
            }
            return own;
        }
    }

    private void PublishRecoveryState(bool isVisible, string? message = null)
        => RecoveryStateChanged?.Invoke(new RecoveryState(isVisible, message ?? string.Empty));

    /// <summary>
    /// Sends an RTCP picture loss indication on the first open video stream. The local SSRC comes
    /// from the RTCP session or, failing that, the local track; a remote SSRC of 0 means the sender
    /// is unknown, and the result is then false.
    /// </summary>
    private bool TrySendPictureLossIndication()
    {
        try
        {
            var pc = _pc;
            var firstVideo = pc?.VideoStreamList?.FirstOrDefault(s => !s.IsClosed);
            if (firstVideo is null) return false;
            var localSsrc = firstVideo.RtcpSession?.Ssrc ?? firstVideo.LocalTrack?.Ssrc ?? 0u;
            var remoteSsrc = firstVideo.RemoteTrack?.Ssrc ?? 0u;
            if (remoteSsrc == 0u) return false;
            var pli = new RTCPFeedback(localSsrc, remoteSsrc, PSFBFeedbackTypesEnum.PLI);
            firstVideo.SendRtcpFeedback(pli);
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SessionController", "TrySendPictureLossIndication failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Adds the counters to the given dictionary and returns that same instance.
    /// </summary>
    private Dictionary<string, object?> RecoveryCounterProperties(Dictionary<string, object?> props)
    {
        props["inbound_rtp_packets"] = InboundVideoPacketsReceived;
        props["frames_decoded"] = FramesDecoded;
        props["frames_dropped"] = FramesDropped;
        props["negotiated_codec"] = NormalizeCodecName(_negotiatedVideoCodec);
        return props;
    }

    private static string NormalizeNegotiatedCodec(VideoFormat format)
    {
        var formatName = format.FormatName ?? format.Codec.ToString();
        return NormalizeCodecName(formatName);
    }

    /// <summary>
    /// Matching ignores case, e.g. "h.264" gives "H264" and "vp8" gives "VP8"; any other name, such
    /// as "VP9", gives "unknown".
    /// </summary>
    private static string NormalizeCodecName(string codec)
    {
        if (string.Equals(codec, "H264", StringComparison.OrdinalIgnoreCase)
            || string.Equals(codec, "H.264", StringComparison.OrdinalIgnoreCase))
        {
            return "H264";
        }
        if (string.Equals(codec, "VP8", StringComparison.OrdinalIgnoreCase))
            return "VP8";
        return "unknown";
    }

    /// <summary>
    /// Reads one signaling message at a time into a 16 KiB buffer, appending fragments until
    /// EndOfMessage. Each message is handled to completion before the next is read, so an offer is
    /// answered before any later ICE message is processed. A Close frame, a socket that stops being
    /// open or a receive error reports SignalClosed; cancellation ends the loop silently.
    /// </summary>
    private async Task ListenSignalAsync(ClientWebSocket ws, CancellationToken token)
    {
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        try
        {
            while (!token.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                ms.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        OnSignalingClosed(ws);
                        return;
                    }
                    ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                var text = Encoding.UTF8.GetString(ms.ToArray());
                await HandleSignalAsync(text, ws);
            }

            // A closed socket without cancellation still ends the session's signaling, so it is
            // reported the same way as a Close frame.
            if (!token.IsCancellationRequested) OnSignalingClosed(ws);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SessionController", "Signaling WebSocket closed with error", ex);
            OnSignalingClosed(ws);
        }
    }

    /// <summary>
    /// Unparseable text is ignored. Every event is tagged with the connection id of the socket it
    /// came from; a socket that is no longer current yields -1.
    /// </summary>
    private async Task HandleSignalAsync(string text, ClientWebSocket owner)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(text);
        }
        catch
        {
            return;
        }
        using var _ = doc;

        if (!doc.RootElement.TryGetProperty("type", out var typeProp)) return;
        var signalType = typeProp.GetString();

        // Checked after parsing, so once displaced every message on every socket is ignored.
        if (_sessionDisplaced) return;

        switch (signalType)
        {
            case "system":

                if (doc.RootElement.TryGetProperty("event", out var evtProp))
                {
                    var evt = evtProp.GetString();
                    // When the host becomes reachable on signaling, the current stream settings
                    // are requested so the host starts with them.
                    if (evt is "ready" or "peer_joined")
                    {

                        SendStreamSettingsOverSignaling("stream_settings_request");
                        break;
                    }
                    else if (evt == "displaced")
                    {
                        var root = doc.RootElement;
                        LifecycleDispatch(new SessionLifecycle.Displaced(
                            ConnIdForSocket(owner),
                            root.TryGetProperty("sessionId", out var sidProp) && sidProp.ValueKind == JsonValueKind.String
                                ? sidProp.GetString() : null,
                            root.TryGetProperty("reason", out var rProp) && rProp.ValueKind == JsonValueKind.String
                                ? rProp.GetString() : null));
                        break;
                    }
                    else if (evt == "peer_left")
                    {

                        // Only a host leaving ends the session; other roles leaving are ignored.
                        if (doc.RootElement.TryGetProperty("role", out var roleProp) &&
                            roleProp.GetString() == "host")
                        {
                            LifecycleDispatch(new SessionLifecycle.HostLeft(ConnIdForSocket(owner)));
                        }
                    }
                    else if (evt == "replaced")
                    {

                        LifecycleDispatch(new SessionLifecycle.Replaced(ConnIdForSocket(owner)));
                        break;
                    }
                    else if (evt == "error")
                    {

                        if (doc.RootElement.TryGetProperty("error", out var errCode))
                        {
                            var code = errCode.GetString() ?? "unknown";
                            string? msg = null;
                            if (doc.RootElement.TryGetProperty("message", out var errMsg)
                                && errMsg.ValueKind == JsonValueKind.String)
                            {
                                msg = errMsg.GetString();
                            }
                            DiagnosticLogBuffer.Shared.Warn(
                                "SessionController",
                                $"Signaling error event: code={code} message={(string.IsNullOrWhiteSpace(msg) ? "(none)" : msg)}");
                            LifecycleDispatch(new SessionLifecycle.SystemError(ConnIdForSocket(owner), code, msg));
                            break;
                        }
                    }
                }
                break;

            case "offer":
                if (doc.RootElement.TryGetProperty("sdp", out var sdpProp))
                {
                    var sdp = sdpProp.GetString();
                    if (string.IsNullOrEmpty(sdp)) break;
                    await ApplyOfferAsync(sdp, ConnIdForSocket(owner));
                }
                break;

            // Candidates are queued until the remote description is set, because applying them
            // earlier would have no description to attach to.
            case "ice":
                var pc = _pc;
                if (pc == null) break;
                if (!doc.RootElement.TryGetProperty("candidate", out var candProp)) break;
                var candStr = candProp.GetString();
                if (string.IsNullOrEmpty(candStr)) break;

                string? mid = doc.RootElement.TryGetProperty("sdpMid", out var midProp) ? midProp.GetString() : null;
                ushort mline = 0;
                if (doc.RootElement.TryGetProperty("sdpMLineIndex", out var mlineProp) &&
                    mlineProp.ValueKind == JsonValueKind.Number)
                {
                    // The index is narrowed to ushort without range checks.
                    mline = (ushort)mlineProp.GetInt32();
                }

                var init = new RTCIceCandidateInit { candidate = candStr, sdpMid = mid ?? "", sdpMLineIndex = mline };
                if (pc.remoteDescription == null)
                {

                    lock (_sync)
                    {
                        _pendingRemoteCandidates.Add(init);
                    }
                }
                else
                {
                    pc.addIceCandidate(init);
                }
                break;

            case "bye":
                var byeConnId = ConnIdForSocket(owner);
                LifecycleDispatch(new SessionLifecycle.Bye(
                    byeConnId,
                    doc.RootElement.TryGetProperty("reason", out var byeReason) && byeReason.ValueKind == JsonValueKind.String
                        ? byeReason.GetString() : null));
                break;
        }
    }

    /// <summary>
    /// Applies the host's offer and answers it. Unsupported codecs are removed first, receive
    /// tracks are added for every video line, then the offer is set; on failure the lifecycle gets
    /// a Setup failure. Queued candidates are applied only after the remote description exists, and
    /// the answer's H.264 level is pinned before it is set and sent.
    /// </summary>
    private async Task ApplyOfferAsync(string sdp, int connId)
    {

        var pc = _pc;
        if (pc == null || connId < 0) return;
        try
        {
            var negotiableSdp = StripUnsupportedVideoCodecsFromOfferSdp(sdp);
            var offerMids = SecondDisplay.VideoMidsFromSdp(negotiableSdp);
            // Extra receive tracks must exist before setRemoteDescription so each video line of a
            // multi-display offer can pair with a local receive track.
            EnsureVideoReceiveTracks(pc, offerMids.Count,
                _clientVideoFormats ?? BuildClientVideoFormats(VideoCodecsEnum.H264));
            var result = pc.setRemoteDescription(new RTCSessionDescriptionInit
                { type = RTCSdpType.offer, sdp = negotiableSdp });
            if (result != SetDescriptionResultEnum.OK)
            {

                DiagnosticLogBuffer.Shared.Warn(
                    "SessionController",
                    $"setRemoteDescription failed: {result}");
                LifecycleDispatch(new SessionLifecycle.SetupFailed(
                    connId, SessionLifecycle.SetupFailure.Setup));
                return;
            }
            // Mids are recorded only after the offer was accepted, so a rejected offer leaves the
            // previous mapping untouched.
            NoteOfferVideoMids(offerMids);

            List<RTCIceCandidateInit> pending;
            lock (_sync)
            {
                pending = new List<RTCIceCandidateInit>(_pendingRemoteCandidates);
                _pendingRemoteCandidates.Clear();
            }
            foreach (var c in pending)
            {
                pc.addIceCandidate(c);
            }

            var answer = pc.createAnswer(null);

            // The level is rewritten in the SDP string before setLocalDescription, so the local
            // description and the sent answer carry the same text.
            answer.sdp = PinH264LevelInSdp(answer.sdp);
            await pc.setLocalDescription(answer);

            SendSignal(new { type = "answer", sdp = answer.sdp });
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SessionController", "Building/sending the SDP answer failed", ex);
            LifecycleDispatch(new SessionLifecycle.SetupFailed(
                connId, SessionLifecycle.SetupFailure.Setup));
        }
    }

    /// <summary>
    /// Keeps the first four hex digits of every profile-level-id and replaces the next two with
    /// "33", e.g. profile-level-id=42e01f becomes profile-level-id=42e033. Empty input is returned
    /// unchanged.
    /// </summary>
    private static string PinH264LevelInSdp(string sdp)
    {
        if (string.IsNullOrEmpty(sdp)) return sdp;

        return System.Text.RegularExpressions.Regex.Replace(
            sdp,
            @"(profile-level-id=[0-9A-Fa-f]{4})[0-9A-Fa-f]{2}",
            "${1}" + H264ProfileLevelId.Substring(4));
    }

    /// <summary>
    /// Collects a video-only digest of an SDP: m=video lines, every rtpmap line, fmtp lines that
    /// carry a profile-level-id (&amp;&amp; binds tighter than ||) and direction attributes.
    /// </summary>
    private static string SummarizeVideoSection(string? sdp)
    {
        if (string.IsNullOrEmpty(sdp)) return "<no sdp>";
        var lines = sdp.Replace("\r\n", "\n").Split('\n');
        bool inVideo = false;
        var sel = new List<string>();
        foreach (var l in lines)
        {
            if (l.StartsWith("m=", StringComparison.Ordinal))
            {
                inVideo = l.StartsWith("m=video ", StringComparison.Ordinal);
                if (inVideo) sel.Add(l);
            }
            else if (inVideo)
            {
                if (l.StartsWith("a=rtpmap:", StringComparison.Ordinal)
                    || l.StartsWith("a=fmtp:", StringComparison.Ordinal) && l.Contains("profile-level-id=", StringComparison.Ordinal))
                    sel.Add(l);

                else if (l.StartsWith("a=sendrecv", StringComparison.Ordinal)
                         || l.StartsWith("a=sendonly", StringComparison.Ordinal)
                         || l.StartsWith("a=recvonly", StringComparison.Ordinal)
                         || l.StartsWith("a=inactive", StringComparison.Ordinal))
                    sel.Add(l);
            }
        }
        return sel.Count == 0 ? "<no video section>" : string.Join("\n", sel);
    }

    /// <summary>
    /// Removes H.265/HEVC and AV1 payload types, plus the retransmission types that point at them,
    /// from every video section in three passes: find the unsupported types, find fmtp lines whose
    /// apt= names one, then rewrite. For example, "m=video 9 UDP/TLS/RTP/SAVPF 96 98 99" with 98
    /// H265 and "a=fmtp:99 apt=98" becomes "... 96". Other sections stay as they were.
    /// </summary>
    private static string StripUnsupportedVideoCodecsFromOfferSdp(string sdp)
    {
        if (string.IsNullOrEmpty(sdp)) return sdp ?? string.Empty;

        var lines = sdp.Replace("\r\n", "\n").Split('\n');
        var unsupportedPts = new HashSet<string>();
        var associatedRtxPts = new HashSet<string>();

        var secondPass = false;
        foreach (var line in lines)
        {
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                // Tracks whether the current line belongs to a video section; only lines after an
                // m=video line are examined.
                secondPass = line.StartsWith("m=video ", StringComparison.Ordinal);
                continue;
            }

            if (!secondPass)
                continue;

            if (line.StartsWith("a=rtpmap:", StringComparison.Ordinal))
            {
                // The codec name is read up to the slash and lower-cased, so "H265/90000" matches
                // as "h265".
                var m = System.Text.RegularExpressions.Regex.Match(line, @"^a=rtpmap:(\d+)\s+([A-Za-z0-9\.\-]+)\/");
                if (m.Success)
                {
                    var pt = m.Groups[1].Value;
                    var codec = m.Groups[2].Value.ToLowerInvariant();
                    if (codec == "h265" || codec == "hevc" || codec == "h.265" ||
                        codec == "av1" || codec == "av1x")
                    {
                        unsupportedPts.Add(pt);
                    }
                }
            }
        }

        // With nothing to strip, the original text is returned with its original line endings.
        if (unsupportedPts.Count == 0)
            return sdp;

        secondPass = false;
        foreach (var line in lines)
        {
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                secondPass = line.StartsWith("m=video ", StringComparison.Ordinal);
                continue;
            }

            if (!secondPass) continue;

            if (line.StartsWith("a=fmtp:", StringComparison.Ordinal))
            {
                var m = System.Text.RegularExpressions.Regex.Match(line, @"^a=fmtp:(\d+)\s+(.*)$");
                if (m.Success)
                {
                    var pt = m.Groups[1].Value;
                    var fmtp = m.Groups[2].Value;
                    var aptMatch = System.Text.RegularExpressions.Regex.Match(fmtp, @"apt=(\d+)");
                    if (aptMatch.Success)
                    {
                        var primaryPt = aptMatch.Groups[1].Value;
                        if (unsupportedPts.Contains(primaryPt))
                        {
                            associatedRtxPts.Add(pt);
                        }
                    }
                }
            }
        }

        // Retransmission types are stripped together with their primary type so no orphaned apt=
        // mapping is left.
        var toStrip = new HashSet<string>(unsupportedPts);
        foreach (var pt in associatedRtxPts) toStrip.Add(pt);

        var outputLines = new List<string>(lines.Length);
        secondPass = false;
        foreach (var line in lines)
        {
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                if (line.StartsWith("m=video ", StringComparison.Ordinal))
                {
                    // The first three tokens (media, port, protocol) are kept; each remaining
                    // token is a payload type and dropped if stripped. A line with fewer than
                    // three tokens is copied as is.
                    var toks = line.Split(' ');
                    if (toks.Length >= 3)
                    {
                        var head = toks.Take(3);
                        var payloads = toks.Skip(3).Where(pt => !toStrip.Contains(pt));
                        outputLines.Add(string.Join(' ', head.Concat(payloads)));
                    }
                    else
                    {
                        outputLines.Add(line);
                    }
                    secondPass = true;
                }
                else
                {
                    secondPass = false;
                    outputLines.Add(line);
                }
                continue;
            }

            if (!secondPass)
            {
                outputLines.Add(line);
                continue;
            }

            // Removes rtpmap, fmtp and rtcp-fb lines for stripped types; every other attribute
            // line is kept.
            var ptm = System.Text.RegularExpressions.Regex.Match(line, @"^a=(?:rtpmap|fmtp|rtcp-fb):(\d+)\b");
            if (ptm.Success && toStrip.Contains(ptm.Groups[1].Value))
            {
                continue;
            }

            outputLines.Add(line);
        }

        // Rewritten SDP is always joined with CRLF.
        return string.Join("\r\n", outputLines);
    }

    /// <summary>
    /// Sends JSON on the current signaling socket, if it is open. The send is started but not
    /// awaited; exceptions thrown while starting it are swallowed.
    /// </summary>
    private void SendSignal(object payload)
    {
        var ws = _signalWs;
        if (ws == null || ws.State != WebSocketState.Open) return;
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(payload);
            var bytes = Encoding.UTF8.GetBytes(json);
            ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Decodes an Opus frame to 16-bit samples with the encoder kept from setup, lazily creates
    /// playback from the frame's format, and queues the samples. The first queued frame of a
    /// playback session raises RemoteAudioActive and records analytics; every error drops only this
    /// frame.
    /// </summary>
    private void OnAudioFrameReceivedHandler(EncodedAudioFrame audioFrame)
    {
        if (audioFrame == null)
            return;

        var encodedAudio = audioFrame.EncodedAudio;
        var fmt = audioFrame.AudioFormat;

        if (encodedAudio == null || encodedAudio.Length == 0) return;

        var encoder = _clientAudioEncoder;
        if (encoder == null) return;

        short[]? decoded;
        try
        {
            decoded = encoder.DecodeAudio(encodedAudio, fmt);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SessionController", "Audio decode failed; frame dropped", ex);
            return;
        }
        if (decoded == null || decoded.Length == 0) return;

        var (buffer, device) = EnsureAudioPlaybackInitialized(fmt);
        if (buffer == null || device == null) return;

        // Samples are written little-endian, low byte first, e.g. -2 (0xFFFE) becomes FE FF,
        // matching NAudio's 16-bit PCM layout.
        var pcmBytes = new byte[decoded.Length * 2];
        for (int i = 0; i < decoded.Length; i++)
        {
            pcmBytes[i * 2] = (byte)(decoded[i] & 0xFF);
            pcmBytes[i * 2 + 1] = (byte)((decoded[i] >> 8) & 0xFF);
        }

        try
        {
            buffer.AddSamples(pcmBytes, 0, pcmBytes.Length);
            var framesReceived = Interlocked.Increment(ref _audioFramesReceived);

            Interlocked.Add(ref _audioBytesPlayed, pcmBytes.Length);

            if (framesReceived == 1)
            {
                try { RemoteAudioActive?.Invoke(); }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Warn(
                        "SessionController", "RemoteAudioActive subscriber threw", ex);
                }
                try { _analytics?.TrackAudioNegotiated("recv"); }
                catch (Exception) { }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SessionController", "AddSamples failed", ex);
        }
    }

    /// <summary>
    /// The flag is stored even without a device, so a device created later starts muted or unmuted
    /// accordingly.
    /// </summary>
    public void SetRemoteAudioMuted(bool muted)
    {
        lock (_audioOutSync)
        {
            _remoteAudioMuted = muted;
            var device = _audioOutDevice;
            if (device == null) return;
            try
            {
                device.Volume = muted ? 0f : 1f;
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("SessionController",
                    $"SetRemoteAudioMuted({muted}) volume set failed", ex);
            }
        }
    }

    /// <summary>
    /// Creates the buffer and output device once per playback session from the first frame's
    /// format, defaulting to 48000 Hz stereo. The buffer holds one second of audio, e.g. 48000 * 2
    /// channels * 2 bytes = 192000 bytes, and drops data on overflow instead of blocking. If setup
    /// fails, nulls are returned and the next frame tries again.
    /// </summary>
    private (BufferedWaveProvider? buffer, WaveOutEvent? device) EnsureAudioPlaybackInitialized(AudioFormat format)
    {
        lock (_audioOutSync)
        {
            if (_audioOutBuffer != null && _audioOutDevice != null)
                return (_audioOutBuffer, _audioOutDevice);

            int sampleRate = format.ClockRate > 0 ? format.ClockRate : 48000;
            int channels = format.ChannelCount > 0 ? format.ChannelCount : 2;

            try
            {
                var bwp = new BufferedWaveProvider(new WaveFormat(sampleRate, 16, channels))
                {
                    BufferLength = sampleRate * channels * 2,
                    DiscardOnBufferOverflow = true
                };

                var dev = new WaveOutEvent
                {
                    DesiredLatency = 100
                };
                dev.Init(bwp);
                try { dev.Volume = _remoteAudioMuted ? 0f : 1f; } catch { }
                dev.Play();

                _audioOutBuffer = bwp;
                _audioOutDevice = dev;
                return (bwp, dev);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("SessionController", "Audio playback init failed; session continues without audio", ex);
                _audioOutBuffer = null;
                _audioOutDevice = null;
                return (null, null);
            }
        }
    }

    /// <summary>
    /// The fields are swapped out under the lock and the device is stopped outside it; the counters
    /// are reset so the next session's first frame raises RemoteAudioActive again.
    /// </summary>
    private void TeardownAudioPlayback()
    {
        WaveOutEvent? dev;
        lock (_audioOutSync)
        {
            dev = _audioOutDevice;
            var _ = _audioOutBuffer;
            _audioOutDevice = null;
            _audioOutBuffer = null;
        }

        if (dev != null)
        {
            try { dev.Stop(); } catch { }
            try { dev.Dispose(); } catch { }
        }

        Interlocked.Exchange(ref _audioFramesReceived, 0);
        Interlocked.Exchange(ref _audioBytesPlayed, 0);
    }

    /// <summary>
    /// Decodes one frame of the main display. A null result counts as dropped. Every decoded sample
    /// increments the frame count, tells the lifecycle about the first frame of the connection,
    /// raises FirstFrameReceived once per connection and passes the BGRA buffer on. Codecs other
    /// than VP8 and H.264, and decode exceptions, count as dropped.
    /// </summary>
    private void OnVideoFrameReceivedHandler(
        System.Net.IPEndPoint remote,
        uint timestamp,
        byte[] frame,
        VideoFormat format)
    {
        try
        {
            if (!_loggedFirstFrameEntry)
            {
                _loggedFirstFrameEntry = true;
            }

            switch (format.Codec)
            {
                case VideoCodecsEnum.VP8:
                case VideoCodecsEnum.H264:
                {
                    var samples = format.Codec == VideoCodecsEnum.VP8
                        ? DecodeVp8(frame)
                        : DecodeH264(frame);
                    // The sample sequence is lazy, so conversion errors surface inside the foreach
                    // and are caught by the outer handler.
                    if (samples == null) { Interlocked.Increment(ref _framesDropped); break; }
                    foreach (var s in samples)
                    {
                        Interlocked.Increment(ref _framesDecoded);
                        LifecycleNotifyFrameDecoded();
                        if (!_firstFrameSeen)
                        {
                            _firstFrameSeen = true;
                            FirstFrameReceived?.Invoke();
                        }
                        NoteDecodedFrameSize((int)s.Width, (int)s.Height);
                        VideoFrameReceived?.Invoke(s.Sample, (int)s.Width, (int)s.Height);
                    }
                    break;
                }
                default:
                {
                    if (!_loggedUnknownCodec)
                    {
                        _loggedUnknownCodec = true;
                    }
                    Interlocked.Increment(ref _framesDropped);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _framesDropped);
            DiagnosticLogBuffer.Shared.Warn("SessionController", "Video frame decode failed; frame dropped", ex);
        }
    }

    private IEnumerable<VideoSample> DecodeVp8(byte[] frame) =>
        _vp8Decoder.Decode(d => d.DecodeVideo(frame, VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.VP8));

    private IEnumerable<VideoSample>? DecodeH264(byte[] frame)
    {
        var raw = _h264Decoder.Decode(d =>
            d.DecodeVideo(frame, VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.H264));
        // H.264 output is normalized because the decoder may hand back packed RGB instead of BGRA.
        return raw is null ? null : NormalizeToBgra32(raw);
    }

    /// <summary>
    /// A test factory wins; otherwise FFmpeg is initialized and a decoder created. If that fails,
    /// null is returned, and ViewerCanDecode reports H.264 as unusable for the same reason.
    /// </summary>
    private IVideoEncoder? CreateH264Decoder()
    {

        if (VideoDecoderFactoryForTests is { } factory)
            return factory(VideoCodecsEnum.H264);
        try
        {
            FFmpegLibInitializer.EnsureInitialized();
            return new FFmpegVideoEncoder();
        }
        catch (Exception ex)
        {

            DiagnosticLogBuffer.Shared.Warn("SessionController",
                "FFmpeg decoder init failed; H.264 decode unavailable (host may negotiate VP8 instead)", ex);
            return null;
        }
    }

    /// <summary>
    /// Passes through samples with non-positive size or no data, and samples whose length already
    /// fits BGRA; samples of packed RGB length are converted. A sample of any other length is not
    /// yielded at all, e.g. at 2x2, 16 bytes pass, 12 bytes are converted and 10 bytes are dropped.
    /// </summary>
    private static IEnumerable<VideoSample> NormalizeToBgra32(IEnumerable<VideoSample> samples)
    {
        foreach (var s in samples)
        {
            var w = (int)s.Width;
            var h = (int)s.Height;
            if (w <= 0 || h <= 0 || s.Sample is null)
            {
                yield return s;
                continue;
            }

            // checked turns an overflowing width * height into an OverflowException, which the
            // frame handler counts as a dropped frame.
            var bgraLen = checked(w * h * 4);
            var rgbLen = checked(w * h * 3);
            if (s.Sample.Length == bgraLen)
            {
                yield return s;
                continue;
            }

            if (s.Sample.Length == rgbLen)
            {
                var buf = Rgb24ToBgra32(s.Sample, w, h);
                var rgbSample = s;
                rgbSample.Sample = buf;
                yield return rgbSample;
                continue;
            }
        }
    }

    /// <summary>
    /// Expects tightly packed RGB rows of width * 3 bytes. Red and blue swap places and alpha is
    /// set opaque, e.g. RGB (10,20,30) becomes BGRA 30,20,10,255.
    /// </summary>
    private static byte[] Rgb24ToBgra32(byte[] rgb, int width, int height)
    {
        var bgra = new byte[checked(width * height * 4)];
        int srcRowBytes = width * 3;
        for (int y = 0; y < height; y++)
        {
            int srcRow = y * srcRowBytes;
            int dstRow = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                int s = srcRow + x * 3;
                int d = dstRow + x * 4;
                bgra[d] = rgb[s + 2];
                bgra[d + 1] = rgb[s + 1];
                bgra[d + 2] = rgb[s + 0];
                bgra[d + 3] = 255;
            }
        }

        return bgra;
    }

    /// <summary>
    /// Created on first use and kept across sessions; its sends go through the input channel.
    /// </summary>
    public DisplayArrangeSession Arrange => _displayArrange ??= new DisplayArrangeSession(SendDisplayArrangeJson);

    /// <summary>
    /// Shares the input clock with the arrangement state so timestamps passed to Arrange.OnState
    /// compare on the same scale.
    /// </summary>
    public TimeSpan ArrangeClock => _inputClock.Elapsed;

    private bool SendDisplayArrangeJson(string json)
    {
        if (DisplayArrangeSendForTests is { } probe) return probe(json);
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return false;
        try
        {
            dc.send(json);
            LogDisplayArrange($"display-arrange: sent {json.Length} bytes");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Support sessions pass no device id, so arrangement data is not tied to a particular host
    /// device.
    /// </summary>
    private void BeginDisplayArrangeConnection()
    {
        Arrange.BeginConnection(_isSupportSession ? null : _targetDeviceId, _isSupportSession);
    }

    private void NoteDisplayArrangeSessionState(SessionState next)
    {
        if (next == SessionState.Disconnected)
            Arrange.SessionEnded();
    }

    /// <summary>
    /// Arrangement state events are consumed here. host_info returns false after updating the
    /// arrangement view so the other handlers still see it.
    /// </summary>
    private bool TryHandleDisplayArrangeEvent(string? eventName, JsonElement payload)
    {
        switch (eventName)
        {
            case "display_arrange_state":
                var state = DisplayArrange.ParseState(payload);
                if (state is not null)
                {
                    LogDisplayArrange($"display-arrange: ok={state.Ok} detail={state.Detail ?? "-"}");
                    Arrange.OnState(state, _inputClock.Elapsed);
                }
                return true;
            case "host_info":

                var platform = payload.TryGetProperty("platform", out var p) && p.ValueKind == JsonValueKind.String
                    ? HostKeyTranslator.ParsePlatform(p.GetString())
                    : HostKeyTranslator.HostPlatformKind.Unknown;
                Arrange.OnHostInfo(HostResolution.FeaturesFromHostInfo(payload), platform);
                return false;
            default:
                return false;
        }
    }

    private void NoteDisplayArrangeInventory(JsonElement payload)
    {
        Arrange.SetPlatform(_hostPlatform);
        Arrange.OnInventory(DisplayArrange.FromInventory(payload));
    }

    private static void LogDisplayArrange(string line)
    {
        try { DiagnosticLogBuffer.Shared.Info("SessionController", line); }
        catch { }
    }

    internal void BeginDisplayArrangeConnectionForTests(string? deviceId)
        => Arrange.BeginConnection(deviceId, support: false);

    internal void NoteDisplayArrangeSessionStateForTests(SessionState state)
        => NoteDisplayArrangeSessionState(state);

    /// <summary>
    /// Created on first use with the stored display-mode preference; requests travel over the input
    /// channel.
    /// </summary>
    public HostResolutionSession HostDisplay =>
        _hostResolution ??= new HostResolutionSession(SendHostDisplayRequest, HostSettingsStore.ViewerHostDisplayModeStore.Instance);

    private bool SendHostDisplayRequest(HostResolution.Request request)
    {
        var json = request.ToJson();
        if (HostDisplaySendForTests is { } probe) return probe(json);
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return false;
        try
        {
            dc.send(json);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void BeginHostResolutionConnection()
    {
        HostDisplay.BeginConnection(_isSupportSession ? null : _targetDeviceId,
            HostResolutionAutomatic.ChoiceFor(HostSettingsStore.AutomaticResolution));
    }

    private void BeginHostResolutionSession()
    {
        HostDisplay.BeginSession();
    }

    /// <summary>
    /// Host display state events are consumed; host_info is only observed and passed on.
    /// </summary>
    private bool TryHandleHostResolutionEvent(string? eventName, JsonElement payload)
    {
        switch (eventName)
        {
            case "host_info":
                HostDisplay.OnHostInfo(payload);
                return false;
            case "host_display_state":
                var state = HostResolution.ParseState(payload);
                if (state is not null)
                {
                    HostDisplay.OnState(state);
                    LogHostDisplayState(state);
                }
                return true;
            default:
                return false;
        }
    }

    private static void LogHostDisplayState(HostResolution.State state)
    {
        try
        {
            DiagnosticLogBuffer.Shared.Info("SessionController",
                $"host-display: mode={state.Mode} ok={state.Ok} size={state.Width}x{state.Height} px={state.PixelWidth}x{state.PixelHeight}");
        }
        catch
        {
        }
    }

    internal void BeginHostResolutionConnectionForTests(string? deviceId) => HostDisplay.BeginConnection(deviceId, null);

    public bool HostFeaturesKnown { get; private set; }

    /// <summary>
    /// False until a host_info carrying a features array arrives; the set is swapped as a whole
    /// under _inputFeaturesSync.
    /// </summary>
    public bool HostHasFeature(string token)
    {
        lock (_inputFeaturesSync)
            return _hostFeatures.Contains(token);
    }

    public bool SecureDesktopActive { get; private set; }
    public string? SecureDesktopKind { get; private set; }

    public event Action? InputHostStateChanged;

    public event Action<string?>? SasFailed;

    /// <summary>
    /// Goes through SendInput, so it is queued while input is not yet ready; the outcome comes back
    /// as sas-sent or sas-failed.
    /// </summary>
    public void SendSas() => SendInput("send-sas", new { });

    /// <summary>
    /// Handles input-related messages that use a top-level type instead of a system event. Secure
    /// desktop is active only for JSON true, and a missing reason is reported as null.
    /// </summary>
    internal bool TryHandleInputFlatMessage(string? type, JsonElement root)
    {
        switch (type)
        {
            case "secure-desktop-state":
                SecureDesktopActive = root.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True;
                SecureDesktopKind = root.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String
                    ? k.GetString() : null;
                InputHostStateChanged?.Invoke();
                return true;

            case "sas-sent":
                DiagnosticLogBuffer.Shared.Info("SessionController", "Host sent Ctrl+Alt+Del");
                return true;

            case "sas-failed":
                var reason = root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
                    ? r.GetString() : null;
                DiagnosticLogBuffer.Shared.Warn("SessionController",
                    "Host could not send Ctrl+Alt+Del (" + (reason ?? "no reason") + ")");
                SasFailed?.Invoke(reason);
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Replaces the feature set with the non-empty strings of the features array. HostFeaturesKnown
    /// becomes true whenever the array is present, even when empty; without it the set is emptied
    /// and marked unknown. The platform changes only for a recognised value, so an unknown string
    /// keeps the previous one.
    /// </summary>
    internal void ApplyHostInfoForInput(JsonElement payload)
    {
        var features = new HashSet<string>(StringComparer.Ordinal);
        var present = false;
        if (payload.TryGetProperty("features", out var f) && f.ValueKind == JsonValueKind.Array)
        {
            present = true;
            foreach (var item in f.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String)
                {
                    var s = item.GetString();
                    if (s is { Length: > 0 }) features.Add(s);
                }
        }
        lock (_inputFeaturesSync)
            _hostFeatures = features;

        HostFeaturesKnown = present;

        if (payload.TryGetProperty("platform", out var plat) && plat.ValueKind == JsonValueKind.String)
        {
            var p = HostKeyTranslator.ParsePlatform(plat.GetString());
            if (p != HostKeyTranslator.HostPlatformKind.Unknown) _hostPlatform = p;
        }

        InputHostStateChanged?.Invoke();
    }

    /// <summary>
    /// Runs on every StartConnection so features and secure-desktop state from a previous host
    /// never apply to a new connection.
    /// </summary>
    private void ResetInputSessionState()
    {
        lock (_inputFeaturesSync)
            _hostFeatures = new HashSet<string>(StringComparer.Ordinal);
        HostFeaturesKnown = false;
        SecureDesktopActive = false;
        SecureDesktopKind = null;
        InputHostStateChanged?.Invoke();
    }

    /// <summary>
    /// Follows the same routing as the live input channel, except that only host_info and
    /// display_inventory reach their handlers after the chained ones.
    /// </summary>
    internal void HandleInputChannelTextForTests(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var type = root.TryGetProperty("type", out var tp) ? tp.GetString() : null;
        if (TryHandleInputFlatMessage(type, root)) return;
        if (type != "system" || !root.TryGetProperty("event", out var ev)) return;

        var eventName = ev.ValueKind == JsonValueKind.String ? ev.GetString() : null;
        if (TryHandleHostResolutionEvent(eventName, root)) return;
        if (TryHandleSecondDisplayEvent(eventName, root)) return;
        if (TryHandleDisplayArrangeEvent(eventName, root)) return;

        if (eventName == "host_info")
            ApplyHostInfoForInput(root);

        if (eventName == "display_inventory")
            ApplyDisplayInventory(root);
    }

    internal void ResetInputSessionStateForTests() => ResetInputSessionState();

    internal int PendingInputCountForTests
    {
        get { lock (_sync) return _pendingInputBuffer.Count; }
    }

    public event Action? SignInExpired;

    public bool IsSessionLive
    {
        get { lock (_lcGate) return _lc.IsLive; }
    }

    public bool HasBeenConnected
    {
        get { lock (_lcGate) return _lc.EverConnected; }
    }

    /// <summary>
    /// A null or whitespace name later falls back to a generic label in BeginSessionAsync.
    /// </summary>
    public void SetTargetName(string? name) => _targetName = name?.Trim() ?? string.Empty;

    /// <summary>
    /// Starts an unattended session for the host device with no code; the token for it comes from
    /// the token provider.
    /// </summary>
    public Task<ConnectResult> ConnectAsync(string? hostDeviceId, string? idToken)
        => BeginSessionAsync(SessionLifecycle.SessionKind.Unattended, hostDeviceId, null);

    public Task<ConnectResult> JoinSupportSessionAsync(string? sessionId, string? code)
        => BeginSessionAsync(SessionLifecycle.SessionKind.Support, sessionId, code);

    /// <summary>
    /// Refuses to start while a session is live. Otherwise it records the target, resets the view
    /// and host-resolution state, and steps a Connect event under the lock. Effects run after the
    /// lock is released, and the returned task completes when _firstSetup does: on the first
    /// successful setup, or when the session fails or goes idle.
    /// </summary>
    private async Task<ConnectResult> BeginSessionAsync(
        SessionLifecycle.SessionKind kind, string? targetId, string? code)
    {
        // Continuations run asynchronously so that completing the task from inside the lifecycle
        // drain never runs the caller's code on the draining thread.
        var tcs = new TaskCompletionSource<ConnectResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Without a target name, support sessions say "The session" and unattended ones "This
        // computer".
        var target = string.IsNullOrWhiteSpace(_targetName)
            ? kind == SessionLifecycle.SessionKind.Support ? "The session" : "This computer"
            : _targetName;
        lock (_lcGate)
        {
            if (_lc.IsLive)
                return ConnectResult.Failure("Another session is already active.");
            _targetDeviceId = targetId;
            _isSupportSession = kind == SessionLifecycle.SessionKind.Support;
            _activeSupportCode = code;

            _inputReady = false;
            _firstSetup = tcs;

            BeginViewSession();
            BeginHostResolutionSession();
            LifecycleStepLocked(new SessionLifecycle.Connect(kind, target));
        }
        InputReadyChanged?.Invoke(false);
        DrainLifecycleWork();
        return await tcs.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Only a session still connecting or rebuilding is cancelled; in other states nothing happens.
    /// </summary>
    public Task CancelConnectAttempt()
    {
        var s = _state;
        if (s != SessionState.Connecting && s != SessionState.Rebuilding)
            return Task.CompletedTask;
        return DisconnectAsync("user_cancelled");
    }

    /// <summary>
    /// Dispatches End, then polls every 10 ms for up to 200 rounds (about 2 seconds) until the
    /// effect queue is empty and no drain is running, and finally waits for the bye-and-close task.
    /// Errors from that task are swallowed.
    /// </summary>
    public async Task DisconnectAsync(string reason = "user_disconnect")
    {
        LifecycleDispatch(new SessionLifecycle.End(EndReasonFor(reason)));
        for (int i = 0; i < 200; i++)
        {
            lock (_lcGate) if (!_lcDraining && _lcWork.Count == 0) break;
            await Task.Delay(10).ConfigureAwait(false);
        }
        try { await _lastByeTask.ConfigureAwait(false); } catch { }
    }

    /// <summary>
    /// Sends the bye frame synchronously, waiting up to one second, and records the socket so the
    /// teardown does not send another; the disconnect itself is then started without being awaited.
    /// </summary>
    public void EndSessionNow(string reason)
    {
        ClientWebSocket? ws;
        lock (_transportGate)
            ws = _signalWs;
        if (ws != null && ws.State == WebSocketState.Open)
        {
            try
            {
                using var cts = new CancellationTokenSource(ByeSendTimeout);
                if (ws.SendAsync(new ArraySegment<byte>(ByeFrame), WebSocketMessageType.Text, true, cts.Token)
                        .Wait(ByeSendTimeout))
                    _byeSentOn = ws;
            }
            catch
            {
            }
        }
        _ = DisconnectAsync(reason);
    }

    /// <summary>
    /// "signed_out" and "offer_raised_unentitled" have their own end reasons; any other string
    /// counts as a user end.
    /// </summary>
    private static SessionLifecycle.EndReason EndReasonFor(string reason) => reason switch
    {
        "signed_out" => SessionLifecycle.EndReason.SignedOut,
        "offer_raised_unentitled" => SessionLifecycle.EndReason.PlanRequired,
        _ => SessionLifecycle.EndReason.User
    };

    /// <summary>
    /// Milliseconds from a stopwatch, or from the test clock when one is set, so lifecycle timing
    /// does not depend on wall-clock changes.
    /// </summary>
    private long LifecycleNow() => ClockForTests?.Invoke() ?? _lcClock.ElapsedMilliseconds;

    /// <summary>
    /// Steps the state machine under the lock, then runs the queued effects outside it; returns the
    /// state before and after the event.
    /// </summary>
    private (SessionLifecycle.State Before, SessionLifecycle.State After) LifecycleDispatch(
        SessionLifecycle.Event e)
    {
        (SessionLifecycle.State, SessionLifecycle.State) result;
        lock (_lcGate) result = LifecycleStepLocked(e);
        DrainLifecycleWork();
        return result;
    }

    /// <summary>
    /// Must be called with _lcGate held. The effects are queued in the order Step returned them,
    /// and a phase change is published after them, so effects such as teardown finish before state
    /// listeners hear of the new phase.
    /// </summary>
    private (SessionLifecycle.State Before, SessionLifecycle.State After) LifecycleStepLocked(
        SessionLifecycle.Event e)
    {
        var before = _lc;
        var (after, effects) = SessionLifecycle.Step(before, e, LifecycleNow());
        _lc = after;
        _sessionDisplaced = after.Latch;
        foreach (var fx in effects)
        {
            _lcWork.Enqueue(() => ExecuteLifecycleEffect(fx));
        }
        if (before.Phase != after.Phase)
            _lcWork.Enqueue(() => PublishLifecyclePhase(after));
        return (before, after);
    }

    /// <summary>
    /// Only one thread drains at a time. A dispatch on another thread, or from inside an effect,
    /// just enqueues and returns, and the active drainer runs that work later in order. A failing
    /// effect is logged and the loop continues.
    /// </summary>
    private void DrainLifecycleWork()
    {
        lock (_lcGate)
        {
            if (_lcDraining || _lcWork.Count == 0) return;
            _lcDraining = true;
        }
        while (true)
        {
            Action next;
            lock (_lcGate)
            {
                if (_lcWork.Count == 0)
                {
                    _lcDraining = false;
                    return;
                }
                next = _lcWork.Dequeue();
            }
            try
            {
                next();
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("SessionController", "A session lifecycle effect failed", ex);
            }
        }
    }

    private void ExecuteLifecycleEffect(SessionLifecycle.Effect fx)
    {
        // A test interceptor returning true replaces the real effect.
        if (EffectInterceptorForTests?.Invoke(fx) == true) return;
        switch (fx)
        {
            case SessionLifecycle.StartConnection sc:
            {
                // The new connection id is published first so callbacks from any older transport
                // are rejected from now on.
                lock (_transportGate) _transportConnId = sc.ConnId;
                _vp8Decoder.Open();
                _h264Decoder.Open();
                BeginSecondDisplayConnection();
                ResetVideoSessionCounters();
                ResetInputSessionState();
                BeginHostResolutionConnection();
                BeginDisplayArrangeConnection();
                lock (_sync) _pendingInputBuffer.Clear();
                _firstFrameSeen = false;
                var support = _isSupportSession;
                var target = _targetDeviceId;
                var code = _activeSupportCode;
                // Setup runs on the thread pool so network waits do not block the drain; the
                // session fields are read here so the task works with the values current at start.
                _ = Task.Run(() => RunConnectionAsync(sc, support, target, code));
                break;
            }
            case SessionLifecycle.Teardown tdn:
                // The task is kept for DisconnectAsync, which awaits the bye before returning.
                _lastByeTask = TeardownTransport(tdn.ConnId, tdn.SendBye);
                break;
            case SessionLifecycle.Pill pill:
                PublishRecoveryState(pill.Text is not null, pill.Text);
                break;
            case SessionLifecycle.RequestKeyframe rk:
                if (rk.Pli) TrySendPictureLossIndication();
                SendRequestKeyframe(rk.Reason);
                break;
            case SessionLifecycle.SwitchCodec sw:
                SendSwitchCodec(sw.Codec, sw.Reason);
                break;
            case SessionLifecycle.Track tr:
                CaptureLifecycleEvent(tr);
                break;
            case SessionLifecycle.SignInExpired:
                try { SignInExpired?.Invoke(); } catch { }
                break;
            case SessionLifecycle.ReportUnexpectedEnd re:
                FireUnexpectedSessionDeath(re.TerminateReason);
                break;
        }
    }

    /// <summary>
    /// Maps lifecycle phases onto the public SessionState. Connecting starts the tick timer and
    /// network watch. Failed and Idle first end the session's bookkeeping and then report
    /// Disconnected; Failed keeps its message as LastError, Idle clears it.
    /// </summary>
    private void PublishLifecyclePhase(SessionLifecycle.State s)
    {
        DiagnosticLogBuffer.Shared.Info("SessionController",
            s.Phase == SessionLifecycle.Phase.Failed
                ? $"Session -> Failed ({s.FailureKey}, {s.FailureReason})"
                : $"Session -> {s.Phase} (conn {s.ConnId}, attempts {s.Attempts}, relayOnly {s.RelayOnly})");
        switch (s.Phase)
        {
            case SessionLifecycle.Phase.Connecting:
                StartLifecycleClockwork();
                SetState(SessionState.Connecting);
                break;
            case SessionLifecycle.Phase.Connected:
                // ??= keeps the first connect time through recoveries and rebuilds, so
                // ElapsedSeconds counts from the first time the session was connected.
                var startedAt = _startedAt ??= DateTime.UtcNow;
                SetState(SessionState.Connected);
                break;
            case SessionLifecycle.Phase.Recovering:
                SetState(SessionState.Recovering);
                break;
            case SessionLifecycle.Phase.Rebuilding:
                SetState(SessionState.Rebuilding);
                break;
            case SessionLifecycle.Phase.Failed:
                EndSessionBookkeeping(ConnectResult.Failure(
                    s.FailureMessage ?? "Couldn't complete the connection. Try again."));
                _lastError = s.FailureMessage;
                SetState(SessionState.Disconnected);
                break;
            case SessionLifecycle.Phase.Idle:
                EndSessionBookkeeping(ConnectResult.Failure("Cancelled."));
                _lastError = null;
                SetState(SessionState.Disconnected);
                break;
        }
    }

    /// <summary>
    /// Stops the timer and network watch; if the lifecycle has become live again, the session
    /// fields and the pending connect task are left alone. Otherwise the session fields are cleared
    /// and the pending connect task gets the given result.
    /// </summary>
    private void EndSessionBookkeeping(ConnectResult pendingConnectResult)
    {
        StopLifecycleClockwork();
        lock (_lcGate)
        {
            if (_lc.IsLive) return;
            _targetDeviceId = null;
            _isSupportSession = false;
            _activeSupportCode = null;
            _startedAt = null;
        }

        CompleteFirstSetup(pendingConnectResult);
    }

    private void CompleteFirstSetup(ConnectResult result)
    {
        // Exchange guarantees a single completion even when success and failure race.
        var tcs = Interlocked.Exchange(ref _firstSetup, null);
        tcs?.TrySetResult(result);
    }

    private void StartLifecycleClockwork()
    {

        // With a test clock, time advances only through explicit ticks, so no timer or network
        // watch starts.
        if (ClockForTests is not null) return;
        lock (_lcGate)
        {
            _lcTimer ??= new System.Threading.Timer(
                _ => LifecycleTickNow(), null, LifecycleTick, LifecycleTick);
            // Network-change events are subscribed once per session; StopLifecycleClockwork
            // unsubscribes them.
            if (_networkWatchOn) return;
            _networkWatchOn = true;
        }
        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SessionController",
                "Network-change watch unavailable; reconnects run on their timers only", ex);
        }
    }

    private void StopLifecycleClockwork()
    {
        System.Threading.Timer? timer;
        bool watching;
        lock (_lcGate)
        {
            timer = _lcTimer;
            _lcTimer = null;
            watching = _networkWatchOn;
            _networkWatchOn = false;
        }
        try { timer?.Dispose(); } catch { }
        if (!watching) return;
        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        }
        catch { }
    }

    /// <summary>
    /// Each tick carries the current decoded-frame and inbound-packet counts to the lifecycle.
    /// </summary>
    private void LifecycleTickNow()
    {
        LifecycleDispatch(new SessionLifecycle.Tick(FramesDecoded, InboundVideoPacketsReceived));
    }

    private void OnNetworkAvailabilityChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        => LifecycleDispatch(e.IsAvailable
            ? new SessionLifecycle.NetworkUsable()
            : new SessionLifecycle.NetworkLost());

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        bool available;
        // If the availability query throws, the network is assumed usable so no loss is reported
        // on a failed check.
        try { available = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
        catch { available = true; }
        LifecycleDispatch(available
            ? new SessionLifecycle.NetworkUsable()
            : new SessionLifecycle.NetworkLost());
    }

    /// <summary>
    /// Runs one connection attempt with a 12 second limit for rebuilds and 30 seconds otherwise. It
    /// gets a token, resolves the session id (given for support, created for unattended), reports
    /// SessionCreated, then builds peer and signaling. Every failure is reported as SetupFailed;
    /// cancellation, including the time limit, ends quietly without one.
    /// </summary>
    private async Task RunConnectionAsync(
        SessionLifecycle.StartConnection start, bool support, string? target, string? code)
    {
        var connId = start.ConnId;
        var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(
            start.IsRebuild ? 12000 : 30000));
        lock (_transportGate)
        {
            // If another connection has started since this one was queued, it gives up before
            // doing any network work.
            if (_transportConnId != connId) { cts.Dispose(); return; }
            // Stored so ReleaseTransport can cancel this attempt.
            _connectCts = cts;
        }
        var ct = cts.Token;
        try
        {
            var token = await _tokenProvider().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                ReportSetupFailed(connId, SessionLifecycle.SetupFailure.NoToken);
                return;
            }
            ct.ThrowIfCancellationRequested();

            string sessionId;
            // A support session joins an existing session id and needs a code; without either,
            // setup fails.
            if (support)
            {
                if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(code))
                {
                    ReportSetupFailed(connId, SessionLifecycle.SetupFailure.Setup);
                    return;
                }
                sessionId = target;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(target))
                {
                    ReportSetupFailed(connId, SessionLifecycle.SetupFailure.Setup);
                    return;
                }
                // Creating the session may refresh the token, and the refreshed token is used for
                // signaling.
                var created = await CreateSessionAsync(target, token, ct).ConfigureAwait(false);
                if (created.Failure is { } refusal)
                {
                    ReportSetupFailed(connId, refusal);
                    return;
                }
                sessionId = created.SessionId!;
                token = created.Token;
            }

            // The session id is recorded only if this connection is still current.
            lock (_transportGate)
            {
                if (_transportConnId != connId) return;
                _activeSessionId = sessionId;
            }
            LifecycleDispatch(new SessionLifecycle.SessionCreated(connId, sessionId));

            var result = await EstablishPeerAndSignalingAsync(
                sessionId, code!, token, ct, connId, start.RelayOnly,
                PreferredCodecFor(start.PreferCodec)).ConfigureAwait(false);
            if (!result.Succeeded)
            {
                ReportSetupFailed(connId, result.Setup ?? SessionLifecycle.SetupFailure.Server);
                return;
            }

            // Only the first connection completes the caller's task; rebuilds report through
            // lifecycle events alone.
            if (!start.IsRebuild) CompleteFirstSetup(result);
        }
        catch (OperationCanceledException)
        {

        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SessionController",
                $"Connect sequence failed (rebuild={start.IsRebuild})", ex);
            ReportSetupFailed(connId, SessionLifecycle.SetupFailure.Server);
        }
    }

    private void ReportSetupFailed(int connId, SessionLifecycle.SetupFailure failure)
    {
        DiagnosticLogBuffer.Shared.Info("SessionController",
            $"Connection {connId} setup failed: {failure}");
        LifecycleDispatch(new SessionLifecycle.SetupFailed(connId, failure));
    }

    /// <summary>
    /// Creates an unattended session. A 401 on the first attempt fetches a fresh token and retries
    /// once; a second 401 maps to Unauthorized. Other refusals map by status code (402
    /// PlanRequired, 403 Forbidden, 404 NotFound, else Server), and a network error maps to
    /// Unreachable.
    /// </summary>
    private async Task<CreatedSession> CreateSessionAsync(string hostDeviceId, string token, CancellationToken ct)
    {
        var relay = new ClientRelayClient();
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // The relay call takes no token of its own, so WaitAsync lets cancellation end the
                // wait.
                var resp = await relay.CreateUnattendedSessionAsync(hostDeviceId, token).WaitAsync(ct).ConfigureAwait(false);
                return new CreatedSession(resp.SessionId, token, null);
            }
            catch (RelayHttpException ex) when (ex.StatusCode == 401 && attempt == 0)
            {
                var refreshed = await _tokenProvider().ConfigureAwait(false);
                if (string.IsNullOrEmpty(refreshed))
                    return new CreatedSession(null, token, SessionLifecycle.SetupFailure.NoToken);
                token = refreshed;
            }
            catch (RelayHttpException ex)
            {
                DiagnosticLogBuffer.Shared.Warn("SessionController", $"Session create refused: {ex.StatusCode}");
                var refusal = ex.StatusCode switch
                {
                    401 => SessionLifecycle.SetupFailure.Unauthorized,
                    402 => SessionLifecycle.SetupFailure.PlanRequired,
                    403 => SessionLifecycle.SetupFailure.Forbidden,
                    404 => SessionLifecycle.SetupFailure.NotFound,
                    _ => SessionLifecycle.SetupFailure.Server
                };
                return new CreatedSession(null, token, refusal);
            }
            catch (HttpRequestException ex)
            {
                DiagnosticLogBuffer.Shared.Warn("SessionController", "Session create failed on the network", ex);
                return new CreatedSession(null, token, SessionLifecycle.SetupFailure.Unreachable);
            }
        }
    }

    /// <summary>
    /// Either SessionId or Failure is set; Token is the one to use next, refreshed after a 401.
    /// </summary>
    private readonly record struct CreatedSession(
        string? SessionId,
        string Token,
        SessionLifecycle.SetupFailure? Failure);

    /// <summary>
    /// Unrecognised or null names give no preference, and BuildClientVideoFormats then puts H.264
    /// first.
    /// </summary>
    private static VideoCodecsEnum? PreferredCodecFor(string? codec) => codec switch
    {
        "VP8" => VideoCodecsEnum.VP8,
        "H264" => VideoCodecsEnum.H264,
        _ => null
    };

    /// <summary>
    /// Stores the peer only for the current connection id, atomically with the id check.
    /// </summary>
    private bool AdoptPeer(int connId, RTCPeerConnection pc)
    {
        lock (_transportGate)
        {
            if (_transportConnId != connId) return false;
            _pc = pc;
            return true;
        }
    }

    private bool AdoptSignaling(int connId, ClientWebSocket ws, CancellationTokenSource cts)
    {
        lock (_transportGate)
        {
            if (_transportConnId != connId) return false;
            _signalWs = ws;
            _signalCts = cts;
            return true;
        }
    }

    /// <summary>
    /// Returns the current connection id only for the socket that is current; any other socket, or
    /// null, gives -1, which lifecycle events use to mark stale sources.
    /// </summary>
    private int ConnIdForSocket(ClientWebSocket? owner)
    {
        lock (_transportGate)
            return owner != null && ReferenceEquals(owner, _signalWs) ? _transportConnId : -1;
    }

    /// <summary>
    /// Acts only if connId is still the transport owner. The id is reset to -1 first so callbacks
    /// from this transport become stale. Socket close and the optional bye run asynchronously,
    /// while ReleaseTransport runs synchronously before the task is returned.
    /// </summary>
    private Task TeardownTransport(int connId, bool sendBye)
    {
        ClientWebSocket? ws;
        CancellationTokenSource? signalCts;
        lock (_transportGate)
        {
            if (_transportConnId != connId) return Task.CompletedTask;
            _transportConnId = -1;
            ws = _signalWs;
            signalCts = _signalCts;
            _signalWs = null;
            _signalCts = null;
            _signalLoop = null;
        }
        // No bye is sent if EndSessionNow already sent one on this same socket.
        var teardown = CloseSignalingAsync(ws, signalCts, sendBye && !ReferenceEquals(ws, _byeSentOn));
        _byeSentOn = null;
        ReleaseTransport();
        return teardown;
    }

    /// <summary>
    /// Sends bye with a one-second limit, then cancels the listen loop and aborts and disposes the
    /// socket; each step swallows its own errors.
    /// </summary>
    private static async Task CloseSignalingAsync(ClientWebSocket? ws, CancellationTokenSource? signalCts, bool sendBye)
    {
        if (ws != null && sendBye && ws.State == WebSocketState.Open)
        {
            try
            {
                using var cts = new CancellationTokenSource(ByeSendTimeout);
                await ws.SendAsync(new ArraySegment<byte>(ByeFrame), WebSocketMessageType.Text, true, cts.Token)
                    .ConfigureAwait(false);
            }
            catch { }
        }
        try { signalCts?.Cancel(); } catch { }
        try { ws?.Abort(); } catch { }
        try { ws?.Dispose(); } catch { }
    }

    /// <summary>
    /// The relay state is refreshed and logged for every transport, but lifecycle events go only
    /// from the current connection. Connected starts the stats timer and reports whether traffic
    /// goes through a relay; disconnected counts as a drop that is not a failure, while failed and
    /// closed count as failures.
    /// </summary>
    private void OnIceConnectionStateChanged(int connId, RTCIceConnectionState state)
    {
        RefreshTransportRelayState();
        DiagnosticLogBuffer.Shared.Info("SessionController",
            $"ICE state -> {state} (conn {connId}); transport={(_transportRelayStateKnown ? (_activeTransportIsRelayed ? "RELAY(via TURN)" : "direct(P2P)") : "unknown")}");
        lock (_transportGate)
        {
            if (_transportConnId != connId) return;
        }

        switch (state)
        {
            case RTCIceConnectionState.connected:
                StartStatsTimer();
                // Plane mode counts as relayed even before the candidate pair is known.
                var usingRelay = _planeModeActiveForSession
                                 || (_transportRelayStateKnown && _activeTransportIsRelayed);
                LifecycleDispatch(new SessionLifecycle.IceConnected(connId, usingRelay));
                break;
            case RTCIceConnectionState.disconnected:

                LifecycleDispatch(new SessionLifecycle.IceDropped(connId, Failed: false));
                break;
            case RTCIceConnectionState.failed:
            case RTCIceConnectionState.closed:
                LifecycleDispatch(new SessionLifecycle.IceDropped(connId, Failed: true));
                break;
        }
    }

    /// <summary>
    /// Closures of sockets that are no longer current are ignored.
    /// </summary>
    private void OnSignalingClosed(ClientWebSocket? ws)
    {
        var connId = ConnIdForSocket(ws);
        if (connId < 0) return;
        LifecycleDispatch(new SessionLifecycle.SignalClosed(connId));
    }

    /// <summary>
    /// Reports only the first decoded frame of each connection; later frames return right after the
    /// comparison.
    /// </summary>
    private void LifecycleNotifyFrameDecoded()
    {
        var connId = _transportConnId;
        if (connId < 0 || _frameReportedConnId == connId) return;
        _frameReportedConnId = connId;
        LifecycleDispatch(new SessionLifecycle.FrameDecoded(connId));
    }

    /// <summary>
    /// Also tells the lifecycle whether this viewer could decode the alternative codec that
    /// SessionLifecycle.OtherCodec names.
    /// </summary>
    private void LifecycleNotifyCodecNegotiated(int connId)
    {
        var codec = SessionLifecycle.NormalizeCodec(_negotiatedVideoCodec);
        LifecycleDispatch(new SessionLifecycle.CodecNegotiated(
            connId, codec, ViewerCanDecode(SessionLifecycle.OtherCodec(codec))));
    }

    /// <summary>
    /// VP8 is always decodable; H.264 only if FFmpeg can be initialized; any other name is not.
    /// </summary>
    private static bool ViewerCanDecode(string codec)
    {

        if (codec == "VP8") return true;
        if (codec != "H264") return false;
        try
        {
            FFmpegLibInitializer.EnsureInitialized();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Copies the event's properties and adds the host platform, plus the device id for unattended
    /// sessions. Per-event extras follow, e.g. a long duration_ms of 90500 adds duration_seconds
    /// 90.5. Capture errors are logged, not thrown.
    /// </summary>
    private void CaptureLifecycleEvent(SessionLifecycle.Track track)
    {
        if (_analytics is null) return;
        var props = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var kv in track.Props)
            props[kv.Key] = kv.Value;
        props["host_platform"] = _hostPlatform switch
        {
            HostKeyTranslator.HostPlatformKind.MacOS => "mac",
            HostKeyTranslator.HostPlatformKind.Windows => "windows",
            HostKeyTranslator.HostPlatformKind.Linux => "linux",
            _ => "unknown"
        };
        if (!_isSupportSession && !string.IsNullOrEmpty(_targetDeviceId))
            props["device_id"] = _targetDeviceId;

        switch (track.Name)
        {
            case "session_ended":
                if (props.TryGetValue("duration_ms", out var v) && v is long ms)
                    props["duration_seconds"] = ms / 1000.0;
                break;
            case "black_screen_detected":
            case "black_screen_mitigation_sent":
                props["platform"] = "windows-client";
                RecoveryCounterProperties(props);
                break;
            case "black_screen_recovered":
            case "black_screen_recovery_failed":
            case "session_displaced":
                props["platform"] = "windows-client";
                break;
        }
        try { _analytics.Capture(track.Name, props); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("SessionController", "Capturing " + track.Name + " failed", ex); }
    }

    internal void DeliverVideoFrameForTests(byte[] frame, VideoFormat format)
    {
        OnVideoFrameReceivedHandler(new IPEndPoint(IPAddress.Loopback, 0), 0u, frame, format);
    }

    /// <summary>
    /// Requires both the test clock and the effect interceptor so the seeded steps cause no real
    /// network work.
    /// </summary>
    internal void SeedActiveSessionForTests(string sessionId, string hostDeviceId, ClientWebSocket signalSocket,
        SessionLifecycle.SessionKind kind = SessionLifecycle.SessionKind.Unattended)
    {
        if (EffectInterceptorForTests is null || ClockForTests is null)
            throw new InvalidOperationException("Set ClockForTests and EffectInterceptorForTests first.");
        _targetDeviceId = hostDeviceId;
        _isSupportSession = kind == SessionLifecycle.SessionKind.Support;
        _activeSupportCode = _isSupportSession ? "CODE1234" : null;
        var connId = LifecycleDispatch(new SessionLifecycle.Connect(kind, "Test computer")).After.ConnId;
        lock (_transportGate)
        {
            _transportConnId = connId;
            _signalWs = signalSocket;
        }
        _activeSessionId = sessionId;
        LifecycleDispatch(new SessionLifecycle.SessionCreated(connId, sessionId));
        LifecycleDispatch(new SessionLifecycle.IceConnected(connId, Relayed: false));
        LifecycleDispatch(new SessionLifecycle.FrameDecoded(connId));
    }

    internal void AdoptSignalingForTests(ClientWebSocket signalSocket)
    {
        lock (_transportGate)
        {
            _transportConnId = LifecycleForTests.ConnId;
            _signalWs = signalSocket;
        }
    }

    internal Task DispatchSignalForTests(string json, ClientWebSocket owner)
        => HandleSignalAsync(json, owner);

    internal void SimulateSignalingClosedForTests(ClientWebSocket? socket) => OnSignalingClosed(socket);

    internal Task ListenSignalForTests(ClientWebSocket socket, CancellationToken token)
        => ListenSignalAsync(socket, token);

    internal void TickForTests() => LifecycleTickNow();

    internal void DispatchLifecycleForTests(SessionLifecycle.Event e) => LifecycleDispatch(e);

    internal SessionLifecycle.State LifecycleForTests
    {
        get { lock (_lcGate) return _lc; }
    }

    /// <summary>
    /// Created on first use. Its changes update the video router with the mids being shown and
    /// awaited, and its keyframe requests become a PLI on the stream for that mid.
    /// </summary>
    public SecondDisplaySession SecondWindow
    {
        get
        {
            if (_secondWindow is not null) return _secondWindow;
            var session = new SecondDisplaySession(SendSecondDisplayJson);
            session.Changed += () => _videoRouter.Update(session.ShowingMid, session.AwaitingMid, _inputClock.Elapsed);
            session.KeyframeWanted += mid => TrySendSecondPictureLoss(mid);
            return _secondWindow = session;
        }
    }

    public event Action<byte[], int, int>? SecondVideoFrameReceived;

    public Func<HostResolution.ClientScreen?>? SecondWindowScreen { get; set; }

    public long SecondFramesDecoded => Interlocked.Read(ref _secondFramesDecoded);

    private bool SendSecondDisplayJson(string json)
    {
        if (SecondDisplaySendForTests is { } probe) return probe(json);
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return false;
        try
        {
            dc.send(json);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Decoder slots for the second display are created once and reopened on each connection; the
    /// mid map and router are reset and re-seeded from the second window's current state.
    /// </summary>
    private void BeginSecondDisplayConnection()
    {
        _secondVp8 ??= new DecoderSlot<IVideoEncoder>(() =>
            VideoDecoderFactoryForTests?.Invoke(VideoCodecsEnum.VP8)
            ?? new VpxVideoEncoder());
        _secondH264 ??= new DecoderSlot<IVideoEncoder>(CreateH264Decoder);
        _secondVp8.Open();
        _secondH264.Open();
        _videoMids = Array.Empty<string>();
        _videoRouter.Reset();
        _videoRouter.Update(SecondWindow.ShowingMid, SecondWindow.AwaitingMid, _inputClock.Elapsed);
        Interlocked.Exchange(ref _secondFramesDecoded, 0);
    }

    private void RetireSecondDisplayDecoders()
    {
        try { _secondVp8?.Retire(); } catch { }
        try { _secondH264?.Retire(); } catch { }
    }

    /// <summary>
    /// Disconnected ends the second window's session; any other state tells it whether video is
    /// streaming, which is true only when Connected.
    /// </summary>
    private void NoteSecondDisplaySessionState(SessionState next)
    {
        if (next == SessionState.Disconnected)
            SecondWindow.SessionEnded();
        else
            SecondWindow.SetStreaming(next == SessionState.Connected);
    }

    /// <summary>
    /// Adds receive-only video tracks until the peer has as many local tracks as the offer has
    /// video lines, capped at four. A single video line adds nothing. For example, three lines with
    /// one existing track add two and return 2; each new track gets its own copy of the format
    /// list.
    /// </summary>
    internal static int EnsureVideoReceiveTracks(
        RTCPeerConnection pc, int videoLines, List<SDPAudioVideoMediaFormat> formats)
    {
        int added = 0;
        if (videoLines < 2)
            return 0;
        var want = Math.Min(videoLines, 4);

        while (pc.VideoStreamList.Count(s => s.LocalTrack != null) < want && added < 4)
        {
            pc.addTrack(new MediaStreamTrack(
                SDPMediaTypesEnum.video, false, new List<SDPAudioVideoMediaFormat>(formats),
                MediaStreamStatusEnum.RecvOnly));
            added++;
        }
        return added;
    }

    private void NoteOfferVideoMids(IReadOnlyList<string> mids)
    {
        _videoMids = mids.ToArray();
        if (mids.Count > 1)
            DiagnosticLogBuffer.Shared.Info("SessionController",
                $"Offer carries {mids.Count} video lines (mids {string.Join(",", mids)})");
    }

    /// <summary>
    /// An index outside the offer's mids yields "#index", which the router can still tell apart.
    /// </summary>
    private string MidForStream(int index)
    {
        var mids = _videoMids;
        return index >= 0 && index < mids.Length ? mids[index] : $"#{index}";
    }

    /// <summary>
    /// The router decides per frame whether the stream feeds the main view or the second window;
    /// frames it routes elsewhere are neither decoded nor counted.
    /// </summary>
    private void OnVideoFrameReceivedByIndexHandler(
        int index, System.Net.IPEndPoint remote, uint timestamp, byte[] frame, VideoFormat format)
    {
        var mid = MidForStream(index);
        switch (_videoRouter.RouteFrame(mid, firstVideoLine: index == 0, now: _inputClock.Elapsed))
        {
            case SecondVideoRouter.Route.Main:
                OnVideoFrameReceivedHandler(remote, timestamp, frame, format);
                break;
            case SecondVideoRouter.Route.Second:
                DecodeSecondFrame(frame, format);
                break;
        }
    }

    /// <summary>
    /// Decodes with the second display's own decoder slots so its codec state stays apart from the
    /// main stream. Unsupported codecs or missing slots yield nothing, and those frames are not
    /// counted as dropped.
    /// </summary>
    private void DecodeSecondFrame(byte[] frame, VideoFormat format)
    {
        try
        {
            var samples = format.Codec switch
            {
                VideoCodecsEnum.VP8 => _secondVp8?.Decode(
                    d => d.DecodeVideo(frame, VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.VP8)),
                VideoCodecsEnum.H264 => _secondH264?.Decode(d =>
                    d.DecodeVideo(frame, VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.H264)) is { } raw
                    ? NormalizeToBgra32(raw)
                    : null,
                _ => null
            };
            if (samples is null) return;
            foreach (var s in samples)
            {
                Interlocked.Increment(ref _secondFramesDecoded);
                SecondVideoFrameReceived?.Invoke(s.Sample, (int)s.Width, (int)s.Height);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SessionController",
                "Second display frame decode failed; frame dropped", ex);
        }
    }

    /// <summary>
    /// The mid's position in the offer is used as the index into the peer's video stream list; the
    /// request fails when the mid is unknown, the stream is closed or the remote SSRC is not known
    /// yet.
    /// </summary>
    private bool TrySendSecondPictureLoss(string mid)
    {
        try
        {
            var index = Array.IndexOf(_videoMids, mid);
            var streams = _pc?.VideoStreamList;
            if (index < 0 || streams is null || index >= streams.Count) return false;
            var stream = streams[index];
            if (stream.IsClosed) return false;
            var localSsrc = stream.RtcpSession?.Ssrc ?? stream.LocalTrack?.Ssrc ?? 0u;
            var remoteSsrc = stream.RemoteTrack?.Ssrc ?? 0u;
            if (remoteSsrc == 0u) return false;
            stream.SendRtcpFeedback(new RTCPFeedback(localSsrc, remoteSsrc, PSFBFeedbackTypesEnum.PLI));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Second display state events are consumed. host_info updates the second window with the
    /// viewer's screen and passes on. display_switch_failed informs the second window only for slot
    /// 2 and also passes on, so the main failure event still fires.
    /// </summary>
    private bool TryHandleSecondDisplayEvent(string? eventName, JsonElement payload)
    {
        switch (eventName)
        {
            case "second_display_state":
                var state = SecondDisplay.ParseState(payload);
                if (state is not null)
                {
                    LogSecondDisplayState(state);
                    SecondWindow.OnState(state);
                }
                return true;
            case "host_info":
                SecondWindow.OnHostInfo(HostResolution.FeaturesFromHostInfo(payload), ReadSecondWindowScreen());
                return false;
            case "display_switch_failed":
                if (payload.TryGetProperty("slot", out var s) && s.ValueKind == JsonValueKind.Number
                    && s.TryGetInt32(out var slot) && slot == 2)
                    SecondWindow.OnSwitchFailed();
                return false;
            default:
                return false;
        }
    }

    private void NoteSecondDisplayInventory(IReadOnlyList<RemoteDisplay> displays, int? activeId,
        JsonElement payload)
    {
        SecondWindow.OnInventory(displays, activeId, SecondDisplay.InventoryFrom(payload));
    }

    private HostResolution.ClientScreen? ReadSecondWindowScreen()
    {
        try { return SecondWindowScreen?.Invoke(); }
        catch { return null; }
    }

    private static void LogSecondDisplayState(SecondDisplay.State state)
    {
        try
        {
            DiagnosticLogBuffer.Shared.Info("SessionController",
                $"second-display: on={state.On} ok={state.Ok} display={state.DisplayId?.ToString() ?? "-"} " +
                $"virtual={state.Virtual} mid={state.Mid ?? "-"} size={state.PixelWidth}x{state.PixelHeight}");
        }
        catch
        {
        }
    }

    internal void DeliverVideoFrameByIndexForTests(int index, byte[] frame, VideoFormat format)
        => OnVideoFrameReceivedByIndexHandler(index, new IPEndPoint(IPAddress.Loopback, 0), 0u, frame, format);

    internal void NoteOfferVideoMidsForTests(string sdp) => NoteOfferVideoMids(SecondDisplay.VideoMidsFromSdp(sdp));

    internal void BeginSecondDisplayConnectionForTests() => BeginSecondDisplayConnection();

    internal void NoteSessionStateForTests(SessionState state) => NoteSecondDisplaySessionState(state);

    internal SecondVideoRouter VideoRouterForTests => _videoRouter;

    internal void SetInputReadyForTests(bool ready) => _inputReady = ready;

    public bool HasMoveLane
    {
        get
        {
            var dc = _moveChannel;
            return dc is not null && dc.readyState == RTCDataChannelState.open;
        }
    }

    /// <summary>
    /// Slot 1 is the main display.
    /// </summary>
    public void SendPointerMove(double x, double y)
    {
        SendPointerMove(x, y, 1);
    }

    /// <summary>
    /// Moves are dropped while recovering or rebuilding. Without a ready input channel they fall
    /// back to the SendInput queue. Otherwise they are coalesced: Offer either returns a move that
    /// is due now or holds it, and a held move is sent by the drain timer.
    /// </summary>
    public void SendPointerMove(double x, double y, int slot)
    {
        var state = _state;
        if (state == SessionState.Recovering || state == SessionState.Rebuilding)
            return;
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open || !_inputReady)
        {
            SendInput("mouse-move", MovePayload(x, y, slot));
            return;
        }
        // A change of display slot first sends the move held for the old slot, so it is not sent
        // with the new slot number.
        if (slot != _moveSlot)
        {
            if (_moveCoalescer.TryFlush(_inputClock.Elapsed, out var held))
                EmitMove(held.X, held.Y);
            _moveSlot = slot;
        }
        if (_moveCoalescer.Offer(x, y, _inputClock.Elapsed, out var due))
        {
            EmitMove(due.X, due.Y);
            return;
        }
        ArmMoveDrain();
    }

    /// <summary>
    /// Runs before any non-move input. A held move goes out on the ordered input channel when the
    /// input type needs an anchor; otherwise it goes through EmitMove. With nothing held, a move
    /// already sent on the unordered lane is repeated on the input channel so the input lands at
    /// that position.
    /// </summary>
    private void FlushPendingMove(string type)
    {
        var needsAnchor = MoveLaneAnchor.NeedsAnchor(type);
        if (_moveCoalescer.TryFlush(_inputClock.Elapsed, out var held))
        {
            if (needsAnchor)
            {
                EmitOrderedMove(held.X, held.Y, _moveSlot);
                return;
            }
            EmitMove(held.X, held.Y);
            return;
        }

        if (needsAnchor && _moveAnchor.TryTake(out var frozen))
            EmitOrderedMove(frozen.X, frozen.Y, _anchorSlot);
    }

    /// <summary>
    /// Sent on the ordered input channel, after which the anchor records that the ordered position
    /// is current.
    /// </summary>
    private void EmitOrderedMove(double x, double y, int slot)
    {
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return;
        EmitInput(dc, "mouse-move", MovePayload(x, y, slot));
        _moveAnchor.SentOrdered();
    }

    /// <summary>
    /// Slot 2 adds displaySlot; any other slot sends only the position, e.g. (0.5, 0.25, 2) gives
    /// {"x":0.5,"y":0.25,"displaySlot":2}.
    /// </summary>
    internal static object MovePayload(double x, double y, int slot)
        => slot == 2
            ? new { x, y, displaySlot = 2 }
            : new { x, y };

    /// <summary>
    /// At most one timer shot is pending: the first caller arms a one-shot after
    /// MoveCoalescer.Interval, and a timer disposed concurrently by ReleaseMoveLane is ignored.
    /// </summary>
    private void ArmMoveDrain()
    {
        if (Interlocked.Exchange(ref _moveDrainArmed, 1) == 1) return;
        var timer = _moveDrainTimer ??= new System.Threading.Timer(_ => DrainMove(), null,
            System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        try { timer.Change(MoveCoalescer.Interval, System.Threading.Timeout.InfiniteTimeSpan); }
        catch (ObjectDisposedException) { }
    }

    private void DrainMove()
    {
        // The armed flag is cleared before draining so moves offered during the drain can arm a
        // new shot.
        Interlocked.Exchange(ref _moveDrainArmed, 0);
        if (_moveCoalescer.TryDrain(_inputClock.Elapsed, out var held))
        {
            EmitMove(held.X, held.Y);
            return;
        }
        if (_moveCoalescer.HasPending) ArmMoveDrain();
    }

    /// <summary>
    /// Prefers the separate move lane and remembers the move there for later anchoring. Otherwise
    /// it uses the input channel but skips the move when more than 131072 (1 &lt;&lt; 17) bytes are
    /// still queued, so pointer motion cannot pile up ahead of later input.
    /// </summary>
    private void EmitMove(double x, double y)
    {
        var slot = _moveSlot;
        var lane = _moveChannel;
        if (lane is not null && lane.readyState == RTCDataChannelState.open)
        {
            EmitInput(lane, "mouse-move", MovePayload(x, y, slot));
            _anchorSlot = slot;
            _moveAnchor.SentOnLane(x, y);
            return;
        }
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return;
        if (dc.bufferedAmount > 1u << 17)
            return;
        EmitInput(dc, "mouse-move", MovePayload(x, y, slot));
        _moveAnchor.SentOrdered();
    }

    private void ClaimMoveChannel(RTCDataChannel ch)
    {
        _moveChannel = ch;
        DiagnosticLogBuffer.Shared.Info("SessionController", "Pointer moves ride the host's move lane");
    }

    /// <summary>
    /// Runs on transport release: closes the lane, drops held moves and anchors, returns both slots
    /// to 1 and disposes the drain timer.
    /// </summary>
    private void ReleaseMoveLane()
    {
        try { _moveChannel?.close(); } catch { }
        _moveChannel = null;
        _moveCoalescer.Reset();
        _moveAnchor.Reset();
        _moveSlot = 1;
        _anchorSlot = 1;
        try { _moveDrainTimer?.Dispose(); } catch { }
        _moveDrainTimer = null;
        Interlocked.Exchange(ref _moveDrainArmed, 0);
    }

    /// <summary>
    /// Must be called with _sync held and a non-empty buffer. The oldest mouse move is dropped if
    /// there is one, otherwise the oldest entry, so key and click input survives longest.
    /// </summary>
    private void EvictOnePendingLocked()
    {
        var stale = _pendingInputBuffer.FindIndex(p => p.Type == "mouse-move");
        _pendingInputBuffer.RemoveAt(stale >= 0 ? stale : 0);
    }

    /// <summary>
    /// With Native Fit and a known viewer size, the viewer's long edge replaces MaxDimension; in
    /// every other case the stored settings are returned unchanged.
    /// </summary>
    public StreamQualitySettings EffectiveStreamSettings =>
        _streamSettings.Preset == StreamQualityPreset.NativeFit && _nativeFitTarget is { } maxDimension
            ? _streamSettings with { MaxDimension = maxDimension }
            : _streamSettings;

    /// <summary>
    /// Each session starts from the stored default quality. If that is Native Fit and a viewer size
    /// is known, the fit target is seeded at once. Stats history, loss counting and frame size are
    /// reset, and the starting settings are announced.
    /// </summary>
    private void BeginViewSession()
    {
        _streamSettings = HostSettingsStore.DefaultStreamQuality.Normalized();
        _nativeFitTarget = null;
        _nativeFit.Reset();
        if (_streamSettings.Preset == StreamQualityPreset.NativeFit && _viewerLongEdge > 0)
        {
            var target = StreamQualitySettings.NormalizedViewerLongEdge(_viewerLongEdge);
            _nativeFitTarget = target;
            _nativeFit.Reset();
        }
        AckShowCursor = null;
        _statsPrevious = null;
        _lossCounter.Reset();
        Interlocked.Exchange(ref _inboundVideoBytes, 0L);
        _lastFrameWidth = 0;
        _lastFrameHeight = 0;
        var effective = EffectiveStreamSettings;
        StreamSettingsStatusChanged?.Invoke(effective.Preset.DisplayName() + ": " + effective.Summary + ".");
    }

    /// <summary>
    /// Stores the normalized settings. It returns false when they differ from the previous ones at
    /// most in ScalingMode, a viewer-only setting that is just reported as saved. Entering Native
    /// Fit, or lacking a target, recomputes the target from the last viewer size; leaving Native
    /// Fit clears it.
    /// </summary>
    private bool ApplyStreamSettingsChange(StreamQualitySettings next)
    {
        var previous = _streamSettings;
        _streamSettings = next.Normalized();
        if ((previous with { ScalingMode = _streamSettings.ScalingMode }) == _streamSettings)
        {
            StreamSettingsStatusChanged?.Invoke("Saved " + _streamSettings.Summary + ".");
            return false;
        }
        if (_streamSettings.Preset == StreamQualityPreset.NativeFit)
        {
            if (previous.Preset != StreamQualityPreset.NativeFit || _nativeFitTarget is null)
            {
                _nativeFit.Reset();
                _nativeFitTarget = null;
                if (_viewerLongEdge > 0)
                {
                    var target = StreamQualitySettings.NormalizedViewerLongEdge(_viewerLongEdge);
                    _nativeFitTarget = target;
                    _nativeFit.Reset();
                }
            }
        }
        else
            _nativeFitTarget = null;
        StreamSettingsStatusChanged?.Invoke("Saved " + EffectiveStreamSettings.Summary + ".");
        return true;
    }

    /// <summary>
    /// Non-positive sizes are ignored. The size is always remembered, but a request goes out only
    /// in Native Fit while connected. The throttle either returns a target that is due now or holds
    /// one; a held target is sent by a reusable one-shot timer at its due time, or at once if that
    /// time has passed.
    /// </summary>
    public void ReportViewerLongEdge(int longEdge)
    {
        if (longEdge <= 0) return;
        _viewerLongEdge = longEdge;
        if (_streamSettings.Preset != StreamQualityPreset.NativeFit) return;
        if (!IsConnected) return;
        var target = StreamQualitySettings.NormalizedViewerLongEdge(longEdge);
        if (_nativeFit.Offer(target, DateTime.UtcNow) is { } due)
        {
            SendNativeFit(due);
            return;
        }
        if (_nativeFit.HeldDueAt is { } dueAt)
        {
            var wait = dueAt - DateTime.UtcNow;
            if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
            var timer = _nativeFitTimer ??= new System.Threading.Timer(
                _ => NativeFitDue(), null,
                System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            try { timer.Change(wait, System.Threading.Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// The preset and connection are checked again because either may have changed while the timer
    /// waited.
    /// </summary>
    private void NativeFitDue()
    {
        if (_streamSettings.Preset != StreamQualityPreset.NativeFit || !IsConnected) return;
        if (_nativeFit.Due(DateTime.UtcNow) is { } target)
            SendNativeFit(target);
    }

    /// <summary>
    /// The target is stored before the status text and both sends, so all of them use the new
    /// effective size.
    /// </summary>
    private void SendNativeFit(int target)
    {
        _nativeFitTarget = target;
        StreamSettingsStatusChanged?.Invoke("Native Fit matched this viewer: " + EffectiveStreamSettings.Summary + ".");
        SendStreamSettingsOverSignaling("stream_settings_request");
        SendStreamSettingsOverDataChannel("stream_settings_update");
    }

    private void ReleaseNativeFitTimer()
    {
        try { _nativeFitTimer?.Dispose(); } catch { }
        _nativeFitTimer = null;
    }

    /// <summary>
    /// Null until a host_info with a features array has arrived; otherwise a copy taken under the
    /// lock.
    /// </summary>
    public IReadOnlyCollection<string>? HostFeatures
    {
        get
        {
            lock (_inputFeaturesSync) return HostFeaturesKnown ? _hostFeatures.ToArray() : null;
        }
    }

    public bool? AckShowCursor { get; private set; }

    public event Action<string?>? DisplaySwitchFailed;

    public event Action<string?>? MoveWindowFailed;

    public event Action? HostInfoChanged;

    private void ReadHostFeatures(JsonElement payload)
    {
        HostInfoChanged?.Invoke();
    }

    private static string? ReadMessage(JsonElement payload)
        => payload.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;

    private void RaiseDisplaySwitchFailed(JsonElement payload)
    {
        DisplaySwitchFailed?.Invoke(ReadMessage(payload));
    }

    private void RaiseMoveWindowFailed(JsonElement payload)
    {
        MoveWindowFailed?.Invoke(ReadMessage(payload));
    }

    /// <summary>
    /// "accepted" is true only for JSON true, and notes keep non-empty strings. showCursor updates
    /// AckShowCursor only when it is a boolean, which also raises RemoteCursorChanged. Numeric
    /// fields that are missing or not 32-bit integers are passed as null to the status text.
    /// </summary>
    private void ApplyStreamSettingsAckView(JsonElement payload)
    {
        int? Int(JsonElement p, string name)
            => p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
                ? n : null;

        var accepted = payload.TryGetProperty("accepted", out var accProp)
                       && accProp.ValueKind == JsonValueKind.True;
        var notes = new List<string>();
        if (payload.TryGetProperty("notes", out var notesProp) && notesProp.ValueKind == JsonValueKind.Array)
            foreach (var n in notesProp.EnumerateArray())
                if (n.ValueKind == JsonValueKind.String)
                {
                    var t = n.GetString();
                    if (t is { Length: > 0 }) notes.Add(t);
                }

        if (payload.TryGetProperty("showCursor", out var cursorProp)
            && cursorProp.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            AckShowCursor = cursorProp.ValueKind == JsonValueKind.True;
            RemoteCursorChanged?.Invoke();
        }

        var status = StreamQualityStatus.Ack(EffectiveStreamSettings, accepted, notes,
            Int(payload, "maxDimension"), Int(payload, "fps"), Int(payload, "maxBitrateBps"), EffectiveStreamSettings.H264Level);
        StreamSettingsStatusChanged?.Invoke(status);
    }

    public event Action<IReadOnlyList<(string Id, string Value)>>? ConnectionStatsUpdated;

    private readonly RtpLossCounter _lossCounter = new();
    private long _inboundVideoBytes;
    private int _lastFrameWidth;
    private int _lastFrameHeight;
    private ConnectionStats.Sample? _statsPrevious;

    /// <summary>
    /// Called from the RTP callback; the sequence number feeds the loss counter and the payload
    /// size the byte total for stats.
    /// </summary>
    private void CountVideoPacket(ushort sequence, int payloadBytes)
    {
        _lossCounter.Record(sequence);
        Interlocked.Add(ref _inboundVideoBytes, payloadBytes);
    }

    private void NoteDecodedFrameSize(int width, int height)
    {
        _lastFrameWidth = width;
        _lastFrameHeight = height;
    }

    private double? _lastRttMs;

    /// <summary>
    /// Uses the nominated pair's last check and response times, e.g. a check sent at 10.000 s and
    /// answered at 10.045 s gives 45 ms. A sample is accepted only after a check has been sent and
    /// when it lies between 0 and 10000 ms; otherwise the last good value is returned.
    /// </summary>
    private double? ReadRoundTripMs()
    {
        try
        {
            var nominated = _pc?.GetRtpChannel()?.NominatedEntry;
            if (nominated is null) return _lastRttMs;
            var sample = (nominated.LastConnectedResponseAt - nominated.LastCheckSentAt).TotalMilliseconds;
            if (nominated.LastCheckSentAt > DateTime.MinValue && sample >= 0.0 && sample < 10000.0)
                _lastRttMs = sample;
        }
        catch
        {
        }
        return _lastRttMs;
    }

    /// <summary>
    /// Builds a sample from the counters and compares it with the previous one to produce display
    /// rows; the sample then becomes the previous one for the next 2-second tick.
    /// </summary>
    private void PublishConnectionStats()
    {
        var (received, expected) = _lossCounter.Snapshot();
        // Relayed is null while the path is unknown outside plane mode, and true in plane mode
        // even before a pair is known.
        var sample = new ConnectionStats.Sample(
            At: _inputClock.Elapsed,
            BytesReceived: Interlocked.Read(ref _inboundVideoBytes),
            FramesDecoded: Interlocked.Read(ref _framesDecoded),
            PacketsReceived: received,
            PacketsExpected: expected,
            RoundTripMs: ReadRoundTripMs(),
            CodecMime: _negotiatedVideoCodec == "unknown" ? null : _negotiatedVideoCodec,
            FrameWidth: _lastFrameWidth,
            FrameHeight: _lastFrameHeight,
            Relayed: (_planeModeActiveForSession || _transportRelayStateKnown)
                ? (bool?)(_planeModeActiveForSession || _activeTransportIsRelayed)
                : null);
        var rows = ConnectionStats.Rows(_statsPrevious, sample);
        _statsPrevious = sample;
        ConnectionStatsUpdated?.Invoke(rows);
    }

    /// <summary>
    /// Immutable cursor data for the viewer; a frozen image lets the UI thread use a shape decoded
    /// on a network thread.
    /// </summary>
    public sealed class RemoteCursorInfo
    {
        public System.Windows.Media.ImageSource? Image { get; init; }
        public double HotspotX { get; init; }
        public double HotspotY { get; init; }
        public double Width { get; init; }
        public double Height { get; init; }
    }

    /// <summary>
    /// One queued input item, kept unserialized until it is sent.
    /// </summary>
    private readonly record struct PendingInput(string Type, object Payload);
}
