using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using Scry.Host.Interop;
using Scry.Shared.Displays;
using Scry.Shared.FileTransfer;
using Scry.Shared.Ipc;
using Scry.Shared.Sdp;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using System.Security.Principal;

namespace Scry.Host.Relay;

/// <summary>
/// Drives a single session: runs the WebSocket signaling channel, creates the WebRTC
/// PeerConnection, starts capture through the per-session agent, and runs the
/// offer/answer exchange with the browser.
/// </summary>
public partial class WebRtcSessionCoordinator
{
    private void OnAgentDisplayInventory(DisplayInventoryBody inv, string? correlationId)
    {
        // A correlated reply belongs to a pending monitor switch; it is consumed there and
        // never forwarded to the browser.
        if (_displaySwitchReply.TryAccept(correlationId, inv))
        {
            return;
        }

        _lastDisplayInventory = inv;
        // Bump the outbound revision so an unsolicited push is never mistaken for a reply.
        Interlocked.Increment(ref _inventorySequence);
        SendDisplayInventoryIfPossible();
        RefreshHostInfoIfChanged();
    }

    /// <summary>
    /// Forwards the agent's MoveActiveWindow result to the awaiting browser request.
    /// Drops the result when no move is awaiting one.
    /// </summary>
    private void OnAgentMoveActiveWindowResult(MoveActiveWindowResultBody body)
    {
        // A null completion source means no move is awaiting, so the result is dropped.
        _moveWindowResult?.TrySetResult(body.Ok);
    }


    private void OnAgentClipboardUpdate(ClipboardUpdateBody body)
    {
        // Forward non-empty host clipboard text to the viewer as a system event.
        if (string.IsNullOrWhiteSpace(body.Text)) return;
        SendSystemEvent("clipboard_update", new Dictionary<string, object?>
        {
            ["text"] = body.Text,
        });
    }

    // ---- Inbound file delivery (viewer → host) ------------------------------------

    /// <summary>
    /// Decides the consent UX for an incoming offer: a connected UI client gets the offer left
    /// pending for its receive panel; with no client the helper is asked for a save location over
    /// the session transport, and without a helper the offer is declined with receiver_unavailable.
    /// </summary>
    private void HandleIncomingFileOffer(string fileId, string fileName, long size)
    {
        // Decide whether the SAVE step can run before doing anything with the offer, so a host whose
        // interactive user can't be impersonated declines instead of writing as SYSTEM.
        if (!EnsureFileIoImpersonationAvailable())
        {
            _logger?.LogWarning("Incoming file offer {FileId} ('{Name}') declined: cannot impersonate the interactive user (receiver_unavailable)",
                fileId, fileName);
            _fileTransfer.DeclineOffer(fileId, "receiver_unavailable");
            return;
        }

        // With a UI client nothing is declined here; the offer stays pending until
        // ResolveHostFileReceive or a later decline settles it.
        if (UiReceiveClientConnected?.Invoke() == true)
        {
            _logger?.LogInformation("Incoming file offer {FileId} ('{Name}', {Size} bytes) — UI client connected; rendering in the host-receive panel",
                fileId, fileName, size);
            // The receive panel owns this offer from here.
            return;
        }

        // No UI client: ask the helper.
        var agentTransport = _agentTransport;
        // The transport is read once into a local so the check and the send below use the same
        // instance.
        if (agentTransport is null || !agentTransport.IsConnected)
        {
            _logger?.LogInformation("Incoming file offer {FileId} ('{Name}') declined: no UI client and no Session-1 helper to present a Save dialog",
                fileId, fileName);
            _fileTransfer.DeclineOffer(fileId, "receiver_unavailable");
            return;
        }
        _logger?.LogInformation("Incoming file offer {FileId} ('{Name}', {Size} bytes) — no UI client; asking helper for a save location",
            fileId, fileName, size);
        // Sent fire-and-forget so the caller is not blocked on IPC; a failed send declines the
        // offer so it does not stay pending forever.
        _ = Task.Run(async () =>
        {
            try
            {
                await agentTransport.SendFileSaveRequestAsync(new FileSaveRequestBody(fileId, fileName, size)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "FileSaveRequest send failed for {FileId} — declining (receiver_unavailable)", fileId);
                _fileTransfer.DeclineOffer(fileId, "receiver_unavailable");
            }
        });
    }

