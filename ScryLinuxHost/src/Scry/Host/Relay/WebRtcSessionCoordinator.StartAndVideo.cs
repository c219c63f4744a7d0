using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.FFmpeg;
using Scry.Shared;
using Scry.Shared.Ipc;
using Scry.Shared.Net;
using Scry.Shared.Session;

namespace Scry.Host.Relay;

/// <summary>
/// Builds an SDP offer with an outbound video track (plus an Opus audio track when
/// available), opens data channels for input and files, and forwards agent video
/// frames into the peer connection via SendVideo.
/// </summary>
public partial class WebRtcSessionCoordinator
{
    public async Task StartAsync(string sessionId)
    {
        _logger?.LogInformation("WebRtcSessionCoordinator.StartAsync entry (sessionId={SessionId})", sessionId);
        // Starting over a live session first tears it down fully. Reset below is only correct from
        // Idle.
        if (_state != State.Idle)
        {
            await EndAsync();
        }

        AttachWindowsLockHandlers();
        AttachInputWedgeHandler();
        // Held-modifier tracking is cleared under its lock so no key from the previous viewer is
        // seen as still pressed.
        lock (_modifierSync) _heldModifierVks.Clear();
        _lastInputTarget = null;
        _secureInputHold = false;
        _clientSupportsLocalCursor = false;
        _showCursorRequested = false;
        // Start assuming the cursor is inside the video (the common case);
        // the agent pushes false if the very first update says otherwise.
        _appliedPointerInVideo = true;
        _lastCodecSwitchAt = null;
        // The respawn state is reset under its own lock because other threads touch it.
        lock (_secureRespawnSync) _secureRespawn.Reset();

        _sessionId = sessionId;
        _offerSent = false;
        _ended = false;
        // A fresh session works with one monitor until this viewer
        // asks for more — the per-viewer capture state starts clean.
        ResetSecondDisplayState();
        // Begin this viewer's audio session BEFORE the offer negotiates
        // so its audio track can be added to the PeerConnection below.
        await _audio.BeginSessionAsync();
        _diagnosticAutoUploadFired = false;
        _connectedClientEmail = null;
        ResetViewerIdentity();
        _lastSentHostFeatures = null;
        ClientIdentityChanged?.Invoke(null);
        SetState(State.Negotiating);

        // Get the auth token first.
        var token = await _tokenProvider();
        // A missing account token is tolerated only if a device credential exists, since either
        // can authenticate the signalling URL.
        if (string.IsNullOrEmpty(token) && _deviceCredential is null)
        {
            _logger?.LogError("WebRtcSessionCoordinator: no account session and no machine credential — cannot host session");
            await FailSessionAsync("auth token unavailable");
            return;
        }

        // 1. Fetch ICE (STUN + TURN) servers. We need them in the
        //    RTCConfiguration up front so ICE gathering begins
        //    immediately when SetLocalDescription is called — trickle
        //    handled via `onicecandidate` below.
        _logger?.LogDebug("Fetching ICE servers for session {SessionId}", sessionId);
        // ICE servers must be in RTCConfiguration before the peer connection is built, because the
        // configuration is fixed at construction.
        var iceServers = await FetchIceServersOrFallbackAsync(token);
        _logger?.LogInformation("ICE servers fetched (count={Count}) for session {SessionId}", iceServers.Count, sessionId);

        var config = new RTCConfiguration { iceServers = iceServers };
        var pc = new RTCPeerConnection(config);
        _pc = pc;

        // 2. Build video + audio tracks, add both to the PC. Audio rides an
        //    Opus track; it is only fed data once the viewer's session has
        //    a live audio source.
        _logger?.LogInformation(
            "Offering video codecs [{Codecs}] (encoder probe: {Probe})",
            string.Join(",", VideoEncoderSupportOffer(HostEncoderSupport.Current, null)),
            HostEncoderSupport.Current is null ? "not reported" : string.Join(",", HostEncoderSupport.Current));
        var videoTrack = BuildVideoTrack();
        _videoTrack = videoTrack;
        pc.addTrack(videoTrack);
        // The first offer assumes H.264 is active until OnVideoFormatsNegotiated reports the real
        // codec.
        _activeCodec = VideoCodecsEnum.H264;
        try
        {
            var audioTrack = BuildAudioTrack();
            _audioTrack = audioTrack;
            pc.addTrack(audioTrack);
            // The log reports the source the session can plan against;
            // the authoritative selection happens in ApplyAudioPlanAsync.
            var audioPlan = _audio.Plan;
            _logger?.LogInformation(
                "Audio track added to offer (Opus, 48kHz, stereo); source={Source}",
                audioPlan.SendsAudio ? audioPlan.Source : "none");
        }
        catch (Exception audioOfferEx)
        {
            // A host that cannot speak Opus keeps its video-only offer:
            // audio is a bonus, never a reason to fail the session.
            _logger?.LogWarning(audioOfferEx,
                "Failed to add audio track to offer — continuing without audio");
            // The field is nulled so later code treats the session as video-only and never sends
            // on a track that was only partly built.
            _audioTrack = null;
        }

        pc.OnAudioFormatsNegotiated += (List<AudioFormat> formats) =>
        {
            // An empty or missing format list leaves any previously negotiated audio format in
            // place. Only the first negotiated format is kept.
            if (formats is null || formats.Count == 0) return;
            _negotiatedAudioFormat = formats[0];
            _logger?.LogInformation(
                "Audio codec negotiated: {Format} (clockRate={ClockRate}, channels={Channels})",
                _negotiatedAudioFormat?.FormatName ?? "(null)",
                _negotiatedAudioFormat?.ClockRate ?? 0,
                _negotiatedAudioFormat?.ChannelCount ?? 0);
        };
        pc.OnVideoFormatsNegotiated += NormalizeNegotiatedCodec;
        // RTCP compound reports carry the loss the other direction
        // misses: the receiver's own fraction-lost. Feed it to the
        // bitrate controller alongside the relay-side TWCC view, and
        // forward picture-loss feedback to the capture worker.
        pc.OnReceiveReport += (_, mediaType, report) =>
        {
            // Only video reports drive loss tracking and keyframe forcing. Audio RTCP is ignored
            // here.
            if (mediaType != SDPMediaTypesEnum.video) return;
            var reports = report?.ReceiverReport?.ReceptionReports;
            if (reports is { Count: > 0 })
            {
                // FractionLost is an 8-bit fixed-point fraction, so dividing by 256 gives a 0..1
                // ratio. For example, 64 becomes 0.25. Several reception reports are averaged with
                // equal weight.
                double sum = 0;
                foreach (var sample in reports)
                    sum += sample.FractionLost / 256.0;
                OnReceiverLoss(sum / reports.Count);
            }
            var feedback = report?.Feedback;
            if (feedback is null) return;
            bool isPli = feedback.Header.PacketType == RTCPReportTypesEnum.PSFB
                      && feedback.Header.PayloadFeedbackMessageType == PSFBFeedbackTypesEnum.PLI;
            bool isFir = feedback.Header.PacketType == RTCPReportTypesEnum.PSFB
                      && feedback.Header.PayloadFeedbackMessageType == PSFBFeedbackTypesEnum.FIR;
            if (!isPli && !isFir) return;
            var nowTick = Environment.TickCount;
            // Signed subtraction wraps correctly when Environment.TickCount rolls over, so the
            // interval stays valid across the wrap. A tick value of 0 doubles as "never forced",
            // and the rate-limit check below lets that first request through regardless of the interval.
            var sinceLast = nowTick - _lastForcedKeyframeTickMs;
            // Under loss, forced keyframes are rate-limited harder — each
            // one is a burst the lossy path has to carry.
            int minIntervalMs = _lossEwma > 0.08 ? 1000 : 250;
            if (sinceLast < minIntervalMs && _lastForcedKeyframeTickMs != 0) return;
            _lastForcedKeyframeTickMs = nowTick;
            // While the secure desktop is active, keyframe requests go to the secure-desktop
            // worker and never reach the normal agent.
            if (_secureDesktopActive && _secureAgentTransport is { } secureTransport)
            {
                SafeSecureAgentSend(() => secureTransport.SendForceKeyFrameAsync(
                    new ForceKeyFrameBody(Reason: $"RTCP {(isPli ? "PLI" : "FIR")} secure-desktop")));
                _logger?.LogDebug("RTCP {Kind} forwarded to secure-desktop worker", isPli ? "PLI" : "FIR");
                return;
            }
            ForwardForceKeyFrameToAgent($"RTCP {(isPli ? "PLI" : "FIR")}");
        };
        // Feedback can also be reported with the connection's media
        // index — subscribe to that too so PLI/FIR keep reaching the
        // capture worker.
        pc.OnReceiveReportByIndex += (index, endpoint, mediaType, report)
            => OnReceiveReportByIndex(index, endpoint, mediaType, report);

        // 3. Create input data channel. The host end offers ordered + reliable.
        var dcInit = new RTCDataChannelInit { ordered = true };
        var dc = await pc.createDataChannel("scry-input", dcInit);
        _logger?.LogDebug("Created data channel scry-input (ordered=true)");
        WireInputChannel(dc);

        // Mouse-move path on its own UNORDERED channel: a late move is
        // worthless and must never stall behind (or be delayed by) a lost
        // button/key segment. Click ordering against moves is unaffected —
        // clicks ride the ordered/reliable channel above.
        var moveDc = await pc.createDataChannel("scry-input-move", new RTCDataChannelInit { ordered = false });
        moveDc.onmessage += OnMoveChannelMessage;
        moveDc.onopen += () => _logger?.LogInformation("scry-input-move data channel open");

        // File-transfer path: bulk bytes ride their own ORDERED reliable
        // channel, isolated from the input channel so a download never
        // contends with clicks/keys for SCTP backpressure.
        var fileDcInit = new RTCDataChannelInit { ordered = true };
        var fileDc = await pc.createDataChannel("scry-file", fileDcInit);
        _logger?.LogDebug("Created data channel scry-file (ordered=true)");
        WireFileChannel(fileDc);
        AttachFileTransferWiring();

        // 4. Wire outbound signalling.
        pc.onicecandidate += cand =>
        {
            if (cand is null) return;
            _logger?.LogInformation(
                "OnIceCandidate {Candidate} (mid={Mid}, mLine={MLine})",
                cand.candidate, cand.sdpMid, cand.sdpMLineIndex);
            // Null candidates, which mark the end of gathering, are skipped at the top of this handler. An empty
            // sdpMid is sent instead of null.
            SendSignal(new
            {
                type = "ice",
                // Contract-normal wire form — see Scry.Shared.Net.IceCandidateWire.
                candidate = IceCandidateWire.ToWire(cand.candidate),
                sdpMid = cand.sdpMid ?? string.Empty,
                sdpMLineIndex = cand.sdpMLineIndex,
            });
        };

        pc.onconnectionstatechange += state =>
        {
            _logger?.LogInformation("OnConnectionStateChange {State}", state);
        };

        pc.oniceconnectionstatechange += state =>
        {
            // Whether media is relayed rides on ICE's selected candidate
            // pair (TURN) — measure it rather than assume.
            RefreshTransportRelayState();
            _logger?.LogInformation(
                "OnIceConnectionStateChange {State}; transport={Transport}",
                state,
                _transportRelayStateKnown
                    ? (_activeTransportIsRelayed ? "RELAY(via TURN)" : "direct(P2P)")
                    : "unknown");
            switch (state)
            {
                case RTCIceConnectionState.connected:
                    CancelIceDisconnectGrace();
                    SetState(State.Connected);
                    RequestClientInfoIfPossible();
                    SendDisplayInventoryIfPossible();
                    StartVideoStatsIfNeeded();
                    break;
                case RTCIceConnectionState.failed:
                    // This handler is synchronous, so FailSessionAsync and EndAsync run without
                    // being awaited. Their exceptions go unobserved here.
                    FailSessionAsync("ICE connection failed");
                    break;
                case RTCIceConnectionState.disconnected:
                    // Can be a transient blip (a flaky network path):
                    // wait a bounded grace for ICE to recover before
                    // tearing the session down.
                    ScheduleIceDisconnectGrace();
                    break;
                case RTCIceConnectionState.closed:
                    CancelIceDisconnectGrace();
                    EndAsync();
                    break;
            }
        };

        // Accept an input data channel the viewer opens itself. The host's
        // own channels are outbound; this catches the peer-initiated side.
        pc.ondatachannel += ch =>
        {
            _logger?.LogInformation("ondatachannel label={Label}", ch.label);
            // Only a peer-opened "scry-input" channel is wired. Peer channels with other labels
            // are logged and left alone.
            if (ch.label == "scry-input") WireInputChannel(ch);
        };

        // 5. Hook the agent video stream into the PC.
        _agentTransport.OnVideoFrame += OnAgentVideoFrame;
        _agentTransport.OnCaptureStats += OnAgentCaptureStats;
        _agentTransport.OnDisplayInventory += OnAgentDisplayInventory;
        _agentTransport.OnMoveActiveWindowResult += OnAgentMoveActiveWindowResult;
        _agentTransport.OnHostDisplayModeState += OnAgentHostDisplayModeState;
        _agentTransport.OnCursorUpdate += OnAgentCursorUpdate;
        _agentTransport.OnClipboardUpdate += OnAgentClipboardUpdate;
        _agentTransport.OnFileSaveResponse += OnAgentFileSaveResponse;
        _agentTransport.OnAgentError += OnAgentReportedError;
        _agentTransport.OnSecureDesktopState += OnAgentSecureDesktopState;
        _agentTransport.OnAudioFrame += OnAgentAudioFrame;
        _agentTransport.OnAudioStarted += OnAgentAudioStarted;
        _agentTransport.OnAudioStopped += OnAgentAudioStopped;
        _agentTransport.OnAudioCaptureFailed += OnAgentAudioCaptureFailed;
        _agentTransport.OnDisconnected += OnAgentDisconnected;
        _agentTransport.OnCaptureSlotState += OnAgentCaptureSlotState;
        _agentTransport.OnVirtualDisplayModeState += OnAgentVirtualDisplayModeState;
        _agentTransport.OnDisplayArrangeResult += OnAgentDisplayArrangeResult;

        // 6. Open the signalling WS, then build + send our offer.
        var sigUrl = RelayClient.BuildSignalingUrl(RelayConstants.RelayBaseUrl, sessionId, "host", RelayCredentialFor(token));
        _logger?.LogInformation("Opening signaling WS for session {SessionId}", sessionId);
        _signalCts = new CancellationTokenSource();
        // Retry the initial connect a few times with a short backoff: a signaling-service
        // cold start (scale-to-zero) or a brief DNS/TLS blip would otherwise fail the
        // session on the first attempt and bounce the viewer. A later reconnect on an
        // already-live session is handled by ReconnectSignalingAsync instead.
        var signalCtsLocal = _signalCts;
        ClientWebSocket? ws = null;
        const int maxConnectAttempts = 4;
        for (var attempt = 1; ; attempt++)
        {
            if (signalCtsLocal.Token.IsCancellationRequested) return;
            var candidate = new ClientWebSocket();
            // _signalWs is set before ConnectAsync so a teardown during the connect can dispose
            // the pending socket. The top of the loop checks the cancellation token before every attempt.
            _signalWs = candidate;
            try
            {
                await candidate.ConnectAsync(new Uri(sigUrl), signalCtsLocal.Token);
                ws = candidate;
                _logger?.LogInformation("Signaling WS open (session {SessionId}, attempt {Attempt})", sessionId, attempt);
                break;
            }
            catch (Exception ex)
            {
                // A failed ClientWebSocket can't be reconnected, so each attempt gets a new
                // instance and the failed one is aborted and disposed.
                try { candidate.Abort(); } catch { }
                try { candidate.Dispose(); } catch { }
                if (signalCtsLocal.Token.IsCancellationRequested) return;
                if (attempt >= maxConnectAttempts)
                {
                    _logger?.LogError(ex, "Signaling WS connect failed after {Attempts} attempts", attempt);
                    await FailSessionAsync($"signal connect failed: {ex.Message}");
                    return;
                }
                // The backoff grows linearly: 400, 800 and 1200 ms between the four attempts,
                // about 2.4 s before giving up.
                var delayMs = 400 * attempt;
                _logger?.LogWarning(ex, "Signaling WS connect attempt {Attempt} failed; retrying in {DelayMs}ms", attempt, delayMs);
                try { await Task.Delay(delayMs, signalCtsLocal.Token); }
                catch (OperationCanceledException) { return; }
            }
        }
        // The listener gets the socket that actually connected, not the field, which a later
        // reconnect may reassign.
        _signalLoop = Task.Run(() => ListenSignalAsync(ws, signalCtsLocal.Token));
    }

