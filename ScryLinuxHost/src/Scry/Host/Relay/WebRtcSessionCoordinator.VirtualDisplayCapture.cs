/*
 * Sets up Scry's own virtual display as the session's second display and starts capturing it
 * through the agent. SetupVirtualDisplayAndCaptureAsync holds the virtual display host for its
 * whole run. It asks VirtualDisplayPolicy whether to create the display or change its mode, then
 * restarts capture on a display already shown as second, refreshes a running one with a keyframe,
 * or opens a new second display. After each await it checks the session token and peer connection,
 * so a session that changed meanwhile stops there. StartSecondCaptureAsync sends a slot 2 capture
 * request and waits for the agent's slot state reply; while the lock screen is up it takes the
 * size from the last display list instead.
 */
using System.Drawing;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;
using Scry.Host.VirtualDisplay;
using Scry.Shared.Ipc;
using Scry.Shared.Displays;

namespace Scry.Host.Relay;

public partial class WebRtcSessionCoordinator
{
    public async Task SetupVirtualDisplayAndCaptureAsync(PixelSize wanted)
    {
        IVirtualDisplayHost? displays = _virtualDisplays;
        // With no display host, or in a support session, failure "noDisplay" is reported before
        // anything is held.
        if (displays is null || _isSupportSession)
        {
            SendSecondDisplayState(SecondDisplayState.Failed("noDisplay"));
            return;
        }
        // Hold is paired with Release in the finally, so every later path, including early returns
        // and exceptions, releases the host.
        displays.Hold();
        try
        {
            RTCPeerConnection? pc = _pc;
            if (pc is null) return;
            // The token is read once; StillThisSession compares against it after each await to
            // notice a session that changed while waiting.
            int token = Volatile.Read(ref _secondSessionToken);

            int? knownId = VirtualDisplayId;
            // With no display to reuse, none is created while the secure desktop is active, and
            // capture failure is reported.
            if (knownId is null && _secureDesktopActive)
            {
                SendSecondDisplayState(SecondDisplayState.Failed("capture"));
                return;
            }
            DisplayInfo? known = knownId is int k
                ? _lastDisplayInventory?.Displays.FirstOrDefault(d => d.Id == k)
                : null;
            // DecideResize is consulted only when an id, the size the host created it for, and its
            // entry in the last inventory all exist; if, for example, the id is known but missing
            // from the inventory, the result is Create.
            VirtualResize decision = knownId is not null
                && displays.CreatedFor is { } last
                && known is not null
                ? VirtualDisplayPolicy.DecideResize(
                    last, new PixelSize(known.Width, known.Height), wanted)
                : VirtualResize.Create;
            _logger?.LogInformation(
                "second display (Scry's own) at {Wanted}: display {Display} -> {Decision}",
                wanted, knownId?.ToString() ?? "none", decision);

            // True when the found display is already shown as second; such a display must have its
            // capture stopped and restarted if it is made again.
            bool sameDisplay = knownId is not null && SecondDisplayId == knownId;
            if (decision == VirtualResize.Create)
            {
                if (sameDisplay)
                {
                    // Frames are marked as not flowing before the old capture is stopped.
                    _secondFramesFlow = false;
                    await StopSecondCaptureAsync("display made again").ConfigureAwait(false);
                }
                int? created = await MakeVirtualDisplayAsync(displays, wanted).ConfigureAwait(false);
                if (!StillThisSession(token, pc)) return;
                if (created is null)
                {
                    await VirtualDisplayFailedAsync(sameDisplay).ConfigureAwait(false);
                    return;
                }
                knownId = created.Value;
            }
            else if (decision == VirtualResize.Recreate)
            {
                // knownId is non-null here, because any decision other than Create required it;
                // the mode change returns the new size, or null on failure.
                PixelSize? after = await SetVirtualDisplayModeAsync(knownId!.Value, wanted)
                    .ConfigureAwait(false);
                if (!StillThisSession(token, pc)) return;
                if (after is null)
                {
                    await VirtualDisplayFailedAsync(sameDisplay).ConfigureAwait(false);
                    return;
                }
                // SecondDisplayId is checked again because it may have changed during the await;
                // only then is the new size stored.
                if (sameDisplay && SecondDisplayId == knownId)
                {
                    _secondWidth = after.Value.Width;
                    _secondHeight = after.Value.Height;
                }
            }

            if (sameDisplay && decision == VirtualResize.Create)
            {
                // The restarted capture uses the second display's own codec if one is set,
                // otherwise the active codec.
                VideoCodecsEnum codec = _secondCodec ?? _activeCodec;
                Size? size = await StartSecondCaptureAsync(knownId!.Value, codec)
                    .ConfigureAwait(false);
                if (!StillThisSession(token, pc)) return;
                if (size is null)
                {
                    await CloseSecondDisplayAsync(
                            SecondDisplayState.Failed("capture"))
                        .ConfigureAwait(false);
                    return;
                }
                // Second display state is written only after capture has started; the last
                // keyframe time is cleared before a keyframe is forced.
                _secondDisplayIdOrZero = knownId.Value;
                _secondWidth = size.Value.Width;
                _secondHeight = size.Value.Height;
                _secondFramesFlow = true;
                _lastSecondKeyframeTickMs = 0;
                ForceSecondKeyframe("Scry's display made again");
                SendSecondDisplayState(CurrentSecondDisplayState());
                SendDisplayInventoryIfPossible();
                return;
            }

            // An existing second display whose frames already flow only needs a keyframe and state
            // updates after a resize, not a new capture.
            if (SecondDisplayId == knownId && _secondFramesFlow)
            {
                ForceSecondKeyframe("Scry's display resized");
                SendSecondDisplayState(CurrentSecondDisplayState());
                SendDisplayInventoryIfPossible();
                return;
            }
            await OpenSecondDisplayAsync(knownId!.Value).ConfigureAwait(false);
            if (!StillThisSession(token, pc)) return;
            // If opening did not make this display the second one, the virtual display is removed.
            if (SecondDisplayId != knownId) await RemoveVirtualDisplayAsync(
                "second window did not open").ConfigureAwait(false);
        }
        catch (Exception ex) { _logger?.LogWarning(ex, "second display: opening failed"); }
        finally { displays.Release(); }
    }

