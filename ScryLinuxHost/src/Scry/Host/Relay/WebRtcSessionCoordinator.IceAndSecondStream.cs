using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using Scry.Shared.Displays;
using Scry.Shared.Ipc;
using Scry.Shared.Session;

namespace Scry.Host.Relay;

/// <summary>
/// Brokers a remote-control session:
///   viewer  ←RTP/WebRTC→  Scry.Host.Service  ←named pipe→  agent in user session
///   viewer  ────DataChannel────→  input  ──→  pipe → agent
/// </summary>
public partial class WebRtcSessionCoordinator
{
private void HandleClientCapabilities(System.Text.Json.JsonElement payload)
{
    if (!payload.TryGetProperty("features", out var features) ||
        features.ValueKind != System.Text.Json.JsonValueKind.Array)
    {
        return;
    }

    var wantsCursor = false;
    var wantsFiles = false;
    foreach (var element in features.EnumerateArray())
    {
        if (element.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            continue;
        }
        var feature = element.GetString();
        if (string.Equals(feature, "local_cursor", System.StringComparison.Ordinal))
        {
            wantsCursor = true;
        }
        else if (string.Equals(feature, "file_transfer", System.StringComparison.Ordinal))
        {
            wantsFiles = true;
        }
    }

    // Only a change from unsupported to supported acts, so a capabilities message that repeats a
    // feature does not reapply the pointer mode.
    if (wantsCursor && !_clientSupportsLocalCursor)
    {
        _clientSupportsLocalCursor = true;
        _logger?.LogInformation("Client supports local_cursor");
        ApplyPointerMode("client_capabilities", true);
    }

    if (wantsFiles && !_clientSupportsFileTransfer)
    {
        _clientSupportsFileTransfer = true;
        _logger?.LogInformation("Client supports file_transfer; enabling file lane");
        EnableFileTransferIfReady();
    }
}

private void OnAgentCursorUpdate(CursorUpdateBody cursor)
{
    // Cursor updates are additive: sending one while the feature is off would
    // send a frame an old viewer does not know how to interpret. The relevant
    // state is the negotiated feature plus the pointer presence.
    if (!StreamSettingsWire.SendCursorUpdates(_clientSupportsLocalCursor, PointerInVideo))
    {
        return;
    }

    SendSystemEvent(
        "cursor_update",
        CursorShapeRules.BuildCursorUpdate(cursor));
}

private void SendSystemEvent(string eventName, IDictionary<string, object?>? extra = null)
{
    var channel = _inputChannel;
    // Either open indicator is accepted; with a null or unopened channel the event is dropped
    // without error.
    if (channel == null || (!channel.IsOpened && channel.readyState != RTCDataChannelState.open))
    {
        return;
    }

    try
    {
        // Keys from extra overwrite "type" and "event" if they use the same names.
        var payload = new Dictionary<string, object?>(StringComparer.Ordinal) { ["type"] = "system", ["event"] = eventName };
        if (extra != null)
        {
            foreach (var pair in extra)
            {
                payload[pair.Key] = pair.Value;
            }
        }

        channel.send(JsonSerializer.Serialize(payload));
    }
    catch
    {
        // best-effort
    }
}

private async Task<List<RTCIceServer>> FetchIceServersOrFallbackAsync(string token)
{
    var authRetried = false;
    try
    {
        var fetched = ToRtcIceServers(await _relay.FetchIceServersAsync(RelayCredentialFor(token)));
        if (fetched.Count > 0) return fetched;
    }
    catch (RelayClient.RelayError ex) when (ex.Status == 401)
    {
        authRetried = true;
    }
    catch (RelayClient.RelayError ex)
    {
        _logger?.LogWarning(
            "Relay ICE fetch failed (status={Status}); host has NO TURN relay this session (public STUN only). status=402 means this host was NOT recognized as Scry Pro (entitlement).",
            ex.Status);
    }
    catch (Exception ex)
    {
        _logger?.LogWarning(ex, "Relay ICE fetch failed; falling back to public STUN only (no TURN relay this session).");
    }

    // A 401 gets exactly one retry with a freshly provided token; any other failure goes straight
    // to the STUN-only fallback.
    if (authRetried)
    {
        var fresh = await _tokenProvider();
        if (!string.IsNullOrWhiteSpace(fresh))
        {
            try
            {
                var fetched = ToRtcIceServers(await _relay.FetchIceServersAsync(RelayCredentialFor(fresh)));
                if (fetched.Count > 0) return fetched;
            }
            catch
            {
                // fall through to STUN-only
            }
        }
    }

    // Reached on an empty list, an error or a failed retry, so a session always has at least one
    // ICE server.
    return new List<RTCIceServer>
    {
        new RTCIceServer { urls = "stun:stun.l.google.com:19302" },
    };
}

private void ScheduleIceDisconnectGrace()
{
    // Any pending restart or end from an earlier disconnect is cancelled first, so only one pair
    // of timers is ever live.
    CancelIceDisconnectGrace();

    // Two independent timers: a restart attempt after IceRestartTrigger and a full EndAsync after
    // IceDisconnectGrace. Both are cancelled by CancelIceDisconnectGrace on recovery.
    _iceRestartCts = new CancellationTokenSource();
    var restartToken = _iceRestartCts.Token;
    _ = Task.Run(async () =>
    {
        try
        {
            await Task.Delay(IceRestartTrigger, restartToken);
            if (!restartToken.IsCancellationRequested)
            {
                await AttemptIceRestartAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // recovered or fully ended before the trigger fired
        }
    }, restartToken);

    _iceDisconnectCts = new CancellationTokenSource();
    var token = _iceDisconnectCts.Token;
    _ = Task.Run(async () =>
    {
        try
        {
            await Task.Delay(IceDisconnectGrace, token);
            if (!token.IsCancellationRequested)
            {
                await EndAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // recovered or ended for another reason
        }
    }, token);
}

private void CancelIceDisconnectGrace()
{
    try { _iceRestartCts?.Cancel(); } catch { /* ignore */ }
    _iceRestartCts = null;
    try { _iceDisconnectCts?.Cancel(); } catch { /* ignore */ }
    _iceDisconnectCts = null;
}

private async Task AttemptIceRestartAsync()
{
    var pc = _pc;
    if (pc == null || _ended) return;
    var state = pc.iceConnectionState;
    // The state may have recovered while the timer ran; a restart is only attempted from failed or
    // disconnected.
    if (state != RTCIceConnectionState.failed && state != RTCIceConnectionState.disconnected)
    {
        return;
    }

    _logger?.LogInformation("Attempting ICE restart after disconnect");
    try
    {
        pc.restartIce();
        // Cleared so SendOfferIfNeededAsync sends the ICE-restart offer instead of treating the
        // offer as done.
        _offerSent = false;
        await SendOfferIfNeededAsync();
    }
    catch (Exception ex)
    {
        _logger?.LogWarning(ex, "ICE restart failed");
    }
}

private void StartVideoStatsIfNeeded()
{
    // A loop still running is reused; StopVideoStats below only clears a finished or cancelled
    // one.
    var loop = _statsLoop;
    if (loop != null && !loop.IsCompleted)
    {
        return;
    }

    StopVideoStats();
    _statsCts = new CancellationTokenSource();
    var token = _statsCts.Token;
    _statsLoop = Task.Run(async () =>
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(VideoStatsInterval, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            LogOutboundVideoStats();
        }
    }, token);
}

private void StopVideoStats()
{
    try { _statsCts?.Cancel(); } catch { /* ignore */ }
    _statsCts = null;
    _statsLoop = null;
}

private void LogOutboundVideoStats()
{
    if (_logger == null) return;
    var pc = _pc;
    if (pc == null) return;
    var framesSent = Interlocked.Read(ref _framesEncoded);
    var bitrateBps = _lastReportedBitrateBps;
    var ice = pc.iceConnectionState;
    var conn = pc.connectionState;
    var capture = _lastCaptureStats;
    // Without capture stats, 30 fps and display -1 are logged as placeholders.
    var fps = capture?.FpsActual ?? 30;
    var display = capture?.DisplayId ?? -1;
    _logger.LogInformation(
        "Outbound video codec={Codec} fps={Fps} bitrateBps={Bitrate} framesEncoded={FramesEncoded} iceState={IceState} connState={ConnState} captureDisplay={Display} captureBackend={Backend}",
        _activeCodec,
        fps,
        bitrateBps,
        framesSent,
        ice,
        conn,
        display,
        capture?.Backend ?? "unknown");

    // Second-display pipeline line next to the main one, on the same timeline.
    // A session without one emits nothing.
    if (SecondDisplayId is { } secondDisplay)
    {
        var second = _lastSecondCaptureStats;
        _logger.LogInformation(
            "Second display: display={Display} mid={Mid} framesSent={Sent} framesEncoded={Encoded} dropped={Dropped} fps={Fps} {Width}x{Height} lockScreen={Locked}",
            secondDisplay,
            _secondMid ?? "none",
            Interlocked.Read(ref _secondFramesSent),
            second?.FramesEncoded ?? 0,
            second?.DroppedFrames ?? 0,
            second?.FpsActual ?? 0d,
            second?.Width ?? _secondWidth,
            second?.Height ?? _secondHeight,
            _secondPausedForLock);
    }
}

private async Task FailSessionAsync(string message)
{
    if (_ended) return;
    // Repeating the same failure message is ignored, so the error is not logged or ended twice.
    if (_state == State.Error &&
        string.Equals(_stateMessage, message, StringComparison.Ordinal))
    {
        return;
    }
    _logger?.LogError("Session {SessionId} failed: {Reason}", _sessionId, message);

    // The diagnostic handler fires at most once per coordinator, however many failures follow.
    if (!_diagnosticAutoUploadFired)
    {
        _diagnosticAutoUploadFired = true;
        try
        {
            UnexpectedSessionDeath?.Invoke(NormalizeTerminateReason(message));
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "UnexpectedSessionDeath handler threw");
        }
    }

    SetState(State.Error, message);
    await EndAsync();
    // Set again after EndAsync because ending can move the state on; the final state then stays
    // Error with this message.
    SetState(State.Error, message);
}

private static string NormalizeTerminateReason(string? raw)
{
    if (string.IsNullOrWhiteSpace(raw)) return "session_failed";
    var lowered = raw.ToLowerInvariant();
    // Checked in order, so the first match wins: "ICE offer failed" becomes ice_failed.
    if (lowered.Contains("ice")) return "ice_failed";
    if (lowered.Contains("offer")) return "offer_failed";
    if (lowered.Contains("signal")) return "signal_failed";
    if (lowered.Contains("auth")) return "auth_failed";
    if (lowered.Contains("agent")) return "agent_failed";
    return "session_failed";
}

/// <summary>
/// Builds the host-stats snapshot from the live connection plus the most
/// recent agent CaptureStats. Returns null when no session is running.
/// </summary>
public DiagnosticHostStats? CaptureStatsSnapshot()
{
    var pc = _pc;
    var sessionId = _sessionId;
    if (pc == null || sessionId == null)
    {
        return null;
    }
    var capture = _lastCaptureStats;
    var secureBackend = _secureCaptureBackend;
    var secureFrames = Interlocked.Read(ref _secureFramesEncoded);
    return new DiagnosticHostStats(
        SessionId: sessionId,
        Codec: _activeCodec.ToString(),
        Fps: (int)Math.Round(capture?.FpsActual ?? DefaultFps),
        MaxDim: DefaultMaxDimension,
        BitrateBps: _lastReportedBitrateBps,
        FramesEncoded: Interlocked.Read(ref _framesEncoded),
        IceState: pc.iceConnectionState.ToString(),
        ConnectionState: pc.connectionState.ToString(),
        CaptureBackend: capture?.Backend ?? "unknown",
        FramesCaptured: capture?.FramesCaptured ?? 0,
        CaptureFailures: capture?.Failures ?? 0,
        CaptureConsecutiveFailures: capture?.ConsecutiveFailures ?? 0,
        CaptureStallCount: capture?.StallCount ?? 0,
        CaptureSecondsSinceLastFrame: capture?.SecondsSinceLastFrame ?? 0,
        SecureDesktopActive: _secureDesktopActive,
        ClientRoleHint: $"secure={secureBackend}/{secureFrames}");
}
    /// <summary>
    /// The active session's ID, null between sessions.
    /// </summary>
    public string? ActiveSessionId => _sessionId;
/// <summary>
/// A display id of 0 stands for no second display, so 0 can never be opened as one.
/// </summary>
private int? SecondDisplayId =>
    _secondDisplayIdOrZero == 0 ? (int?)null : _secondDisplayIdOrZero;

/// <summary>Whether the second window's input is deliverable right now.</summary>
private bool SecondInputOpen =>
    SecondDisplayId.HasValue && _secondFramesFlow && !_secondPausedForLock && !_secureDesktopActive;

private void ResetSecondDisplayState()
{
    Interlocked.Increment(ref _secondSessionToken);
    _secondTrack = null;
    _secondCodec = null;
    _secondDisplayIdOrZero = 0;
    _secondWidth = 0;
    _secondHeight = 0;
    _secondMid = null;
    _secondFramesFlow = false;
    _secondPausedForLock = false;
    _secondOfferInFlight = false;
    _answerArrived = null;
    _lastSecondCaptureStats = null;
    Interlocked.Exchange(ref _secondFramesSent, 0);
    _lastSecondKeyframeTickMs = 0;
}

private async Task EndSecondDisplayForSessionAsync()
{
    // Captured before the reset clears these fields; afterwards every one of them reads as closed.
    var wasOpen = SecondDisplayId.HasValue || _secondTrack != null || _secondStartSent;

    // Tokens off and references dropped FIRST: an answer or a capture frame
    // racing this teardown must not supersede the fresh session state.
    ResetSecondDisplayState();
    _secondStartSent = false;
    if (!wasOpen)
    {
        return;
    }

    _logger?.LogInformation("Session ending: the second window's capture stops");
    try
    {
        // Best-effort: a pipe already down must not block the viewer's teardown.
        await _agentTransport
            .SendSecondCaptureStopAsync(new StopCaptureBody("session_ended", Slot: 2))
            .ConfigureAwait(false);
    }
    catch (Exception ex)
    {
        _logger?.LogDebug(ex, "Stopping the second capture on session end failed (non-fatal)");
    }
}

/// <summary>
/// One frame from the second window. Dropped unless the second stream is live.
/// </summary>
private void OnSecondVideoFrame(VideoFrameBody header, ReadOnlyMemory<byte> payload)
{
    if (!_secondFramesFlow || _secondPausedForLock || _ended)
    {
        return;
    }

    SendOnSecondStream(header, payload);
}

private void SendOnSecondStream(VideoFrameBody header, ReadOnlyMemory<byte> payload)
{
    var pc = _pc;
    if (pc == null || payload.IsEmpty || pc.VideoStreamList.Count < 2)
    {
        return;
    }

    var stream = pc.VideoStreamList[1];
    // Comparing with the track we added catches a teardown or track swap between the frame
    // arriving and this send.
    if (_secondTrack == null || stream.LocalTrack != _secondTrack)
    {
        // The pipeline was torn down between the frame arriving and sending;
        // silence here is just a lost frame.
        return;
    }

    try
    {
        stream.SendVideo(header.Duration90k, payload.ToArray());
        // Only the first frame after a reset is logged, since the counter returns to 0 in
        // ResetSecondDisplayState.
        if (Interlocked.Increment(ref _secondFramesSent) == 1)
        {
            _logger?.LogInformation(
                "First second-display frame forwarded (codec={Codec}, {Width}x{Height}, {Bytes} bytes, keyframe={KeyFrame}, mid={Mid})",
                header.Codec,
                header.Width,
                header.Height,
                payload.Length,
                header.IsKeyFrame,
                _secondMid);
        }
    }
    catch (Exception ex)
    {
        _logger?.LogWarning(ex, "Second stream SendVideo threw (codec={Codec})", header.Codec);
    }
}

/// <summary>
/// Feeds a secure-desktop frame to the second wire track. The main stream and
/// the second one keep independent lock-screen flags, so mirroring here needs
/// its own guard.
///
/// Only while the second window is at the lock screen AND the frame's codec still
/// fits the second stream's track.
/// </summary>
private void MirrorSecureFrameToSecondStream(VideoFrameBody header, ReadOnlyMemory<byte> payload)
{
    if (!_secondPausedForLock || !_secondFramesFlow || _ended)
    {
        return;
    }

    if (_secondCodec is not { } codec ||
        !string.Equals(header.Codec, WireCodecName(codec), StringComparison.OrdinalIgnoreCase))
    {
        return;
    }

    SendOnSecondStream(header, payload);
}

/// <summary>
/// Any codec other than VP8 is reported under DefaultStartCodec's wire name.
/// </summary>
private static string WireCodecName(VideoCodecsEnum codec) =>
    codec == VideoCodecsEnum.VP8 ? "VP8" : DefaultStartCodec;

/// <summary>
/// Watches FIRs/PLIs from the viewer for the second stream only. Index 1 is fixed by
/// the ordering: the main video comes first and the second one next.
/// </summary>
private void OnReceiveReportByIndex(
    int index, System.Net.IPEndPoint endpoint, SDPMediaTypesEnum mediaType, RTCPCompoundPacket report)
{
    // Index 0 is the main video and is handled elsewhere; only feedback on index 1 and above is
    // used here.
    if (index < 1 || mediaType != SDPMediaTypesEnum.video)
    {
        return;
    }

    var feedback = report?.Feedback;
    // RTCP payload-specific feedback has packet type 206 (RFC 4585); only its PLI and FIR subtypes
    // ask for a keyframe.
    if (feedback is null || (int)feedback.Header.PacketType != 206)
    {
        return;
    }

    var pli = feedback.Header.PayloadFeedbackMessageType == PSFBFeedbackTypesEnum.PLI;
    var fir = feedback.Header.PayloadFeedbackMessageType == PSFBFeedbackTypesEnum.FIR;
    if (!pli && !fir)
    {
        return;
    }

    ForceSecondKeyframe($"RTCP {(pli ? "PLI" : "FIR")} on the second stream");
}

private void ForceSecondKeyframe(string reason)
{
    if (!SecondDisplayId.HasValue)
    {
        return;
    }

    var now = Environment.TickCount;
    // Keyframe requests for the second stream are throttled to one per 250 ms, or one per 1000 ms
    // once the loss EWMA exceeds 8%; extra keyframes under loss would add load.
    var interval = _lossEwma > 0.08 ? 1000 : 250;
    // Zero means no keyframe sent yet. Environment.TickCount wraps, and subtracting handles the
    // wrap as long as the gap stays under about 24 days.
    if (_lastSecondKeyframeTickMs != 0 && now - _lastSecondKeyframeTickMs < interval)
    {
        return;
    }
    _lastSecondKeyframeTickMs = now;

    if (_secondPausedForLock)
    {
        // The second window is at the lock screen; ask the agent for another
        // secure-desktop frame.
        ForwardForceKeyFrameToAgent(reason + " (second window at the lock screen)");
        return;
    }

    SafeAgentSend(() => _agentTransport.SendForceKeyFrameAsync(
        new ForceKeyFrameBody(reason, Slot: 2)));
}

/// <summary>
/// Parses the <c>second_display_request</c> frame and acts on it.
/// Sync because the message loop must not be held here; the work (which starts
/// an agent capture and re-offers SDP) runs detached.
/// </summary>
private void HandleSecondDisplayRequest(JsonElement payload)
{
    var request = SecondDisplayWire.ParseRequest(payload);
    if (request is null)
    {
        _logger?.LogDebug("second_display_request ignored: not readable");
        return;
    }

    _ = HandleSecondDisplayAsync(request);
}

private async Task ApplySecondDisplayRequestAsync(SecondDisplayRequest request)
{
    var pc = _pc;
    if (pc == null)
    {
        return;
    }

    if (request.Kind == SecondDisplayRequestKind.Close)
    {
        await CloseSecondDisplayAsync(null).ConfigureAwait(false);
        return;
    }

    if (request.DisplayId is not { } displayId)
    {
        return;
    }

    await OpenSecondDisplayAsync(displayId).ConfigureAwait(false);
}

private async Task OpenSecondDisplayAsync(int displayId)
{
    var pc = _pc;
    if (pc == null)
    {
        return;
    }

    // Snapshot of the session token; ResetSecondDisplayState increments it, so a later mismatch
    // means this request belongs to a session that has since ended or been replaced.
    var token = Volatile.Read(ref _secondSessionToken);

    // A second click on the already-open window: no SDP churn, just a fresh
    // keyframe and the current state.
    if (SecondDisplayId == displayId && _secondFramesFlow)
    {
        ForceSecondKeyframe("second_display_request again");
        SendSecondDisplayState(CurrentSecondDisplayState());
        return;
    }

    // Reuses the codec of an existing second track so reopening matches what the track was
    // negotiated with.
    var codec = _secondCodec ?? _activeCodec;
    var width = await StartSecondCaptureAsync(displayId, codec).ConfigureAwait(false);

    // The capture round trip is where a disconnect or a replaced session usually
    // lands: applying now would put a dead MID into the NEXT offer.
    if (!StillThisSession(token, pc))
    {
        return;
    }

    // A null width means the capture did not start.
    if (!width.HasValue)
    {
        // The window was never open in THIS session: a Closed here would be a
        // false "The second window closed" on a client that never saw it open.
        if (SecondDisplayId.HasValue || _secondTrack != null)
        {
            await CloseSecondDisplayAsync(SecondDisplayState.Failed("capture"))
                .ConfigureAwait(false);
        }
        else
        {
            SendSecondDisplayState(SecondDisplayState.Failed("capture"));
        }
        return;
    }

    var width90k = width.Value;

    // The track must exist BEFORE the offer names it, and it is added exactly once:
    // a second addTrack would put a third m=video line in the next offer.
    var trackAdded = false;
    // A track is (re)added when none exists or stream index 1 no longer carries ours; otherwise
    // the existing track is reused and no re-offer is sent.
    if (_secondTrack == null || pc.VideoStreamList.Count < 2 ||
        pc.VideoStreamList[1].LocalTrack != _secondTrack)
    {
        if (pc.VideoStreamList.Count >= 2 && pc.VideoStreamList[1].LocalTrack is { } existing)
        {
            pc.removeTrack(existing);
        }

        var track = new MediaStreamTrack(
            SDPMediaTypesEnum.video,
            false,
            BuildVideoFormats(codec),
            MediaStreamStatusEnum.SendOnly);
        pc.addTrack(track);

        // The second stream is addressed by index 1 everywhere else, so a track that landed
        // anywhere but there cannot be used and is rolled back.
        if (pc.VideoStreamList.Count < 2 || pc.VideoStreamList[1].LocalTrack != track)
        {
            _logger?.LogError("second display: the second video track did not land on the second stream");
            try
            {
                pc.removeTrack(track);
            }
            catch
            {
                // best-effort
            }
            await StopSecondCaptureAsync("no second stream").ConfigureAwait(false);
            SendSecondDisplayState(SecondDisplayState.Failed("renegotiate"));
            return;
        }

        _secondTrack = track;
        _secondCodec = codec;
        trackAdded = true;
    }

    // Set even when the track already existed; SecondDisplayId becomes non-null here, before
    // frames are allowed to flow.
    _secondDisplayIdOrZero = displayId;
    _secondWidth = width90k.Width;
    _secondHeight = width90k.Height;

    if (trackAdded)
    {
        // No frames flow until the viewer holds the answer: re-offer, and report
        // a refused or unanswered offer as its own failure.
        var renegotiated = await ReofferForSecondDisplayAsync("second display")
            .ConfigureAwait(false);

        // The connection can be torn down during the answer wait: enabling the
        // wire and forcing a keyframe after the teardown would touch a stream
        // with no link.
        if (!StillThisSession(token, pc))
        {
            return;
        }

        if (!renegotiated || !SecondVideoOffer.ViewerReceives(pc, 1))
        {
            _logger?.LogWarning(
                "second display: the viewer did not take the second stream (answered={Answered})",
                renegotiated);
            await CloseSecondDisplayAsync(SecondDisplayState.Failed("renegotiate"),
                    reoffer: false)
                .ConfigureAwait(false);
            return;
        }
    }

    // Only NOW can frames flow: the stream has the descriptions, the viewer holds
    // the answer, and the capture has been running since the round trip above.
    _secondMid = SecondVideoOffer.VideoMid(pc.localDescription?.sdp, 1);
    // Set last, after the MID is known: OnSecondVideoFrame drops every frame until this flag is
    // true.
    _secondFramesFlow = true;
    // Zeroed so the keyframe request just below is never throttled by one from before the reopen.
    _lastSecondKeyframeTickMs = 0;
    // Ask for a keyframe on the way up so the new window gets a current picture.
    ForceSecondKeyframe("second window opened");
    SendSecondDisplayState(CurrentSecondDisplayState());
    SendDisplayInventoryIfPossible();
}

private async Task CloseSecondDisplayAsync(
    SecondDisplayState? reply,
    bool reoffer = true)
{
    var pc = _pc;
    var wasOpen = SecondDisplayId.HasValue;
    // Read before _secondDisplayIdOrZero is zeroed below; afterwards SecondDisplayId is always
    // null.
    var wasVirtual = SecondDisplayId is { } sd && sd == VirtualDisplayId;

    // Frames stop flowing and the display id is dropped BEFORE the removeTrack, so
    // a frame in flight cannot reach a stream that is about to be re-negotiated.
    _secondFramesFlow = false;
    _secondDisplayIdOrZero = 0;
    _secondPausedForLock = false;
    _secondMid = null;
    await StopSecondCaptureAsync("closed").ConfigureAwait(false);

    // A closed virtual window must not keep a display plugged in.
    if (wasVirtual)
    {
        await RemoveVirtualDisplayAsync("second window closed").ConfigureAwait(false);
    }

    var trackRemoved = false;
    if (_secondTrack != null && pc != null)
    {
        try
        {
            trackRemoved = pc.removeTrack(_secondTrack);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Removing the second track failed");
        }
    }
    _secondTrack = null;

    // The local cleanup above still runs after the session ends; only messages to the viewer and
    // the re-offer are skipped.
    if (_ended || pc == null)
    {
        return;
    }

    if (reply is not null)
    {
        SendSecondDisplayState(reply);
    }
    // Closed by either side: the viewer's inventory must stop reporting the
    // second row as open, or the next click toggles what is already shut.
    if (wasOpen)
    {
        SendDisplayInventoryIfPossible();
    }

    // Re-offer only when removeTrack reported success; callers handling a refused offer pass
    // reoffer false so a failed renegotiation does not start another one.
    if (trackRemoved && reoffer)
    {
        await ReofferForSecondDisplayAsync("second display closed").ConfigureAwait(false);
    }
}

/// <summary>
/// Sends a fresh offer for the current track set and waits for the answer.
///
/// Serialized on <see cref="_codecSwitchLock"/> so the MID layout and the
/// answer flag have exactly one writer at a time.
///
/// <c>True</c> only when the viewer actually took the offer.
/// </summary>
private async Task<bool> ReofferForSecondDisplayAsync(string reason)
{
    // Held across the whole offer and answer wait, so a concurrent codec switch or re-offer waits
    // up to AnswerTimeout.
    await _codecSwitchLock.WaitAsync().ConfigureAwait(false);
    // RunContinuationsAsynchronously keeps the awaiting offer logic from running inline on
    // whichever thread calls OnAnswerApplied.
    var answered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    try
    {
        if (_ended || _pc == null)
        {
            return false;
        }

        _answerArrived = answered;
        _secondOfferInFlight = true;
        _offerSent = false;

        _logger?.LogInformation("Re-offering for the {Reason}", reason);
        await SendOfferIfNeededAsync().ConfigureAwait(false);
        // A timeout surfaces as TimeoutException and returns false; an answer arriving afterwards
        // finds _answerArrived already cleared.
        await answered.Task.WaitAsync(SecondDisplayWire.AnswerTimeout).ConfigureAwait(false);
        return true;
    }
    catch (TimeoutException)
    {
        _logger?.LogWarning(
            "No answer to the {Reason} offer within {Seconds} s",
            reason, (int)SecondDisplayWire.AnswerTimeout.TotalSeconds);
        return false;
    }
    finally
    {
        _secondOfferInFlight = false;
        // Cleared only if it is still ours, so a newer offer's waiter is never dropped by an older
        // call's cleanup.
        if (ReferenceEquals(_answerArrived, answered))
        {
            _answerArrived = null;
        }
        _codecSwitchLock.Release();
    }
}

/// <summary>
/// While a second display offer for the same codec is in flight, the answer
/// must not restart the whole capture pipeline, which would also stop the
/// second stream's capture as it starts.
/// </summary>
private bool SuppressCaptureRestartForSecondAnswer(
    VideoCodecsEnum negotiated, VideoCodecsEnum before) =>
    _secondOfferInFlight && negotiated == before;

/// <summary>
/// TrySetResult tolerates repeated answers; with no offer in flight the field is null and this does
/// nothing.
/// </summary>
private void OnAnswerApplied() => _answerArrived?.TrySetResult(true);
}