    /// <summary>
    /// The controlled machine's local user ends the session: notify the
    /// viewer over the signalling WS with a bye (reason host_ended) so the
    /// viewer shows a specific message rather than treating the drop as a
    /// network failure, then tear down locally. Idempotent via the same
    /// guard as <see cref="EndAsync()"/>.
    /// </summary>
    public Task EndFromHostAsync()
    {
        // _ended is set only partway through EndAsync, so a call during early teardown can still
        // send a bye.
        if (_ended) return Task.CompletedTask;
        // Capture the socket before teardown, so the bye goes out on
        // this session's signalling connection.
        var ws = _signalWs;
        return HostBar.EndFromHostAsync(
            sendBye: async ct =>
            {
                // No bye is sent unless the socket is Open. Teardown runs either way through
                // endAsync.
                if (ws is null || ws.State != WebSocketState.Open)
                {
                    _logger?.LogInformation("End from the host: signaling already closed, no bye sent");
                    return;
                }
                var bytes = System.Text.Encoding.UTF8.GetBytes(
                    System.Text.Json.JsonSerializer.Serialize(HostBar.ByePayload()));
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
                _logger?.LogInformation("End from the host: sent bye reason=host_ended");
            },
            teardown: () => EndAsync(restoreDisplayNow: true),
            timeout: HostBar.ByeSendTimeout);
    }

