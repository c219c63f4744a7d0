using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Scry.Host;
using Scry.Shared.Displays;
using Scry.Shared.Ipc;
using Scry.Host.VirtualDisplay;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace Scry.Host.Relay;

public partial class WebRtcSessionCoordinator
{
    private static readonly TimeSpan IceDisconnectGrace = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan IceRestartTrigger = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan VideoStatsInterval = TimeSpan.FromSeconds(2);
    // Asking the agent's display service for its inventory can take a moment,
    // but never this long; silence this long means it is gone.
    private static readonly TimeSpan HostDisplayReplyTimeout = TimeSpan.FromSeconds(10);

    // Shared by all sessions: when the last recovery from a wedged encoder
    // ran, and the lock that guards it.
    private static DateTimeOffset s_lastWedgeRecoveryAt = DateTimeOffset.MinValue;
    private static readonly object s_wedgeSync = new();

    // Takes the video codec the browser's answer chose.
    private void NormalizeNegotiatedCodec(List<VideoFormat> formats)
    {
        if (formats.Count == 0)
        {
            return;
        }
        var rawCodec = formats[0].FormatName ?? formats[0].Codec.ToString();
        var codec = rawCodec?.ToUpperInvariant();
        var negotiated = codec == "VP8" ? VideoCodecsEnum.VP8 : VideoCodecsEnum.H264;
        var previousCodec = _activeCodec;
        _activeCodec = negotiated;
        // The browser's answer to a second offer is about the second window's
        // track, not the one the capture is feeding. Restarting the shared
        // capture for it would replace the negotiated video codec, just
        // announced, with the codec this answer happens to use, and the first
        // window would start receiving frames the encoder is no longer
        // configured to give its codec.
        if (SuppressCaptureRestartForSecondAnswer(_activeCodec, previousCodec))
        {
            _logger?.LogInformation("Video codec unchanged ({Codec}) in the answer to the second window's offer",
                _activeCodec);
            return;
        }
        _logger?.LogInformation("Video codec negotiated: {Codec}{Note}", _activeCodec,
            _activeCodec == VideoCodecsEnum.H264 ? " (profile-level-id=42e033)" : string.Empty);
        // Matched and negotiated: the capture can start, with the codec this
        // answer announced.
        _ = SendStartCaptureToAgentAsync("codec negotiated");
        _pendingNegotiation = false;
        _codecRenegotiated?.TrySetResult(true);
        if (_audioTrack != null)
        {
            _ = _audio.HelperReadyAsync();
        }
    }

    // How long to wait for the browser to answer the offer that follows a
    // codec change triggered by a captured frame.
    private static readonly TimeSpan CodecAnswerWait = TimeSpan.FromMilliseconds(1500);

    // ---- Second virtual display ----

    // How long the agent gets to answer a request to set the mode of the
    // display this host made.
    private static readonly TimeSpan VirtualModeTimeout = TimeSpan.FromSeconds(5);

    // ---- Second capture, on the agent ----

    // Also called with a reason the agent does not know: a stop the agent
    // cannot tell from its own file, and so never removes, is still a stop
    // the viewer asked for.
    private async Task StopSecondCaptureAsync(string reason)
    {
        // Without a connected agent there is nothing to stop and no confirmation could come, so
        // this returns at once instead of waiting out the timeout.
        if (!_agentTransport.IsConnected)
        {
            return;
        }
        // Registered before the request and bound to its id before the
        // wait: a confirmation must not reach the waiter as an unknown
        // message, and one from an earlier request must not confirm this.
        var reply = _secondReply.Begin();
        try
        {
            var correlationId = await _agentTransport.SendSecondCaptureStopAsync(
                new StopCaptureBody(reason, (int)CaptureSlot.Second)).ConfigureAwait(false);
            // Binding after the send is the earliest point the id is known; the reply slot was
            // already open, so a confirmation racing the send is still matched.
            _secondReply.Bind(correlationId, out _);
            await reply.WaitAsync(SecondDisplayWire.CaptureTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger?.LogDebug("second display: no stop confirmation in time");
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "second display: stopping the capture failed");
        }
        finally { _secondReply.End(out _); }
    }

    // A capture changing its own mind is the agent's to report: the
    // window's setup can fail while the connection stays up. Only for the
    // session the window is open in.
    private void OnAgentCaptureSlotState(CaptureSlotStateBody body, string correlationId)
    {
        // A confirmation for a pending stop is consumed here and never treated as a spontaneous
        // change of the capture.
        if (_secondReply.TryAccept(correlationId, body))
        {
            return;
        }
        if (_ended || body.Slot != (int)CaptureSlot.Second)
        {
            return;
        }
        _ = HandleSecondCaptureChangedAsync(body);
    }

