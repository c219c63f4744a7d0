using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Scry.Shared.Displays;
using Scry.Shared.FileTransfer;
using Scry.Shared.Input;
using Scry.Shared.Ipc;
using Scry.Shared.Session;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace Scry.Host.Relay;

/// <summary>The two capture slots of the agent: the streamed display and the second window's display.</summary>
internal enum CaptureSlot { First = 1, Second = 2 }

/// <summary>The codecs the connected agent can encode (from its AgentHello); null until an agent reported.</summary>
internal static class HostEncoderSupport
{
    public static IReadOnlyList<string>? Current { get; set; }
}

/// <summary>The <c>cursor_update</c> event the viewer draws its local cursor from.</summary>
internal static class CursorShapeRules
{
    public static Dictionary<string, object?> BuildCursorUpdate(CursorUpdateBody cursor)
    {
        var update = new Dictionary<string, object?>
        {
            ["cursorId"] = cursor.CursorId, ["x"] = cursor.X, ["y"] = cursor.Y, ["visible"] = cursor.Visible,
            ["hotspotX"] = cursor.HotspotX, ["hotspotY"] = cursor.HotspotY, ["width"] = cursor.Width, ["height"] = cursor.Height,
        };
        // The shape travels only when it changed; the viewer keeps shapes by id.
        if (!string.IsNullOrEmpty(cursor.ShapePngBase64)) update["shapePngBase64"] = cursor.ShapePngBase64;
        return update;
    }
}

/// <summary>
/// Signaling, the data channels (input, unordered pointer moves, files), input forwarding, display
/// and codec switches, and the secure-desktop worker of one session.
/// </summary>
public partial class WebRtcSessionCoordinator
{
    private static readonly TimeSpan DisplaySwitchTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan WedgeRecoveryCooldown = TimeSpan.FromSeconds(30);
    private readonly SemaphoreSlim _signalSendLock = new(1, 1);

    // ---- Signaling -------------------------------------------------------------------------

    /// <summary>Sends one signaling message: an (type, sdp) pair or any JSON-serialisable object.</summary>
    private void SendSignal(object message)
    {
        object payload = message is ValueTuple<string, string> described
            ? new Dictionary<string, object?> { ["type"] = described.Item1, ["sdp"] = described.Item2 }
            : message;
        var ws = _signalWs;
        if (ws is null || ws.State != WebSocketState.Open) return;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        _ = Send();
        async Task Send()
        {
            await _signalSendLock.WaitAsync().ConfigureAwait(false);
            try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { _logger?.LogDebug(ex, "Signaling send failed"); }
            finally { _signalSendLock.Release(); }
        }
    }

