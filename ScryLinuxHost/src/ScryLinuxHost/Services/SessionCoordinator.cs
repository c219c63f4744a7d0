using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Scry.Core.Diagnostics;
using Scry.Core.Protocol;
using Scry.Core.Relay;
using Scry.Shared.Displays;
using Scry.Shared.FileTransfer;
using Scry.Shared.Session;
using ScryLinuxHost.Utilities;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace ScryLinuxHost.Services;

/// <summary>
/// The host side of one remote session on Linux, modelled on the Windows WebRtcSessionCoordinator:
///   1. StartAsync: fetch ICE servers, build the peer connection (video + audio tracks, the
///      <c>scry-input</c> and <c>scry-file</c> data channels) and open the relay signaling socket.
///   2. When the viewer is present (system ready / peer_joined) send the offer; apply the answer
///      and the viewer's ICE candidates.
///   3. While connected: frames of the capture backend go to the video track, viewer input to the
///      injector, clipboard/display/file events to their platform contracts; a second display and the
///      display arrangement are in SessionCoordinator.Displays.cs.
///   4. EndAsync / EndByHostAsync / a bye or a dead connection: close everything, report the state.
/// </summary>
public sealed partial class SessionCoordinator
{
    public enum State { Idle, Negotiating, Connected, Disconnected, Failed }

    /// <summary>One line summing up a finished session for the service log.</summary>
    public sealed record SessionReport(string SessionId, string EndReason, TimeSpan Connected, long FramesSent, string CaptureBackend)
    {
        public string Format() =>
            $"session {SessionId} ended ({EndReason}) after {Connected.TotalSeconds:F0}s connected; {FramesSent} frames sent; capture={CaptureBackend}";
    }

    private const int VideoClockRate = 90000;
    private readonly RuntimeConfig _config;
    private readonly IScreenCaptureBackend _capture;
    private readonly IInputInjector _input;
    private readonly Func<Task<RelayCredential?>> _credentialProvider;
    private readonly Scry.Core.Platform.IClipboardService _clipboard;
    private readonly IDisplayManager? _displays;
    private readonly Func<IAudioFrameSource>? _audioSourceFactory;
    private readonly Action<int>? _onViewerSwitchedDisplay;
    private readonly ICursorShapeSource? _cursor;
    private readonly IWindowMover? _windowMover;
    private readonly Action<string>? _viewerIdentity;
    private readonly IHostDisplayModes? _hostDisplay;
    private readonly IVirtualDisplaySource? _virtualDisplay;
    private readonly IDisplayArranger? _arranger;
    private readonly RelayClient _relay;
    private readonly object _sync = new();

    private State _state;
    private string? _stateMessage;
    private string? _sessionId;
    private RTCPeerConnection? _pc;
    private RTCDataChannel? _inputChannel;
    private RTCDataChannel? _fileChannel;
    private ClientWebSocket? _signalWs;
    private CancellationTokenSource? _signalCts;
    private readonly SemaphoreSlim _signalSendLock = new(1, 1);
    private bool _offerSent;
    private bool _ended;
    private bool _everConnected;
    private bool _endedByHost;
    private bool _viewerSaidBye;
    private DateTime? _connectedAtUtc;
    private long _framesSent;
    private long _lastFrameTicks;
    private IAudioFrameSource? _audio;
    private int _captureStarted;
    private string? _lastClipboard;

    public SessionCoordinator(
        RuntimeConfig config,
        IScreenCaptureBackend capture,
        IInputInjector input,
        Func<Task<RelayCredential?>> credentialProvider,
        Scry.Core.Platform.IClipboardService clipboard,
        IDisplayManager? displayManager = null,
        IDisplayToolRunner? displayToolRunner = null,
        Func<IAudioFrameSource>? audioSourceFactory = null,
        Action<int>? onViewerSwitchedDisplay = null,
        ICursorShapeSource? cursorSource = null,
        IWindowMover? windowMover = null,
        Action<string>? viewerIdentity = null,
        IHostDisplayModes? hostDisplayChoices = null,
        ISecondDisplaySource? secondDisplay = null,
        IVirtualDisplaySource? virtualDisplay = null,
        IDisplayArranger? arrangeDisplay = null)
    {
        _config = config;
        _capture = capture;
        _input = input;
        _credentialProvider = credentialProvider;
        _clipboard = clipboard;
        _displays = displayManager;
        _audioSourceFactory = audioSourceFactory;
        _onViewerSwitchedDisplay = onViewerSwitchedDisplay;
        _cursor = cursorSource;
        _windowMover = windowMover;
        _viewerIdentity = viewerIdentity;
        _hostDisplay = hostDisplayChoices;
        _secondDisplay = secondDisplay;
        _virtualDisplay = virtualDisplay;
        _arranger = arrangeDisplay;
        _relay = new RelayClient(config.RelayBaseUrl);
    }

