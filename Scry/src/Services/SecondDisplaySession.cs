namespace Scry.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using Scry.Shared.Displays;

/// <summary>
/// One viewer's second window: whether it is open, which display the host has it on,
/// and the status the overlay and picker read. Nothing here keeps a clock — Tick is
/// one, called each frame like the rest of the view.
///
/// Requests go out through the send callback. The open timeout is what turns a
/// request the host never answered into a failure the viewer can retry.
/// </summary>
public sealed class SecondDisplaySession
{
    public enum Status { Closed, Opening, Open, Failed }

    private readonly Func<string, bool> _send;
    private readonly SecondScreenSettle _settle = new();
    private readonly object _lock = new();

    private IReadOnlyList<RemoteDisplay> _displays = Array.Empty<RemoteDisplay>();
    private IReadOnlyCollection<string> _features;
    private int? _mainDisplayId;
    private SecondDisplay.Inventory _inventory = new(null, Array.Empty<int>());
    private bool _streaming;

    private bool _open;
    private Status _status = Status.Closed;
    private SecondDisplay.State _applied;
    private string _openingLabel = "Adding a display…";
    private string _detail;
    private int? _picked;
    private bool _shown;
    private TimeSpan? _deadline;
    private TimeSpan _now;

    public SecondDisplaySession(Func<string, bool> send) =>
        _send = send ?? throw new ArgumentNullException(nameof(send));

    /// Overlay, Picker and the title all move together — callers re-read all three.
    public event Action Changed;
    /// Short notices for the viewer.
    public event Action<string> Pill;
    /// The window has to close without the viewer asking.
    public event Action CloseRequested;
    /// Raised with the mid the window now shows, so the viewer can ask for a keyframe.
    public event Action<string> KeyframeWanted;

    public bool Available
    {
        // && binds tighter than ||, so an open window stays available even after the host's
        // features or display count change.
        get { lock (_lock) return _open || _streaming && SecondDisplay.CanShow(_features, _displays.Count); }
    }

    public bool IsOpen { get { lock (_lock) return _open; } }
    public Status CurrentStatus { get { lock (_lock) return _status; } }
    public string ShowingMid { get { lock (_lock) return _open && _applied is { IsShowing: true } a ? a.Mid : null; } }
    /// Open, but the host has not answered that the window is showing yet.
    public bool AwaitingMid { get { lock (_lock) return _open && _applied is not { IsShowing: true }; } }

    public string Overlay
    {
        get
        {
            lock (_lock)
            {
                if (!_open) return null;
                // A lost connection takes precedence over the status text, including a failure.
                if (!_streaming) return "Reconnecting…";
                return _status switch
                {
                    Status.Failed => _detail ?? "The second window couldn't connect.",
                    Status.Opening => _openingLabel,
                    _ => null,
                };
            }
        }
    }

    public bool CanRetry { get { lock (_lock) return _open && _streaming && _status == Status.Failed; } }

    public int? OtherWindowId { get { lock (_lock) return ShownIdLocked(); } }

    public string DisplayName { get { lock (_lock) return DisplayNameLocked(); } }
    public string Title(string deviceName) => SecondDisplay.Strings.Title(deviceName, DisplayName);

    /// Shown only while the window is showing and has not failed.
    public (bool Shown, IReadOnlyList<SecondDisplay.Choice> Choices, int? ShownId) Picker
    {
        get
        {
            lock (_lock)
                return (_open && _streaming && _status != Status.Failed && _applied is { IsShowing: true }
                        && SecondDisplay.PickerShown(_displays.Count),
                    SecondDisplay.Choices(_displays, _mainDisplayId, _inventory.VirtualIds), ShownIdLocked());
        }
    }

    public bool ShowsVirtual { get { lock (_lock) return _open && _applied is { IsShowing: true, Virtual: true }; } }

    /// The session follows the connection: while it is down the overlay covers the gap.
    public void SetStreaming(bool streaming)
    {
        lock (_lock) _streaming = streaming;
        Changed?.Invoke();
    }

    /// A host that stopped sharing closes the window; one that still offers it
    /// gets the open request again when it should be resent.
    public void OnHostInfo(IReadOnlyCollection<string> features, HostResolution.ClientScreen screen)
    {
        bool stopped;
        lock (_lock)
        {
            _features = features;
            stopped = SecondDisplay.HostStoppedSharing(_open, features);
            if (stopped)
                TeardownLocked();
            else if (SecondDisplay.ShouldResendAfterHostInfo(_open, features))
                BeginOpeningLocked(screen);
        }
        if (stopped)
        {
            CloseRequested?.Invoke();
            Pill?.Invoke("The other computer stopped sharing a second display.");
        }
        Changed?.Invoke();
    }