    /// <summary>
    /// One relay message: the viewer's presence (offer when it is there, end when it left), its
    /// answer and ICE candidates, and its bye.
    /// </summary>
    private async Task HandleSignalAsync(string text)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(text); }
        catch (JsonException) { return; }
        using (doc)
        {
            var root = doc.RootElement;
            var pc = _pc;
            if (pc is null || !root.TryGetProperty("type", out var typeEl)) return;
            switch (typeEl.GetString())
            {
                case "system":
                    var ev = root.TryGetProperty("event", out var evEl) ? evEl.GetString() : null;
                    _logger?.LogInformation("Signaling system event {Event}", ev);
                    if (ev is "ready" or "peer_joined") await SendOfferIfNeededAsync().ConfigureAwait(false);
                    else if (ev == "peer_left") await EndAsync().ConfigureAwait(false);
                    else if (ev is "replaced" or "error") await FailSessionAsync("signaling " + ev).ConfigureAwait(false);
                    break;
                case "answer":
                    if (!root.TryGetProperty("sdp", out var sdpEl) || sdpEl.GetString() is not { Length: > 0 } sdp) break;
                    if (pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp }) != SetDescriptionResultEnum.OK)
                    {
                        await FailSessionAsync("answer rejected").ConfigureAwait(false);
                        break;
                    }
                    List<RTCIceCandidateInit> queued;
                    lock (_sync)
                    {
                        queued = [.. _pendingRemoteCandidates];
                        _pendingRemoteCandidates.Clear();
                    }
                    foreach (var candidate in queued) pc.addIceCandidate(candidate);
                    _logger?.LogInformation("Answer applied for session {SessionId} ({Count} queued candidate(s))", _sessionId, queued.Count);
                    OnAnswerApplied();
                    break;
                case "ice":
                    if (!root.TryGetProperty("candidate", out var cEl) || cEl.GetString() is not { Length: > 0 } cand) break;
                    var init = new RTCIceCandidateInit
                    {
                        candidate = cand,
                        sdpMid = root.TryGetProperty("sdpMid", out var mEl) ? mEl.GetString() : null,
                        sdpMLineIndex = root.TryGetProperty("sdpMLineIndex", out var iEl) && iEl.ValueKind == JsonValueKind.Number ? (ushort)iEl.GetInt32() : (ushort)0,
                    };
                    bool later;
                    lock (_sync)
                    {
                        later = pc.remoteDescription is null;
                        if (later) _pendingRemoteCandidates.Add(init);
                    }
                    if (!later) pc.addIceCandidate(init);
                    break;
                case "bye":
                    _logger?.LogInformation("Viewer said bye ({Reason})", root.TryGetProperty("reason", out var rEl) ? rEl.GetString() : null);
                    await EndAsync().ConfigureAwait(false);
                    break;
            }
        }
    }

    /// <summary>Asks the viewer for NACK, PLI and FIR feedback on every video payload type of the offer.</summary>
    private static string? AugmentVideoRtcpFeedback(string? sdp)
    {
        if (string.IsNullOrEmpty(sdp)) return sdp;
        var lines = sdp.Replace("\r\n", "\n").Split('\n').ToList();
        for (int i = 0; i < lines.Count; i++)
        {
            if (!lines[i].StartsWith("a=rtpmap:", StringComparison.Ordinal)) continue;
            var pt = lines[i]["a=rtpmap:".Length..].Split(' ')[0];
            var codec = lines[i].Contains("H264", StringComparison.OrdinalIgnoreCase) || lines[i].Contains("VP8", StringComparison.OrdinalIgnoreCase);
            if (!codec) continue;
            foreach (var fb in new[] { "nack", "nack pli", "ccm fir" })
            {
                var line = $"a=rtcp-fb:{pt} {fb}";
                if (!lines.Contains(line)) lines.Insert(++i, line);
            }
        }
        return string.Join("\r\n", lines);
    }

    // ---- Data channels ---------------------------------------------------------------------

    /// <summary>The ordered control channel: viewer system events and input.</summary>
    private void WireInputChannel(RTCDataChannel dc)
    {
        _inputChannel = dc;
        dc.onmessage += (_, protocol, data) => OnInputMessage(protocol, data, movesOnly: false);
        dc.onopen += () =>
        {
            _logger?.LogInformation("scry-input data channel open");
            RequestClientInfoIfPossible();
            SendDisplayInventoryIfPossible();
            EnableFileTransferIfReady();
        };
    }

    /// <summary>The unordered lane for pointer moves, where a late move is better dropped than waited for.</summary>
    private void OnMoveChannelMessage(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data) =>
        OnInputMessage(protocol, data, movesOnly: true);

    private void OnInputMessage(DataChannelPayloadProtocols protocol, byte[] data, bool movesOnly)
    {
        if (protocol != DataChannelPayloadProtocols.WebRTC_String) return;
        try
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeEl) || typeEl.GetString() is not { } type) return;
            if (type == "system")
            {
                if (!movesOnly) HandleSystemDataChannelMessage(root.Clone());
                return;
            }
            if (!InputEventWire.IsInputEventType(type) || (movesOnly && type != "mouse-move")) return;
            Interlocked.Increment(ref _inputMessagesReceived);
            _inputTypeCounts.AddOrUpdate(type, 1, (_, n) => n + 1);
            var routed = RouteInputSlot(InputEventWire.FromJson(type, root.Clone()) with { Slot = InputEventWire.ReadSlot(root) });
            if (routed is not null) _inputQueue.Writer.TryWrite(routed);
        }
        catch (JsonException) { /* a malformed message is dropped */ }
    }

    /// <summary>The file channel: chunk frames go to the transfer service; control travels on the input channel.</summary>
    private void WireFileChannel(RTCDataChannel dc)
    {
        _fileChannel = dc;
        dc.onmessage += (_, protocol, data) =>
        {
            if (protocol != DataChannelPayloadProtocols.WebRTC_Binary) return;
            try { _fileTransfer.HandleChunkFrame(data); }
            catch (Exception ex) { _logger?.LogDebug(ex, "File chunk dropped"); }
        };
        dc.onopen += EnableFileTransferIfReady;
    }

    private void AttachFileTransferWiring()
    {
        _fileTransfer.Attach(new FileTransferService.Wiring
        {
            SendControl = (eventName, extra) =>
            {
                if (!IsInputChannelOpen()) return false;
                SendSystemEvent(eventName, extra);
                return true;
            },
            SendChunk = frame =>
            {
                var dc = _fileChannel;
                if (dc is null || dc.readyState != RTCDataChannelState.open) return false;
                try { dc.send(frame); return true; }
                catch (Exception) { return false; }
            },
            BufferedAmount = () => _fileChannel?.bufferedAmount ?? 0,
            IsRelayed = () => FileTransferPathIsRelayed,
        });
        _fileTransfer.IncomingOfferHandler = HandleIncomingFileOffer;
        _fileTransfer.RunFileIo = RunReceivedFileIoImpersonated;
        _fileTransfer.TransfersChanged += PublishHostFileReceiveSnapshot;
    }

    /// <summary>Files flow once the viewer said it can take them and both channels are open.</summary>
    private void EnableFileTransferIfReady()
    {
        if (_clientSupportsFileTransfer && _fileChannel is { IsOpened: true } && IsInputChannelOpen())
            _fileTransfer.MarkEnabled();
    }

    /// <summary>Notes whether the nominated ICE pair goes through a TURN relay; file pacing follows it.</summary>
    private void RefreshTransportRelayState()
    {
        if (_pc?.GetRtpChannel()?.NominatedEntry is not { } entry) return;
        bool relayed = entry.LocalCandidate?.type == RTCIceCandidateType.relay || entry.RemoteCandidate?.type == RTCIceCandidateType.relay;
        bool changed = !_transportRelayStateKnown || relayed != _activeTransportIsRelayed;
        (_activeTransportIsRelayed, _transportRelayStateKnown) = (relayed, true);
        if (changed) _fileTransfer.TransportPathChanged();
    }

    // ---- Input -----------------------------------------------------------------------------

    /// <summary>
    /// Sends one input event to whichever agent shows the desktop now (the secure-desktop worker
    /// while the lock screen or a UAC prompt is up), remembering held modifiers for the teardown.
    /// </summary>
    private async Task ForwardInputEventAsync(InputEventBody evt)
    {
        var target = _secureDesktopActive && _secureAgentTransport is { IsConnected: true } secure ? secure : _agentTransport;
        _lastInputTarget = target;
        if (evt.KeyCode is int vk && IsModifierVk(vk))
        {
            lock (_modifierSync)
            {
                if (evt.EventType == "key-down") _heldModifierVks.Add(vk);
                else if (evt.EventType == "key-up") _heldModifierVks.Remove(vk);
            }
        }
        try
        {
            await target.SendInputEventAsync(evt).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (Interlocked.Increment(ref _inputForwardFailures) <= 3)
                _logger?.LogWarning(ex, "Forwarding {Type} to the agent failed", evt.EventType);
        }
    }

    /// <summary>Lifts every modifier the viewer still holds, so none stays pressed on the host after the session.</summary>
    private async Task ReleaseHeldModifiersOnTeardownAsync()
    {
        int[] held;
        lock (_modifierSync) held = [.. _heldModifierVks];
        var target = _lastInputTarget ?? _agentTransport;
        foreach (var vk in held)
        {
            try { await target.SendInputEventAsync(new InputEventBody("key-up", null, null, null, null, null, vk)).ConfigureAwait(false); }
            catch (Exception ex) { _logger?.LogDebug(ex, "Releasing modifier {Vk} failed", vk); }
        }
    }

    private void AttachInputWedgeHandler() => SipSorceryLogBridge.Detector.SctpInputWedgeDetected += OnSctpInputWedge;

    private void DetachInputWedgeHandler() => SipSorceryLogBridge.Detector.SctpInputWedgeDetected -= OnSctpInputWedge;

    /// <summary>The input channel stopped advancing: keys held across the wedge are released and the agent's input reset.</summary>
    private void OnSctpInputWedge(long expectedTsn, int seconds)
    {
        var now = DateTimeOffset.UtcNow;
        lock (s_wedgeSync)
        {
            if (!Scry.Shared.Net.SctpInputWedgeDetector.ShouldRecoverFromWedge(_state == State.Connected, false, now, s_lastWedgeRecoveryAt, WedgeRecoveryCooldown))
                return;
            s_lastWedgeRecoveryAt = now;
        }
        _logger?.LogWarning("Input channel wedged (TSN {Tsn} pinned {Seconds}s): resetting held input", expectedTsn, seconds);
        _ = Task.Run(async () =>
        {
            await ReleaseHeldModifiersOnTeardownAsync().ConfigureAwait(false);
            lock (_modifierSync) _heldModifierVks.Clear();
            await SafeAgentSend(() => _agentTransport.SendInputEventAsync(
                new InputEventBody("reset-input-state", null, null, null, null, null, null))).ConfigureAwait(false);
        });
    }

    private static int? TryGetInt(JsonElement element, string name) => InputEventWire.TryGetInt(element, name);

    // ---- Display and codec switches ----------------------------------------------------------

    /// <summary>Moves the stream to another monitor; the agent answers with its inventory.</summary>
    private async Task SwitchDisplayAsync(int displayId)
    {
        await _displaySwitchLock.WaitAsync().ConfigureAwait(false);
        try
        {
            DisplayInventoryBody? answer = null;
            var reply = _displaySwitchReply.Begin();
            try
            {
                var requestId = await _agentTransport.SendSwitchDisplayAsync(new SwitchDisplayBody(displayId)).ConfigureAwait(false);
                if (_displaySwitchReply.Bind(requestId, out var early) && early is not null) OnAgentDisplayInventory(early, null);
                answer = await reply.WaitAsync(DisplaySwitchTimeout).ConfigureAwait(false);
            }
            catch (TimeoutException) { _logger?.LogWarning("Display switch: no answer from the agent"); }
            catch (Exception ex) { _logger?.LogWarning(ex, "Display switch: sending to the agent failed"); }
            finally
            {
                if (_displaySwitchReply.End(out var leftover) && leftover is not null) OnAgentDisplayInventory(leftover, null);
            }
            if (answer is null || answer.ActiveDisplayId != displayId)
            {
                SendDisplaySwitchFailed("That display could not be shown.");
                return;
            }
            _lastDisplayInventory = answer;
            Interlocked.Increment(ref _inventorySequence);
            if (_lastAgentStartCapture is { } start) _lastAgentStartCapture = start with { DisplayId = displayId };
            if (PreferredDisplay.DeviceNameFromDisplayId(displayId) is { } device)
            {
                _preferredDisplayDeviceName = device;
                PreferredDisplayChangedByViewer?.Invoke(device);
            }
            SendDisplayInventoryIfPossible();
            RefreshHostInfoIfChanged();
        }
        finally
        {
            _displaySwitchLock.Release();
        }
    }

    /// <summary>The second window asks for another monitor: it is opened there.</summary>
    private void SwitchSecondDisplayAsync(int displayId) => _ = OpenSecondDisplayAsync(displayId);

    private void HandleRequestKeyframeMessage(string? reason)
    {
        if (ForceKeyframeThrottled(reason ?? "viewer request"))
            _logger?.LogDebug("Keyframe requested by the viewer ({Reason})", reason);
    }

    /// <summary>The viewer asks for another codec (it can't decode this one): renegotiate when allowed.</summary>
    private void HandleSwitchCodecMessage(JsonElement payload)
    {
        RecoveryWire.TryReadCodec(payload, out var requested);
        var canEncode = VideoEncoderSupport.Offerable(HostEncoderSupport.Current).Contains(requested);
        var now = DateTimeOffset.UtcNow;
        var decision = RecoveryWire.DecideCodecSwitch(requested, WireCodec(_activeCodec), canEncode, now, _lastCodecSwitchAt);
        _logger?.LogInformation("switch_codec to {Codec}: {Decision}", requested, decision);
        if (decision != RecoveryWire.CodecSwitchDecision.Renegotiate) return;
        _lastCodecSwitchAt = now;
        _ = RenegotiateVideoPreferringAsync(requested == RecoveryWire.Vp8 ? VideoCodecsEnum.VP8 : VideoCodecsEnum.H264);
    }

    private static string WireCodec(VideoCodecsEnum codec) => codec == VideoCodecsEnum.VP8 ? RecoveryWire.Vp8 : RecoveryWire.H264;

    // ---- Lock screen and secure desktop ------------------------------------------------------

    private void AttachWindowsLockHandlers()
    {
        if (_secureAgentManager is not { } manager) return;
        manager.SessionLocked -= OnWindowsSessionLocked;
        manager.SessionUnlocked -= OnWindowsSessionUnlocked;
        manager.SessionLocked += OnWindowsSessionLocked;
        manager.SessionUnlocked += OnWindowsSessionUnlocked;
    }

    private void DetachWindowsLockHandlers()
    {
        if (_secureAgentManager is not { } manager) return;
        manager.SessionLocked -= OnWindowsSessionLocked;
        manager.SessionUnlocked -= OnWindowsSessionUnlocked;
    }

    private void OnWindowsSessionLocked(int sessionId)
    {
        if (sessionId == _agentTransport.SessionId)
            OnAgentSecureDesktopState(new SecureDesktopStateBody(SecureDesktopWire.AgentWinlogon, true, "Winlogon"));
    }

    private void OnWindowsSessionUnlocked(int sessionId)
    {
        if (sessionId == _agentTransport.SessionId)
            OnAgentSecureDesktopState(new SecureDesktopStateBody(SecureDesktopWire.AgentDefault, false, "Default"));
    }

    /// <summary>
    /// The lock screen or a UAC prompt came up (or went): the viewer is told, and the SYSTEM worker
    /// that can capture and drive the secure desktop is started (or stopped).
    /// </summary>
    private void OnAgentSecureDesktopState(SecureDesktopStateBody body)
    {
        bool was = _secureDesktopActive;
        _secureDesktopActive = body.Active;
        _secureDesktopKind = body.Kind;
        bool locked = _secureAgentManager?.IsSessionLocked(_agentTransport.SessionId) ?? false;
        SendSystemEvent(SecureDesktopWire.MessageType, new Dictionary<string, object?>
        {
            ["kind"] = SecureDesktopWire.WireKind(body.Kind, body.Active, locked),
            ["active"] = body.Active,
        });
        if (body.Active && !was) _ = StartSecureDesktopWorkerAsync();
        else if (!body.Active && was) _ = StopSecureDesktopWorkerAsync(true);
        RefreshHostInfoIfChanged();
    }

    private async Task StartSecureDesktopWorkerAsync()
    {
        if (_secureAgentManager is not { } manager || _ended) return;
        await _secureStateLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var worker = await manager.EnsureSecureAgentForSessionAsync(_agentTransport.SessionId).ConfigureAwait(false);
            if (worker is null)
            {
                _secureCaptureBackend = "unavailable";
                _logger?.LogWarning("Secure desktop: no worker; the viewer sees the last frame until unlock");
                return;
            }
            if (!ReferenceEquals(worker, _secureAgentTransport))
            {
                worker.OnVideoFrame += OnSecureVideoFrame;
                _secureAgentTransport = worker;
            }
            _secureCaptureBackend = "secure-worker";
            await SendStartCaptureToAgentAsync("secure desktop").ConfigureAwait(false);
        }
        finally
        {
            _secureStateLock.Release();
        }
    }

    /// <summary>The worker's frames go out on the main video track while the secure desktop is up.</summary>
    private void OnSecureVideoFrame(VideoFrameBody header, ReadOnlyMemory<byte> payload)
    {
        var pc = _pc;
        if (pc is null || _ended || !_secureDesktopActive || payload.IsEmpty) return;
        pc.SendVideo(header.Duration90k, payload.ToArray());
        Interlocked.Increment(ref _secureFramesEncoded);
    }

    private StartCaptureBody BuildSecureStartCaptureBody()
    {
        lock (_congestionLock)
            return new StartCaptureBody(WireCodecName(_activeCodec), _requestedFps, _currentMaxDim, _currentBitrate, null);
    }

    /// <summary>Stops the worker; with <paramref name="resumeHelper"/> the user's agent picks the stream up again.</summary>
    private async Task StopSecureDesktopWorkerAsync(bool resumeHelper)
    {
        await _secureStateLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var worker = _secureAgentTransport;
            _secureAgentTransport = null;
            _secureCaptureBackend = "none";
            if (worker is not null)
            {
                worker.OnVideoFrame -= OnSecureVideoFrame;
                if (_secureAgentManager is { } manager)
                {
                    try { await manager.StopSecureAgentForSessionAsync(worker.SessionId).ConfigureAwait(false); }
                    catch (Exception ex) { _logger?.LogDebug(ex, "Stopping the secure worker failed"); }
                }
            }
            if (resumeHelper && !_ended) ForwardForceKeyFrameToAgent("secure desktop ended");
        }
        finally
        {
            _secureStateLock.Release();
        }
    }
}