    /// <summary>
    /// Helper chose a local save location for the offer (or cancelled the dialog). An empty path
    /// means the user dismissed the dialog — decline with <c>user_cancelled</c>.
    /// </summary>
    private void OnAgentFileSaveResponse(FileSaveResponseBody body) =>
        ResolveIncomingFileOffer(body.FileId, body.SavePath, declineReasonIfNoPath: "user_cancelled");

    /// <summary>
    /// Single resolver for an incoming offer waiting on a save location — the helper dialog and the
    /// receive panel both land here. The path is validated and user impersonation confirmed before
    /// the offer is accepted.
    /// </summary>
    private void ResolveIncomingFileOffer(string fileId, string? savePath, string declineReasonIfNoPath)
    {
        // An empty id cannot match an offer, so it is ignored without a decline.
        if (string.IsNullOrEmpty(fileId)) return;

        if (string.IsNullOrEmpty(savePath))
        {
            _logger?.LogInformation("Incoming transfer {FileId} resolved with no path; declining ({Reason})",
                fileId, declineReasonIfNoPath);
            // The decline reason depends on the caller: user_cancelled from the helper dialog, and
            // the panel's reason or save_panel_dismissed from the receive panel.
            _fileTransfer.DeclineOffer(fileId, declineReasonIfNoPath);
            return;
        }

        // The save path from the helper or the panel is only accepted after canonicalization; the
        // offer then gets the canonical path, not the raw one.
        if (!TryCanonicalizeLocalSavePath(savePath, out var safePath))
        {
            _logger?.LogWarning("Unacceptable save path for {FileId} ('{Path}'); declining (receiver_unavailable)",
                fileId, savePath);
            _fileTransfer.DeclineOffer(fileId, "receiver_unavailable");
            return;
        }

        // Bytes go onto the interactive user's disk under that user's identity; no token means
        // decline instead of writing as SYSTEM.
        if (!EnsureFileIoImpersonationAvailable())
        {
            _logger?.LogWarning("Cannot establish user impersonation for {FileId}; declining incoming transfer (receiver_unavailable)", fileId);
            _fileTransfer.DeclineOffer(fileId, "receiver_unavailable");
            return;
        }
        _logger?.LogInformation("Save location chosen for {FileId}; accepting incoming transfer (impersonated)", fileId);
        _fileTransfer.AcceptOffer(fileId, safePath);
    }

    /// <summary>Point-in-time incoming-slot snapshot for the Receive tab's initial render; never throws.</summary>
    public IReadOnlyList<FileTransferService.TransferItem> SnapshotHostFileReceive()
    {
        // Any snapshot failure yields an empty list, so the Receive tab renders empty rather than
        // failing.
        try { return _fileTransfer.SnapshotIncoming(); }
        catch { return Array.Empty<FileTransferService.TransferItem>(); }
    }

    private void PublishHostFileReceiveSnapshot()
    {
        // The event is copied once so a concurrent unsubscribe cannot null it between the check
        // and the call.
        var sub = HostFileReceiveSnapshotChanged;
        if (sub is null) return;
        IReadOnlyList<FileTransferService.TransferItem> snap;
        try { snap = _fileTransfer.SnapshotIncoming(); }
        catch { return; }
        // A throwing subscriber is logged and swallowed so it cannot break the transfer path that
        // published.
        try { sub(snap); }
        catch (Exception ex) { _logger?.LogDebug(ex, "HostFileReceiveSnapshotChanged subscriber threw — not re-raising"); }
    }

    /// <summary>Receive-panel Save: resolve a parked offer with the host-chosen local path;
    /// empty <paramref name="savePath"/> declines with <paramref name="declineReason"/>, or
    /// <c>save_panel_dismissed</c> when none is given.</summary>
    public void ResolveHostFileReceive(string fileId, string? savePath, string? declineReason) =>
        ResolveIncomingFileOffer(fileId, savePath,
            declineReasonIfNoPath: string.IsNullOrEmpty(declineReason) ? "save_panel_dismissed" : declineReason);

    /// <summary>Receive-panel Cancel: abort an incoming transfer mid-flight.</summary>
    public void CancelHostFileReceive(string fileId, string reason)
    {
        if (string.IsNullOrEmpty(fileId)) return;
        // An empty reason falls back to user_cancel so the viewer always receives a reason.
        _fileTransfer.Cancel(fileId, string.IsNullOrEmpty(reason) ? "user_cancel" : reason);
    }

