using SIPSorceryMedia.Abstractions;
using System.Collections.Concurrent;
using System.Text.Json;
using Scry.Host.VirtualDisplay;
using Scry.Shared;
using Scry.Shared.Displays;
using Scry.Shared.Ipc;
using SIPSorcery.Net;
using Microsoft.Extensions.Logging;

namespace Scry.Host.Relay;

/// <summary>
/// Drives the host side of one WebRTC session: signaling, tracks, data channels and the
/// peer connection, plus the agent process that captures the desktop.
/// </summary>
public partial class WebRtcSessionCoordinator {
    // End the current session: stop capture and audio on the agent, detach the agent's
    // events, close the signaling link, data channels and peer connection, and reset all
    // per-session state. Idempotent: once _ended is set, a later call returns immediately.
    async Task EndSessionAsync(bool restoreDisplayNow = false) {
        if (_ended)
            return;
        // The flag is set before the first await, so a second call that arrives while this
        // teardown is still running returns at once instead of repeating it.
        _ended = true;
        StopVideoStats();
        CancelIceDisconnectGrace();
        await EndSecondDisplayForSessionAsync().ConfigureAwait(false);
        // Release the private virtual-display target.
        await ReleaseVirtualDisplayForSessionEndAsync(restoreDisplayNow).ConfigureAwait(false);
        try {
            // Each agent request is wrapped on its own so that a failed send only gets logged, and
            // the rest of the teardown, including the local cleanup, still runs.
            await _agentTransport.SendStopCaptureAsync(
                new StopCaptureBody(Reason: "session_ended")).ConfigureAwait(false);
        } catch (Exception ex) {
            _logger?.LogDebug(ex, "SendStopCaptureAsync threw on EndAsync (non-fatal)");
        }
        // One-shot rescue of any forced mode — see SendReleaseHostDisplayModeAsync.
        try {
            await _agentTransport.SendReleaseHostDisplayModeAsync(
                new ReleaseHostDisplayModeBody(RestoreNow: restoreDisplayNow))
                .ConfigureAwait(false);
        } catch (Exception ex) {
            _logger?.LogDebug(ex, "SendReleaseHostDisplayModeAsync threw on EndAsync (non-fatal)");
        }
        await _audio.EndAsync().ConfigureAwait(false);
        // Audio belongs to the session. Ask the agent to stop capturing, then always
        // drop the local encoder/track for this session, whether or not the agent heard us.
        try {
            await _agentTransport.SendAudioStopAsync(
                new AudioStopBody(Reason: "session_ended")).ConfigureAwait(false);
        } catch (Exception ex) {
            _logger?.LogDebug(ex, "SendAudioStopAsync threw on EndAsync (non-fatal)");
        }
        lock (_audioSync) {
            try { _audioEncoder?.Dispose(); }
            catch (Exception ex) { _logger?.LogDebug(ex, "AudioEncoder dispose threw"); }
            _audioEncoder = null;
            // Forget the negotiated format so the next session negotiates afresh.
            _audioTrack = null;
            _negotiatedAudioFormat = null;
        }
        Interlocked.Exchange(ref _audioFramesEncoded, 0);
        Interlocked.Exchange(ref _audioBytesEncoded, 0);
        // Unsubscribe agent events so a late callback doesn't mutate coordinator state
        // after we've torn the peer down.
        _agentTransport.OnVideoFrame -= OnAgentVideoFrame;
        _agentTransport.OnCaptureStats -= OnAgentCaptureStats;
        _agentTransport.OnDisplayInventory -= OnAgentDisplayInventory;
        _agentTransport.OnMoveActiveWindowResult -= OnAgentMoveActiveWindowResult;
        _agentTransport.OnHostDisplayModeState -= OnAgentHostDisplayModeState;
        _agentTransport.OnCursorUpdate -= OnAgentCursorUpdate;
        _agentTransport.OnClipboardUpdate -= OnAgentClipboardUpdate;
        _agentTransport.OnFileSaveResponse -= OnAgentFileSaveResponse;
        _agentTransport.OnAgentError -= OnAgentReportedError;
        _agentTransport.OnSecureDesktopState -= OnAgentSecureDesktopState;
        _agentTransport.OnAudioFrame -= OnAgentAudioFrame;
        _agentTransport.OnAudioStarted -= OnAgentAudioStarted;
        _agentTransport.OnAudioStopped -= OnAgentAudioStopped;
        _agentTransport.OnAudioCaptureFailed -= OnAgentAudioCaptureFailed;
        _agentTransport.OnDisconnected -= OnAgentDisconnected;
        // Virtual display lifecycle events.
        _agentTransport.OnCaptureSlotState -= OnAgentCaptureSlotState;
        _agentTransport.OnVirtualDisplayModeState -= OnAgentVirtualDisplayModeState;
        _agentTransport.OnDisplayArrangeResult -= OnAgentDisplayArrangeResult;
        DetachWindowsLockHandlers();
        DetachInputWedgeHandler();
        // Modifier keys still held are released while the tracked set is intact. The set is
        // cleared only after that call.
        await ReleaseHeldModifiersOnTeardownAsync().ConfigureAwait(false);
        _secureInputHold = false;
        lock (_modifierSync) {
            _heldModifierVks.Clear();
        }
        _lastInputTarget = null;
        await StopSecureDesktopWorkerAsync(false).ConfigureAwait(false);
        _lastAgentStartCapture = null;
        Interlocked.Exchange(ref _secureFramesEncoded, 0);
        // Cancelling first and then aborting the socket ends the signaling loop without waiting
        // for a close handshake. Errors here are ignored so the rest of the teardown still runs.
        try { _signalCts?.Cancel(); } catch { }
        try { _signalWs?.Abort(); } catch { }
        _signalWs = null;
        _signalCts = null;
        _signalLoop = null;
        try { _inputChannel?.close(); } catch { }
        _inputChannel = null;
        try { _fileChannel?.close(); } catch { }
        _fileChannel = null;
        // The per-session file transfer ends with the session.
        _fileTransfer.SessionEnded();
        // The handler is detached so file transfer changes are no longer published once the
        // session is over.
        _fileTransfer.TransfersChanged -= PublishHostFileReceiveSnapshot;
        DisposeFileIoUserToken();
        _clientSupportsFileTransfer = false;
        _activeTransportIsRelayed = false;
        // The new connection re-reports its path; until then there's no state.
        _transportRelayStateKnown = false;
        try { _pc?.close(); } catch { }
        _pc = null;
        _videoTrack = null;
        // Each new session starts with a fresh negotiation.
        _pendingNegotiation = true;
        _lastDataChannelForcedKeyframeTickMs = 0;
        Interlocked.Exchange(ref _inputMessagesReceived, 0);
        Interlocked.Exchange(ref _inputForwardFailures, 0);
        _inputTypeCounts.Clear();
        _lastCaptureStats = null;
        _lastDisplayInventory = null;
        _clientSupportsLocalCursor = false;
        _showCursorRequested = false;
        _framesEncoded = 0;
        _lastReportedBitrateBps = 0;
        // This flag goes back to true, not false, unlike the other cursor flags.
        _appliedPointerInVideo = true;
        lock (_sync) {
            // Remote ICE candidates that were queued are dropped so they can't be applied to the
            // next peer connection.
            _pendingRemoteCandidates.Clear();
        }
        _sessionId = null;
        // Zero identity between sessions so nothing shows the previous client's values.
        ResetViewerIdentity();
        _lastSentHostFeatures = null;
        // The identity event fires only when a client email was actually set, so subscribers don't
        // get a redundant null.
        if (_connectedClientEmail is not null) {
            _connectedClientEmail = null;
            ClientIdentityChanged?.Invoke(null);
        }
        // An Error state is kept as it is, so the failure stays visible rather than being hidden
        // behind Ended.
        if (_state != State.Error)
            SetState(State.Ended);
    }
}
