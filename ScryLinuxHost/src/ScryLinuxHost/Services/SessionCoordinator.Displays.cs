using System.Text.Json;
using Scry.Shared.Displays;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using ArrangeRequest = Scry.Shared.Displays.DisplayArrangeRequest;

namespace ScryLinuxHost.Services;

/// <summary>
/// The second display and the display arrangement, as the Windows coordinator carries them out: a
/// <c>second_display_request</c> is decided by <see cref="SecondDisplayChoice"/> and shown as a second capture
/// (slot 2) on a second video track, offered to the viewer again; a <c>display_arrange_request</c> is checked and
/// planned by <see cref="DisplayArrangeWire"/> and applied by the arranger. Both are answered with the events the
/// viewer reads (<c>second_display_state</c>, <c>display_arrange_state</c>, <c>display_inventory</c>).
/// </summary>
public sealed partial class SessionCoordinator
{
    private readonly ISecondDisplaySource? _secondDisplay;
    /// <summary>Serialises second-display requests, and arrangements, so two clicks never run at once.</summary>
    private readonly SemaphoreSlim _secondLock = new(1, 1);
    private readonly SemaphoreSlim _arrangeLock = new(1, 1);
    private MediaStreamTrack? _secondTrack;
    private int? _secondDisplayId;
    private string? _secondMid;
    private int _secondWidth, _secondHeight;
    private volatile bool _secondFramesFlow;
    private long _lastSecondFrameTicks;
    private TaskCompletionSource<bool>? _answerArrived;

    /// <summary>The monitors the viewer may show and arrange: the whole-screen entry and a virtual display left out.</summary>
    private IReadOnlyList<DisplayInfo> RealDisplays() =>
        _displays?.Enumerate().Where(d => !d.IsWholeScreen && !d.IsVirtual).ToList() ?? [];

    private int? VirtualDisplayId => _displays?.Enumerate().FirstOrDefault(d => d.IsVirtual)?.Id;

    private void HandleSecondDisplayRequest(JsonElement payload)
    {
        if (SecondDisplayWire.ParseRequest(payload) is { } request) _ = HandleSecondDisplayAsync(request);
    }