    /// <summary>Receive-panel Dismiss: forget the row; the file stays on disk.</summary>
    public void DismissHostFileReceive(string fileId)
    {
        if (string.IsNullOrEmpty(fileId)) return;
        _fileTransfer.RemoveSlot(fileId);
    }

    /// <summary>
    /// Defense in depth on a save path for an admitted incoming offer.
    ///
    /// Accepted shape: a fully-qualified <c>X:\…</c> path after <see cref="System.IO.Path.GetFullPath(string)"/>
    /// canonicalization. Rejected:
    /// <list type="bullet">
    /// <item><description>UNC/device-namespace paths (<c>\\server\…</c>, <c>//server/…</c>,
    /// <c>\\?\…</c>, <c>\\.\…</c>) — the host never writes to the network from a supplied path.</description></item>
    /// <item><description>Rooted-but-driveless paths (<c>\windows\…</c> — current-drive-relative).</description></item>
    /// <item><description>Relative or empty paths.</description></item>
    /// </list>
    /// </summary>
    private static bool TryCanonicalizeLocalSavePath(string rawPath, out string full)
    {
        full = string.Empty;
        if (string.IsNullOrWhiteSpace(rawPath)) return false;

        // Reject the UNC and device-namespace shapes before GetFullPath normalizes them.
        // Both '\\' and '//' forms are checked.
        if (rawPath.StartsWith("\\\\", StringComparison.Ordinal)) return false;   // \\server\…, \\?\…, \\.\…
        if (rawPath.StartsWith("//", StringComparison.Ordinal)) return false;     // //server/…

        // Reject rooted-but-driveless shapes (\windows\…): current-drive-relative, not absolute.
        if (!System.IO.Path.IsPathFullyQualified(rawPath)) return false;

        string canon;
        try { canon = System.IO.Path.GetFullPath(rawPath); }
        catch { return false; }

        // Belt-and-suspenders: re-check the shape after normalization.
        if (canon.StartsWith("\\\\", StringComparison.Ordinal)) return false;
        if (!System.IO.Path.IsPathRooted(canon)) return false;

        var root = System.IO.Path.GetPathRoot(canon);
        // Only a drive-letter root passes: for "C:\Users\a\f.txt" the root is "C:\", length 3,
        // with ':' at index 1.
        if (string.IsNullOrEmpty(root) || root.Length < 2 || root[1] != ':') return false;

        full = canon;
        return true;
    }

    /// <summary>True when a usable interactive-user token is held or can be acquired now.</summary>
    private bool EnsureFileIoImpersonationAvailable()
    {
        lock (_fileIoTokenLock)
        {
            var token = _fileIoUserToken;
            // A held token is reused without checking that it still belongs to the agent's current
            // session; only an invalid or closed handle triggers reacquire.
            if (token is not null && !token.IsInvalid && !token.IsClosed) return true;
            return AcquireFileIoUserTokenLocked();
        }
    }