    public void OnInventory(IReadOnlyList<RemoteDisplay> displays, int? mainDisplayId, SecondDisplay.Inventory inventory)
    {
        lock (_lock) { _displays = displays; _mainDisplayId = mainDisplayId; _inventory = inventory; }
        Changed?.Invoke();
    }

    /// A switch the host rejected leaves the choice on the display the window
    /// still shows rather than the one the viewer picked.
    public void OnSwitchFailed()
    {
        lock (_lock)
        {
            if (!_open) return;
            _picked = _applied?.DisplayId;
        }
        Changed?.Invoke();
    }

    public void OnState(SecondDisplay.State state)
    {
        string firstFrameMid = null;
        string rejoinMid = null;
        lock (_lock)
        {
            if (!_open) return;
            // A successful "off" answer leaves the window as it is.
            if (!state.On && state.Ok) return;
            _applied = state;
            if (state.IsShowing)
            {
                _detail = null;
                // A showing answer after a failure reopens the wait for the first frame.
                if (_status == Status.Failed) _status = Status.Opening;
                if (_status == Status.Opening)
                    _deadline ??= _now + SecondDisplay.OpenTimeout;
                // _shown is reset only by Open, so this notice appears once per window.
                if (!_shown)
                {
                    _shown = true;
                    firstFrameMid = "Second display opened";
                }
                rejoinMid = state.Mid;
            }
            else
            {
                _deadline = null;
                _status = Status.Failed;
                _detail = SecondDisplay.FailureText(state);
            }
        }
        // Ask for a keyframe on the mid the window now shows.
        if (rejoinMid != null)
        {
            // A keyframe is requested on every showing answer, repeats included, because the shown
            // mid may have changed.
            _send(SecondDisplay.BuildKeyframeRequest());
            KeyframeWanted?.Invoke(rejoinMid);
        }
        if (firstFrameMid != null)
            Pill?.Invoke(firstFrameMid);
        Changed?.Invoke();
    }

    /// False when the window is already open, the connection is down, or the host
    /// can't show a second display.
    public bool Open(HostResolution.ClientScreen screen)
    {
        lock (_lock)
        {
            if (_open) return false;
            // The connection and the host's capability are read under the same lock that sets
            // _open, so two Open calls cannot both succeed.
            if (!_streaming || !SecondDisplay.CanShow(_features, _displays.Count)) return false;
            _open = true;
            // A choice left behind by an earlier window must not open this one at a
            // display the viewer never picked.
            _picked = null;
            _shown = false;
            BeginOpeningLocked(screen);
        }
        Changed?.Invoke();
        return true;
    }

    public void Close()
    {
        lock (_lock)
        {
            if (!_open) return;
            TeardownLocked();
        }
        // Sends and events run outside the lock, so handlers can read this session's properties
        // from any thread without waiting on it.
        _send(SecondDisplay.BuildCloseRequest().ToJson());
        Pill?.Invoke("Second display closed");
        Changed?.Invoke();
    }

    /// The session ending closes the window and forgets what the host offered.
    public void SessionEnded()
    {
        bool wasOpen;
        lock (_lock)
        {
            wasOpen = _open;
            TeardownLocked();
            // Features are cleared after teardown, so Available stays false until host info
            // arrives again.
            _features = null;
            _displays = Array.Empty<RemoteDisplay>();
            _mainDisplayId = null;
            _inventory = new SecondDisplay.Inventory(null, Array.Empty<int>());
            _streaming = false;
        }
        if (wasOpen)
            CloseRequested?.Invoke();
        Changed?.Invoke();
    }

    public void Retry(HostResolution.ClientScreen screen)
    {
        lock (_lock)
        {
            if (!_open || !_streaming) return;
            BeginOpeningLocked(screen);
        }
        Changed?.Invoke();
    }

    /// The viewer picked a display from the window menu.
    public void Pick(int displayId)
    {
        lock (_lock)
        {
            if (!_open) return;
            _picked = displayId;
        }
        _send(SecondDisplay.BuildSlotSwitch(displayId));
        Changed?.Invoke();
    }