    /// <summary>The session's file transfers (the shared file-transfer engine).</summary>
    public FileTransferService FileTransfer { get; } = new();

    public event Action<State, string?>? StateChanged;
    /// <summary>A connected session dropped without the host ending it; the payload is the reason.</summary>
    public event Action<string>? UnexpectedSessionDeath;
    public event Action<SessionReport>? SessionReported;

    private void SetState(State next, string? message = null)
    {
        lock (_sync)
        {
            if (_state == next && string.Equals(_stateMessage, message, StringComparison.Ordinal)) return;
            _state = next;
            _stateMessage = message;
        }
        try { StateChanged?.Invoke(next, message); } catch { }
    }

    /// <summary>
    /// Starts hosting <paramref name="sessionId"/>. A null credential is fetched from the provider.
    /// With <paramref name="useBackendFrames"/> false the capture backend is expected to be started
    /// by its owner's route (the agent) and only its frames are forwarded.
    /// </summary>
    public async Task StartAsync(string sessionId, RelayCredential? relayCredential, bool useBackendFrames)
    {
        if (_state != State.Idle) await EndAsync().ConfigureAwait(false);
        lock (_sync)
        {
            _sessionId = sessionId;
            _offerSent = _ended = _everConnected = _endedByHost = _viewerSaidBye = false;
            _framesSent = 0;
            _captureStarted = 0;
        }
        SetState(State.Negotiating);

        var credential = relayCredential ?? await _credentialProvider().ConfigureAwait(false);
        if (credential is null || string.IsNullOrWhiteSpace(credential.Token))
            throw new InvalidOperationException("no relay credential to host the session");

        List<RTCIceServer> iceServers = new();
        try
        {
            foreach (var s in await _relay.FetchIceServersAsync(credential).ConfigureAwait(false))
                iceServers.Add(new RTCIceServer { urls = s.Url, username = s.Username, credential = s.Credential });
        }
        catch (Exception) { /* no TURN this session; direct paths only */ }

        var pc = new RTCPeerConnection(new RTCConfiguration { iceServers = iceServers });
        _pc = pc;
        pc.addTrack(new MediaStreamTrack(SDPMediaTypesEnum.video, false,
            new List<SDPAudioVideoMediaFormat> { new(SDPMediaTypesEnum.video, 100, "H264", VideoClockRate, 0, "packetization-mode=1;profile-level-id=42e033") },
            MediaStreamStatusEnum.SendOnly));
        if (_audioSourceFactory is not null)
            pc.addTrack(new MediaStreamTrack(new List<AudioFormat> { new(AudioCodecsEnum.OPUS, 111, 48000, 48000, 2) }, MediaStreamStatusEnum.SendOnly));

        _inputChannel = await pc.createDataChannel("scry-input", new RTCDataChannelInit { ordered = true }).ConfigureAwait(false);
        _inputChannel.onmessage += OnInputChannelMessage;
        _inputChannel.onopen += OnInputChannelOpen;
        _fileChannel = await pc.createDataChannel("scry-file", new RTCDataChannelInit { ordered = true }).ConfigureAwait(false);
        _fileChannel.onmessage += (_, protocol, data) =>
        {
            if (protocol == DataChannelPayloadProtocols.WebRTC_Binary) try { FileTransfer.HandleChunkFrame(data); } catch { }
        };
        FileTransfer.Attach(new FileTransferService.Wiring
        {
            SendControl = (eventName, extra) => SendSystemEvent(eventName, extra),
            SendChunk = frame =>
            {
                var dc = _fileChannel;
                if (dc is null || dc.readyState != RTCDataChannelState.open) return false;
                try { dc.send(frame); return true; } catch { return false; }
            },
            BufferedAmount = () => _fileChannel?.bufferedAmount ?? 0,
            // Which path the transport took is not classified here, so it counts as relayed.
            IsRelayed = () => true,
        });

        pc.onicecandidate += cand =>
        {
            if (cand?.candidate is null) return;
            _ = SendSignalAsync(new { type = "ice", candidate = cand.candidate, sdpMid = cand.sdpMid ?? string.Empty, sdpMLineIndex = cand.sdpMLineIndex });
        };
        pc.onconnectionstatechange += OnConnectionStateChange;

        _capture.FrameCaptured += OnFrameCaptured;
        if (_cursor is not null) _cursor.ShapeChanged += OnCursorShape;
        if (_secondDisplay is not null)
        {
            _secondDisplay.FrameCaptured += OnSecondFrame;
            _secondDisplay.Lost += OnSecondLost;
            _secondDisplay.Resized += OnSecondResized;
        }
        if (_displays is not null) _displays.InventoryChanged += OnDisplaysChanged;
        if (_arranger is not null) _arranger.CapabilityChanged += OnDisplaysChanged;
        _virtualDisplay?.Claim();
        // With backend frames the capture runs from the start; otherwise it starts once the viewer is connected.
        if (useBackendFrames) await StartCaptureAsync().ConfigureAwait(false);

        var url = RelayClient.BuildSignalingUrl(_config.RelayBaseUrl, sessionId, SessionRoles.Host, credential);
        var cts = _signalCts = new CancellationTokenSource();
        var ws = _signalWs = new ClientWebSocket();
        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
        {
            connectCts.CancelAfter(TimeSpan.FromSeconds(15));
            await ws.ConnectAsync(new Uri(url), connectCts.Token).ConfigureAwait(false);
        }
        _ = Task.Run(() => ListenSignalAsync(ws, cts.Token));
    }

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
                    result = await ws.ReceiveAsync(buffer, token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await FinishAsync(_everConnected ? State.Disconnected : State.Failed, "signal closed").ConfigureAwait(false);
                        return;
                    }
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                await HandleSignalAsync(Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length)).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { await FinishAsync(_everConnected ? State.Disconnected : State.Failed, "signal closed: " + ex.Message).ConfigureAwait(false); }
    }

    internal async Task HandleSignalAsync(string text)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(text); } catch (JsonException) { return; }
        using (doc)
        {
            var root = doc.RootElement;
            var pc = _pc;
            if (pc is null || !root.TryGetProperty("type", out var typeEl)) return;
            switch (typeEl.GetString())
            {
                case SignalTypes.System:
                    var ev = root.TryGetProperty("event", out var evEl) ? evEl.GetString() : null;
                    if (ev is SignalSystemEvents.Ready or SignalSystemEvents.PeerJoined)
                        await SendOfferIfNeededAsync(pc).ConfigureAwait(false);
                    else if (ev == SignalSystemEvents.PeerLeft)
                        await FinishAsync(_everConnected ? State.Disconnected : State.Failed, "viewer left").ConfigureAwait(false);
                    else if (ev is SignalSystemEvents.Replaced or SignalSystemEvents.Error)
                        await FinishAsync(State.Failed, ev).ConfigureAwait(false);
                    break;
                case SignalTypes.Answer:
                    if (root.TryGetProperty("sdp", out var sdpEl) && sdpEl.GetString() is { Length: > 0 } sdp)
                    {
                        if (pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp }) != SetDescriptionResultEnum.OK)
                            await FinishAsync(State.Failed, "answer rejected").ConfigureAwait(false);
                        else _answerArrived?.TrySetResult(true);
                    }
                    break;
                case SignalTypes.Ice:
                    if (root.TryGetProperty("candidate", out var cEl) && cEl.GetString() is { Length: > 0 } cand)
                        pc.addIceCandidate(new RTCIceCandidateInit
                        {
                            candidate = cand,
                            sdpMid = root.TryGetProperty("sdpMid", out var mEl) ? mEl.GetString() : null,
                            sdpMLineIndex = root.TryGetProperty("sdpMLineIndex", out var iEl) && iEl.ValueKind == JsonValueKind.Number ? (ushort)iEl.GetInt32() : (ushort)0,
                        });
                    break;
                case SignalTypes.Bye:
                    _viewerSaidBye = true;
                    await FinishAsync(State.Disconnected, root.TryGetProperty("reason", out var rEl) ? rEl.GetString() ?? "bye" : "bye").ConfigureAwait(false);
                    break;
            }
        }
    }

    private async Task SendOfferIfNeededAsync(RTCPeerConnection pc)
    {
        lock (_sync)
        {
            if (_offerSent) return;
            _offerSent = true;
        }
        var offer = pc.createOffer();
        await pc.setLocalDescription(offer).ConfigureAwait(false);
        await SendSignalAsync(new { type = SignalTypes.Offer, sdp = offer.sdp }).ConfigureAwait(false);
    }

    private async Task SendSignalAsync(object payload)
    {
        var ws = _signalWs;
        if (ws is null || ws.State != WebSocketState.Open) return;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        await _signalSendLock.WaitAsync().ConfigureAwait(false);
        try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { /* a dead socket ends the session through the listener */ }
        finally { _signalSendLock.Release(); }
    }

    private void OnConnectionStateChange(RTCPeerConnectionState state)
    {
        switch (state)
        {
            case RTCPeerConnectionState.connected:
                lock (_sync) { _everConnected = true; _connectedAtUtc ??= DateTime.UtcNow; }
                SetState(State.Connected);
                _ = StartCaptureAsync();
                StartAudio();
                break;
            case RTCPeerConnectionState.failed:
                _ = FinishAsync(_everConnected ? State.Disconnected : State.Failed, "connection failed");
                break;
            case RTCPeerConnectionState.closed:
                _ = FinishAsync(State.Disconnected, "connection closed");
                break;
        }
    }

    private async Task StartCaptureAsync()
    {
        if (Interlocked.Exchange(ref _captureStarted, 1) == 1)
        {
            await _capture.ForceKeyFrameAsync().ConfigureAwait(false);
            return;
        }
        try { await _capture.StartAsync(_capture.Codec).ConfigureAwait(false); }
        catch (Exception ex) { await FinishAsync(State.Failed, "capture did not start: " + ex.Message).ConfigureAwait(false); }
    }

    private void OnFrameCaptured(Scry.Core.Platform.CapturedFrame frame)
    {
        var pc = _pc;
        if (pc is null || _state != State.Connected || frame.Payload.Length == 0) return;
        // Without a duration from the source, the RTP clock advances by the wall time since the last frame.
        var now = Environment.TickCount64;
        var last = Interlocked.Exchange(ref _lastFrameTicks, now);
        var duration = frame.Duration90k != 0 ? frame.Duration90k
            : last == 0 ? (uint)(VideoClockRate / Math.Max(1, _capture.TargetFps)) : (uint)Math.Clamp((now - last) * 90, 1, VideoClockRate);
        try
        {
            pc.SendVideo(duration, frame.Payload);
            Interlocked.Increment(ref _framesSent);
        }
        catch (Exception) { /* a frame lost while the link closes */ }
    }

    private void StartAudio()
    {
        if (_audioSourceFactory is null || _audio is not null) return;
        var audio = _audio = _audioSourceFactory();
        audio.FrameReady += OnAudioFrame;
        try { audio.Start(); } catch (Exception) { }
    }

    private void OnAudioFrame(ReadOnlyMemory<byte> opus)
    {
        // 20 ms Opus frames at 48 kHz.
        try { _pc?.SendAudio(960, opus.ToArray()); } catch (Exception) { }
    }

    /// <summary>Restarts the running audio capture so a changed microphone switch takes effect. False when none runs.</summary>
    public bool RestartAudioCapture()
    {
        var audio = _audio;
        if (audio is null) return false;
        try { audio.Stop(); audio.Start(); return true; } catch (Exception) { return false; }
    }

    private void OnInputChannelOpen()
    {
        FileTransfer.MarkEnabled();
        SendHostInfo();
        SendSystemEvent("client_info_request", null);
        SendDisplayInventory();
        _cursor?.SetSending(true);
    }

    /// <summary>The <c>host_info</c> features this session can honour now.</summary>
    private void SendHostInfo()
    {
        var features = new List<string> { HostFeatures.KeyframeRequest, HostFeatures.TextInputV1 };
        if (_cursor?.CanSendShapes == true) features.Add(HostFeatures.CursorUpdate);
        if (_windowMover?.CanMoveWindows == true) features.Add(HostFeatures.MoveWindow);
        if (_displays is IRemoteDisplaySwitcher { SupportsSwitching: true }) features.Add(HostFeatures.DisplaySwitch);
        if (_hostDisplay?.CanChangeMode == true) features.Add(HostFeatures.DisplayModeV1);
        if (_arranger?.CanArrange == true) features.Add(HostFeatures.DisplayArrangeV1);
        // A second window needs a second monitor to show, or a display this host can add.
        var canAdd = _secondDisplay?.CanCapture == true && _virtualDisplay?.Available == true;
        if (_secondDisplay?.CanCapture == true && (RealDisplays().Count >= 2 || canAdd)) features.Add(HostFeatures.SecondDisplayV1);
        if (canAdd) features.Add(HostFeatures.VirtualDisplayV1);
        SendSystemEvent(HostFeatures.HostInfoEvent, HostFeatures.BuildHostInfo(Constants.Version, "linux", features));
    }

    private void OnInputChannelMessage(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data)
    {
        if (protocol != DataChannelPayloadProtocols.WebRTC_String) return;
        try
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeEl) || typeEl.GetString() is not { } type) return;
            if (type == "system") HandleSystemEvent(root);
            // The second window asks for its own keyframe with a bare request naming slot 2.
            else if (type == "request_keyframe" && SecondDisplayWire.SwitchSlot(root) == SecondDisplayWire.SecondSlot) _ = _secondDisplay?.ForceKeyFrameAsync();
            else _input.Handle(type, root.Clone());
        }
        catch (Exception) { /* a malformed message is dropped */ }
    }

    /// <summary>
    /// Sends the host's new clipboard text, as the agent reports it, to the viewer; the viewer's own
    /// text coming back from the agent is not echoed.
    /// </summary>
    public void OnHostClipboardChanged(string text)
    {
        if (string.IsNullOrEmpty(text) || text == _lastClipboard) return;
        _lastClipboard = text;
        SendSystemEvent("clipboard_update", new Dictionary<string, object?> { ["text"] = text });
    }

    private void HandleSystemEvent(JsonElement payload)
    {
        var ev = payload.TryGetProperty("event", out var evEl) ? evEl.GetString() : null;
        if (ev is null || FileTransfer.HandleControlEvent(ev, new JsonElementControlReader(payload))) return;
        switch (ev)
        {
            case "client_info_response":
                if (payload.TryGetProperty("email", out var emailEl) && emailEl.GetString() is { Length: > 0 } email)
                    _viewerIdentity?.Invoke(email);
                break;
            case "clipboard_update":
                if (payload.TryGetProperty("text", out var textEl) && textEl.GetString() is { } text && _clipboard.IsAvailable)
                {
                    _lastClipboard = text;
                    _clipboard.WriteText(text);
                }
                break;
            case "clipboard_request":
                if (_clipboard.TryReadText() is { } current && current != _lastClipboard)
                    SendSystemEvent("clipboard_update", new Dictionary<string, object?> { ["text"] = current });
                break;
            case "request_keyframe":
                _ = _capture.ForceKeyFrameAsync();
                break;
            case "stream_settings_update":
                _ = ApplyStreamSettingsAsync(StreamSettingsWire.SettingsOf(payload));
                break;
            case "display_inventory_request":
                SendDisplayInventory();
                break;
            case "display_switch_request":
                if ((payload.TryGetProperty("displayID", out var idEl) || payload.TryGetProperty("displayId", out idEl)) && idEl.TryGetInt32(out var displayId))
                    _ = SecondDisplayWire.SwitchSlot(payload) == SecondDisplayWire.SecondSlot ? SwitchSecondDisplayAsync(displayId) : SwitchDisplayAsync(displayId);
                break;
            case SecondDisplayWire.RequestEvent:
                HandleSecondDisplayRequest(payload);
                break;
            case DisplayArrangeWire.RequestEvent:
                HandleDisplayArrangeRequest(payload);
                break;
            case "move_active_window_to_next_display":
                _ = MoveWindowAsync();
                break;
            case "host_display_request":
                _ = ApplyHostDisplayAsync(payload);
                break;
        }
    }

    /// <summary>
    /// The viewer's quality choice: the capture takes its frame rate, size and bitrates (a running
    /// capture is re-sent them through the codec switch) and the viewer is told the values in force.
    /// The agent always draws the pointer into the video.
    /// </summary>
    private async Task ApplyStreamSettingsAsync(JsonElement settings)
    {
        int? Int(string name) => settings.TryGetProperty(name, out var el) && el.TryGetInt32(out var v) ? v : null;
        _capture.TargetFps = Int("fps") ?? _capture.TargetFps;
        _capture.MaxDimension = Int("maxDimension") ?? _capture.MaxDimension;
        _capture.MaxBitrateKbps = Int("maxBitrateBps") / 1000 ?? _capture.MaxBitrateKbps;
        _capture.MinBitrateKbps = Int("minBitrateBps") / 1000 ?? _capture.MinBitrateKbps;
        if (Volatile.Read(ref _captureStarted) == 1)
            await _capture.SwitchCodecAsync(_capture.Codec).ConfigureAwait(false);
        SendSystemEvent(StreamSettingsWire.AckEvent, StreamSettingsWire.BuildAck(true, Array.Empty<string>(), _capture.TargetFps,
            _capture.MaxDimension ?? 1920, (_capture.MaxBitrateKbps ?? 0) * 1000, pointerInVideo: true));
    }

    /// <summary>
    /// The monitors in the shape the viewer reads (<see cref="Scry.Shared.Displays.SecondDisplayWire.BuildInventory"/>).
    /// The agent's whole-screen entry is left out: the viewer's layout has no place for an entry that covers the others.
    /// </summary>
    private void SendDisplayInventory()
    {
        if (_displays is null) return;
        var inventory = new Scry.Shared.Ipc.DisplayInventoryBody(_displays.ActiveDisplayId ?? 0, _displays.Enumerate()
            .Where(d => !d.IsWholeScreen).Select(d => new Scry.Shared.Ipc.DisplayInfo(d.Id, d.Name, d.Width, d.Height, d.Primary, X: d.X, Y: d.Y)).ToList());
        SendSystemEvent("display_inventory", SecondDisplayWire.BuildInventory(inventory, _secondDisplayId, VirtualDisplayId));
    }

    private async Task SwitchDisplayAsync(int displayId)
    {
        if (_displays is not IRemoteDisplaySwitcher switcher) return;
        var check = switcher.ResolveSwitch(displayId);
        if (!check.Success || !await switcher.SwitchAsync(displayId).ConfigureAwait(false))
        {
            SendSystemEvent("display_switch_failed", new Dictionary<string, object?> { ["displayId"] = displayId, ["message"] = check.Message });
            return;
        }
        _onViewerSwitchedDisplay?.Invoke(displayId);
        SendDisplayInventory();
    }

    private async Task MoveWindowAsync()
    {
        if (_windowMover is null) return;
        var result = await _windowMover.MoveActiveWindowToNextDisplayAsync().ConfigureAwait(false);
        if (!result.Success)
            SendSystemEvent("move_active_window_failed", new Dictionary<string, object?> { ["message"] = result.Message });
    }

    private async Task ApplyHostDisplayAsync(JsonElement payload)
    {
        if (_hostDisplay is null) return;
        var mode = payload.TryGetProperty("mode", out var mEl) && Enum.TryParse<HostDisplayMode>(mEl.GetString(), true, out var m) ? m : HostDisplayMode.Host;
        int Int(string name) => payload.TryGetProperty(name, out var el) && el.TryGetInt32(out var v) ? v : 0;
        var result = await _hostDisplay.ApplyAsync(new HostDisplayRequest(mode, Int("width"), Int("height"))).ConfigureAwait(false);
        SendSystemEvent("host_display_state", new Dictionary<string, object?>
        {
            ["ok"] = result.State.Ok, ["mode"] = result.State.Mode.ToString().ToLowerInvariant(),
            ["width"] = result.State.Width, ["height"] = result.State.Height, ["detail"] = result.State.Detail,
        });
    }

    private void OnCursorShape(ScryLinuxHost.Shared.Ipc.CursorUpdateBody update) =>
        SendSystemEvent("cursor_update", new Dictionary<string, object?>
        {
            ["cursorId"] = update.CursorId, ["visible"] = update.Visible,
            ["hotspotX"] = update.HotspotX, ["hotspotY"] = update.HotspotY, ["shapePngBase64"] = update.ShapePngBase64,
        });

    private bool SendSystemEvent(string eventName, IDictionary<string, object?>? extra)
    {
        var dc = _inputChannel;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return false;
        var dict = new Dictionary<string, object?>(StringComparer.Ordinal) { ["type"] = "system", ["event"] = eventName };
        if (extra is not null) foreach (var kv in extra) dict[kv.Key] = kv.Value;
        try { dc.send(JsonSerializer.Serialize(dict)); return true; }
        catch (Exception) { return false; }
    }

    /// <summary>Capture and link counters for a diagnostic report; null outside a session.</summary>
    public DiagnosticHostStats? CaptureStatsSnapshot()
    {
        var sessionId = _sessionId;
        if (sessionId is null) return null;
        var stats = _capture.CaptureStats;
        return new DiagnosticHostStats(sessionId, _capture.Codec.ToString(), _capture.TargetFps, _capture.MaxDimension,
            (_capture.MaxBitrateKbps ?? 0) * 1000L, Interlocked.Read(ref _framesSent),
            _pc?.iceConnectionState.ToString() ?? "none", _pc?.connectionState.ToString() ?? "none",
            stats.Backend, stats.FramesCaptured, 0, 0, stats.HungInstances, 0);
    }

    /// <summary>The person at the host ended the session: tell the viewer, then close.</summary>
    public async Task EndByHostAsync()
    {
        _endedByHost = true;
        await SendSignalAsync(new { type = SignalTypes.Bye, reason = "host_ended" }).ConfigureAwait(false);
        await FinishAsync(State.Disconnected, "host_ended").ConfigureAwait(false);
    }

    /// <summary>Closes the session (idempotent).</summary>
    public Task EndAsync() => FinishAsync(State.Disconnected, "ended");

    private async Task FinishAsync(State final, string reason)
    {
        RTCPeerConnection? pc;
        ClientWebSocket? ws;
        IAudioFrameSource? audio;
        bool wasConnected;
        lock (_sync)
        {
            if (_ended || _sessionId is null) return;
            _ended = true;
            pc = _pc; _pc = null;
            ws = _signalWs; _signalWs = null;
            audio = _audio; _audio = null;
            wasConnected = _everConnected;
        }
        try { _signalCts?.Cancel(); } catch { }
        _capture.FrameCaptured -= OnFrameCaptured;
        if (Interlocked.Exchange(ref _captureStarted, 0) == 1)
            try { await _capture.StopAsync().ConfigureAwait(false); } catch { }
        if (_cursor is not null) { _cursor.ShapeChanged -= OnCursorShape; _cursor.SetSending(false); }
        if (_displays is not null) _displays.InventoryChanged -= OnDisplaysChanged;
        if (_arranger is not null) _arranger.CapabilityChanged -= OnDisplaysChanged;
        if (_secondDisplay is not null)
        {
            _secondDisplay.FrameCaptured -= OnSecondFrame;
            _secondDisplay.Lost -= OnSecondLost;
            _secondDisplay.Resized -= OnSecondResized;
            if (_secondDisplayId is not null || _secondTrack is not null)
                try { await _secondDisplay.StopAsync("session_ended").ConfigureAwait(false); } catch { }
            (_secondDisplayId, _secondTrack, _secondMid, _secondFramesFlow) = (null, null, null, false);
        }
        if (audio is not null) { audio.FrameReady -= OnAudioFrame; try { audio.Stop(); } catch { } }
        try { _input.ResetModifiers(); } catch { }
        FileTransfer.SessionEnded();
        _hostDisplay?.SessionEnded();
        if (_virtualDisplay is not null)
            try { await _virtualDisplay.ReleaseAsync(VirtualDisplayRelease.AfterGrace).ConfigureAwait(false); } catch { }
        try { pc?.close(); } catch { }
        if (ws is not null)
        {
            try
            {
                using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, closeCts.Token).ConfigureAwait(false);
            }
            catch { }
            ws.Dispose();
        }
        SetState(final, reason);
        var connectedFor = _connectedAtUtc is { } at ? DateTime.UtcNow - at : TimeSpan.Zero;
        try { SessionReported?.Invoke(new SessionReport(_sessionId!, reason, connectedFor, Interlocked.Read(ref _framesSent), _capture.CaptureBackend)); } catch { }
        if (wasConnected && !_endedByHost && final != State.Idle && !_viewerSaidBye && reason is not ("ended" or "viewer left"))
            try { UnexpectedSessionDeath?.Invoke(reason); } catch { }
    }
}