    public Task EndAsync() => EndAsync(restoreDisplayNow: false);

    public Task EndAsync(bool restoreDisplayNow) => EndSessionAsync(restoreDisplayNow);

    private static MediaStreamTrack BuildVideoTrack(VideoCodecsEnum? pinnedCodec = null)
    {
        // Codec/fmtp discipline (shared contract — see HostCodecOffer):
        // H.264 Constrained Baseline; VP8 for browsers without H.264 support.
        // A pinned codec offers only that codec; otherwise the host's
        // offerable ladder is advertised.
        var formats = BuildVideoFormats(pinnedCodec);

        return new MediaStreamTrack(
            SDPMediaTypesEnum.video,
            isRemote: false,
            formats,
            MediaStreamStatusEnum.SendOnly);
    }

    /// <summary>
    /// The host's single long-lived Opus audio track. It is wired to a
    /// source only per-viewer (see <see cref="HostAudioSession"/>); a
    /// viewer without audio simply never has frames sent on it. The
    /// encoder is used for codec negotiation only — transport-level
    /// SendAudio passes our already-encoded Opus payloads through.
    /// </summary>
    private MediaStreamTrack BuildAudioTrack()
    {
        // This encoder is only used to list the supported formats for negotiation.
        _audioEncoder = new AudioEncoder(false, true);
        var opusFormats = new List<AudioFormat>();
        foreach (var format in _audioEncoder.SupportedFormats)
        {
            // Formats are matched by name, ignoring case, or by the codec enum, since either may
            // identify Opus.
            if (string.Equals(format.FormatName, AudioCodecsEnum.OPUS.ToString(), StringComparison.OrdinalIgnoreCase)
                || format.Codec == AudioCodecsEnum.OPUS)
                opusFormats.Add(format);
        }
        // Throwing here is caught in StartAsync, which then carries on with a video-only offer.
        if (opusFormats.Count == 0)
            throw new InvalidOperationException("AudioEncoder did not advertise OPUS — host audio cannot start. Check the SIPSorcery / encoders package versions.");
        return new MediaStreamTrack(opusFormats, MediaStreamStatusEnum.SendOnly);
    }