    public void FirstFrame()
    {
        lock (_lock)
        {
            // A frame counts only after the host answered that the window is showing. Earlier
            // frames leave the status at Opening.
            if (!_open || _status != Status.Opening || _applied is not { IsShowing: true }) return;
            _deadline = null;
            _status = Status.Open;
        }
        Changed?.Invoke();
    }

    // --------------------------------------------------------------------------
    // Rearrange-follow
    // --------------------------------------------------------------------------

    public void ScreenObserved(HostResolution.ClientScreen screen, TimeSpan now)
    {
        string json;
        lock (_lock)
        {
            // Only a shown virtual display follows the viewer's screen, and the
            // settle tracker holds back the storm of changes a drag fires.
            if (!_open || _applied is not { IsShowing: true, Virtual: true }) return;
            // The settle tracker is fed only here, and only while a virtual display is shown.
            var stable = _settle.Observe(screen, now);
            if (stable == null) return;
            var request = SecondDisplay.BuildOpenRequest(_features,
                _applied.DisplayId, stable, targetIsVirtual: true);
            if (request == null) return;
            json = request.ToJson();
            // The virtual screen in the request, when present, is what gets recorded, so later
            // observations are compared with what was actually asked for.
            _settle.MarkSent(request.Virtual ?? stable);
        }
        _send(json);
    }

    /// A request the host never answered fails once its deadline passes —
    /// see the class docs.
    public void Tick(TimeSpan now)
    {
        bool failed = false;
        lock (_lock)
        {
            _now = now;
            // _now is set before the check. BeginOpeningLocked reads it, so a deadline is measured
            // from the most recent Tick.
            if (_deadline is { } deadline && now >= deadline && _open && _status == Status.Opening)
            {
                _deadline = null;
                _status = Status.Failed;
                _detail = "The second window couldn't connect.";
                failed = true;
            }
        }
        if (failed)
            Changed?.Invoke();
    }

    // --------------------------------------------------------------------------
    // Internals — all require _lock
    // --------------------------------------------------------------------------

    /// A retry asks for where the viewer last said, falling back to the main display.
    private void BeginOpeningLocked(HostResolution.ClientScreen screen)
    {
        _openingLabel = SecondDisplay.OpeningText(_displays, _mainDisplayId, _picked, _inventory.VirtualIds);
        _status = Status.Opening;
        _detail = null;
        _applied = null;
        // Before the first Tick, _now is zero, so this deadline is just the open timeout counted
        // from zero.
        _deadline = _now + SecondDisplay.OpenTimeout;
        var request = SecondDisplay.BuildOpenRequest(_features, _picked, screen, targetIsVirtual: false);
        // The screen is recorded only when the send reported success. After a failed send, the
        // next observation can still trigger a request.
        if (request != null && _send(request.ToJson()))
            _settle.MarkSent(request.Virtual ?? screen);
    }

    /// Returns the window to closed and forgets the screen last sent.
    private void TeardownLocked()
    {
        _open = false;
        _status = Status.Closed;
        _applied = null;
        _detail = null;
        _picked = null;
        _deadline = null;
        // Passing null forgets both the screen last sent and any pending candidate.
        _settle.MarkSent(null);
    }

    private int? ShownIdLocked()
    {
        if (!_open) return null;
        // The inventory's second-display id wins; until it names one, the applied
        // answer carries the display the host resolved the request to.
        return _inventory.SecondDisplayId ?? (_applied is { IsShowing: true } a ? a.DisplayId : null);
    }

    private string DisplayNameLocked()
    {
        var shownId = ShownIdLocked();
        // A virtual display always gets the generic name, whether the applied answer or the
        // inventory marks it as virtual.
        if (_applied is { Virtual: true } || shownId is { } virtualId && _inventory.VirtualIds.Contains(virtualId))
            return "Second display";
        // Before the host confirms (applied == null during the handshake) the
        // indicator still names the screen the window is going to; ExpectedTarget
        // is the same resolution the indicator itself uses, so the titlebar cannot
        // disagree with what it shows.
        RemoteDisplay d = shownId is { } id
            ? _displays.FirstOrDefault(x => x.Id == id)
            : _open && _applied == null
                ? SecondDisplay.ExpectedTarget(_displays, _mainDisplayId, _picked, _inventory.VirtualIds)
                : null;
        // An id not found in the inventory also falls back to the generic name.
        return d == null ? "Second display" : SecondDisplay.DisplayName(d, _inventory.VirtualIds);
    }

    internal SecondDisplay.State AppliedForTests { get { lock (_lock) return _applied; } }
}
