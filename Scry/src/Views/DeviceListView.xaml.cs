using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BravelyAccount;
using Scry.Services;
using Scry.Shared.FileTransfer;
using Scry.Shared.Ipc;
using Scry.Shared.Logging;
using Scry.Shell;

namespace Scry.Views;

public partial class DeviceListView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    // ---- Services ----
    private readonly ClientDeviceService _device;
    private readonly ActivationService _activation;
    private readonly AnalyticsService _analytics;
    private readonly BravelyAuthService _auth;
    private readonly DeviceListService _listService;
    private readonly AccountEventsClient _accountEvents = new();                // M9
    private readonly DeviceOrderState _orderState = new();                      // M9
    private readonly ClientRelayClient _shellRelay = new();                     // M9
    private DeviceOrderSaver? _orderSaver;
    private List<ScryDevice> _relayDevices = new();
    /// <summary>Each relay device's last reported online flag, kept so the local-row mark
    /// (<see cref="DevicePresence"/>) doesn't lose the relay truth when a row is marked local.
    /// Ordinal so device ids compare exactly.</summary>
    private Dictionary<string, bool> _relayOnline = new(StringComparer.Ordinal);
    /// <summary>Signature of the rows the list was last rebuilt from. An unchanged signature skips the
    /// ItemsSource rebuild and the side effects that follow it.</summary>
    private List<string> _renderedSignature = new();
    /// <summary>The live list's push→poll bridge (see <see cref="OnDevicesChangedPush"/>). Ids already being
    /// chased — repeated pushes for one id must not stack concurrent follow-up loops.</summary>
    private readonly HashSet<string> _followUps = new(StringComparer.Ordinal);
    private CancellationTokenSource _followUpCts = new();
    private DeviceListReadTrigger _queuedRunTrigger = DeviceListReadTrigger.Manual;
    /// <summary>The cached local relay id — an input to <see cref="DeviceNaming.IsLocalDevice"/>.</summary>
    internal Func<string?> ReadCachedLocalRelayId = LocalRelayIdentity.TryReadCachedDeviceId;

    // ---- UI state ----
    private int _dragSlot = -1;
    private string? _cachedLocalRelayId;
    private string? _selectedDeviceId;
    private bool _suppressSelectionEvents;
    private string? _joinPrefill;

    // ---- Pro gating for sharing-like flows (derived from activation) ----
    public const string ConnectAttemptUpsellSource = "connect_attempt";

    // ---- Events ----
    public event Action<ScryDevice>? ConnectRequested;
    public event Action<ScryDevice?>? DeviceSelectionChanged;
    public event Action<IReadOnlyList<ScryDevice>>? DevicesUpdated;
    public event Action<string?>? UpsellRequested;
    public FrameworkElement? ConnectAnchor => MineList;
    public Func<bool>? IsSessionLive { get; set; }
    public event Action<string /*sessionId*/, string /*code*/, string? /*displayName*/>? SupportSessionRequested;

    private ModalOverlayHost? Sheets => (Window.GetWindow(this) as ClientWindow)?.ModalHost;

    // ---- UI State orchestration (parity with macOS & Android) ----
    private bool _hasLoaded;
    private DateTimeOffset? _lastSuccessfulRead;
    private Task<bool>? _readInFlight;
    private TaskCompletionSource<bool>? _queuedRead;
    private bool _corridorShowing;
    private bool _orderErrorShowing;
    internal Func<bool>? IsEntitledProbe;
    private Window? _hostWindow;
    private HostControlClient? _hostControl;
    private bool _disposed;
    /// <summary>Bumped each time the list is cleared for sign-out; a read started before that applies nothing.</summary>
    private int _readGeneration;

    public DeviceListView(ClientDeviceService device, ActivationService activation, AnalyticsService analytics, BravelyAuthService auth)
    {
        InitializeComponent();
        _device = device;
        _activation = activation;
        _analytics = analytics;
        _auth = auth;
        _listService = new DeviceListService();
        InitializeParity();
    }

    private void InitializeParity()
    {
        _orderSaver = new DeviceOrderSaver(SendDeviceOrderAsync);
        _orderSaver.Saved += order => OnUi(() => OnOrderSaved(order));
        _orderSaver.Failed += () => OnUi(OnOrderSaveFailed);
        _accountEvents.DevicesChanged += registered => OnUi(() => OnDevicesChangedPush(registered));
        _auth.SignedOut += OnAuthSignedOutForList;

        CorridorBlock.SendEmailLink = SendCorridorEmailAsync;
        CorridorBlock.SeePlansRequested += () => ShowPaywall("no_computers_see_plans");

        MineList.PreviewMouseLeftButtonDown += MineList_DragMouseDown;
        MineList.PreviewMouseMove += MineList_DragMouseMove;
        MineList.PreviewMouseLeftButtonUp += MineList_DragMouseUp;
        // Lose the capture without anyone deciding to (the OS took it, the remote dropped the display) — end
        // the gesture quietly rather than leaving a drag that never finishes.
        MineList.LostMouseCapture += (_, _) =>
        {
            // CaptureMouse on drag start can itself raise LostMouseCapture on the previous owner;
            // that one is expected and must not cancel the drag just being started.
            if (!_takingDragCapture) CancelDrag();
        };
        Loaded += OnParityLoaded;
    }

    public void AttachFileTransfer(FileTransferService service) => FileSidebar.Attach(service);

    public void DetachFileTransfer() => FileSidebar.Detach();

    public Task RefreshAsync() => RefreshForShellAsync();

    public void ShowLicenseMessage(string message)
    {
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = RefreshFromButtonAsync();

    // ---- Lifetime: an always-built view also stops the account-events WebSocket when its window goes away
    // instead of holding it for the whole sign-in. ----
    private void OnParityLoaded(object sender, RoutedEventArgs e)
    {
        if (_disposed) return;
        var window = Window.GetWindow(this);
        if (window is not null && window != _hostWindow)
        {
            _hostWindow = window;
            window.Activated += OnHostWindowActivated;
            window.Closed += OnHostWindowClosed;
        }

        if (_hostControl is null && Application.Current is App appForHostControl)
        {
            _hostControl = appForHostControl.TryGetHostControlClient();
            if (_hostControl is not null) _hostControl.StatusChanged += OnHostStatusChanged;
        }
    }

    // ---- Teardown: a closed window ends the view for good. ----
    private void OnHostWindowClosed(object sender, EventArgs e)
    {
        _disposed = true;
        StopLiveUpdates();
        _auth.SignedOut -= OnAuthSignedOutForList;
        if (_hostWindow is not null)
        {
            _hostWindow.Activated -= OnHostWindowActivated;
            _hostWindow.Closed -= OnHostWindowClosed;
            _hostWindow = null;
        }
        if (_hostControl is not null)
        {
            _hostControl.StatusChanged -= OnHostStatusChanged;
            _hostControl = null;
        }
    }

    // ---- Dispatch onto the UI thread (mirror of macOS DispatchQueue.main.async) ----
    /// <summary>Marshal to the UI thread; once the view is torn down every delivery is dropped.</summary>
    private void OnUi(Action action)
    {
        if (_disposed) return;
        // Already on the UI thread the action runs inline, so ordering with the caller's own work
        // is preserved.
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.BeginInvoke(action);
    }

    private async Task<string?> GetTokenAsync(bool forceFresh)
    {
        if (forceFresh)
        {
            try
            {
                // A failed forced refresh is only logged; the token read below still runs and may
                // return the cached or empty token.
                await _activation.ForceRefreshAllAsync(true, CancellationToken.None);
            }
            catch (Exception fe)
            {
                DiagnosticLogBuffer.Shared.Warn(nameof(DeviceListView), "forced session refresh threw", fe);
            }
        }
        return await _auth.GetIdTokenAsync().ConfigureAwait(true);
    }

    // ---- Live-update lifecycle ----
    private void EnsureLiveUpdates()
    {
        // Gated so repeated shell passes or reads never start a second socket, and nothing starts
        // after teardown or while signed out.
        if (_disposed || _accountEvents.IsRunning || !_auth.IsSignedIn) return;
        // The token callback hops to the UI thread because GetTokenAsync touches activation and
        // auth state owned there; Unwrap yields the token task itself.
        _accountEvents.Start(force => Dispatcher.InvokeAsync(() => GetTokenAsync(force)).Task.Unwrap());
    }
    private void StopLiveUpdates()
    {
        _accountEvents.Stop();
        _orderSaver?.Cancel();
        // Recycled rather than cleared: a reconnect while a chase is waiting must get a live source.
        var dying = _followUpCts;
        _followUpCts = new CancellationTokenSource();
        // The old source may already be disposed elsewhere; cancelling it then is harmless and
        // ignored.
        try { dying.Cancel(); } catch (ObjectDisposedException) { }
        _followUps.Clear();
    }
    private void OnAuthSignedOutForList() => OnUi(StopLiveUpdatesAndClear);

    /// <summary>Sign-out cleanup: stop the account-events socket and drop every account-derived row the same
    /// frame the session clears. The window is long-lived, so this returns the view to its pre-read state.
    /// Also reachable from the shell so a session cleared without SignedOut clears the list too.</summary>
    public void StopLiveUpdatesAndClear()
    {
        StopLiveUpdates();
        _readGeneration++;
        CancelDrag(); // a gesture in progress is cancelled like every other mid-gesture clear
        // Cleared after CancelDrag, which would otherwise have applied that held read to a list
        // that is being emptied.
        _heldRead = null; // …and any read queued behind that gesture is not applied after the cancel
        _relayDevices = new();
        _relayOnline = new Dictionary<string, bool>(StringComparer.Ordinal);
        _renderedSignature = new();
        _orderState.Reset(); // the next sign-in starts from no queued save
        _hasLoaded = false;
        _lastSuccessfulRead = null;
        _corridorShowing = false;
        _orderErrorShowing = false;
        // A join link stashed for the next sign-in is account-derived too — drop it.
        (Application.Current as App)?.PendingJoinLink.Clear();
        // Suppress selection events while the source clears: removing a selected row re-fires SelectionChanged.
        _suppressSelectionEvents = true;
        MineList.ItemsSource = null;
        _suppressSelectionEvents = false;
        _selectedDeviceId = null;
        EmptyMinePanel.Visibility = Visibility.Collapsed;
        LoadingPanel.Visibility = Visibility.Collapsed;
        LoadFailedPanel.Visibility = Visibility.Collapsed;
        SetErrorLine(null);
    }

    private void OnDevicesChangedPush(IReadOnlyList<string> registeredDeviceIds)
    {
        ReadAsync(DeviceListReadTrigger.Push);
        // A just-registered device may not show up in the read the push triggered, so each registered id
        // gets short follow-up reads until the device shows online.
        foreach (var deviceId in registeredDeviceIds)
        {
            // Add returns false for an id already being chased, so repeated pushes for one device
            // start only one loop.
            if (_followUps.Add(deviceId)) FollowUpRegisteredAsync(deviceId, _followUpCts.Token);
        }
    }

    private async Task FollowUpRegisteredAsync(string deviceId, CancellationToken ct)
    {
        try
        {
            // Ended by the first confirming read, the gap list exhausting, or teardown.
            foreach (var gap in DeviceListReadPolicy.RegisteredFollowUpGaps())
            {
                await Task.Delay(gap, ct);
                // Checked before reading, since another read may already have shown the device
                // online during the wait.
                if (IsShownOnline(deviceId)) return;
                await ReadAsync(DeviceListReadTrigger.RegisteredFollowUp);
                // The read itself does not observe the token, so cancellation is rechecked once it
                // returns.
                if (ct.IsCancellationRequested || IsShownOnline(deviceId)) return;
            }
        }
        catch (OperationCanceledException) { }
        finally { _followUps.Remove(deviceId); }
    }

    private bool IsShownOnline(string deviceId) =>
        _relayDevices.Any(d => string.Equals(d.DeviceId, deviceId, StringComparison.Ordinal) && d.IsOnline);

    private void OnHostWindowActivated(object? sender, EventArgs e)
    {
        if (_disposed || !_auth.IsSignedIn || !IsVisible) return;
        // Re-reading on activation is what brings a just-disconnected or just-registered device onto the
        // list; the policy decides whether the last good read is recent enough to skip it.
        if (!DeviceListReadPolicy.ShouldReadOnActivation(_lastSuccessfulRead, DateTimeOffset.UtcNow)) return;
        _ = ReadAsync(DeviceListReadTrigger.WindowActivated);
    }

    private void OnHostStatusChanged(HostStatusBody _) =>
        OnUi(() => { if (_hasLoaded && !_dragInProgress) Render(); });

    /// <summary>Shell refresh: rejoin a dropped account-events channel (EnsureLiveUpdates self-gates) and let
    /// DeviceListReadPolicy decide this pass's read.</summary>
    private Task RefreshForShellAsync()
    {
        EnsureLiveUpdates();
        return ReadAsync(DeviceListReadPolicy.ShellPassTrigger(_hasLoaded));
    }
    public Task RefreshFromButtonAsync() => ReadAsync(DeviceListReadTrigger.Manual);

    /// <summary>The detail header's Refresh control: re-read the list and report whether the read succeeded.
    /// Coalesces with an in-flight read, returning its result.</summary>
    public Task<bool> CheckAgainAsync() => ReadAsync(DeviceListReadTrigger.CheckAgain);

    /// <summary>The merged device list, shown or not. The detail header's Check again resolves the selected
    /// device through this.</summary>
    public ScryDevice? FindDevice(string deviceId) =>
        _relayDevices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.Ordinal));

    private Task<bool> ReadAsync(DeviceListReadTrigger trigger)
    {
        // A false result means the read was dropped or failed and changed nothing the caller can rely on.
        if (_disposed) return Task.FromResult(false);
        switch (DeviceListReadPolicy.Decide(trigger, _readInFlight is not null))
        {
            case DeviceListReadDecision.JoinInFlight:
            case DeviceListReadDecision.Drop:
                // Joining or dropping both hand back the in-flight task; the decision policy only
                // returns these when a read is in flight, so the null-forgiving access relies on
                // that contract.
                return _readInFlight!;
            case DeviceListReadDecision.QueueOneMore:
                // Several triggers arriving during one read collapse into a single queued run; the
                // policy merges the earlier queued trigger (null when nothing is queued yet) with
                // the new one.
                _queuedRunTrigger = DeviceListReadPolicy.QueuedRunTrigger(
                    _queuedRead is null ? null : _queuedRunTrigger,
                    trigger);
                // All callers queued behind the same read share one completion source and so one
                // result.
                _queuedRead ??= new TaskCompletionSource<bool>();
                return _queuedRead.Task;
            default:
                return StartRead(trigger);
        }
    }

    private Task<bool> StartRead(DeviceListReadTrigger trigger)
    {
        var task = RunReadThenQueuedAsync(trigger);
        // A task that finished synchronously is not recorded as in flight, otherwise a later
        // ReadAsync would join a completed task and never read again.
        _readInFlight = task.IsCompleted ? null : task;
        return task;
    }

    private async Task<bool> RunReadThenQueuedAsync(DeviceListReadTrigger trigger)
    {
        bool ok;
        // A throwing fetch is treated like a failed read so the queue below still drains and
        // queued callers are never left waiting.
        try { ok = await RunReadAsync(trigger).ConfigureAwait(true); }
        catch (Exception e)
        {
            DiagnosticLogBuffer.Shared.Warn(nameof(DeviceListView), "device list read threw", e);
            ok = false;
        }
        // Cleared before the queued read starts so StartRead can record the follow-up as the new
        // in-flight read.
        _readInFlight = null;
        var queued = _queuedRead;
        var queuedTrigger = _queuedRunTrigger;
        _queuedRead = null;
        if (queued is not null)
        {
            // The queued read is started only after this read has cleared _readInFlight, so the
            // follow-up runs as a fresh read rather than joining this one; its result completes
            // every caller that was queued behind this read.
            var follow = await StartRead(queuedTrigger);
            queued.TrySetResult(follow);
        }
        // OWN result, not the queued follow-up's: the caller must learn whether ITS read succeeded.
        return ok;
    }

    /// <summary>One production read end to end: fetch → record the good read → <see cref="ApplyRead"/>,
    /// returning success.</summary>
    private async Task<bool> RunReadAsync(DeviceListReadTrigger trigger)
    {
        var generation = _readGeneration;
        if (DeviceListReadPolicy.ShowsSpinner(trigger))
        {
            LoadingPanel.Visibility = Visibility.Visible;
            LoadFailedPanel.Visibility = Visibility.Collapsed;
        }

        DeviceList list;
        try
        {
            var token = await _auth.GetIdTokenAsync().ConfigureAwait(true);
            list = await _listService.FetchAsync(token).ConfigureAwait(true);
        }
        finally { LoadingPanel.Visibility = Visibility.Collapsed; }

        // Nothing ever fills the shared list (ApplyRead sets it empty), so its empty label is
        // shown after any completed fetch, good or failed.
        EmptySharedLabel.Visibility = Visibility.Visible;
        // The window may have closed, or the list been cleared for sign-out, during the await; such a
        // read applies nothing.
        if (_disposed || generation != _readGeneration) return false;

        if (list.ErrorMessage is not null) { ShowReadFailure(trigger, list); return false; }

        // Recorded ONLY for a good read.
        _lastSuccessfulRead = DateTimeOffset.UtcNow;
        EnsureLiveUpdates();
        // No row moves under a held gesture, whatever the trigger. The read's outcome is held and applied
        // when the gesture ends.
        if (_dragInProgress) { _heldRead = list; return true; }
        ApplyRead(list);
        return true;
    }

    private void ShowReadFailure(DeviceListReadTrigger trigger, DeviceList list)
    {
        if (!DeviceListReadPolicy.ShowsSpinner(trigger)) return;
        // Rows already showing stay; the failure goes to the error line.
        if (_relayDevices.Count > 0)
        {
            SetErrorLine(list.ErrorMessage);
            return;
        }
        EmptyMinePanel.Visibility = Visibility.Collapsed;
        _corridorShowing = false;
        if (list.NoSession)
        {
            LoadFailedPanel.Visibility = Visibility.Collapsed;
            SetErrorLine(list.ErrorMessage);
            return;
        }
        SetErrorLine(null);
        LoadFailedPanel.Visibility = Visibility.Visible;
    }

    private void TryAgain_Click(object sender, RoutedEventArgs e)
    {
        LoadFailedPanel.Visibility = Visibility.Collapsed;
        _ = ReadAsync(_hasLoaded ? DeviceListReadTrigger.Manual : DeviceListReadTrigger.Initial);
    }

    /// <summary>The read → UI step of <see cref="RunReadAsync"/>: stores the relay rows, clears the
    /// read-failed banner and the error line, and repaints.</summary>
    internal void ApplyRead(DeviceList list)
    {
        _relayDevices = list.Mine;
        // The relay-truth snapshot the local-row mark reads back each Render (see the field). Reset rather
        // than merged: a device that left the account should stop contributing.
        _relayOnline = new Dictionary<string, bool>(StringComparer.Ordinal);
        // TryAdd keeps the first entry when the read holds a duplicate id.
        foreach (var d in list.Mine) _relayOnline.TryAdd(d.DeviceId, d.IsOnline);
        // Refreshed on every read.
        _cachedLocalRelayId = ReadCachedLocalRelayId();
        _hasLoaded = true;
        LoadFailedPanel.Visibility = Visibility.Collapsed;
        // The read's order is ground truth, with no "keep on null" branch.
        _orderState.OnRead(list.Order);
        SetErrorLine(null);
        SharedItems.ItemsSource = Array.Empty<ScryDevice>();
        Render();
    }

    private void SetErrorLine(string? text)
    {
        // Any new text, including null, ends the order-failure state; OnOrderSaveFailed sets the
        // flag again after calling this.
        _orderErrorShowing = false;
        DeviceListErrorLabel.Text = text ?? string.Empty;
        DeviceListErrorLabel.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        if (!string.IsNullOrEmpty(text)) RaiseLiveRegion(DeviceListErrorLabel);
    }

    /// <summary>What the list shows right now.</summary>
    private IReadOnlyList<ScryDevice> DisplayedDevices =>
        MineList.ItemsSource as IReadOnlyList<ScryDevice> ?? Array.Empty<ScryDevice>();

    private List<string> DisplayedIds => DisplayedDevices.Select(d => d.DeviceId).ToList();

    // ---- Render orchestration (mirror of macOS renderFromCache() / Android render()) ----
    private void Render()
    {
        MarkLocalRow(_relayDevices);
        // Rows are marked before ordering so the signature below reflects the local and online
        // flags of this pass.
        var ordered = DeviceOrder.Apply(_relayDevices, _orderState.EffectiveOrder, d => d.DeviceId);
        // Every shown field of each row, joined with the unit separator.
        var signature = ordered.Select(d =>
            $"{d.DeviceId}\u001F{d.DisplayName}\u001F{d.Subtitle}\u001F{d.IsOnline}\u001F{d.IsLocal}")
            .ToList();
        // A null source forces a rebuild even when the signature matches, such as right after
        // sign-out cleared the list.
        var rebuild = !DeviceOrder.SameSequence(signature, _renderedSignature) || MineList.ItemsSource is null;
        if (rebuild)
        {
            _renderedSignature = signature;
            // Rebuilding the source drops the selection, so it is restored by device id without raising
            // selection events.
            _suppressSelectionEvents = true;
            MineList.ItemsSource = ordered;
            // Restoring by id rather than by reference, since each read produces new row objects.
            MineList.SelectedItem = ordered.FirstOrDefault(d => d.DeviceId == _selectedDeviceId);
            _suppressSelectionEvents = false;
        }
        var hasShared = ordered.Any(d => !d.IsLocal);
        // The empty-state block shows once loaded when no row other than the local one exists.
        var show = _hasLoaded && !hasShared;
        // Reset only on a fresh appearance, so a repaint while the block is showing keeps its state.
        if (show && !_corridorShowing) CorridorBlock.Reset();
        CorridorBlock.SetEntitled(IsEntitledProbe?.Invoke() ?? _activation.IsUsable);
        EmptyMinePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // True only when the block was showing on the last pass and a non-local row now exists,
        // that is, the first computer just arrived.
        var appeared = _corridorShowing && hasShared;
        _corridorShowing = show;
        // A repaint that didn't rebuild the list changed no row, and none of the side effects below.
        if (!rebuild) return;
        // An evicted selection clears the guess the window switches on.
        if (_selectedDeviceId is not null)
        {
            if (MineList.SelectedItem is ScryDevice kept)
            {
                DeviceSelectionChanged?.Invoke(kept);
            }
            else
            {
                _selectedDeviceId = null;
                DeviceSelectionChanged?.Invoke(null);
            }
        }
        // A device just appeared where there was none: announce it, and choose it — but only if nothing is
        // connected, so a routine list push can't switch the view out from under a live session.
        if (appeared) OnComputerAppeared(ordered);
        DevicesUpdated?.Invoke(ordered);
    }

    private void OnComputerAppeared(IReadOnlyList<ScryDevice> ordered)
    {
        var computer = ordered.FirstOrDefault(d => !d.IsLocal);
        if (computer is null) return;
        Announce(DeviceNaming.AddedAnnouncement(computer.DisplayName));
        if (_selectedDeviceId is not null) return;
        // A live session takes precedence over auto-selecting the new computer.
        if (IsSessionLive?.Invoke() ?? false) return;
        MineList.SelectedItem = computer;
    }

    /// <summary>Marks each row local or not, combining the relay's online flag with the host's own status
    /// for the local row.</summary>
    private void MarkLocalRow(List<ScryDevice> devices)
    {
        HostStatusBody? host = null;
        // Reading the host status is best effort; any failure treats the host as unknown.
        try { host = _hostControl?.CurrentStatus; } catch { }
        // The pairing code only identifies the local row while the host reports itself registered.
        var hostCode = host?.Registered == true ? host.PairingCode : null;
        var advertising = host is not null && host.Advertising && host.Registered;
        foreach (var d in devices)
        {
            // The saved relay flag is preferred because an earlier pass may have overwritten
            // IsOnline on a local row with the host's presence.
            var relayOnline = _relayOnline.TryGetValue(d.DeviceId, out var seen) ? seen : d.IsOnline;
            d.IsLocal = DeviceNaming.IsLocalDevice(d.DeviceId, _cachedLocalRelayId, hostCode);
            d.IsOnline = d.IsLocal ? DevicePresence.IsLocalRowOnline(relayOnline, advertising) : relayOnline;
        }
    }

    private void Announce(string text)
    {
        ListAnnouncer.Text = text;
        RaiseLiveRegion(ListAnnouncer);
    }

    private static void RaiseLiveRegion(UIElement element)
    {
        try
        {
            UIElementAutomationPeer.FromElement(element)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        catch (Exception) { }
    }

    // ---- The per-device context menu (parity with macOS buildDisplayManagerContextMenu / Android
    // AllowConnectView device options) ----
    private bool _rowMenuFromOptionsButton;

    private void RowMenu_Opened(object sender, RoutedEventArgs e)
    {
        // The flag is consumed on every open so a later right-click menu shows Connect again.
        var viaButton = _rowMenuFromOptionsButton;
        _rowMenuFromOptionsButton = false;
        if (sender is not ContextMenu menu) return;
        // The row's device: the menu's DataContext, else the placement target's Tag or DataContext.
        var target = menu.PlacementTarget as FrameworkElement;
        // Separators and items are matched by header text, so renaming a menu header in the markup
        // disables its handling here.
        var device = menu.DataContext as ScryDevice
                     ?? target?.Tag as ScryDevice ?? target?.DataContext as ScryDevice;
        if (device is null) return;
        // Opened from the options button, the menu hides Connect and the separators.
        var bypass = viaButton ? Visibility.Collapsed : Visibility.Visible;
        foreach (var sep in menu.Items.OfType<Separator>()) sep.Visibility = bypass;
        var ids = DisplayedIds;
        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            switch (item.Header as string)
            {
                case "Connect":
                    item.Visibility = bypass;
                    break;
                case "Move Up":
                    item.IsEnabled = DeviceOrder.CanMoveUp(ids, device.DeviceId);
                    break;
                case "Move Down":
                    item.IsEnabled = DeviceOrder.CanMoveDown(ids, device.DeviceId);
                    break;
            }
        }
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: ScryDevice device })
            MoveRow(device, DeviceOrder.MoveUp, viaKeyboardOrMenu: true);
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: ScryDevice device })
            MoveRow(device, DeviceOrder.MoveDown, viaKeyboardOrMenu: true);
    }

    // ---- Keyboard reorder (parity with macOS moveShortcutHandler / Android DEVICE-LIST-006) ----
    private void MineList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown, not KeyDown: tunnel first, on the list, before an item can consume the chord.
        if (Keyboard.Modifiers != ModifierKeys.Alt) return;
        // An Alt chord arrives as Key.System with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        switch (key)
        {
            case Key.Up:
            case Key.Down:
                if (MineList.SelectedItem is not ScryDevice device) return;
                // Consume while reordering so the list doesn't also move its selection this way.
                e.Handled = true;
                MoveRow(device, key == Key.Up ? DeviceOrder.MoveUp : DeviceOrder.MoveDown, viaKeyboardOrMenu: true);
                break;
        }
    }

    internal void MoveRow(ScryDevice device, Func<IReadOnlyList<string>, string, List<string>> move, bool viaKeyboardOrMenu)
    {
        var ids = DisplayedIds;
        // With fewer than two rows there is nothing to reorder.
        if (ids.Count < 2) return;
        ApplyLocalOrder(device, move(ids, device.DeviceId), ids, viaKeyboardOrMenu);
    }

    private void ApplyLocalOrder(ScryDevice device, List<string> newIds, IReadOnlyList<string> oldIds, bool viaKeyboardOrMenu)
    {
        // Unchanged order, such as moving the top row up, neither saves nor announces.
        if (DeviceOrder.SameSequence(newIds, oldIds)) return; // no-op move
        _orderState.OnLocalMove(newIds);
        // A successful reorder clears a prior order-save failure.
        if (_orderErrorShowing) SetErrorLine(null);
        Render();
        _orderSaver?.Schedule(newIds);
        if (!viaKeyboardOrMenu) return;   // a drag already knows where the row went
        // Position is one-based in the announcement, so the top row reads as 1 of n.
        var position = newIds.IndexOf(device.DeviceId) + 1;
        Announce(DeviceOrder.PositionAnnouncement(device.DisplayName, position, newIds.Count));
        // Keyboard focus must follow the row — without it the repeat key goes back to the list and the
        // move stops dead after one step.
        var moved = DisplayedDevices.FirstOrDefault(d => d.DeviceId == device.DeviceId);
        if (moved is null) return;
        // Deferred to Loaded priority so the rebuilt list has generated containers before focus is
        // requested.
        Dispatcher.BeginInvoke(() =>
        {
            if (MineList.ItemContainerGenerator.ContainerFromItem(moved) is ListBoxItem item)
                item.Focus();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private async Task<DeviceOrderSaveAttempt> SendDeviceOrderAsync(
        IReadOnlyList<string> ids, bool refreshSession, CancellationToken ct)
    {
        // The token is fetched on the UI thread because the saver may call this from a background
        // continuation.
        var token = await Dispatcher.InvokeAsync(() => GetTokenAsync(refreshSession)).Task.Unwrap();
        // No token is reported as a 401 so the saver treats it the same as an expired session.
        if (string.IsNullOrEmpty(token)) return new DeviceOrderSaveAttempt(401, null);
        // ConfigureAwait(false) because the saver, not this view, consumes the result; Saved and
        // Failed are marshalled back through OnUi.
        try { return new DeviceOrderSaveAttempt(200, await _shellRelay.SaveDeviceOrderAsync(ids, token, ct).ConfigureAwait(false) ?? ids); }
        catch (ClientRelayClient.RelayRequestException ex) { return new DeviceOrderSaveAttempt(ex.StatusCode, null!); }
    }

    private void OnOrderSaved(IReadOnlyList<string> accountOrder)
    {
        _orderState.OnSaved(accountOrder);
        if (_orderErrorShowing) SetErrorLine(null); // success clears a prior failure (see ApplyLocalOrder)
        Render();
        // Count only, no ids.
        _analytics.Capture("devices_reordered", new Dictionary<string, object?> { ["count"] = DisplayedDevices.Count });
        // After a save, the list is re-read to pick up anything the server changed alongside the
        // order.
        _ = ReadAsync(DeviceListReadTrigger.OwnChange);
    }

    private void OnOrderSaveFailed()
    {
        // The order state decides what stays shown after a failed save; the error line carries the
        // saver's last failure text.
        _orderState.OnSaveFailed();
        SetErrorLine(_orderSaver?.LastFailureText);
        _orderErrorShowing = true;
    }

    // ---- Drag reorder on the MineList's Preview* routed events: press candidate → threshold cross → live
    // insertion line → release commits exactly one reorder. ----
    private Point _dragStart;
    private ScryDevice? _dragCandidate;
    private bool _dragInProgress;
    private bool _takingDragCapture; // the one self-inflicted LostMouseCapture we expect (CaptureMouse while held)
    private DeviceList? _heldRead;   // a read outcome applied once the held gesture ends

    private void MineList_DragMouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragCandidate = null;
        // With fewer than two rows there is nowhere to move, so no candidate is set.
        if (DisplayedDevices.Count < 2) return;                      // one row has nowhere to move
        // A press on the row's options button is left to the button, not treated as the start of a
        // drag.
        if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject) is not null) return;
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext is not ScryDevice device) return;
        _dragCandidate = device;
        _dragStart = e.GetPosition(MineList);
    }

    private void MineList_DragMouseMove(object sender, MouseEventArgs e)
    {
        // A move with the button already released means the up event was missed; dropping the
        // candidate keeps a later move from starting a drag.
        if (e.LeftButton != MouseButtonState.Pressed) { _dragCandidate = null; return; }
        var pos = e.GetPosition(MineList);
        if (!_dragInProgress)
        {
            if (_dragCandidate is null) return;
            // The gesture becomes a drag only once the pointer passes the system drag distance on
            // either axis; smaller jitter stays an ordinary click.
            if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            _dragInProgress = true;
            _takingDragCapture = true;
            // The flag is cleared in finally so an exception from Capture can't leave later real
            // capture losses ignored.
            try { Mouse.Capture(MineList, CaptureMode.Element); } finally { _takingDragCapture = false; }
        }
        _dragSlot = SlotAt(pos.Y, out var lineY);
        ShowDropLine(lineY);
        e.Handled = true; // a held gesture is not also the list's selection press
    }

    private void MineList_DragMouseUp(object sender, MouseButtonEventArgs e)
    {
        var device = _dragCandidate;
        _dragCandidate = null;
        if (!_dragInProgress) return;                                // bare press: the row list handles the rest
        var slot = _dragSlot;
        EndDrag();
        e.Handled = true;
        // The gesture is over: a read that arrived meanwhile applies now — BEFORE the local move, so a
        // server order can never overwrite the row the user just placed.
        var held = _heldRead; _heldRead = null;
        if (held is not null) ApplyRead(held);
        // A slot of -1 means no move event computed a slot before release.
        if (device is null || slot < 0) return;
        var ids = DisplayedIds;
        // The dragged row may have vanished in the held read just applied; moving an absent id is
        // skipped.
        if (!ids.Contains(device.DeviceId)) return;
        ApplyLocalOrder(device, DeviceOrder.MoveToSlot(ids, device.DeviceId, slot), ids, viaKeyboardOrMenu: false);
        // A drag commit ends up selecting the row just moved.
        var moved = DisplayedDevices.FirstOrDefault(d => d.DeviceId == device.DeviceId);
        if (moved is not null && MineList.SelectedItem != moved) MineList.SelectedItem = moved;
    }

    /// <summary>Capture stolen or cancelled mid-gesture: restore the resting treatment WITHOUT committing.
    /// Clears the candidate too, so a lost capture doesn't leave a pending drag behind.</summary>
    private void CancelDrag()
    {
        _dragCandidate = null;
        if (!_dragInProgress) return;
        EndDrag();
        // The read deferred during the gesture is still the truth — applied without the move it was deferring.
        var held = _heldRead; _heldRead = null;
        // Applied here too because no later read is guaranteed; dropping it would leave the list
        // stale until the next trigger.
        if (held is not null) ApplyRead(held);
    }

    private void EndDrag()
    {
        _dragInProgress = false;
        _dragSlot = -1;
        HideDropLine();
        if (Mouse.Captured == MineList) Mouse.Capture(null);
    }

    /// <summary>Insertion slot 0…n for a y offset inside the list, and the y of the line ABOVE that slot
    /// (the last slot's line sits under the final row). Container geometry in list coordinates, so the line
    /// draws from <see cref="InsertionLineAdorner"/> straight onto the MineList's own adorner.</summary>
    private int SlotAt(double y, out double lineY)
    {
        // Example with three 40px rows from y=0: y=15 gives slot 0 with the line at 0, y=50 gives
        // slot 1 with the line at 40, and y=110 falls past every midpoint and gives slot 3 with
        // the line at 120.
        var count = MineList.Items.Count;
        lineY = 0;
        double bottom = 0;
        for (var i = 0; i < count; i++)
        {
            // Rows without a realized container are skipped, so their slot can't be chosen.
            if (MineList.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement c) continue;
            var top = c.TranslatePoint(new Point(0, 0), MineList).Y;
            var end = top + c.ActualHeight;
            if (y < top + c.ActualHeight / 2) { lineY = top; return i; }
            bottom = end;
        }
        lineY = bottom;
        return count;
    }

    private InsertionLineAdorner? _dropLine;

    private void ShowDropLine(double y)
    {
        if (_dropLine is null)
        {
            var layer = AdornerLayer.GetAdornerLayer(MineList);
            // An element outside any adorner layer has no place for the line, so the drop
            // indicator is simply not shown.
            if (layer is null) return;
            var brush = TryFindResource("ScryAccentBrush") as Brush ?? Brushes.MediumPurple;
            _dropLine = new InsertionLineAdorner(MineList, brush);
            layer.Add(_dropLine);
        }
        _dropLine.SetY(y);
    }

    private void HideDropLine()
    {
        if (_dropLine is null) return;
        AdornerLayer.GetAdornerLayer(MineList)?.Remove(_dropLine);
        _dropLine = null;
    }

    private sealed class InsertionLineAdorner : Adorner
    {
        private readonly Pen _pen;
        private double _y;
        public InsertionLineAdorner(UIElement adorned, Brush brush) : base(adorned)
        {
            IsHitTestVisible = false;
            _pen = new Pen(brush, 2.0);
            // Frozen so the pen is not re-tracked for changes on every render.
            _pen.Freeze();
        }
        public void SetY(double y)
        {
            // Moves under half a pixel don't redraw, which keeps a steady pointer from
            // invalidating every mouse move.
            if (Math.Abs(y - _y) < 0.5) return;
            _y = y;
            InvalidateVisual();
        }
        protected override void OnRender(DrawingContext drawingContext)
        {
            var width = AdornedElement.RenderSize.Width;
            // Clamped one pixel inside the list so a line at the top or bottom edge still draws
            // fully; Max keeps the range valid for a list under 2px tall.
            var y = Math.Clamp(_y, 1.0, Math.Max(1.0, AdornedElement.RenderSize.Height - 1.0));
            drawingContext.DrawLine(_pen, new Point(2, y), new Point(Math.Max(2, width - 2), y));
        }
    }

    private async Task<bool> SendCorridorEmailAsync(string platform)
    {
        var sent = false;
        try
        {
            // The 15-second limit bounds how long the empty-state block waits on the email
            // request.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var result = await _activation.RequestDownloadEmailAsync(platform, "corridor", cts.Token);
            // Only the default result counts as delivered; analytics records the same flag either
            // way.
            sent = result == default(DownloadEmailResult);
        }
        catch (Exception e)
        {
            DiagnosticLogBuffer.Shared.Warn(nameof(DeviceListView), "corridor download email failed", e);
        }
        _analytics.Capture("download_link_email_sent", new Dictionary<string, object?>
        {
            ["platform"] = platform,
            ["delivered"] = sent,
            ["surface"] = "windows_corridor",
        });
        return sent;
    }

    private void MineList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionEvents) return; // the list's own sync, not the user's click
        var sel = MineList.SelectedItem as ScryDevice;
        _selectedDeviceId = sel?.DeviceId;
        DeviceSelectionChanged?.Invoke(sel);
    }

    // ---- Connect (parity with macOS Connect button / Android connect button) ----
    private async void ConnectDevice(ScryDevice device)
    {
        // The local row is never a connect target.
        if (device.IsLocal) return;
        if (Scry.Services.FirstConnection.ShouldGateConnect(_activation.AccessState, _activation.EntitlementResolved, _auth.BravelyAccountId))
        {
            ShowPaywall(ConnectAttemptUpsellSource);
            return;
        }

        // Connecting to an offline device first re-reads the list; only a device that is now online connects.
        if (!device.IsOnline)
        {
            // Selecting first keeps the detail view on this device while the re-read runs.
            if (MineList.SelectedItem != device) MineList.SelectedItem = device;
            await ReadAsync(DeviceListReadTrigger.ConnectToOffline);
            // The device is looked up again because the read replaced the row objects.
            var fresh = FindDevice(device.DeviceId);
            if (fresh is null || !fresh.IsOnline || fresh.IsLocal) return; // still offline/gone/local: connect nothing
            device = fresh; // hand off with the fresh snapshot
        }
        // Keep the app's selection on the device we are connecting, then hand off.
        if (MineList.SelectedItem != device) MineList.SelectedItem = device;
        ConnectRequested?.Invoke(device);
    }

    private void MineList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A row double-click connects; a double-click on the row's options button does not.
        if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject) is Button) return;
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext is not ScryDevice device) return;
        e.Handled = true;
        ConnectDevice(device);
    }

    private void MineList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Space &&
            MineList.SelectedItem is ScryDevice selected)
        {
            e.Handled = true; // keyboard equivalent of the primary Connect affordance
            ConnectDevice(selected);
        }
    }

    /// <summary>A context menu applies to the clicked row, so right-selecting that row first makes the
    /// visible selection and the menu target agree.</summary>
    private void DeviceRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem item) item.IsSelected = true;
    }

    private void ContextConnect_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: ScryDevice device }) ConnectDevice(device);
    }

    /// <summary>Clear the selection from outside so the app's pick can't keep a Connect wired to a device
    /// that is no longer present.</summary>
    public void ClearSelection() => MineList.SelectedItem = null;

    public bool HasSelection => MineList.SelectedItem is not null;

    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null)
        {
            if (d is T t) return t;
            d = VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    // M9 — Remove / Rename / the options button.
    private void DeviceActions_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ScryDevice device } trigger) return;
        if (FindRowContextMenu(trigger) is not { } menu) return;
        // Mark the menu as opened from the options button (see RowMenu_Opened).
        _rowMenuFromOptionsButton = true;
        menu.PlacementTarget = trigger;
        menu.IsOpen = true;
    }

    private static ContextMenu? FindRowContextMenu(FrameworkElement start)
    {
        for (DependencyObject? d = start; d is not null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is FrameworkElement fe && fe.ContextMenu is { } menu) return menu;
        }
        return null;
    }

    private async void RemoveDevice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: ScryDevice device }) return;

        if (!ScryDialog.Confirm(
                Window.GetWindow(this) ?? Application.Current.MainWindow,
                RemoveDeviceCopy.Title(device.DisplayName),
                "It won't be reachable from this list until it re-registers.",
                "Remove",
                "Cancel",
                true)) return;
        try
        {
            var token = await _auth.GetIdTokenAsync();
            if (string.IsNullOrEmpty(token)) { SetErrorLine("Sign in again to remove devices."); return; }
            await _listService.RemoveAsync(device.DeviceId, token);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn(nameof(DeviceListView),
                "RemoveDevice: relay delete threw; showing the error line", ex);
            var status = RelayHttpException.StatusOf(ex);
            // A 404 means the device is already gone, so the list is refreshed before the error
            // line is set.
            if (status == 404) await ReadAsync(DeviceListReadTrigger.OwnChange); // already gone — refresh quietly
            SetErrorLine(DeviceActionErrors.ForRemove(status));
            return;
        }

        _analytics.Capture("device_removed", new Dictionary<string, object?>
        {
            ["device_id"] = device.DeviceId, ["platform"] = device.Platform ?? string.Empty,
        });
        // The selection is cleared only when it was the removed device, so the shell drops its
        // pick of it.
        if (string.Equals(_selectedDeviceId, device.DeviceId, StringComparison.Ordinal)) ClearSelection();
        await ReadAsync(DeviceListReadTrigger.OwnChange);
    }

    /// <summary>Rename sheet: an unchanged label is a no-op, 404 refreshes quietly, any other failure stays
    /// inline in the sheet. Success captures device_renamed { device_id, platform, cleared } — cleared is the
    /// reset-to-default flag (<c>label == null</c>); the old label is never sent.</summary>
    private async void RenameDevice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: ScryDevice device }) return;
        if (Sheets is not { } sheets) return;
        var view = new RenameDeviceView(device.DeviceName, device.Label, async newLabel =>
        {
            // Null and empty labels compare equal, so clearing an already empty label makes no
            // request.
            if (string.Equals(newLabel ?? string.Empty, device.Label ?? string.Empty, StringComparison.Ordinal))
                return null;
            var token = await _auth.GetIdTokenAsync().ConfigureAwait(true);
            if (string.IsNullOrEmpty(token)) return "Sign in again to rename devices.";
            try { await _listService.RenameAsync(device.DeviceId, newLabel, token).ConfigureAwait(true); }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn(nameof(DeviceListView),
                    "RenameDevice: relay rename threw; showing inline error", ex);
                var status = RelayHttpException.StatusOf(ex);
                if (status == 404) await ReadAsync(DeviceListReadTrigger.OwnChange);
                return DeviceActionErrors.ForRename(status); // stays inline and sheet-local
            }
            _analytics.Capture("device_renamed", new Dictionary<string, object?>
            {
                ["device_id"] = device.DeviceId,
                ["platform"] = device.Platform ?? string.Empty,
                ["cleared"] = newLabel is null,
            });
            await ReadAsync(DeviceListReadTrigger.OwnChange);
            return null; // dismiss; the list refresh re-reads labels
        });
        // The sheet returns the view's Result once the callback answers null or the user dismisses
        // it.
        await sheets.ShowSheetAsync<string?>(view, () => view.Result, true, null);
    }

    /// <summary>Uploads a manual diagnostic report and shows the outcome.</summary>
    private async void ReportProblem_Click(object sender, RoutedEventArgs e)
    {
        if ((Application.Current as App)?.TryGetDiagnosticUploader() is not { } up)
        {
            await DiagnosticReportView.ShowErrorAsync(Sheets, "Diagnostics aren't ready right now. Try again in a moment.", null, false);
            return;
        }
        // Disabled for the whole upload so a second click can't start a concurrent report.
        ReportProblemButton.IsEnabled = false;
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2));
            var id = await up.UploadManualAsync(cts.Token);
            await DiagnosticReportView.ShowSuccessAsync(Sheets, id);
        }
        catch (Exception ex)
        {
            await DiagnosticReportView.ShowErrorAsync(Sheets, "Check your connection and try again, or contact support directly.", ex.Message, false);
        }
        finally { ReportProblemButton.IsEnabled = true; }
    }

    private void ConnectShared_Click(object sender, RoutedEventArgs e) => ShowPaywall("trusted_sharing");
    private void ShowPaywall(string upsellSource) => UpsellRequested?.Invoke(upsellSource);

    // ---- Join by code + Allow Connect panels ----
    public void OpenJoinSheet() => JoinWithCode_Click(this, new RoutedEventArgs());

    public void OpenJoinSheet(string prefill)
    {
        // A blank prefill is treated as none.
        _joinPrefill = string.IsNullOrWhiteSpace(prefill) ? null : prefill;
        try
        {
            JoinWithCode_Click(this, new RoutedEventArgs());
        }
        finally
        {
            // Cleared in finally so a later plain open of the sheet never reuses a stale code.
            _joinPrefill = null;
        }
    }

    private void ApplyJoinPrefill(JoinView view)
    {
        if (_joinPrefill is not null) view.Prefill(_joinPrefill);
    }

    public void OpenJoinLink(string link)
    {
        // Links the parser rejects don't open the sheet.
        if (JoinInputParser.Parse(link) is JoinInput.Invalid) return;
        OpenJoinSheet(link);
    }

    /// <summary>The join sheet's own precheck — only ENTITLEMENT gates it.</summary>
    private void JoinWithCode_Click(object sender, RoutedEventArgs e)
    {
        // Entitlement is checked before the sheet opens so the upsell shows in its place.
        if (!_activation.IsUsable) { ShowPaywall("join_session"); return; }
        if (Sheets is not { } sheets) return;

        var view = new JoinView();
        ApplyJoinPrefill(view);
        view.SubmitRequested += () => OnJoinSubmitAsync(view);
        view.SeePlansRequested += () => ShowPaywall("join_session");
        // Fire and forget — dismissal arrives through the sheet's own complete() or the host's X.
        _ = sheets.ShowSheetAsync(view, true, null);
    }

    private async Task OnJoinSubmitAsync(JoinView view)
    {
        var target = view.ParseTarget();
        if (target is null)
        {
            view.ShowError("Enter the code the host read to you.");
            return;
        }

        // Stay busy for the whole submit so a rapid second tap can't start a second probe that overwrites a
        // successful hand-off.
        var completed = false;
        view.SetBusy(true);
        try
        {
            if (target is JoinTarget.SupportSession support)
            {
                // A support-session code hands straight to the session seam — no probe, no lookup.
                // Hide-first: the window install runs inline in the seam and would otherwise race this
                // sheet for the overlay.
                completed = true;
                // The sheet is completed before the event because the session install runs inline
                // and would race this sheet for the overlay.
                view.Host?.Complete(true);
                SupportSessionRequested?.Invoke(support.SessionId, support.Code, view.Label);
                return;
            }
            if (target is not JoinTarget.PairingCode pairing) return;

            var token = await _auth.GetIdTokenAsync();
            if (string.IsNullOrEmpty(token))
            { view.ShowError("Sign in to Scry before joining a session."); return; }

            var relay = new ClientRelayClient();
            var result = await relay.ResolveSupportSessionAsync(pairing.Code, token);
            if (result.Outcome == ClientRelayClient.RelayCallOutcome.AuthRequired)
            {
                token = await GetTokenAsync(forceFresh: true);
                if (!string.IsNullOrEmpty(token))
                    result = await relay.ResolveSupportSessionAsync(pairing.Code, token);
            }
            switch (result.Outcome)
            {
                // Only an Ok carrying a non-empty session id hands off; an Ok without one falls
                // through to the device match like NotFound.
                case ClientRelayClient.RelayCallOutcome.Ok
                    when result.Body?.SessionId is { Length: > 0 } sid:
                    _analytics.Capture("support_join_resolved", new Dictionary<string, object?> { ["role"] = "joiner" });
                    // Identity is the normalized code, never the raw field.
                    completed = true;
                    view.Host?.Complete(true);
                    SupportSessionRequested?.Invoke(sid,
                        ClientRelayClient.NormalizeJoinCode(pairing.Code), view.Label);
                    return;
                case ClientRelayClient.RelayCallOutcome.ProRequired:
                    view.ShowProRequired(_auth.SignedInEmail);
                    return;
                case ClientRelayClient.RelayCallOutcome.AuthRequired:
                    view.ShowError("Sign in to Scry before joining a session.");
                    return;
                case ClientRelayClient.RelayCallOutcome.PlanUnreadable:
                    view.ShowError("Couldn't check your plan just now. Try again in a moment.");
                    return;
                case ClientRelayClient.RelayCallOutcome.Ok:
                case ClientRelayClient.RelayCallOutcome.NotFound:
                    break;
                default: // ClientError / RelayError / Malformed
                    view.ShowError("Couldn't reach Scry to check that code. Check your connection.");
                    return;
            }

            // No session for the code: a listed computer whose pairing code matches connects directly.
            var device = await FindDeviceMatchingPairingCodeAsync(pairing.Code);
            // A matching device that isn't connectable gets the same not-found message as no
            // match.
            if (device is not null && device.IsConnectable)
            {
                completed = true;
                view.Host?.Complete(true);
                ConnectRequested?.Invoke(device);
                return;
            }

            view.ShowError(
                "That code didn't match an active session. Codes expire 15 minutes after they're created — ask for a fresh one.");
        }
        catch (Exception e)
        {
            DiagnosticLogBuffer.Shared.Warn(nameof(DeviceListView), "Join: resolve threw; showing inline error", e);
            view.ShowError("Couldn't reach Scry to check that code. Check your connection.");
        }
        finally
        {
            // Stay busy across the hand-off; on hand-off the sheet is dismissed.
            if (!completed) view.SetBusy(false);
        }
    }

    private void AllowConnect_Click(object sender, RoutedEventArgs e)
    {
        // No usable entitlement → upsell before the panel opens.
        if (!_activation.IsUsable) { ShowPaywall("allow_connect"); return; }
        if (Sheets is not { } sheets) return;
        var host = (Application.Current as App)?.TryGetHostControlClient();
        var view = new AllowConnectView(_auth, _analytics, host);
        view.UpsellRequested += ShowPaywall;
        // Fire and forget: the flows live in the sheet and dismissal is decided there.
        _ = sheets.ShowSheetAsync(view, false, null);
    }

    /// <summary>Matches a listed computer by the pairing code derived from its device id, re-reading the list
    /// once if nothing matches.</summary>
    private async Task<ScryDevice?> FindDeviceMatchingPairingCodeAsync(string code)
    {
        if (MineList.ItemsSource is System.Collections.IEnumerable items)
        {
            foreach (var item in items)
            {
                // Compared with plain equality, so the code must already be in the parser's
                // normalized form.
                if (item is ScryDevice d && JoinCodeParser.PairingCodeForDevice(d.DeviceId) == code)
                    return d;
            }
        }

        // One refresh only; a code that still doesn't match after it yields null.
        await RefreshAsync();

        if (MineList.ItemsSource is System.Collections.IEnumerable refreshed)
        {
            foreach (var item in refreshed)
            {
                if (item is ScryDevice d && JoinCodeParser.PairingCodeForDevice(d.DeviceId) == code)
                    return d;
            }
        }
        return null;
    }
}