    private static List<SDPAudioVideoMediaFormat> BuildVideoFormatsPreferring(VideoCodecsEnum preferred)
        => BuildVideoFormats(VideoEncoderSupportOffer(HostEncoderSupport.Current, WireCodec(preferred)));

    // A pinned codec is offered on its own; without one the host offers
    // its full offerable ladder.
    private static List<SDPAudioVideoMediaFormat> BuildVideoFormats(VideoCodecsEnum? pinnedCodec)
        => BuildVideoFormats(pinnedCodec.HasValue
            ? new[] { WireCodec(pinnedCodec.Value) }
            : VideoEncoderSupportOffer(HostEncoderSupport.Current, null));

    /// <summary>
    /// The host's offerable ladder, preference ordered: proven-encodable
    /// codecs only (the shared probe rules), then the per-session preferred
    /// codec first. <paramref name="encodable"/> is null when the host
    /// reported no probe (planning tests and the pre-probe first offer),
    /// which offers everything supported.
    /// </summary>
    internal static IReadOnlyList<string> VideoEncoderSupportOffer(
        IReadOnlyList<string>? encodable, string? preferred)
        => VideoEncoderSupport.Offerable(encodable, preferred);

    /// <summary>
    /// Build the video format list for the host offer in the order
    /// given: one payload per codec, first element is preferred by the
    /// remote. Only codecs the host can actually encode are emitted;
    /// an empty list (unencodable ladder) means video-less.
    /// </summary>
    internal static List<SDPAudioVideoMediaFormat> BuildVideoFormats(IReadOnlyList<string> wireCodecs)
    {
        var formats = new List<SDPAudioVideoMediaFormat>();
        foreach (var codec in wireCodecs)
        {
            // Wire codec names are lowercase enum names, such as "h264" and "vp8". Unrecognised
            // names are skipped without an error.
            if (codec == VideoCodecsEnum.H264.ToString().ToLowerInvariant())
            {
                // Constrained Baseline with packetization-mode 1 allows fragmented NAL units.
                // Payload types 96 and 97 are dynamic and fixed per codec.
                const string h264Fmtp = "level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=42e033";
                formats.Add(new SDPAudioVideoMediaFormat(
                    SDPMediaTypesEnum.video, 96, DefaultStartCodec, 90000, 0, h264Fmtp));
            }
            else if (codec == VideoCodecsEnum.VP8.ToString().ToLowerInvariant())
            {
                formats.Add(new SDPAudioVideoMediaFormat(
                    SDPMediaTypesEnum.video, 97, VideoCodecsEnum.VP8.ToString(), 90000, 0, null));
            }
        }
        return formats;
    }