    // The agent reports on the second window's capture: a new size while it
    // runs, or that it ended by itself. Reports about another display than
    // the open one, or after the session ended, are ignored.
    private async Task HandleSecondCaptureChangedAsync(CaptureSlotStateBody body)
    {
        await _secondLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // The display id is compared under the lock: a report for a display the window has
            // since left must not resize or close the new one.
            if (_ended || SecondDisplayId is not { } display || body.DisplayId != display)
            {
                return;
            }
            if (body.Running)
            {
                _secondWidth = body.Width;
                _secondHeight = body.Height;
                SendSecondDisplayState(CurrentSecondDisplayState());
                return;
            }
            // Without this check, the deliberate stop for the lock screen would be reported back
            // as a failure and close the window.
            if (_secondPausedForLock)
            {
                // The capture was stopped for the lock screen on purpose.
                return;
            }
            _logger?.LogInformation("second display {DisplayId} ended by itself ({Reason})",
                display, body.Reason);
            await CloseSecondDisplayAsync(SecondDisplayState.Failed("capture"))
                .ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger?.LogWarning(e, "Handling the second capture's change failed");
        }
        finally
        {
            _secondLock.Release();
        }
    }

    // Lock screen: the second window shows the lock picture and takes no
    // input, so its capture is stopped until the desktop is unlocked.
    private async Task PauseSecondDisplayForLockAsync()
    {
        // Repeated lock notifications stop the capture once; the flag also tells the resume path
        // there is something to restart.
        if (SecondDisplayId is null || _secondPausedForLock)
        {
            return;
        }
        // Set before the stop is sent, so the agent's "not running" report that follows is already
        // recognised as intended.
        _secondPausedForLock = true;
        _logger?.LogInformation("Lock screen: the second window shows the lock picture and takes no input");
        await StopSecondCaptureAsync("secure_desktop_active").ConfigureAwait(false);
    }

    private async Task ResumeSecondDisplayAfterLockAsync()
    {
        await _secondLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Resumes only a window paused for the lock with a known codec; an unlock without an
            // earlier pause does nothing.
            if (_ended || SecondDisplayId is not { } display
                || !_secondPausedForLock || _secondCodec is not { } codec)
            {
                return;
            }
            var size = await StartSecondCaptureAsync(display, codec).ConfigureAwait(false);
            // The session can end while the capture starts; nothing is reported or closed for a
            // session that is gone.
            if (_ended)
            {
                return;
            }
            if (size is null)
            {
                await CloseSecondDisplayAsync(SecondDisplayState.Failed("capture"))
                    .ConfigureAwait(false);
                return;
            }
            _logger?.LogInformation("Unlocked: the second window shows display {DisplayId} again", display);
            // Clearing the last keyframe time lets the forced keyframe through without waiting for
            // any rate limit based on that time.
            _lastSecondKeyframeTickMs = 0;
            ForceSecondKeyframe("unlocked");
        }
        catch (Exception e)
        {
            _logger?.LogWarning(e, "Resuming the second window after the lock screen failed");
        }
        finally
        {
            _secondLock.Release();
        }
    }

    private void SendSecondSwitchFailed(string message)
    {
        _logger?.LogInformation("second window display switch failed: {Message}", message);
        SendSystemEvent("display_switch_failed", SecondDisplayWire.SwitchFailed(message, (int)CaptureSlot.Second));
    }

    // ---- Routing of viewer input, and confirmations from the agent ----

    // 1 the first window, 2 the second: which window a viewer input message
    // is about. A missing slot means the first window. A support session has
    // one window, and input for any slot is sent to it without a slot.
    // Input for the second window passes only while that window takes input.
    private InputEventBody RouteInputSlot(InputEventBody body)
    {
        var slot = body.Slot;
        // Null and 1 both mean the first window, so older viewers that send no slot keep working
        // unchanged.
        if (slot is null or (int)CaptureSlot.First)
        {
            return body;
        }
        if (_isSupportSession)
        {
            // The slot is stripped rather than the message dropped: a support session has no
            // second window, and its one window gets all input.
            return body with { Slot = null };
        }
        // An up always passes: it must be able to end a press, whichever
        // window it is addressed to.
        if (body.EventType == "mouse-up")
        {
            return body;
        }
        // Any slot other than 1 or 2 is dropped, as is second-window input while that window takes
        // none; null means drop.
        return slot == (int)CaptureSlot.Second && SecondInputOpen ? body : null;
    }

    // A second-window answer or failure arriving after its session moved
    // on: ignored, or it would decide the new session's window.
    private bool StillThisSession(int token, RTCPeerConnection pc)
    {
        // All three must hold: the session not ended, the same peer connection, and the same
        // second-session token, so a reply from a replaced connection or an earlier open is
        // discarded.
        return !_ended && ReferenceEquals(_pc, pc)
            && Volatile.Read(ref _secondSessionToken) == token;
    }

    private SecondDisplayState CurrentSecondDisplayState()
    {
        // Open only when both a display and a media id are known; a display chosen before its
        // track is negotiated reports as closed.
        return SecondDisplayId is { } id && _secondMid is { } mid
            ? SecondDisplayState.Open(id, mid, _secondWidth, _secondHeight,
                isVirtual: id == VirtualDisplayId)
            : SecondDisplayState.Closed;
    }

    private void SendSecondDisplayState(SecondDisplayState state)
    {
        _logger?.LogInformation("second_display_state on={On} ok={Ok} display={Display} mid={Mid} {Width}x{Height} detail={Detail}",
            state.On, state.Ok, state.DisplayId?.ToString() ?? "none", state.Mid ?? "none",
            state.Width, state.Height, state.DetailCode ?? "none");
        SendSystemEvent("second_display_state", SecondDisplayWire.BuildState(state));
    }

    // The display Scry owns. Never inferred from size, order, or the name
    // Windows invents; see VirtualDisplayPolicy. Null when an inventory has
    // none.
    private static int? VirtualDisplayIdIn(DisplayInventoryBody inventory)
    {
        if (inventory is null)
        {
            return null;
        }
        foreach (var display in inventory.Displays)
        {
            // The first display on an adapter of ours is taken; the inventory order decides if
            // there were ever more than one.
            if (VirtualDisplayPolicy.IsOurAdapter(display.Adapter))
            {
                return display.Id;
            }
        }
        return null;
    }

    // The display this host made, while any inventory has shown it.
    private int? VirtualDisplayId => VirtualDisplayIdIn(_lastDisplayInventory);

    // The displays in the last inventory that this host did not make.
    private int RealDisplayCount()
    {
        var inventory = _lastDisplayInventory;
        // With no inventory yet this counts zero real displays rather than failing.
        return inventory is null
            ? 0
            : inventory.Displays.Count(d => !VirtualDisplayPolicy.IsOurAdapter(d.Adapter));
    }

    // Whether the second window's own display may be made: never in a
    // support session, never after a creation this session already failed,
    // and never while the host has no provider on this machine.
    private bool VirtualDisplayAvailable()
    {
        // A failure earlier in the session blocks later attempts, so a broken provider is not
        // retried on every open.
        if (_virtualDisplays is null || _isSupportSession || _virtualFailedThisSession)
        {
            return false;
        }
        return _virtualDisplays.WhyUnavailable() is null;
    }

    // Removes the display this host made, if it still exists.
    private async Task RemoveVirtualDisplayAsync(string reason)
    {
        var virtualDisplay = _virtualDisplays;
        // Does nothing when there is no provider or its display is already gone, so it may be
        // called on any close path.
        if (virtualDisplay is not { Exists: true })
        {
            return;
        }
        _logger?.LogInformation("second display (Scry's own): removing it ({Reason})", reason);
        await virtualDisplay.RemoveAsync(reason).ConfigureAwait(false);
    }
    // Creates the display at the asked size and waits until the agent's
    // inventory lists it. Null when it could not be made, or was not listed
    // in time.
    //
    // A display this host already holds is removed first and given time to
    // leave the inventory, so the new one is not mistaken for the old.
    private async Task<int?> MakeVirtualDisplayAsync(IVirtualDisplayHost host, PixelSize wanted)
    {
        var started = Stopwatch.StartNew();
        if (host.Exists)
        {
            await host.RemoveAsync("made again at a new size").ConfigureAwait(false);
            // Up to 3 seconds for the old display to leave the inventory; otherwise the new one
            // could be read as present while the old id was still listed.
            var gone = started.Elapsed + TimeSpan.FromSeconds(3);
            var askedGone = false;
            while (VirtualDisplayId is not null && started.Elapsed < gone && !_ended)
            {
                // One extra inventory request after 1 second, in case the removal's push was
                // missed.
                if (!askedGone && started.Elapsed > TimeSpan.FromSeconds(1))
                {
                    askedGone = true;
                    RequestDisplayInventoryFromAgent();
                }
                await Task.Delay(50).ConfigureAwait(false);
            }
        }
        // Read before creating, so only an inventory that arrives after this point can confirm the
        // new display.
        var sequence = Volatile.Read(ref _inventorySequence);
        if (!await host.CreateAsync(wanted).ConfigureAwait(false))
        {
            return null;
        }
        // Waits for a new inventory that lists the Scry display.
        //
        // Bounded: this method has to return, or the second window's open
        // stops with it. An agent that never reports the display answers as
        // "not listed", not as a hang.
        var deadline = started.Elapsed + VirtualDisplayPolicy.ArrivalTimeout;
        var nextAsk = TimeSpan.FromSeconds(1);
        while (started.Elapsed < deadline && !_ended)
        {
            // Both a newer inventory and a listed display are needed: a stale inventory could
            // still list the removed one.
            if (Volatile.Read(ref _inventorySequence) != sequence && VirtualDisplayId is { } listed)
            {
                _logger?.LogInformation(
                    "second display (Scry's own): display {Display} listed {Ms} ms after the request",
                    listed, started.ElapsedMilliseconds);
                return listed;
            }
            // A push can be missed: keep asking until the display shows up
            // or this gives up.
            if (started.Elapsed > nextAsk)
            {
                // About one request a second: the first after 1 second, each later one a second
                // after the last.
                nextAsk = started.Elapsed + TimeSpan.FromSeconds(1);
                RequestDisplayInventoryFromAgent();
            }
            await Task.Delay(50).ConfigureAwait(false);
        }
        _logger?.LogWarning(
            "second display (Scry's own): not in the agent's inventory after {Seconds} s",
            (int)VirtualDisplayPolicy.ArrivalTimeout.TotalSeconds);
        return null;
    }

    private async Task<PixelSize?> SetVirtualDisplayModeAsync(int displayId, PixelSize wanted)
    {
        var reply = _virtualModeReply.Begin();
        // Stays null on timeout or failure, which makes this method return null rather than a
        // size.
        VirtualDisplayModeStateBody state = null;
        try
        {
            var correlationId = await _agentTransport.SendSetVirtualDisplayModeAsync(
                new SetVirtualDisplayModeBody(displayId, wanted.Width, wanted.Height)).ConfigureAwait(false);
            _virtualModeReply.Bind(correlationId, out _);
            state = await reply.WaitAsync(VirtualModeTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger?.LogWarning("second display (Scry's own): no answer from the agent about its mode");
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "second display (Scry's own): asking the agent to set its mode failed");
        }
        finally
        {
            _virtualModeReply.End(out _);
        }

        _logger?.LogInformation("second display (Scry's own): mode {Wanted} -> ok={Ok} {W}x{H} {Detail}",
            wanted, state?.Ok, state?.Width, state?.Height, state?.Detail ?? string.Empty);
        // The size returned is the one the agent reports, which can differ from the size asked
        // for.
        return state is { Ok: true } ? new PixelSize(state.Width, state.Height) : null;
    }

    // An agent reply with nobody waiting is only logged.
    private void OnAgentVirtualDisplayModeState(VirtualDisplayModeStateBody body, string correlationId)
    {
        // Only a reply whose id matches the pending request is taken; any other is logged and
        // dropped.
        if (_virtualModeReply.TryAccept(correlationId, body))
        {
            return;
        }
        _logger?.LogDebug("VirtualDisplayModeState with no request waiting (ok={Ok})", body.Ok);
    }

    // The display this host made failed. A second window on it is closed;
    // otherwise the failure is only reported. The display is then removed.
    private async Task VirtualDisplayFailedAsync(bool secondWindowWasOnIt)
    {
        _virtualFailedThisSession = true;
        // Besides the caller's flag, the current ids are compared, in case the window moved onto
        // this display after the caller looked.
        if (secondWindowWasOnIt || (SecondDisplayId is not null && SecondDisplayId == VirtualDisplayId))
        {
            await CloseSecondDisplayAsync(SecondDisplayState.Failed("virtualFailed"))
                .ConfigureAwait(false);
        }
        else
        {
            SendSecondDisplayState(SecondDisplayState.Failed("virtualFailed"));
        }
        // Removed after the window is closed, so the capture is stopped before its display goes
        // away.
        await RemoveVirtualDisplayAsync("failed").ConfigureAwait(false);
        RefreshHostInfoIfChanged();
    }

    // End of a session here: a display this host made is removed at once,
    // or released after a grace period.
    private async Task ReleaseVirtualDisplayForSessionEndAsync(bool immediate)
    {
        var virtualDisplay = _virtualDisplays;
        if (virtualDisplay is not { Exists: true })
        {
            return;
        }
        if (immediate)
        {
            await virtualDisplay.RemoveAsync("session ended here or the host stopped").ConfigureAwait(false);
        }
        else
        {
            // Not immediate: the display is kept for a grace period instead of removed now.
            virtualDisplay.ReleaseWithGrace();
        }
    }
}
