/*
 * Mirrors a bound session controller's display state for the host: the display list, the active
 * display, and whether mode change and arrange are allowed, all updated from each inventory
 * message under _gate. SwitchAsync sends a switch request and waits for the next inventory to echo
 * the active id. OnInventory completes that wait, or raises InventoryChanged when nothing is
 * waiting. Moves, mode changes, arranges and restores are forwarded to the controller with
 * per-operation timeouts and mapped to result types. Every handler captures the controller it was
 * attached to, so messages from a replaced controller are ignored. NoopDisplayToolRunner reports
 * no tools and a failed run.
 */
using System.Globalization;
using ScryLinuxHost.Services;
using ScryLinuxHost.Shared.Ipc;
using DisplayInfo = ScryLinuxHost.Services.DisplayInfo;
namespace ScryLinuxHost.Service.Ipc;
public sealed class AgentDisplayBridge : IDisplayManager, IRemoteDisplaySwitcher, IWindowMover, IHostDisplayModes, IDisplayArranger, IDisposable
{
    /// <summary>
    /// Static and settable, so these timeouts are shared by every bridge instance.
    /// </summary>
    public static TimeSpan SwitchTimeout { get; set; } = TimeSpan.FromSeconds(5);
    public static TimeSpan MoveTimeout { get; set; } = TimeSpan.FromSeconds(3);
    public static TimeSpan HostDisplayTimeout { get; set; } = TimeSpan.FromSeconds(12);
    public static TimeSpan ArrangeTimeout { get; set; } = TimeSpan.FromSeconds(12);
    private readonly object _gate = new();
    private IAgentSessionController? _controller;
    private IReadOnlyList<DisplayInfo> _displays = Array.Empty<DisplayInfo>();
    private Action<DisplayInventoryBody>? _inventoryHandler;
    private int? _activeDisplayId;
    /// <summary>
    /// At most one switch waits at a time; a newer SwitchAsync completes the older one with null.
    /// </summary>
    private TaskCompletionSource<int?>? _pendingSwitch;
    public event Action? InventoryChanged;
    private Action<HostDisplayStateBody>? _hostDisplayHandler; private bool _modeChange;
    private bool _arrange;
    public AgentDisplayBridge(IAgentSessionController? controller = null)
    {
        BindController(controller);
    }
    public void BindController(IAgentSessionController? controller)
    {
        // Captured inside the lock so the capability events can be raised after it is released,
        // without holding _gate while subscribers run.
        bool beforeMode;
        bool beforeArrange;
        lock (_gate)
        {
            if (ReferenceEquals(_controller, controller))
            {
                return;
            }


            if (_controller is not null && _inventoryHandler is not null)
            {
                _controller.DisplayInventoryReceived -= _inventoryHandler;
            }

            if (_controller is not null && _hostDisplayHandler is not null)
            {
                _controller.HostDisplayStateReceived -= _hostDisplayHandler;
            }

            beforeMode = _modeChange;
            beforeArrange = _arrange;
            _controller = controller;
            _inventoryHandler = null;
            _hostDisplayHandler = null;
            // A new controller starts with no displays and no capabilities until its first
            // inventory arrives.
            _displays = Array.Empty<DisplayInfo>();
            _activeDisplayId = null;
            _modeChange = false;
            _arrange = false;

            if (controller is not null)
            {
                var bound = controller;
                _inventoryHandler = body => OnInventory(bound, body);
                bound.DisplayInventoryReceived += _inventoryHandler;

                _hostDisplayHandler = body => OnUnaskedHostDisplayState(bound, body);
                bound.HostDisplayStateReceived += _hostDisplayHandler;
            }
        }

        // A capability that was on before the rebind is now off, so subscribers are told it
        // changed.
        if (beforeMode)
        {
            try { CapabilityChanged?.Invoke(); }
            catch { }
        }

        if (beforeArrange)
        {
            try { ArrangeCapabilityChanged?.Invoke(); }
            catch { }
        }
    }
    public bool SupportsSwitching
    {
        get
        {
            IAgentSessionController? controller;
            lock (_gate)
            {
                controller = _controller;
            }

            // Switching is offered only when the controller's backend is x11grab, compared
            // case-insensitively; a null controller gives false.
            return IsX11Backend(controller?.Backend);
        }
    }
    internal static bool IsX11Backend(string? agentBackend)
    {
        return string.Equals(agentBackend, "x11grab", StringComparison.OrdinalIgnoreCase);
    }
    public bool CanMoveWindows
    {
        get
        {
            IAgentSessionController? controller;
            lock (_gate)
            {
                controller = _controller;
            }

            if (controller is null)
            {
                return false;
            }

            var features = controller.WorkerFeatures;
            // A null feature list counts as not supported.
            return features?.Contains("move_window") == true;
        }
    }
    public async Task<WindowMoveResult> MoveActiveWindowToNextDisplayAsync()
    {
        IAgentSessionController? controller;
        lock (_gate)
        {
            controller = _controller;
        }

        // CanMoveWindows re-reads _controller, so it also fails if the controller was unbound
        // between the two reads.
        if (controller is null || !CanMoveWindows)
        {
            return WindowMoveResult.Failed("Moving windows between displays isn't available on this desktop.");
        }

        var result = await controller.MoveActiveWindowAsync(MoveTimeout).ConfigureAwait(false);
        if (result is null)
        {
            return WindowMoveResult.Failed("Couldn't move the active window right now.");
        }

        // A reply with Ok false and a blank message gets a generic explanation; otherwise the
        // controller's message is passed through.
        return result.Ok
            ? WindowMoveResult.Moved
            : WindowMoveResult.Failed(string.IsNullOrWhiteSpace(result.Message) ? "No second display detected, or no focused window." : result.Message);
    }
    public int? ActiveDisplayId
    {
        get
        {
            lock (_gate)
            {
                return _activeDisplayId;
            }
        }
    }
    public IReadOnlyList<DisplayInfo> Enumerate()
    {
        lock (_gate)
        {
            return _displays;
        }
    }
    /// <summary>
    /// Checks run in order: non-positive id, then backend support, then presence in the current
    /// list snapshot. For example, id 3 on x11grab with displays 1 and 2 fails with "no longer
    /// available".
    /// </summary>
    public DisplaySwitchResult ResolveSwitch(int displayId)
    {
        if (displayId <= 0)
        {
            return DisplaySwitchResult.Fail("Invalid display request.");
        }
        if (!SupportsSwitching)
        {
            return DisplaySwitchResult.Fail("This computer shares one display at a time. Switching displays isn't available on this desktop.");
        }
        IReadOnlyList<DisplayInfo> snapshot;
        lock (_gate)
        {
            snapshot = _displays;
        }
        var match = snapshot.FirstOrDefault(d => d.Id == displayId);
        return match is not null ? DisplaySwitchResult.Ok(match) : DisplaySwitchResult.Fail("That display is no longer available.");
    }
    public async Task<bool> SwitchAsync(int displayId, CancellationToken cancellationToken = default)
    {
        // Continuations run asynchronously so completing this from OnInventory, or inside the lock
        // of a newer SwitchAsync, doesn't run the awaiting code inline.
        var pending = new TaskCompletionSource<int?>(TaskCreationOptions.RunContinuationsAsynchronously);
        IAgentSessionController? controller;
        lock (_gate)
        {
            controller = _controller;
            if (controller is null)
            {
                return false;
            }
            _pendingSwitch?.TrySetResult(null);
            _pendingSwitch = pending;
        }
        try
        {
            await controller.SendSwitchDisplayAsync(displayId.ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
            // The result is the active id carried by the next inventory from this controller,
            // whichever message that turns out to be. Timeout and cancellation both map to false
            // below.
            var echoedId = await pending.Task.WaitAsync(SwitchTimeout, cancellationToken).ConfigureAwait(false);
            // Example: a request for 2 followed by an inventory echoing "2" returns true. An echo
            // of "1", a missing id, or a null from being superseded or disposed returns false.
            return echoedId == displayId;
        }
        catch (TimeoutException) { return false; }catch (OperationCanceledException) { return false; }
        finally
        {
            // Clears the slot only if it still holds this request, so a newer switch's pending
            // wait is not erased.
            lock (_gate)
            {
                if (ReferenceEquals(_pendingSwitch, pending))
                {
                    _pendingSwitch = null;
                }
            }
        }
    }
    private void OnInventory(IAgentSessionController from, DisplayInventoryBody body)
    {
        var next = ToDisplays(body);
        // A missing, non-numeric, zero or negative id becomes null.
        int? echoedActive = int.TryParse(body.ActiveDisplayId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var a) && a > 0 ? a : null;
        bool displaysChanged, modeChanged, arrangeChanged;
        TaskCompletionSource<int?>? resolve;
        lock (_gate)
        {
            // Drops inventories from a controller that has since been replaced.
            if (!ReferenceEquals(_controller, from))
            {
                return;
            }
            // The list comparison is positional, so a reordered list counts as changed.
            displaysChanged = _activeDisplayId != echoedActive || !SameDisplays(_displays, next);
            _displays = next;
            _activeDisplayId = echoedActive;
            var beforeMode = _modeChange;
            var afterMode = body.ModeChange == true;
            modeChanged = beforeMode != afterMode;
            _modeChange = afterMode;

            var beforeArrange = _arrange;
            var afterArrange = body.Arrange == true;
            arrangeChanged = beforeArrange != afterArrange;
            _arrange = afterArrange;
            // Any inventory answers the pending switch, whatever caused it to be sent.
            resolve = _pendingSwitch;
            _pendingSwitch = null;
        }
        if (modeChanged)
        {
            try { CapabilityChanged?.Invoke(); }
            catch { } 
        }

        if (arrangeChanged)
        {
            try { ArrangeCapabilityChanged?.Invoke(); }
            catch { }
        }
        // When a switch is waiting, InventoryChanged is not raised for this inventory even if the
        // list changed; the switch caller gets the echoed id instead.
        if (resolve is not null)
        {
            resolve.TrySetResult(echoedActive);
        }
        else if (displaysChanged)
        {
            try { InventoryChanged?.Invoke(); }
            catch { } 
        }
    }
    internal static IReadOnlyList<DisplayInfo> ToDisplays(DisplayInventoryBody body)
    {
        // Entries whose id isn't a positive integer are skipped, so the list can be shorter than
        // body.Displays.
        var list = new List<DisplayInfo>(body.Displays?.Count ?? 0);
        if (body.Displays is null)
        {
            return list;
        }
        foreach (var d in body.Displays)
        {
            if (int.TryParse(d.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0)
            {
                list.Add(new DisplayInfo(id, d.Name, d.Width, d.Height, d.X, d.Y, d.Primary)
                {
                    IsWholeScreen = id == 1000,
                    IsVirtual = d.Virtual == true
                });
            }
        }
        return list;
    }
    public bool CanChangeMode
    {
        get
        {
            lock (_gate)
            {
                // The flag alone is not enough: the answer is false whenever no controller is
                // bound.
                return _modeChange && _controller is not null;
            }
        }
    }
    public bool FollowsCaptureItself => true;
    public event Action<HostDisplayApplyResult>? RestoredWithoutRequest;
    public event Action? CapabilityChanged;
    public async Task<HostDisplayApplyResult> ApplyAsync(HostDisplayRequest request, CancellationToken ct = default)
    {
        IAgentSessionController? controller;
        lock (_gate)
        {
            controller = _controller;
        }
        if (controller is null)
        {
            return new HostDisplayApplyResult(HostDisplayState.Refused("The other computer can't change its resolution."), false);
        }

        // A null reply, from a timeout or no answer, becomes a refusal whose message depends on
        // whether a restore was requested.
        var body = HostDisplayIpc.ToBody(request, 0);
        var reply = await controller.HostDisplayAsync(body, HostDisplayTimeout, ct).ConfigureAwait(false);
        return reply is null
            ? new HostDisplayApplyResult(HostDisplayState.Refused(request.Mode == HostDisplayMode.Restore
                ? "Couldn't put the other computer's resolution back."
                : "Couldn't switch the other computer to that resolution."), false)
            : HostDisplayIpc.FromBody(reply);
    }
    
    public bool CanArrange
    {
        get
        {
            lock (_gate)
            {
                return _arrange && _controller is not null;
            }
        }
    }

    /// <summary>
    /// IDisplayArranger's CapabilityChanged is implemented explicitly over this private event,
    /// keeping it separate from the mode-change CapabilityChanged above.
    /// </summary>
    private event Action? ArrangeCapabilityChanged;
    event Action IDisplayArranger.CapabilityChanged
    {
        add => ArrangeCapabilityChanged += value;
        remove => ArrangeCapabilityChanged -= value;
    }

    public async Task<DisplayArrangeResult> ArrangeAsync(
        DisplayArrangeRequest request,
        CancellationToken ct = default)
    {
        IAgentSessionController? controller;
        lock (_gate)
        {
            controller = _controller;
        }
        if (controller is null)
        {
            // The same refusal is returned when no controller is bound and when no reply arrives.
            return DisplayArrangeResult.Refused("failed");
        }

        var body = DisplayArrangeIpc.ToBody(request, 0);
        var reply = await controller
            .DisplayArrangeAsync(body, ArrangeTimeout, ct)
            .ConfigureAwait(false);
        return reply is null
            ? DisplayArrangeResult.Refused("failed")
            : DisplayArrangeIpc.FromBody(reply);
    }

    public void SessionEnded()
    {
    }
    
    public Task RestoreNowAsync(string reason)
    {
        IAgentSessionController? controller;
        lock (_gate)
        {
            controller = _controller;
        }
        // Without a controller there is nothing to restore, so an already completed task is
        // returned.
        return controller?.SendHostDisplayRestoreAsync(reason) ?? Task.CompletedTask;
    }
    /// <summary>
    /// The controller check happens under the lock, but the event is raised after it is released.
    /// </summary>
    private void OnUnaskedHostDisplayState(IAgentSessionController from, HostDisplayStateBody body)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_controller, from))
            {
                return;
            }
        }
        try { RestoredWithoutRequest?.Invoke(HostDisplayIpc.FromBody(body)); }
        catch { }
    }
    /// <summary>
    /// Compares element by element using DisplayInfo's != operator.
    /// </summary>
    private static bool SameDisplays(IReadOnlyList<DisplayInfo> a, IReadOnlyList<DisplayInfo> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        for (var i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }
    /// <summary>
    /// Completes any waiting switch with null so its SwitchAsync returns false, then unbinds.
    /// Unbinding raises the capability events if mode change or arrange were on.
    /// </summary>
    public void Dispose()
    {
        TaskCompletionSource<int?>? pending;
        lock (_gate)
        {
            
            pending = _pendingSwitch;
            _pendingSwitch = null;
        }
        pending?.TrySetResult(null);
        BindController(null);
    }
}
public sealed class NoopDisplayToolRunner : IDisplayToolRunner
{
    public bool ToolExists(string tool) => false;
    public (int ExitCode, string Stdout) Run(
        string tool,
        IReadOnlyList<string> args,
        IReadOnlyDictionary<string, string>? environment) => (-1, string.Empty);
}