    /// <summary>
    /// Slot-aware gate: secondary-slot frames go to the second-display PC;
    /// all other frames go to the main PC, unless the session has ended
    /// or a renegotiation is pending.
    /// </summary>
    private void OnAgentVideoFrame(VideoFrameBody header, ReadOnlyMemory<byte> payload)
    {
        // Slot 2 frames always go to the second-display pipeline, even after the main PC is gone.
        if (header.Slot == 2)
        {
            OnSecondVideoFrame(header, payload);
            return;
        }
        var pc = _pc;
        // Frames that arrive while a renegotiation is pending are dropped rather than sent with a
        // codec that may be stale.
        if (pc is null || _ended || _pendingNegotiation) return;
        if (payload.IsEmpty) return;

        try
        {
            // The payload is copied once per frame because SendVideo takes a byte array.
            var bytes = payload.ToArray(); // SendVideo wants a non-Span/Memory byte[]
            pc.SendVideo(header.Duration90k, bytes);

            // The counter is incremented with Interlocked because frames may arrive on several
            // threads. Only the first frame is logged.
            var n = Interlocked.Increment(ref _framesEncoded);
            if (n == 1)
            {
                _logger?.LogInformation(
                    "First frame forwarded (codec={Codec}, {Width}x{Height}, {Bytes} bytes, keyframe={KeyFrame})",
                    header.Codec, header.Width, header.Height, bytes.Length, header.IsKeyFrame);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "pc.SendVideo threw (codec={Codec})", header.Codec);
        }
    }

    private void OnAgentCaptureStats(CaptureStatsBody stats)
    {
        // Slot 2 stats are stored but never trigger the stall warning.
        if (stats.Slot == 2)
        {
            _lastSecondCaptureStats = stats;
            return;
        }
        _lastCaptureStats = stats;
        // Capture is reported as stalled after more than 5 s without a frame. The warning is
        // repeated on every report until frames resume.
        if (_logger is not null && stats.SecondsSinceLastFrame > 5)
        {
            // Capture health surfaced for diagnostics.
            _logger.LogWarning(
                "Agent capture stalled — backend={Backend}, sinceLastFrameSeconds={Secs}, consecutiveFailures={Consec}, totalFramesCaptured={Total}",
                stats.Backend, stats.SecondsSinceLastFrame, stats.ConsecutiveFailures, stats.FramesCaptured);
        }
    }
}