    /// <summary>Carries out the plan <see cref="SecondDisplayChoice.Decide"/> makes of one request.</summary>
    private async Task HandleSecondDisplayAsync(SecondDisplayRequest request)
    {
        await _secondLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_ended || _pc is null) return;
            var context = new SecondDisplayChoice.Context(
                OwnDevice: true,
                MainDisplay: _displays?.ActiveDisplayId,
                Inventory: RealDisplays().Select(d => d.Id).Concat(VirtualDisplayId is { } v ? [v] : []).ToArray(),
                Current: _secondDisplayId,
                VirtualDisplay: VirtualDisplayId,
                VirtualAvailable: _secondDisplay?.CanCapture == true && _virtualDisplay?.Available == true);
            var plan = SecondDisplayChoice.Decide(request, context);
            switch (plan.Kind)
            {
                case SecondDisplayPlanKind.Close:
                    await CloseSecondDisplayAsync(SecondDisplayState.Closed).ConfigureAwait(false);
                    break;
                case SecondDisplayPlanKind.Open:
                    await OpenSecondDisplayAsync(plan.DisplayId!.Value).ConfigureAwait(false);
                    break;
                case SecondDisplayPlanKind.OpenVirtual:
                    // The display this host can add; a refusal to add one is the policy's "virtualFailed".
                    var made = _virtualDisplay is null ? VirtualDisplayResult.Failed
                        : await _virtualDisplay.EnsureAsync(plan.Size!.Value.Width, plan.Size.Value.Height).ConfigureAwait(false);
                    if (made.Ok) await OpenSecondDisplayAsync(made.DisplayId).ConfigureAwait(false);
                    else await RefuseSecondDisplayAsync(SecondDisplayDetail.VirtualFailed).ConfigureAwait(false);
                    break;
                case SecondDisplayPlanKind.Refuse:
                    await RefuseSecondDisplayAsync(plan.DetailCode!).ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception) { /* the session keeps running; the viewer's window times out */ }
        finally { _secondLock.Release(); }
    }

    /// <summary>With nothing open only the failure is reported; an open window is closed with it.</summary>
    private Task RefuseSecondDisplayAsync(string detail)
    {
        if (_secondDisplayId is null && _secondTrack is null)
        {
            SendSecondDisplayState(SecondDisplayState.Failed(detail));
            return Task.CompletedTask;
        }
        return CloseSecondDisplayAsync(SecondDisplayState.Failed(detail));
    }

    /// <summary>
    /// Starts the second capture of <paramref name="displayId"/>; the first time, adds the second video track and
    /// offers again. Frames flow once the viewer holds the answer.
    /// </summary>
    private async Task OpenSecondDisplayAsync(int displayId)
    {
        var pc = _pc;
        if (pc is null) return;
        if (_secondDisplayId == displayId && _secondFramesFlow)
        {
            _ = _secondDisplay?.ForceKeyFrameAsync();
            SendSecondDisplayState(CurrentSecondDisplayState());
            return;
        }
        var started = _secondDisplay is null ? null : await _secondDisplay.StartAsync(displayId,
            new SecondCaptureSettings(_capture.TargetFps, _capture.MaxDimension ?? 1920, _capture.MaxBitrateKbps ?? 0, _capture.MinBitrateKbps ?? 0)).ConfigureAwait(false);
        if (_ended || !ReferenceEquals(_pc, pc)) return;
        if (started is not { On: true, Ok: true })
        {
            await RefuseSecondDisplayAsync(SecondDisplayDetail.Capture).ConfigureAwait(false);
            return;
        }
        _secondDisplayId = displayId;
        (_secondWidth, _secondHeight) = (started.Width, started.Height);
        if (_secondTrack is null)
        {
            var track = new MediaStreamTrack(SDPMediaTypesEnum.video, false,
                new List<SDPAudioVideoMediaFormat> { new(SDPMediaTypesEnum.video, 100, "H264", VideoClockRate, 0, "packetization-mode=1;profile-level-id=42e033") },
                MediaStreamStatusEnum.SendOnly);
            pc.addTrack(track);
            _secondTrack = track;
            if (!await ReofferAsync(pc).ConfigureAwait(false) || !ViewerReceivesSecond(pc))
            {
                await CloseSecondDisplayAsync(SecondDisplayState.Failed(SecondDisplayDetail.Renegotiate), reoffer: false).ConfigureAwait(false);
                return;
            }
        }
        _secondMid = pc.VideoStreamList.ElementAtOrDefault(1)?.MID;
        _secondFramesFlow = true;
        _ = _secondDisplay!.ForceKeyFrameAsync();
        SendSecondDisplayState(CurrentSecondDisplayState());
        SendDisplayInventory();
    }

    /// <summary>Stops the second capture, takes the track off and offers again; <paramref name="reply"/> tells the viewer.</summary>
    private async Task CloseSecondDisplayAsync(SecondDisplayState? reply, bool reoffer = true)
    {
        var pc = _pc;
        var closed = _secondDisplayId;
        _secondFramesFlow = false;
        _secondDisplayId = null;
        _secondMid = null;
        if (_secondDisplay is not null) await _secondDisplay.StopAsync("closed").ConfigureAwait(false);
        // A closed window on the display this host added must not keep it plugged in.
        if (closed is not null && closed == VirtualDisplayId && _virtualDisplay is not null)
            await _virtualDisplay.ReleaseAsync(VirtualDisplayRelease.Now).ConfigureAwait(false);
        var removed = _secondTrack is not null && pc is not null && pc.removeTrack(_secondTrack);
        _secondTrack = null;
        if (_ended || pc is null) return;
        if (reply is not null) SendSecondDisplayState(reply);
        if (closed is not null) SendDisplayInventory();
        if (removed && reoffer) await ReofferAsync(pc).ConfigureAwait(false);
    }

    /// <summary>Sends a new offer (now naming every video track) and waits for the viewer's answer.</summary>
    private async Task<bool> ReofferAsync(RTCPeerConnection pc)
    {
        var answered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _answerArrived = answered;
        lock (_sync) _offerSent = false;
        try
        {
            await SendOfferIfNeededAsync(pc).ConfigureAwait(false);
            await answered.Task.WaitAsync(SecondDisplayWire.AnswerTimeout).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException) { return false; }
        finally { Interlocked.CompareExchange(ref _answerArrived, null, answered); }
    }

    /// <summary>The viewer's answer takes the second video stream: a remote track that receives.</summary>
    private static bool ViewerReceivesSecond(RTCPeerConnection pc) =>
        pc.VideoStreamList.ElementAtOrDefault(1) is { LocalTrack: not null, RemoteTrack.StreamStatus: MediaStreamStatusEnum.RecvOnly or MediaStreamStatusEnum.SendRecv };

    private SecondDisplayState CurrentSecondDisplayState() =>
        _secondDisplayId is { } id && _secondMid is { } mid
            ? SecondDisplayState.Open(id, mid, _secondWidth, _secondHeight, isVirtual: id == VirtualDisplayId)
            : SecondDisplayState.Closed;

    private void SendSecondDisplayState(SecondDisplayState state) =>
        SendSystemEvent(SecondDisplayWire.StateEvent, SecondDisplayWire.BuildState(state));

    private void OnSecondFrame(CapturedFrame frame)
    {
        var pc = _pc;
        if (!_secondFramesFlow || pc is null || frame.Payload.Length == 0) return;
        var stream = pc.VideoStreamList.ElementAtOrDefault(1);
        if (stream is null || _secondTrack is null || !ReferenceEquals(stream.LocalTrack, _secondTrack)) return;
        var now = Environment.TickCount64;
        var last = Interlocked.Exchange(ref _lastSecondFrameTicks, now);
        var duration = last == 0 ? (uint)(VideoClockRate / Math.Max(1, _capture.TargetFps)) : (uint)Math.Clamp((now - last) * 90, 1, VideoClockRate);
        try { stream.SendVideo(duration, frame.Payload); } catch (Exception) { /* a frame lost while the link closes */ }
    }

    /// <summary>The second capture ended by itself: the window closes with the capture failure.</summary>
    private void OnSecondLost()
    {
        if (_secondDisplayId is not null) _ = CloseSecondDisplayAsync(SecondDisplayState.Failed(SecondDisplayDetail.Capture));
    }

    private void OnSecondResized(int width, int height)
    {
        (_secondWidth, _secondHeight) = (width, height);
        if (_secondFramesFlow) SendSecondDisplayState(CurrentSecondDisplayState());
    }

    /// <summary>A <c>display_switch_request</c> for slot 2: the second window moves to that display, or says why not.</summary>
    private async Task SwitchSecondDisplayAsync(int displayId)
    {
        var choice = SecondDisplayChoice.DecideSwitch(SecondDisplayWire.SecondSlot, displayId, _displays?.ActiveDisplayId, _secondDisplayId);
        if (choice.Kind == SecondDisplayChoice.SwitchKind.Second && RealDisplays().Any(d => d.Id == displayId))
            await HandleSecondDisplayAsync(SecondDisplayRequest.Open(displayId, null)).ConfigureAwait(false);
        else
            SendSystemEvent("display_switch_failed", SecondDisplayWire.SwitchFailed(choice.Message ?? SecondDisplayDetail.NoLongerAvailable, SecondDisplayWire.SecondSlot));
    }

    private void HandleDisplayArrangeRequest(JsonElement payload)
    {
        if (DisplayArrangeWire.ParseRequest(payload) is { } request) _ = HandleDisplayArrangeAsync(request);
    }

    /// <summary>Checks the viewer's layout against the monitors, applies its plan through the arranger and answers.</summary>
    private async Task HandleDisplayArrangeAsync(ArrangeRequest request)
    {
        await _arrangeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_ended) return;
            if (DisplayArrangeWire.ServiceRefusal(true, true, _arranger?.CanArrange == true, VirtualDisplayId is not null) is { } refusal)
            {
                SendDisplayArrangeState(false, refusal);
                return;
            }
            var real = RealDisplays().Select(d => new ArrangeDisplay(d.Id, d.Width, d.Height)).ToList();
            if (DisplayArrangeWire.Validate(request, real) is { } precondition)
            {
                SendDisplayArrangeState(false, precondition);
                if (precondition == DisplayArrangeDetail.Stale) SendDisplayInventory();
                return;
            }
            var plan = DisplayArrangeWire.Plan(request, real, null);
            var result = await _arranger!.ArrangeAsync(new DisplayArrangeRequest(
                plan.Real.Select(p => new ScryLinuxHost.Shared.Ipc.DisplayArrangeEntryBody(p.Id, p.X, p.Y)).ToList(), plan.MainId)).ConfigureAwait(false);
            if (_ended) return;
            // The monitors' new places reach the viewer with the agent's next inventory (InventoryChanged).
            SendDisplayArrangeState(result.Ok, result.Ok ? null : result.Detail ?? DisplayArrangeDetail.Failed);
        }
        finally { _arrangeLock.Release(); }
    }

    private void SendDisplayArrangeState(bool ok, string? detail) =>
        SendSystemEvent(DisplayArrangeWire.StateEvent, DisplayArrangeWire.BuildState(ok, detail!).ToDictionary(kv => kv.Key, kv => (object?)kv.Value));

    /// <summary>The monitors changed (or whether they can be arranged): the viewer gets the new list and features.</summary>
    private void OnDisplaysChanged()
    {
        if (_inputChannel?.readyState != RTCDataChannelState.open) return;
        SendHostInfo();
        SendDisplayInventory();
    }
}