    /// <summary>Replaces the cached user token with a fresh one for the agent's session. Caller holds <c>_fileIoTokenLock</c>.</summary>
    private bool AcquireFileIoUserTokenLocked()
    {
        // The old handle is always dropped, even a still-valid one, so after this call the field
        // holds either a valid new token or null, never a stale one.
        try { _fileIoUserToken?.Dispose(); }
        catch { }
        _fileIoUserToken = null;

        var transport = _agentTransport;
        if (transport is null) return false;
        var sessionId = transport.SessionId;
        try
        {
            _fileIoUserToken = Wts.QueryUserAccessToken(sessionId);
            // An invalid handle is disposed here so callers can treat a non-null field as usable.
            if (_fileIoUserToken.IsInvalid)
            {
                _fileIoUserToken.Dispose();
                _fileIoUserToken = null;
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Could not acquire interactive user token for session {SessionId} (file receive impersonation)", sessionId);
            // The field stays null on failure so the next Ensure or Run call tries acquisition
            // again.
            _fileIoUserToken = null;
            return false;
        }
    }

    /// <summary>
    /// Runs received-file I/O as the interactive user. Refuses to run as SYSTEM when no token is
    /// available; on a failure other than that refusal, reacquires the token once and retries.
    /// </summary>
    private void RunReceivedFileIoImpersonated(Action io)
    {
        SafeAccessTokenHandle token;
        lock (_fileIoTokenLock)
        {
            // Read under the lock so the check and any reacquire see the same field that
            // AcquireFileIoUserTokenLocked writes.
            var current = _fileIoUserToken;
            if (current is null || current.IsInvalid || current.IsClosed)
            {
                if (!AcquireFileIoUserTokenLocked())
                {
                    throw new InvalidOperationException("Interactive user token unavailable — refusing to run received-file I/O as SYSTEM.");
                }
            }
            token = _fileIoUserToken!;
        }

        try
        {
            // The refusal above is thrown outside this try, so the catch below only sees failures
            // of the impersonated I/O itself and never retries a missing-token refusal.
            WindowsIdentity.RunImpersonated(token, io);
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            // Any other failure forces a fresh token for the agent's session and one more attempt;
            // if no token can be had, the original exception is rethrown unchanged.
            SafeAccessTokenHandle? retryToken = null;
            lock (_fileIoTokenLock)
            {
                if (AcquireFileIoUserTokenLocked())
                {
                    retryToken = _fileIoUserToken;
                }
            }
            if (retryToken is null) throw;
            // The retry is not guarded, so a second failure propagates to the caller as is.
            WindowsIdentity.RunImpersonated(retryToken, io);
        }
    }

    private void DisposeFileIoUserToken()
    {
        lock (_fileIoTokenLock)
        {
            try { _fileIoUserToken?.Dispose(); }
            catch { }
            _fileIoUserToken = null;
        }
    }

    /// <summary>
    /// Declines every incoming offer still waiting for a save location and tells the helper to
    /// close its Save dialog for it.
    /// </summary>
    private void DeclinePendingIncomingOffers(string reason)
    {
        IReadOnlyList<FileTransferService.TransferItem> items;
        try { items = _fileTransfer.SnapshotIncoming(); }
        catch { return; }

        foreach (var item in items)
        {
            // Only offers still waiting for a location are declined; transfers already accepted or
            // finished are left alone.
            if (item.State != FileTransferService.TransferStateKind.Offered) continue;

            _fileTransfer.DeclineOffer(item.Id, reason);
            var transport = _agentTransport;
            if (transport is not null && transport.IsConnected)
            {
                // The helper is told to close its dialog so a later choice there does not resolve
                // an offer that is already declined.
                _ = SafeAgentSend(() => transport.SendFileSaveCancelAsync(new FileSaveCancelBody(item.Id)));
            }
        }
    }

    private void OnAgentReportedError(AgentErrorBody body)
    {
        _logger?.LogWarning("Agent reported error {Code}: {Message} (fatal={Fatal})",
            body.Code, body.Message, body.Fatal);
        if (body.Fatal)
        {
            // Only errors the agent marks fatal end the session; the rest are logged.
            _ = FailSessionAsync("agent_error:" + body.Code);
        }
    }

    private void OnAgentDisconnected(string reason)
    {
        _logger?.LogWarning("Agent transport disconnected: {Reason}", reason);
        // Pending offers are declined before the session is failed, because the helper that would
        // answer them is gone.
        DeclinePendingIncomingOffers("receiver_unavailable");
        if (!_ended)
        {
            _ = FailSessionAsync("agent_disconnected:" + reason);
        }
    }

    private void OnAgentAudioFrame(AudioFrameBody header, ReadOnlyMemory<byte> payload)
    {
        var pc = _pc;
        // Frames are dropped while a renegotiation is pending or after the session ends.
        if (pc is null || _ended || _pendingNegotiation) return;
        if (payload.IsEmpty) return;
        if (_audioTrack is null) return;

        AudioEncoder? encoder;
        AudioFormat? negotiated;
        lock (_audioSync)
        {
            encoder = _audioEncoder;
            negotiated = _negotiatedAudioFormat;
        }
        if (encoder is null) return;

        // PCM payload is raw little-endian 16-bit; one short per sample.
        var sampleCount = payload.Length / 2;
        if (sampleCount <= 0) return;

        var pcmSpan = payload.Span;
        var pcmShorts = new short[sampleCount];
        for (int i = 0; i < sampleCount; i++)
        {
            // Little-endian: bytes 0x34, 0x12 give the sample 0x1234.
            pcmShorts[i] = (short)(pcmSpan[i * 2] | pcmSpan[i * 2 + 1] << 8);
        }

        byte[] encoded;
        try
        {
            // Without a negotiated format, Opus payload type 111 at 48 kHz stereo is assumed.
            var aud = negotiated ?? new AudioFormat(AudioCodecsEnum.OPUS, 111, 48000, 48000, 2, "minptime=10;useinbandfec=1");
            encoded = encoder.EncodeAudio(pcmShorts, aud);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Opus encode threw (sampleCount={Samples})", header.SampleCount);
            return;
        }

        if (encoded is null || encoded.Length == 0) return;

        try
        {
            // The agent's per-frame sample count is passed as the RTP duration of this frame.
            var sampleRateClock = (uint)header.SampleCount;
            pc.SendAudio(sampleRateClock, encoded);

            var framesEncoded = Interlocked.Increment(ref _audioFramesEncoded);
            Interlocked.Add(ref _audioBytesEncoded, encoded.Length);
            // Only the first forwarded frame is logged at Information level, to avoid a log line
            // per frame.
            if (framesEncoded == 1)
            {
                _logger?.LogInformation("First audio frame forwarded (Opus, samples={Samples}, encoded={Bytes} bytes)",
                    header.SampleCount, encoded.Length);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "pc.SendAudio threw");
        }
    }

    private void OnAgentAudioStarted(AudioStartedBody body)
    {
        _logger?.LogInformation("Agent audio capture started: device={Device}, format={Format}",
            body.Device, body.Format);
    }

    private void OnAgentAudioStopped(AudioStoppedBody body)
    {
        _logger?.LogInformation("Agent audio capture stopped: reason={Reason}", body.Reason);
    }

    private void OnAgentAudioCaptureFailed(AudioCaptureFailedBody body)
    {
        _logger?.LogWarning("Agent audio capture failed: {Reason}", body.Reason);
    }

    /// <summary>
    /// Toggle the host-to-viewer system-audio track on/off mid-session. The switch change is handed
    /// to the host audio session.
    /// </summary>
    public Task SetHostAudioEnabledAsync(bool enabled)
    {
        _logger?.LogInformation("Host audio enabled toggled: {Enabled} (track present={Track})",
            enabled, _audioTrack is not null);
        return _audio.SwitchesChangedAsync(enabled
            ? "system_audio_on"
            : "user_toggled_off");
    }

    /// <summary>
    /// Toggle the host-to-viewer microphone sharing on/off mid-session. Same shape as system
    /// audio above.
    /// </summary>
    public Task SetHostMicrophoneEnabledAsync(bool enabled)
    {
        _logger?.LogInformation("Host microphone sharing toggled: {Enabled} (track present={Track})",
            enabled, _audioTrack is not null);
        return _audio.SwitchesChangedAsync(enabled
            ? "microphone_on"
            : "microphone_off");
    }


    /// <summary>
    /// Send a follow-up StartCapture routed through the per-session agent, or through the secure
    /// worker while the secure desktop is active.
    ///
    /// Resolution-order for the display the agent should capture: the retained last agent
    /// StartCapture body's <see cref="StartCaptureBody.DisplayId"/> wins, falling back to the host
    /// preference <c>_preferredDisplayDeviceName</c>. `null` = primary.
    /// </summary>
    private async Task SendStartCaptureToAgentAsync(string reason)
    {
        var codec = _activeCodec == VideoCodecsEnum.VP8 ? "VP8" : DefaultStartCodec;
        // A display chosen in an earlier StartCapture wins over the host preference; null from
        // both means the primary display.
        var displayId = _lastAgentStartCapture?.DisplayId
            ?? PreferredDisplay.DisplayIdFromDeviceName(_preferredDisplayDeviceName);
        _logger?.LogInformation(
            "Sending StartCapture to agent (codec={Codec}, displayId={DisplayId}, reason={Reason})",
            codec, displayId?.ToString() ?? "<primary>", reason);
        var body = new StartCaptureBody(codec, DefaultFps, DefaultMaxDimension,
            DefaultMaxBitrateBps, displayId);
        // Stored before the secure branch because BuildSecureStartCaptureBody is built after this
        // update, and later StartCaptures reuse this DisplayId.
        _lastAgentStartCapture = body;
        // The cursor mode is re-sent after every StartCapture.
        if (_secureDesktopActive)
        {
            // If the secure worker is not connected, control falls through to the session agent
            // even while the secure desktop is active.
            var secure = _secureAgentTransport;
            if (secure?.IsConnected == true)
            {
                // Separate body for the secure worker, built after _lastAgentStartCapture is updated.
                var secureBody = BuildSecureStartCaptureBody();
                _logger?.LogInformation(
                    "StartCapture routed to the secure worker (codec={Codec}); the helper resumes at unlock",
                    secureBody.Codec);
                await SafeSecureAgentSend(() => secure.SendStartCaptureAsync(secureBody)).ConfigureAwait(false);
                // Cursor mode always follows StartCapture on the transport that received it.
                await SendCursorModeAsync(secure, secureWorker: true).ConfigureAwait(false);
                return;
            }
        }

        await SafeAgentSend(() => _agentTransport.SendStartCaptureAsync(body)).ConfigureAwait(false);
        await SendCursorModeAsync(_agentTransport, secureWorker: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Route a ForceKeyFrame: secure worker while the secure desktop is active, else the
    /// session agent.
    /// </summary>
    private void ForwardForceKeyFrameToAgent(string reason)
    {
        if (_secureDesktopActive)
        {
            var secureTransport = _secureAgentTransport;
            if (secureTransport?.IsConnected == true)
            {
                _logger?.LogDebug("Forwarding ForceKeyFrame to secure worker ({Reason})", reason);
                _ = SafeSecureAgentSend(() => secureTransport.SendForceKeyFrameAsync(new ForceKeyFrameBody(reason)));
                return;
            }
        }

        _logger?.LogDebug("Forwarding ForceKeyFrame to agent ({Reason})", reason);
        _ = SafeAgentSend(() => _agentTransport.SendForceKeyFrameAsync(new ForceKeyFrameBody(reason)));
    }

    /// <summary>Wrapper for IPC writes that logs a failure instead of throwing.</summary>
    private async Task SafeAgentSend(Func<Task> send)
    {
        try
        {
            await send().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Agent IPC send failed");
        }
    }

    /// <summary>
    /// Wrapper for secure-worker IPC writes: on failure the secure capture backend is marked
    /// unavailable and the failure is logged instead of thrown.
    /// </summary>
    private async Task SafeSecureAgentSend(Func<Task> send)
    {
        try
        {
            await send().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed secure send marks the secure backend unavailable rather than throwing.
            _secureCaptureBackend = "unavailable";
            _logger?.LogWarning(ex, "Secure agent IPC send failed");
        }
    }

    /// <summary>
    /// One-shot offer creation. _offerSent prevents duplicate offers if more than one
    /// path races in.
    /// </summary>
    private async Task SendOfferIfNeededAsync()
    {
        var pc = _pc;
        if (pc is null || _offerSent) return;
        // The flag is set before any await, so a second caller returns at once; it is not reset on
        // failure, and the session is failed instead.
        _offerSent = true;

        try
        {
            _logger?.LogInformation("Creating SDP offer for session {SessionId}", _sessionId);
            var offer = SecondVideoOffer.CreateOffer(pc, out var added);
            if (added > 0)
                _logger?.LogInformation("Offer adds {Count} video m-line(s) for the second window", added);
            // RTCP feedback is added before setLocalDescription, so the local description and the
            // sent offer agree on it.
            offer.sdp = AugmentVideoRtcpFeedback(offer.sdp);
            await pc.setLocalDescription(offer);
            _logger?.LogDebug("Local SDP set; offer text length={Length}", offer.sdp?.Length ?? 0);
            // The wire copy of the offer carries the msid lines added here.
            var offerOut = SdpWireMunger.AppendMsidToOfferSdp(offer.sdp);
            SendSignal(("offer", offerOut));
            _logger?.LogInformation("Offer sent for session {SessionId}", _sessionId);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "createOffer / setLocalDescription / sendOffer failed");
            await FailSessionAsync($"offer failed: {ex.Message}");
        }
    }

    private async Task ListenSignalAsync(ClientWebSocket ws, CancellationToken token)
    {
        // Messages longer than 16 KiB arrive in several reads and are joined in the stream before
        // decoding.
        var buffer = new byte[16 * 1024];
        var ms = new MemoryStream();
        try
        {
            while (!token.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                // Reassemble fragmented frames into one message before handling it.
                ms.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    // A Close frame ends the session and the loop.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await FailSessionAsync("signal closed");
                        return;
                    }
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                await HandleSignalAsync(Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
        catch (Exception ex) { await FailSessionAsync("signal closed: " + ex.Message); }
    }
}
