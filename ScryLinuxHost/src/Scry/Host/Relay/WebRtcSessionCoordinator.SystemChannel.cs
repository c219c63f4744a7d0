/*
 * Handles the system events that arrive on the viewer's input data channel and the host-side
 * replies to them. Incoming JSON is routed by its "event" name, first to file transfer and then to
 * handlers for identity, clipboard, displays, stream settings, keyframes and codec switches.
 * Several handlers send a request to the agent and wait under an async lock for a correlated reply
 * or a completion source, then report back with a system event. Stream settings and receiver-loss
 * reports share the quality fields guarded by _congestionLock: settings reset them to the
 * requested ceilings, and loss reports step bitrate and size down and back up beneath those
 * ceilings. Host features are remembered as a joined string, so host_info is sent again only when
 * the features change.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using Scry.Shared.Displays;
using Scry.Shared.FileTransfer;
using SIPSorcery.Net;
using Scry.Shared.Ipc;
using Scry.Shared.Session;
using SipSorceryMedia = SIPSorceryMedia.Abstractions;

namespace Scry.Host.Relay;

public partial class WebRtcSessionCoordinator
{
    /// <summary>
    /// Swaps the outgoing video to a new track whose formats put the preferred codec first, then
    /// renegotiates. CodecRenegotiation.RunAsync is given a setup step, the offer sender, the task
    /// of doneTcs (also exposed through _codecRenegotiated), the CodecAnswerWait limit and a
    /// rollback step. It returns whether an answer came.
    /// </summary>
    private async Task RenegotiateVideoPreferringAsync(
        SipSorceryMedia.VideoCodecsEnum preferred)
    {
        // The connection is read once, so both lambdas act on the same peer connection even if _pc
        // changes meanwhile.
        var pc = _pc;
        if (pc == null || _ended)
        {
            return;
        }

        var doneTcs = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _codecRenegotiated = doneTcs;
        // Kept so the rollback step can put the old track back.
        var previousTrack = _videoTrack;
        MediaStreamTrack? nextTrack = null;

        try
        {
            var answered = await CodecRenegotiation.RunAsync(
                () =>
                {
                    // Within this method, only the rollback step clears this flag again.
                    _pendingNegotiation = true;
                    try
                    {
                        if (previousTrack != null)
                        {
                            pc.removeTrack(previousTrack);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed removal is logged and ignored, so the new track is still added.
                        _logger?.LogDebug(ex,
                            "removeTrack during switch_codec failed; continuing with the new track");
                    }

                    // A fresh track carrying the preferred codec first, then a new offer for it.
                    nextTrack = new MediaStreamTrack(
                        SDPMediaTypesEnum.video,
                        false,
                        BuildVideoFormatsPreferring(preferred),
                        MediaStreamStatusEnum.SendOnly);
                    _videoTrack = nextTrack;
                    pc.addTrack(nextTrack);
                    // Resetting _offerSent lets SendOfferIfNeededAsync, the next step handed to
                    // RunAsync, treat a new offer as owed.
                    _offerSent = false;
                },
                SendOfferIfNeededAsync,
                doneTcs.Task,
                CodecAnswerWait,
                () =>
                {
                    try
                    {
                        // nextTrack is still null if the setup step failed before creating it.
                        if (nextTrack != null)
                        {
                            pc.removeTrack(nextTrack);
                        }

                        if (previousTrack != null)
                        {
                            pc.addTrack(previousTrack);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "switch_codec: restoring the previous video track failed");
                    }

                    // The encoder keeps emitting the old codec, so the old track is current again.
                    _videoTrack = previousTrack;
                    _pendingNegotiation = false;
                }).ConfigureAwait(false);

            // With no answer, the rollback has already restored the old track, so the codec in use
            // stays _activeCodec.
            if (!answered)
            {
                _logger?.LogInformation(
                    "switch_codec: no answer from the viewer in time; kept {Codec}", _activeCodec);
            }
        }
        finally
        {
            // Cleared on every path, including an exception from RunAsync, so the field never
            // points at a finished completion source.
            _codecRenegotiated = null;
        }
    }

    /// <summary>
    /// Returns false while the last forced keyframe is younger than RecoveryWire.KeyframeThrottle.
    /// Subtracting int ticks wraps correctly across the Environment.TickCount rollover. A stamp of
    /// 0 means no keyframe has been forced yet. Example: last forced at tick 10,000 and now 10,200
    /// gives elapsed 200, which is refused if the throttle is longer than that.
    /// </summary>
    private bool ForceKeyframeThrottled(string reason)
    {
        var now = Environment.TickCount;
        var elapsed = now - _lastDataChannelForcedKeyframeTickMs;
        if (elapsed < (int)RecoveryWire.KeyframeThrottle.TotalMilliseconds
            && _lastDataChannelForcedKeyframeTickMs != 0)
        {
            return false;
        }

        // The stamp is set before forwarding, so a second request arriving during the forward is
        // throttled.
        _lastDataChannelForcedKeyframeTickMs = now;
        ForwardForceKeyFrameToAgent("data-channel " + reason);
        return true;
    }

    /// <summary>
    /// Sends the payload as JSON on the input channel only while it is open, with either IsOpened
    /// or an open readyState counting as open. Send errors are swallowed, so a lost ack never
    /// disturbs the recovery caller.
    /// </summary>
    private void SendRecoveryAck(IDictionary<string, object?> payload)
    {
        var channel = _inputChannel;
        if (channel == null || (!channel.IsOpened && channel.readyState != RTCDataChannelState.open))
        {
            return;
        }
        try
        {
            channel.send(JsonSerializer.Serialize(payload));
        }
        catch { }
    }

    /// <summary>
    /// Messages without a string "event" property are ignored. File transfer gets the first look,
    /// and an event it handles goes no further. Event names not listed in the switch fall through
    /// with no reply.
    /// </summary>
    private void HandleSystemDataChannelMessage(JsonElement payload)
    {
        if (!payload.TryGetProperty("event", out var eventElement)
            || eventElement.ValueKind != JsonValueKind.String)
        {
            return;
        }

        var eventName = eventElement.GetString();
        if (eventName != null
            && _fileTransfer.HandleControlEvent(eventName, new JsonElementControlReader(payload)))
        {
            return;
        }

        switch (eventName)
        {
            case "client_info_response":
            {
                // Answer yields the reported address, possibly null, and whether this is the first
                // answer. Only the first answer is logged.
                var email = _viewerIdentity.Answer(payload, out var firstAnswer);
                if (firstAnswer)
                {
                    _logger?.LogInformation(
                        "The viewer answered who it is {Result} after {Asks} request(s)",
                        email == null ? "without an address" : "with its address",
                        _viewerIdentity.Asks);
                }
                // The ordinal compare treats two nulls as equal, so repeated answers without an
                // address do not raise ClientIdentityChanged again.
                if (string.Equals(_connectedClientEmail, email, StringComparison.Ordinal))
                {
                    return;
                }
                _connectedClientEmail = email;
                ClientIdentityChanged?.Invoke(_connectedClientEmail);
                return;
            }
            case "clipboard_update":
            {
                // A missing, non-string or empty text is dropped, so an empty clipboard is never
                // pushed to the agent.
                if (!payload.TryGetProperty("text", out var textElement)
                    || textElement.ValueKind != JsonValueKind.String)
                {
                    break;
                }
                var text = textElement.GetString() ?? string.Empty;
                if (string.IsNullOrEmpty(text))
                {
                    break;
                }
                SafeAgentSend(() => _agentTransport.SendClipboardSetAsync(new ClipboardSetBody(text)));
                return;
            }
            case "clipboard_request":
                SafeAgentSend(() => _agentTransport.SendClipboardGetAsync());
                return;
            case "display_inventory_request":
                SendDisplayInventoryIfPossible();
                return;
            case "client_capabilities":
                HandleClientCapabilities(payload);
                return;
            case "display_switch_request":
            {
                // Support sessions always use slot 1, whatever the viewer asked for. A null slot
                // means the request named no slot this host reads.
                int? slot = _isSupportSession ? 1 : SecondDisplayWire.SwitchSlot(payload);
                if (!slot.HasValue)
                {
                    SendDisplaySwitchFailed("Invalid display request.");
                    return;
                }
                if (DisplaySwitchFailure.TryReadRequestedDisplayId(payload, out var displayId))
                {
                    // Slot 2 goes to the second-display switch and any other valid slot goes to
                    // the main display switch. Both need a readable display id, or the viewer gets
                    // display_switch_failed.
                    if (slot.Value == 2)
                    {
                        SwitchSecondDisplayAsync(displayId);
                        return;
                    }
                    _ = SwitchDisplayAsync(displayId);
                    return;
                }
                SendDisplaySwitchFailed("Invalid display request.");
                return;
            }
            case "stream_settings_update":
                ForwardStreamSettings(payload);
                return;
            case "request_keyframe":
                HandleRequestKeyframeMessage(RecoveryWire.ReadReason(payload));
                return;
            case "switch_codec":
                HandleSwitchCodecMessage(payload);
                return;
            case "host_display_request":
                HandleHostDisplayRequest(payload);
                return;
            case "second_display_request":
                HandleSecondDisplayRequest(payload);
                return;
            case "display_arrange_request":
                HandleDisplayArrangeRequest(payload);
                return;
            case "move_active_window_to_next_display":
                // Runs without being awaited. The method serializes itself through
                // _moveWindowLock.
                _ = MoveActiveWindowToNextDisplayAsync();
                break;
        }
    }

    /// <summary>
    /// The first flag is true only outside support sessions. Mode change counts only when an
    /// inventory is cached and says so.
    /// </summary>
    private IReadOnlyList<string> CurrentHostFeatures()
    {
        return HostFeatures.ForSession(
            !_isSupportSession,
            _lastDisplayInventory?.ModeChangeable == true,
            !_secureDesktopActive,
            RealDisplayCount(),
            VirtualDisplayAvailable(),
            VirtualDisplayId.HasValue,
            DisplaysArrangeable());
    }

    private void SendHostInfo(IReadOnlyList<string> features)
    {
        // The joined string is the baseline that RefreshHostInfoIfChanged compares with. For
        // example, features ["a","b"] are stored as "a,b".
        _lastSentHostFeatures = string.Join(",", features);
        SendSystemEvent("host_info", HostFeatures.BuildHostInfo(ResolveHostVersion(),
            "windows", features));
    }

    private void RefreshHostInfoIfChanged()
    {
        // A null baseline means host_info was never sent, so this method never sends the first
        // one. That is left to RequestClientInfoIfPossible.
        if (_ended || _lastSentHostFeatures == null || !IsInputChannelOpen())
        {
            return;
        }
        var features = CurrentHostFeatures();
        if (string.Join(",", features) == _lastSentHostFeatures)
        {
            return;
        }
        _logger?.LogInformation(
            "Host features changed mid-session; sending host_info again ({Features})",
            string.Join(",", features));
        SendHostInfo(features);
    }

    private void HandleHostDisplayRequest(JsonElement payload)
    {
        var request = HostDisplayWire.ParseRequest(payload);
        if (request == null)
        {
            _logger?.LogDebug("host_display_request ignored: not a request this host reads");
            return;
        }
        // Runs without being awaited. Requests queue on _hostDisplayLock inside.
        _ = ApplyHostDisplayRequestAsync(request);
    }

    private async Task ApplyHostDisplayRequestAsync(HostDisplayRequest request)
    {
        // One host display request is handled at a time, and _ended is checked only after the lock
        // is held.
        await _hostDisplayLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_ended)
            {
                return;
            }
            // Returns a detail code when the request cannot be served now, or null. A refusal
            // reports ok=false together with the last known state.
            var refusal = HostDisplayWire.ServiceRefusal(
                request,
                !_isSupportSession,
                !_secureDesktopActive,
                _lastDisplayInventory?.ModeChangeable == true,
                _agentTransport.IsConnected);
            if (refusal != null)
            {
                SendHostDisplayRefusal(refusal);
                return;
            }

            // Only client mode carries the viewer's size and scale. Each is null when the request
            // has no client part.
            var ipcMode = request.Mode == HostDisplayRequestMode.Client ? "client" : "host";
            var ipcBody = new SetHostDisplayModeBody(
                ipcMode,
                request.Client?.Width,
                request.Client?.Height,
                request.Client?.Scale);

            HostDisplayModeStateBody? answer = null;
            // The reply slot is opened before sending, so a state that arrives before the
            // correlation id is known is not lost. If Bind hands back such an early state, it is
            // passed on as an uncorrelated update.
            var reply = _hostDisplayReply.Begin();
            try
            {
                var correlationId = await _agentTransport.SendSetHostDisplayModeAsync(
                    ipcBody).ConfigureAwait(false);
                if (_hostDisplayReply.Bind(correlationId, out var early)
                    && early != null)
                {
                    OnAgentHostDisplayModeState(early, null);
                }
                // Waits at most HostDisplayReplyTimeout. A timeout or send failure leaves answer
                // null.
                answer = await reply.WaitAsync(HostDisplayReplyTimeout).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _logger?.LogWarning("host-display: no answer from the agent within {Seconds}s",
                    (int)HostDisplayReplyTimeout.TotalSeconds);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "host-display: sending the request to the agent failed");
            }
            finally
            {
                // Runs on success, timeout or failure. Any leftover state that End hands back is
                // also passed on as an uncorrelated update.
                if (_hostDisplayReply.End(out var leftover) && leftover != null)
                {
                    OnAgentHostDisplayModeState(leftover, null);
                }
            }
            // If the session ended while waiting, nothing is sent to the viewer.
            if (_ended)
            {
                return;
            }
            if (answer == null)
            {
                // No answer from the agent is reported to the viewer as a refused mode change.
                SendHostDisplayRefusal("changeMode");
                return;
            }

            // Cached so that later refusals report this state.
            _lastHostDisplayState = answer;
            SendHostDisplayState(answer);
        }
        finally
        {
            _hostDisplayLock.Release();
        }
    }

    /// <summary>
    /// A state that TryAccept takes as the awaited reply is left to ApplyHostDisplayRequestAsync to
    /// send. Any other state is cached, and forwarded only in a live, non-support session.
    /// </summary>
    private void OnAgentHostDisplayModeState(HostDisplayModeStateBody body, string? correlationId)
    {
        if (_hostDisplayReply.TryAccept(correlationId, body))
        {
            return;
        }
        _lastHostDisplayState = body;
        if (_ended || _isSupportSession)
        {
            return;
        }
        SendHostDisplayState(body);
    }

    private void SendHostDisplayState(HostDisplayModeStateBody body)
    {
        SendSystemEvent("host_display_state", HostDisplayWire.BuildState(
            body.Ok, body.Detail, body.Mode, body.Width, body.Height, body.PixelWidth, body.PixelHeight));
    }

    private void SendHostDisplayRefusal(string detailCode)
    {
        _logger?.LogInformation("host-display: request refused ({Detail})", detailCode);
        // With nothing cached, the refusal reports mode "host" and all sizes as 0.
        var current = _lastHostDisplayState;
        SendSystemEvent("host_display_state", HostDisplayWire.BuildState(
            false, detailCode,
            current?.Mode ?? "host", current?.Width ?? 0, current?.Height ?? 0,
            current?.PixelWidth ?? 0, current?.PixelHeight ?? 0));
    }

    private void SendDisplaySwitchFailed(string message)
    {
        _logger?.LogInformation("display switch failed: {Message}", message);
        SendSystemEvent("display_switch_failed", new Dictionary<string, object?>
        {
            ["message"] = message
        });
    }

    /// <summary>
    /// Asks the agent to move the active window and waits for a result posted to _moveWindowResult,
    /// holding _moveWindowLock so only one move is in flight. A timeout leaves ok null and lets
    /// MoveWindowFailure.JudgeResult choose the message. A send error reports the generic failure
    /// at once.
    /// </summary>
    private async Task MoveActiveWindowToNextDisplayAsync()
    {
        await _moveWindowLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_ended)
            {
                return;
            }
            if (!_agentTransport.IsConnected)
            {
                SendMoveWindowFailed("Couldn't move the active window right now.");
                return;
            }

            var result = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Published before the request is sent, so a result that comes back quickly has
            // somewhere to land. It is cleared in the inner finally on every path.
            _moveWindowResult = result;
            bool? ok = null;
            try
            {
                await _agentTransport.SendMoveActiveWindowAsync(new MoveActiveWindowBody())
                    .ConfigureAwait(false);
                ok = await result.Task.WaitAsync(MoveWindowFailure.ResultTimeout).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _logger?.LogWarning("MoveActiveWindow: no result from the agent in time");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "MoveActiveWindow IPC send failed");
                SendMoveWindowFailed("Couldn't move the active window right now.");
                // Returning here still runs both finally blocks, so _moveWindowResult is cleared
                // and the lock is released.
                return;
            }
            finally
            {
                _moveWindowResult = null;
            }
            if (_ended)
            {
                return;
            }

            var failureMessage = MoveWindowFailure.JudgeResult(ok);
            if (failureMessage != null)
            {
                SendMoveWindowFailed(failureMessage);
            }
        }
        finally
        {
            _moveWindowLock.Release();
        }
    }

    private void SendMoveWindowFailed(string message)
    {
        _logger?.LogInformation("move window failed: {Message}", message);
        SendSystemEvent("move_active_window_failed", new Dictionary<string, object?>
        {
            ["message"] = message
        });
    }

    /// <summary>
    /// Folds each loss report into a half-weight moving average, then adjusts bitrate or maximum
    /// dimension at most once per second. The first report seeds the average directly. Example: an
    /// average of 0.10 and a new report of 0.02 give 0.06.
    /// </summary>
    private void OnReceiverLoss(double fractionLost)
    {
        int sendFps, sendMaxDim, sendBitrate;
        // Clamps the reported fraction to [0, 1] before it enters the average.
        if (fractionLost < 0) fractionLost = 0;
        if (fractionLost > 1) fractionLost = 1;
        int ceilDim, ceilBitrate;
        double lossSnap;
        lock (_congestionLock)
        {
            _lossEwma = _lossEwmaSeeded
                ? (_lossEwma * 0.5) + (fractionLost * 0.5)
                : fractionLost;
            _lossEwmaSeeded = true;
            var now = Environment.TickCount;
            // The average is still updated while throttled. Only the adaptation waits, and a stamp
            // of 0 means no adaptation has run yet.
            if (_lastQualityAdaptTickMs != 0 && now - _lastQualityAdaptTickMs < 1000)
            {
                return;
            }

            var nextBitrate = _currentBitrate;
            var nextMaxDim = _currentMaxDim;
            // Above 8% loss the bitrate drops to 60%, but never below MinAdaptBitrateBps. Example:
            // 5,000,000 becomes 3,000,000. Once the bitrate is within 1.3x of that floor and the
            // size is above 1280, the size drops too: from 2560 or more to DefaultMaxDimension,
            // otherwise to 1280.
            if (_lossEwma > 0.08)
            {
                _lowLossStreak = 0;
                nextBitrate = Math.Max(MinAdaptBitrateBps, (int)(_currentBitrate * 0.6));
                if (nextBitrate <= (int)(MinAdaptBitrateBps * 1.3) && _currentMaxDim > 1280)
                {
                    nextMaxDim = _currentMaxDim >= 2560 ? DefaultMaxDimension : 1280;
                }
            }
            else if (_lossEwma < 0.02)
            {
                // Below 2% loss on two reports in a row that pass the one-second gate, the size is
                // raised first. It steps toward the requested size through DefaultMaxDimension and
                // then 2560. Only once the size is at the requested value does the bitrate grow,
                // by 25% plus 250,000, capped at the requested ceiling. Example: 2,000,000 becomes
                // 2,750,000.
                _lowLossStreak++;
                if (_lowLossStreak >= 2)
                {
                    if (_currentMaxDim < _requestedMaxDim)
                    {
                        nextMaxDim = Math.Min(_requestedMaxDim,
                            _currentMaxDim >= DefaultMaxDimension ? 2560 : DefaultMaxDimension);
                    }
                    else
                    {
                        nextBitrate = Math.Min(_requestedMaxBitrate,
                            (int)(_currentBitrate * 1.25) + 250_000);
                    }
                }
            }
            else
            {
                // Loss between 2% and 8% holds both values and restarts the low-loss count.
                _lowLossStreak = 0;
            }

            // Reaching the ceiling always counts as a change, even when the step is small.
            // Otherwise the bitrate must move by more than the larger of 150,000 and 12% of the
            // current value. Example: at 3,000,000 the threshold is 360,000.
            var atCeiling = nextBitrate == _requestedMaxBitrate
                && _currentBitrate != _requestedMaxBitrate;
            var changed = nextMaxDim != _currentMaxDim ||
                          atCeiling ||
                          Math.Abs(nextBitrate - _currentBitrate) > Math.Max(150_000, (int)(_currentBitrate * 0.12));
            // The tick is not stamped here, so the next report may try to adapt again at once.
            if (!changed)
            {
                return;
            }

            _currentBitrate = nextBitrate;
            _currentMaxDim = nextMaxDim;
            _lastQualityAdaptTickMs = now;
            // The values are copied under the lock, so the agent call below runs outside it.
            sendFps = _requestedFps;
            sendMaxDim = _currentMaxDim;
            sendBitrate = _currentBitrate;
            ceilBitrate = _requestedMaxBitrate;
            ceilDim = _requestedMaxDim;
            lossSnap = _lossEwma;
        }

        _logger?.LogInformation(
            "Congestion adapt: loss={Loss} -> bitrate={Bitrate}bps maxDim={MaxDim} (ceiling {CeilBitrate}bps/{CeilDim})",
            lossSnap.ToString("P1"), sendBitrate, sendMaxDim, ceilBitrate, ceilDim);
        SafeAgentSend(() => _agentTransport.SendSetQualityAsync(
            new SetQualityBody(sendFps, sendMaxDim, sendBitrate)));
    }

    private void ForwardStreamSettings(System.Text.Json.JsonElement payload)
    {
        // The cursor preference is applied first without its own ack, because the ack sent at the
        // end already carries the pointer mode.
        var settings = StreamSettingsWire.SettingsOf(payload);
        _showCursorRequested = StreamSettingsWire.ReadShowCursor(settings);
        ApplyPointerMode("stream_settings_update", sendAck: false);

        // Missing values fall back to the defaults.
        int fps = TryGetInt(settings, "fps") ?? DefaultFps;
        int maxDimension = TryGetInt(settings, "maxDimension") ?? DefaultMaxDimension;
        int maxBitrateBps = TryGetInt(settings, "maxBitrateBps") ?? DefaultMaxBitrateBps;

        // New settings become both the ceilings and the current values, and the loss average and
        // low-loss count start over.
        lock (_congestionLock)
        {
            _requestedFps = fps;
            _requestedMaxDim = maxDimension;
            _requestedMaxBitrate = maxBitrateBps;
            _currentBitrate = maxBitrateBps;
            _currentMaxDim = maxDimension;
            _lossEwma = 0;
            _lossEwmaSeeded = false;
            _lowLossStreak = 0;
        }
        SafeAgentSend(() => _agentTransport.SendSetQualityAsync(
            new SetQualityBody(fps, maxDimension, maxBitrateBps)));
        SendSystemEvent("stream_settings_ack", StreamSettingsWire.BuildAck(
            true, Array.Empty<string>(), fps, maxDimension, maxBitrateBps,
            PointerInVideo));
    }

    /// <summary>
    /// Whether the pointer is drawn into the video rather than by the viewer.
    /// </summary>
    private bool PointerInVideo
        => StreamSettingsWire.PointerInVideo(_showCursorRequested, _clientSupportsLocalCursor,
        true);

    /// <summary>
    /// Tells the agent workers which way the pointer is drawn and, when asked, the viewer too.
    /// No-op while nothing changed.
    /// </summary>
    private void ApplyPointerMode(string cause, bool sendAck)
    {
        // Only a change of mode is sent on, so repeated calls are cheap.
        bool inVideo = PointerInVideo;
        if (inVideo == _appliedPointerInVideo)
        {
            return;
        }
        _appliedPointerInVideo = inVideo;
        _logger?.LogInformation(
            "Pointer mode changed ({Cause}): the pointer is now {Where}", cause,
            inVideo ? "in the video" : "drawn by the viewer");

        // The main agent is always told. The secure worker is told only while the secure desktop
        // is active and its transport is connected. The returned tasks are not awaited.
        SendCursorModeAsync(_agentTransport, secureWorker: false);
        if (_secureDesktopActive)
        {
            var secure = _secureAgentTransport;
            if (secure?.IsConnected == true)
            {
                SendCursorModeAsync(secure, secureWorker: true);
            }
        }
        if (sendAck)
        {
            SendStreamSettingsAck();
        }
    }

    private Task SendCursorModeAsync(IAgentSessionTransport transport, bool secureWorker)
    {
        // The flag is the inverse of PointerInVideo, so it is true when the viewer draws the
        // pointer.
        var body = new SetCursorModeBody(!PointerInVideo);
        if (secureWorker)
        {
            return SafeSecureAgentSend(() => transport.SendSetCursorModeAsync(body));
        }
        return SafeAgentSend(() => transport.SendSetCursorModeAsync(body));
    }

    /// <summary>
    /// Reports the requested ceilings, not the values congestion adaptation is currently using.
    /// </summary>
    private void SendStreamSettingsAck()
    {
        int fps, maxDimension, maxBitrateBps;
        lock (_congestionLock)
        {
            fps = _requestedFps;
            maxDimension = _requestedMaxDim;
            maxBitrateBps = _requestedMaxBitrate;
        }
        SendSystemEvent("stream_settings_ack", StreamSettingsWire.BuildAck(
            true, Array.Empty<string>(), fps, maxDimension, maxBitrateBps,
            PointerInVideo));
    }

    private void RequestClientInfoIfPossible()
    {
        if (!IsInputChannelOpen())
        {
            return;
        }
        // RecordAsk returns whether a fresh retry loop should start after this ask.
        bool retryFromStart = _viewerIdentity.RecordAsk();
        SendSystemEvent("client_info_request", null);
        // Sending host_info here also sets the baseline that RefreshHostInfoIfChanged compares
        // with.
        SendHostInfo(CurrentHostFeatures());
        if (retryFromStart)
        {
            StartViewerIdentityRetries();
        }
    }

    private bool IsInputChannelOpen()
    {
        var channel = _inputChannel;
        return channel != null && (channel.IsOpened || channel.readyState == RTCDataChannelState.open);
    }

    private void StartViewerIdentityRetries()
    {
        // The new source is swapped in atomically and the previous one is cancelled, so only one
        // retry loop stays live.
        var cts = new CancellationTokenSource();
        var token = cts.Token;
        CancelViewerIdentityRetries(Interlocked.Exchange(ref _viewerIdentityRetryCts, cts));
        _ = _viewerIdentity.RunRetriesAsync(
            () =>
            {
                _logger?.LogDebug("Asking the viewer who it is again (no answer yet)");
                SendSystemEvent("client_info_request", null);
            },
            (wait, t) => Task.Delay(wait, t),
            token);
    }

    private void ResetViewerIdentity()
    {
        _viewerIdentity.Reset();
        // Leaves the field null, so no retry source remains after a reset.
        CancelViewerIdentityRetries(Interlocked.Exchange(ref _viewerIdentityRetryCts, null));
    }

    /// <summary>
    /// Cancelling a source that has already been disposed throws ObjectDisposedException, and that
    /// exception is swallowed here.
    /// </summary>
    private static void CancelViewerIdentityRetries(CancellationTokenSource? cts)
    {
        try
        {
            cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Prefers the informational version with any build metadata after '+' removed. Example:
    /// "1.4.0+abc123" becomes "1.4.0". It falls back to the assembly version, and then to
    /// "unknown", which is also returned on any exception.
    /// </summary>
    private static string ResolveHostVersion()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            var attr = (AssemblyInformationalVersionAttribute?)
                Attribute.GetCustomAttribute(asm, typeof(AssemblyInformationalVersionAttribute));
            var informational = attr?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                var plus = informational.IndexOf('+');
                return plus >= 0 ? informational.Substring(0, plus) : informational;
            }

            return asm.GetName().Version?.ToString() ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    private void RequestDisplayInventoryFromAgent()
    {
        // The agent call is not awaited here, and any failure goes through SafeAgentSend.
        SafeAgentSend(() => _agentTransport.SendPrepareSessionAsync(new PrepareSessionBody(null)));
    }

    private void SendDisplayInventoryIfPossible()
    {
        // With no inventory cached, the viewer gets no reply now. Instead the agent is asked to
        // publish an inventory.
        var cached = _lastDisplayInventory;
        if (cached == null)
        {
            _logger?.LogInformation(
                "display inventory requested while the cache is cold — asking the agent to publish one");
            RequestDisplayInventoryFromAgent();
            return;
        }

        SendSystemEvent("display_inventory", SecondDisplayWire.BuildInventory(
            cached, SecondDisplayId, VirtualDisplayIdIn(cached)));
    }
}
