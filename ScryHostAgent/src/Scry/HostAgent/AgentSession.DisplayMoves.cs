/*
 * Keeps screen capture and input injection on the right monitor when displays change.
 * HandleDisplayChangeAsync queues work that moves capture to a replacement display when the
 * streamed one disappears, or otherwise calls FollowMovedDisplaysAsync to re-target the same
 * display if it moved. It then sends the display inventory over the pipe only when it differs from
 * the last one sent. Capture, input and encoder are read under _sessionLock, and after each switch
 * a key frame is forced and input bounds are refreshed from capture.
 */
using System.Drawing;
using Microsoft.Extensions.Logging;
using Scry.HostAgent.Capture;
using Scry.HostAgent.Input;
using Scry.Shared.Displays;
using Scry.Shared.Ipc;

namespace Scry.HostAgent;

/// <summary>
/// Runs one desktop agent session: streaming plus a stream of control messages
/// over a named pipe to the host.
/// </summary>
public sealed partial class AgentSession : IAsyncDisposable
{
    /// <summary>
    /// Returns false without switching when there is no capture, no active display, or CaptureMoved
    /// reports no move; otherwise returns the switch result. The why text only goes to the log.
    /// </summary>
    internal async Task<bool> FollowMovedDisplaysAsync(string why)
    {
        DesktopDuplicationService? capture;
        var activeDisplayId = 0;
        // Only the reference is taken under the lock, so the later await never holds it.
        lock (_sessionLock)
        {
            capture = _capture;
        }
        if (capture?.ActiveDisplayId is not { } persistedDisplayId)
        {
            return false;
        }
        activeDisplayId = persistedDisplayId;

        // When capture has no bounds, CaptureMoved receives null instead of a pixel tuple.
        var captureBounds = capture!.ActiveCaptureBounds;
        (int, int, int, int)? activeBoundsPixels = captureBounds is { } bounds
            ? (bounds.X, bounds.Y, bounds.Width, bounds.Height)
            : null;
        if (!DisplayHotPlug.CaptureMoved(activeDisplayId, activeBoundsPixels, BuildDisplayInventory().Displays))
        {
            return false;
        }

        // Switches to the same display id so capture takes up that display's new position.
        var ok = await capture.SwitchToDisplayAsync(activeDisplayId).ConfigureAwait(false);
        InputInjectionService? input;
        lock (_sessionLock)
        {
            input = _input;
            _encoder?.ForceKeyFrame();
        }
        // Set after the switch so input uses the capture rectangle now in effect.
        input?.SetActiveCaptureBounds(capture.ActiveCaptureBounds);

        _log.LogInformation(
            "Display {DisplayId} moved ({Why}): capture and input follow to {Bounds} (ok={Ok})",
            activeDisplayId, why, capture.ActiveCaptureBounds ?? Rectangle.Empty, ok);
        return ok;
    }

    private Task HandleDisplayChangeAsync()
    {
        // The work is queued and this method completes at once; any exception inside is caught and
        // logged only at debug level.
        EnqueueDisplayModeWork(async () =>
        {
            try
            {
                DesktopDuplicationService? capture;
                lock (_sessionLock)
                {
                    capture = _capture;
                }
                var pipe = _pipe;
                if (capture is null || pipe is null)
                {
                    // Without capture or pipe, no inventory is published either.
                    return;
                }
                var decision = DisplayHotPlug.Decide(
                    capture.ActiveDisplayId,
                    BuildDisplayInventory().Displays);
                if (decision.MoveCaptureToDisplayId is { } replacementDisplayId)
                {
                    _log.LogWarning(
                        "The display being streamed was disconnected; moving capture to display {DisplayId}",
                        replacementDisplayId);
                    var moved = await capture
                        .SwitchToDisplayAsync(replacementDisplayId)
                        .ConfigureAwait(false);
                    InputInjectionService? input;
                    lock (_sessionLock)
                    {
                        input = _input;
                        _encoder?.ForceKeyFrame();
                    }
                    input?.SetActiveCaptureBounds(capture.ActiveCaptureBounds);
                    if (!moved)
                    {
                        _log.LogWarning(
                            "Capture could not move to display {DisplayId} after the unplug",
                            replacementDisplayId);
                        // A failed move also skips publishing the inventory.
                        return;
                    }
                }
                else
                {
                    // The result is ignored, so the inventory check below still runs.
                    await FollowMovedDisplaysAsync("display change")
                        .ConfigureAwait(false);
                }

                var inventory = BuildDisplayInventory();
                // Repeated change events with an unchanged inventory send nothing.
                if (!DisplayHotPlug.Changed(_lastPublishedInventory, inventory))
                {
                    return;
                }

                var envelope = IpcEnvelopeFactory.Build(
                    "DisplayInventory",
                    inventory,
                    _args.SessionId);
                await pipe.WriteEnvelopeAsync(envelope).ConfigureAwait(false);
                // Recorded only after the write succeeds, so a failed send is retried on the next
                // change.
                _lastPublishedInventory = inventory;
                _log.LogInformation(
                    "Displays changed: published a new inventory ({Count} display(s), active={Active})",
                    inventory.Displays.Count,
                    inventory.ActiveDisplayId);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Handling a display change failed");
            }
        });
        return Task.CompletedTask;
    }
}