    /// <summary>
    /// Ask the agent to start capturing <paramref name="displayId"/> — Scry's own virtual display, with
    /// the viewing encoder's fps, size limit and bitrate.
    /// Returns the captured frame size; null when there is no agent, the agent did not answer, or the
    /// capture failed.
    /// </summary>
    private async Task<Size?> StartSecondCaptureAsync(int displayId, VideoCodecsEnum codec)
    {
        if (_secureDesktopActive)
        {
            // The lock screen is up: Scry's display stays paused on the lock picture until unlock,
            // and its size is taken from the last display list.
            DisplayInventoryBody? snapshot = _lastDisplayInventory;
            DisplayInfo? shown = snapshot?.Displays.FirstOrDefault(d => d.Id == displayId);
            if (shown is null) return null;
            _secondPausedForLock = true;
            _logger?.LogInformation(
                "second display {DisplayId}: the lock screen is up, it shows the lock picture until unlock",
                displayId);
            return new Size(shown.Width, shown.Height);
        }
        // Without a connected agent the method returns null.
        if (!_agentTransport.IsConnected) return null;
        int fps;
        int maxDimension;
        int maxBitrate;
        // The three limits are read under one lock, so they come from the same setting.
        lock (_congestionLock)
        {
            fps = _requestedFps;
            maxDimension = _requestedMaxDim;
            maxBitrate = _requestedMaxBitrate;
        }
        var body = new StartCaptureBody(
            WireCodecName(codec), fps, maxDimension, maxBitrate, DisplayId: displayId,
            Slot: 2);
        CaptureSlotStateBody? reply = null;
        // The reply wait begins before sending, so a reply that arrives while the request is still
        // being sent is not lost.
        Task<CaptureSlotStateBody> replyArrives = _secondReply.Begin();
        try
        {
            _secondStartSent = true;
            // The answer can arrive while the request is still being sent: bind the request's id
            // and handle a reply that was already there.
            string requestId = await _agentTransport
                .SendSecondCaptureStartAsync(body).ConfigureAwait(false);
            if (_secondReply.Bind(requestId, out CaptureSlotStateBody? bound) && bound is not null)
                OnAgentCaptureSlotState(bound, null);
            reply = await replyArrives
                .WaitAsync(SecondDisplayWire.CaptureTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger?.LogWarning(
                "second display: no answer from the agent within {Seconds} s",
                (int)SecondDisplayWire.CaptureTimeout.TotalSeconds);
        }
        catch (Exception ex) { _logger?.LogWarning(ex, "second display: asking the agent to capture failed"); }
        finally
        {
            // Close the request; a reply left over from it is still handled.
            if (_secondReply.End(out CaptureSlotStateBody? leftover) && leftover is not null)
                OnAgentCaptureSlotState(leftover, null);
        }
        // A reply that is not running or names another display counts as failure, just like no
        // reply.
        if (reply is null || !reply.Running || reply.DisplayId != displayId)
        {
            _logger?.LogInformation(
                "second display {DisplayId}: capture did not start ({Reason})",
                displayId, reply?.Reason ?? "no answer");
            return null;
        }
        // Real capture has started, so the lock pause flag is cleared.
        _secondPausedForLock = false;
        return new Size(reply.Width, reply.Height);
    }
}
