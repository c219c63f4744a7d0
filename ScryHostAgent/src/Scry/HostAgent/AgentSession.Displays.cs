/*
 * Handles display changes for the second capture slot and virtual-display mode requests from the
 * viewer. When displays change, the code decides whether the second window survives, updates the
 * input bounds, restarts capture and forces a key frame only if the bounds moved, then reports the
 * slot state over the pipe. A mode request is checked, applied, waited on until the new size shows
 * up, and answered with a VirtualDisplayModeState envelope carrying the request id. Slot fields
 * are read under _slot2Lock and session fields under _sessionLock, and each lock is released
 * before any await.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using Scry.HostAgent.Capture;
using Scry.HostAgent.Input;
using Scry.Shared.Displays;
using Scry.Shared.Ipc;

namespace Scry.HostAgent;

public sealed partial class AgentSession : IAsyncDisposable
{
    // Continuous mode omits StartCaptureAckBody.SessionInfo (learned screen size / server IP), so the viewer never updated its status line. Resend it periodically once the pipe is up.
    private static readonly TimeSpan CaptureStatsInterval = TimeSpan.FromSeconds(2);
    // The work round-trip, not the 4 kHz poll. The viewer coalesces, so per-move chatter is wasted work at both ends.
    private static readonly TimeSpan CursorPollInterval = TimeSpan.FromMilliseconds(33);
    private static readonly TimeSpan ClipboardPollInterval = TimeSpan.FromMilliseconds(350);
    private static readonly TimeSpan ScreenSettleTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan CredentialReofferInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan DisplayChangeSettle = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds; with a Frequency of 10,000,000, 25,000 ticks gives
    /// 2.5 ms.
    /// </summary>
    private static double TicksToMs(long ticks) => ticks * 1000d / Stopwatch.Frequency;

    private async Task SecondDisplaysChangedAsync()
    {
        // The slot id and capture service are copied out under the lock so the awaits below run
        // without holding it.
        int id;
        DesktopDuplicationService capture;
        lock (_slot2Lock)
        {
            if (_slot2DisplayId == null || _capture2 is null) return;
            id = _slot2DisplayId.Value;
            capture = _capture2;
        }
        int? primaryId;
        lock (_sessionLock)
        {
            primaryId = _capture?.ActiveDisplayId;
        }

        var inventory = BuildDisplayInventory().Displays;
        // The end reason is "same_display" when the primary capture now shows this display, and
        // "display_gone" otherwise.
        if (!SecondDisplayChoice.KeepsSecondWindow(id, primaryId, inventory))
        {
            await EndSecondCaptureByItselfAsync(primaryId == id ? "same_display" : "display_gone").ConfigureAwait(false);
            return;
        }

        var now = ScreenBoundsOf(id);
        // If no screen matches the id yet, nothing changes and capture keeps its old bounds.
        if (now == null) return;

        var before = capture.ActiveCaptureBounds;
        // Input bounds are refreshed before the comparison, so pointer mapping follows the screen
        // even when capture is not restarted.
        SetSecondInputBounds(now);

        // Steady state: nothing changed, so no restart (a virtual display broadcasts on every mode event).
        if (before != null && before.Value == now.Value)
            return;

        _log.LogInformation(
            "Second display {DisplayId} is now {W}x{H} at ({X},{Y}): capturing it again",
            id, now.Value.Width, now.Value.Height, now.Value.X, now.Value.Y);

        // If capture cannot move to the display, the second slot shuts itself down rather than
        // streaming a stale target.
        if (!await capture.SwitchToDisplayAsync(id).ConfigureAwait(false))
        {
            await EndSecondCaptureByItselfAsync("capture_failed").ConfigureAwait(false);
            return;
        }

        // The mode changed, so the decoder's reference is gone: restart CLEANLY, or the next frame starts a
        // corrupt-tail decode (blocky garbage to the first IDR).
        ForceSecondKeyFrame("display size changed");

        // _pipe is read once into a local, so the null check and the send use the same pipe.
        var pipeNow = _pipe;
        if (pipeNow != null)
            await SendSlotStateAsync(pipeNow, true, id, now.Value.Size).ConfigureAwait(false);
    }

    private void SetSecondInputBounds(System.Drawing.Rectangle? bounds)
    {
        InputInjectionService? input;
        lock (_sessionLock) { input = _input; }
        input?.SetSecondSlotBounds(bounds);
    }

    private void ReapplySecondInputBounds(InputInjectionService input)
    {
        int? id;
        lock (_slot2Lock)
            id = _capture2 == null ? null : _slot2DisplayId;
        // With no second capture running, the bounds are cleared to null.
        input.SetSecondSlotBounds(id == null ? null : ScreenBoundsOf(id.Value));
    }

    /// <summary>
    /// Matches a screen by the trailing digits of its device name, so a name ending "DISPLAY3"
    /// matches id 3. The first match wins, and null means no screen has that number.
    /// </summary>
    private static System.Drawing.Rectangle? ScreenBoundsOf(int displayId)
    {
        foreach (var screen in Screen.AllScreens)
        {
            var match = Regex.Match(screen.DeviceName ?? string.Empty, @"(\d+)$");
            if (match.Success && int.TryParse(match.Groups[1].Value, out var n) && n == displayId)
                return screen.Bounds;
        }
        return null;
    }

    private async Task HandleSetVirtualDisplayModeAsync(SetVirtualDisplayModeBody body, PipeClient pipe, string? requestId)
    {
        // Adopts this pipe only if the session has none yet.
        _pipe ??= pipe;
        var outcome = ApplyVirtualDisplayMode(body);
        if (outcome.Ok)
        {
            // The broadcast says a mode is active; the output's own table is what says the size. Reporting before it lands tells the viewer
            // to renegotiate against the size that was there a moment ago.
            var device = Scry.Shared.Displays.PreferredDisplay.DeviceNameFromDisplayId(body.DisplayId);
            if (device != null)
                await Win32DisplayModes.WaitForScreenSizeAsync(
                    device, outcome.Width, outcome.Height, ScreenSettleTimeout).ConfigureAwait(false);
        }
        // Logged on both success and failure, with the detail code when there is one.
        _log.LogInformation("Second display {DisplayId}: mode {Width}x{Height} -> ok={Ok} {Detail}",
            body.DisplayId, outcome.Width, outcome.Height, outcome.Ok, outcome.Detail ?? string.Empty);
        try
        {
            var msg = IpcEnvelopeFactory.Build("VirtualDisplayModeState", outcome,
                sessionId: _args.SessionId, correlationId: requestId);
            await pipe.WriteEnvelopeAsync(msg).ConfigureAwait(false);
        }
        catch (Exception ex) { _log.LogDebug(ex, "VirtualDisplayModeState emit failed"); }
    }

    // Only our own virtual display. The viewer names it here, by id.
    private VirtualDisplayModeStateBody ApplyVirtualDisplayMode(SetVirtualDisplayModeBody body)
    {
        // Mode changes are refused outright in secure-desktop mode.
        if (_args.SecureDesktopMode)
            return new VirtualDisplayModeStateBody(false, body.DisplayId, 0, 0, "refused");

        var device = Scry.Shared.Displays.PreferredDisplay.DeviceNameFromDisplayId(body.DisplayId);
        if (device == null) return new VirtualDisplayModeStateBody(false, body.DisplayId, 0, 0, "gone");
        // The device must map to an adapter that the policy recognises as ours, otherwise
        // "not_ours" comes back.
        if (!DisplayAdapterPaths.ByGdiName().TryGetValue(device, out var adapter)
            || !Scry.Shared.Displays.VirtualDisplayPolicy.IsOurAdapter(adapter))
            return new VirtualDisplayModeStateBody(false, body.DisplayId, 0, 0, "not_ours");

        var display = new Win32DisplayModes();
        if (display.CurrentMode(device) is not { } current)
            return new VirtualDisplayModeStateBody(false, body.DisplayId, 0, 0, "gone");
        // Already at the requested size: reported as ok without touching the display.
        if (current.PixelWidth == body.Width && current.PixelHeight == body.Height)
            return new VirtualDisplayModeStateBody(true, body.DisplayId, body.Width, body.Height);

        // Applies the mode at 60 Hz, then re-reads the current mode so the reply carries the real
        // size. An Applied result is ok only if that size matches: a request for 1920x1080 that
        // reads back 1920x1080 is ok, while an unreadable mode reads back 0x0 and is not. Any
        // other result is "refused".
        var result = Win32DisplayModes.ApplySaved(device, body.Width, body.Height, 60);
        var after = display.CurrentMode(device);
        int w = after?.PixelWidth ?? 0, h = after?.PixelHeight ?? 0;
        return result switch
        {
            Win32DisplayModes.ApplyResult.Applied => new VirtualDisplayModeStateBody(
                w == body.Width && h == body.Height, body.DisplayId, w, h),
            Win32DisplayModes.ApplyResult.NoSuchMode => new VirtualDisplayModeStateBody(false, body.DisplayId, w, h, "no_mode"),
            _ => new VirtualDisplayModeStateBody(false, body.DisplayId, w, h, "refused"),
        };
    }

    private async Task DisplayChangedAsync()
    {
        // The engine is given the captured device, or null; a null outcome means there is no
        // follow-up.
        var outcome = _displayEngine.DisplaysChanged(CapturedDeviceOrNull());
        if (outcome is not null) await AfterDisplayModeOutcomeAsync(outcome).ConfigureAwait(false);
    }
}
