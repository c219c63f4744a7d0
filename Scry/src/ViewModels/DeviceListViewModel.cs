using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scry.Client;
using static Scry.Client.ClientRelayClient;

namespace Scry.ViewModels;

public sealed partial class DeviceListViewModel : ObservableObject
{
    public static readonly TimeSpan LocalPresenceGrace = TimeSpan.FromSeconds(30);

    /// <summary>Hard cap on a renamed device's display label.</summary>
    public const int MaxDeviceLabelLength = 64;

    private readonly Func<Task<string>> _tokenProvider;
    private readonly Func<string, ClientRelayClient> _relayFactory;
    private readonly Action<HostDeviceItem>? _onJoinDevice;
    private readonly Action<string>? _onJoinSupport;
    private readonly Action<string, IDictionary<string, object?>>? _track;
    private readonly string? _relayBaseUrl;
    private readonly Func<string?>? _localDeviceId;
    private readonly Func<bool>? _localDeviceIsOnline;
    private readonly Func<string, CancellationToken, Task<List<HostDeviceDto>>>? _listDevices;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Action _requestRelayRecheck;
    private readonly Func<string, CancellationToken, Task<DeviceListResult>>? _listDevicesWithOrder;
    private readonly Func<bool, Task<string>>? _forcedTokenProvider;
    private readonly Func<string, string, CancellationToken, Task<ResolveSupportResult>>? _resolveCode;
    private readonly DeviceOrderSaver _orderSaver;
    private readonly RegisteredSettleLadder _settleLadder;

    /// <summary>
    /// What the right pane shows, one row per registered device. This is
    /// the SAME collection the sidebar lists: one list, one read.
    /// </summary>
    public ObservableCollection<HostDeviceItem> Devices { get; } = new();

    /// <summary>
    /// The last accepted read, mapped and ordered, independent of
    /// Devices. Rebuilds work from this rather than from Devices so
    /// Devices can be rebuilt to the dirty order without losing what the
    /// relay actually reported.
    /// </summary>
    private List<HostDeviceItem> _rows = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private HostDeviceItem? _selectedDevice;

    /// <summary>
    /// True while this machine's own presence vouch holds. The row that
    /// names this machine is online when the relay's heartbeat-TTL answer
    /// says so <i>or</i> this vouch holds.
    /// </summary>
    [ObservableProperty]
    private bool _thisMachineOnline;

    /// <summary>
    /// The order the relay reported and the account holds, or null when
    /// it reported none. The accepted baseline that the displayed order
    /// falls back to when no unsaved order is pending.
    /// </summary>
    private List<string>? _accountOrder;

    [ObservableProperty]
    private bool _loadFailed;

    /// <summary>
    /// The device id whose Check again round-trip is in flight, or null.
    /// Drives the Checking… label and disables the button.
    /// </summary>
    [ObservableProperty]
    private string? _checkingDeviceId;

    /// <summary>
    /// Every string the surface renders, in one place so the breadth test
    /// can fail on the placeholder tokens and on an empty promise and an
    /// error with no action. Loading, failed, and empty are different
    /// states with different next steps.
    /// </summary>
    public const string LoadingText = "Loading your computers…";
    public const string LoadFailedTitle = "Couldn't load your computers";
    public const string LoadFailedDetail = "Check your connection and try again.";
    public const string LoadFailedAction = "Try again";
    public const string CheckAgainText = "Check again";
    public const string CheckingText = "Checking…";
    public const string ThisComputerText = "You're using this computer.";
    public const string DeviceGoneText = "That device is no longer on your account.";
    public const string SessionExpiredText = "Your session expired. Sign in again.";
    public const string RenameFailedText = "Couldn't rename that device. Check your connection.";
    public const string RemoveFailedText = "Couldn't remove that device. Check your connection.";

    /// <summary>
    /// The Codes pane's errors, one per most-specific cause. Most-specific
    /// rather than most-general: "Sign in again" would be useless advice
    /// to someone who is signed in and has simply typed a code that has
    /// not been read to them yet.
    /// </summary>
    public const string JoinInvalidText = "Enter the code the host read to you.";
    public const string JoinSignInText = "Sign in to Scry before joining a session.";
    public const string JoinNotFoundText = "That code didn't match an active session. Codes expire 15 minutes after they're created — ask for a fresh one.";
    public const string JoinPlanUnreadableText = "Couldn't check your plan just now. Try again in a moment.";
    public const string JoinUnreachableText = "Couldn't reach Scry to check that code. Check your connection.";

    /// <summary>
    /// True while the Pair a Machine entry area is open. There is exactly
    /// one place this can be toggled from — inside DeviceListControl — so
    /// the pair-a-machine entry point can never again be defined in two
    /// views.
    /// </summary>
    [ObservableProperty]
    private bool _isPairingCodeEntryVisible;

    /// <summary>Incremented on reset so stale loads can be detected and discarded.</summary>
    private int _accountGeneration;

    /// <summary>
    /// Completes when the read currently in flight has resolved, so a
    /// caller that must act on the server's answer — not on the request
    /// shape — can properly wait. The v0.12.5 lesson: a save that raced a
    /// read silently reverted, because the pagination guard made the read
    /// return without having observed the write it advertised. Null
    /// whenever nothing is loading.
    /// </summary>
    private TaskCompletionSource? _loadDone;

    /// <summary>
    /// Count of completed, applied reads — the observable an own-change
    /// save is confirmed against. Bumped only in ApplyRead.
    /// </summary>
    private int _readsApplied;

    // A read that arrived while another was in flight. Only ever one of
    // each kind, and a queued user read subsumes a queued silent one.
    private bool _queuedUserRead;
    private bool _queuedSilentRead;

    /// <summary>
    /// True between gesture-begin and gesture-end on a sidebar row (drop
    /// or relocate). A relay read that resolves while this is set stages
    /// in <see cref="_heldRead"/> instead of rebuilding, because a rebuild
    /// under the drag's source or target row would destroy the row and
    /// cancel the gesture. End-gesture releases it.
    /// </summary>
    private bool _dragInProgress;

    private DeviceListResult? _heldRead;

    /// <summary>True once a save has failed: the next accepted read then
    /// drops the unsaved order and clears the save error.</summary>
    private bool _orderSaveFailed;

    /// <summary>True between <see cref="LoadDevicesCoreAsync"/> starting a
    /// read and its finishing.</summary>
    private bool _loadInFlight;

    private DateTimeOffset? _lastFetchAt;
    private bool _lastFetchConfirmedLocal;
    private DateTimeOffset? _relayDeniedSince;
    private DateTimeOffset? _lastRecheckRequestedAt;

    public bool HasDevices => Devices.Count > 0;

    /// <summary>The empty promise shows only when nothing is loading, no
    /// device is listed and no error is shown.</summary>
    public bool ShowEmptyState =>
        !IsLoading && !HasDevices && ErrorMessage == null && !LoadFailed;

    /// <summary>True once the device list has been read from the relay at
    /// least once.</summary>
    public bool HasLoadedOnce { get; private set; }

    /// <summary>Clock reading of the last accepted read — the single
    /// freshness measure. Null before the first
    /// read and after a reset.</summary>
    public DateTimeOffset? LastSuccessfulReadAt { get; private set; }

    /// <summary>
    /// True when the account holds a machine other than this one — the
    /// only case that earns the "Your computers" sidebar. A corridor of
    /// zero alternatives is navigation theatre, so the UI states the one
    /// fact it has instead of offering a second door.
    /// </summary>
    public bool HasOtherComputer => Devices.Any(d => !d.IsThisComputer);

    /// <summary>
    /// Whether the loaded list is the one that earns its place: loaded,
    /// fine, and nowhere to go but here. The sidebar corridor's single
    /// visibility fact.
    /// </summary>
    public bool ShowCorridor =>
        HasLoadedOnce && !LoadFailed && !HasOtherComputer;

    /// <summary>
    /// The session's POST-overlay fact, wired by the co-owning controls
    /// (MainWindow binds its data surface; DeviceListControl binds {Binding
    /// CurrentSession}). A dead or absent accessor is a normal state, not an
    /// error — the gate then applies no veto.
    /// </summary>
    public Func<bool>? IsSessionLive { get; set; }

    private void RaiseListProps()
    {
        OnPropertyChanged(nameof(HasDevices));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(HasOtherComputer));
        OnPropertyChanged(nameof(ShowCorridor));
    }

    public DeviceListViewModel(
        Func<Task<string>> tokenProvider,
        Action<HostDeviceItem>? onJoinDevice = null,
        Action<string>? onJoinSupport = null,
        Func<string, ClientRelayClient>? relayFactory = null,
        string? relayBaseUrl = null,
        Action<string, IDictionary<string, object?>>? track = null,
        Func<string?>? localDeviceId = null,
        Func<bool>? localDeviceIsOnline = null,
        Func<string, CancellationToken, Task<List<HostDeviceDto>>>? listDevices = null,
        Func<DateTimeOffset>? clock = null,
        Action? requestRelayRecheck = null,
        Func<string, CancellationToken, Task<DeviceListResult>>? listDevicesWithOrder = null,
        IDeviceListScheduler? scheduler = null,
        Func<IReadOnlyList<string>, bool, Task<OrderSaveResult>>? saveOrder = null,
        Func<bool, Task<string>>? forcedTokenProvider = null,
        Func<string, string, CancellationToken, Task<ResolveSupportResult>>? resolveCode = null)
    {
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _onJoinDevice = onJoinDevice;
        _onJoinSupport = onJoinSupport;
        _relayBaseUrl = relayBaseUrl;
        _relayFactory = relayFactory ?? (baseUrl => new ClientRelayClient(baseUrl));
        _track = track;
        _localDeviceId = localDeviceId;
        _localDeviceIsOnline = localDeviceIsOnline;
        // Injected in tests; production resolves through the relay client
        // so a listing always carries this account's fresh token.
        _listDevices = listDevices;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _requestRelayRecheck = requestRelayRecheck ?? (() => LoadDevicesAsync(userInitiated: false));
        _listDevicesWithOrder = listDevicesWithOrder;
        _forcedTokenProvider = forcedTokenProvider;
        _resolveCode = resolveCode;
        var scheduler0 = scheduler ?? SystemDeviceListScheduler.Instance;
        _orderSaver = new DeviceOrderSaver(
            scheduler0,
            saveOrder ?? SaveOrderToRelayAsync);
        _orderSaver.Saved += OnOrderSaved;
        _orderSaver.Failed += OnOrderSaveFailed;
        _settleLadder = new RegisteredSettleLadder(
            scheduler0,
            () => RunOnUi(() => LoadDevicesAsync(userInitiated: false)),
            id => _rows.Any(r => string.Equals(r.DeviceId, id, StringComparison.Ordinal) && r.IsOnline));
    }

    /// <summary>
    /// Starts the load, at most one at a time — and never blocks the
    /// caller. The v0.12.5 pagination guard that returned immediately when
    /// a read was already in flight dropped the caller entirely; callers
    /// include a successful own-change save, so its end-to-end test could
    /// pass while the code path it was meant to drive never ran. A demand
    /// that arrives during a settle or a save is remembered and served
    /// after it.
    /// </summary>
    [RelayCommand]
    public Task RefreshAsync(CancellationToken cancellationToken = default)
        => LoadDevicesAsync(userInitiated: true, cancellationToken);

    /// <summary>
    /// Starts a load unless one is already in flight, in which case it is
    /// remembered and served the moment it settles. The relay is the only
    /// path to the account's <c>hostDevices</c>; nothing substitutes.
    /// </summary>
    public Task LoadDevicesAsync(bool userInitiated, CancellationToken cancellationToken = default)
        => LoadDevicesCoreAsync(userInitiated, userInitiated, cancellationToken);

    private async Task LoadDevicesCoreAsync(bool userInitiated, bool queueWhenBusy, CancellationToken cancellationToken)
    {
        // Only one read runs at a time. A user read always queues. A silent read queues only when
        // queueWhenBusy is set, so LoadDevicesAsync(false) is dropped outright while another read
        // is in flight.
        if (_loadInFlight)
        {
            if (userInitiated) _queuedUserRead = true;
            else if (queueWhenBusy) _queuedSilentRead = true;
            return;
        }

        _loadInFlight = true;
        // Snapshot of the account generation. Reset bumps it, so a read that resolves after a
        // reset sees a mismatch and drops its result instead of listing the old account's devices
        // under the new sign-in.
        var generation = _accountGeneration;
        // RunContinuationsAsynchronously keeps a waiter from resuming inline inside TrySetResult,
        // so the finally block finishes clearing state before any awaiting code runs.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _loadDone = done;
        try
        {
            if (userInitiated)
            {
                IsLoading = true;
                ErrorMessage = null;
            }
            RaiseListProps();

            try
            {
                var token = await _tokenProvider();
                if (string.IsNullOrEmpty(token))
                {
                    // Not signed in: blank, not an error.
                    _rows = new List<HostDeviceItem>();
                    _accountOrder = null;
                    HasLoadedOnce = false;
                    LoadFailed = false;
                    Devices.Clear();
                    ErrorMessage = null;
                }
                else
                {
                    DeviceListResult result;
                    if (_listDevicesWithOrder is not null)
                    {
                        result = await _listDevicesWithOrder(token, cancellationToken);
                    }
                    else if (_listDevices is not null)
                    {
                        result = new DeviceListResult { Devices = await _listDevices(token, cancellationToken) };
                    }
                    else
                    {
                        result = await _relayFactory(_relayBaseUrl!)
                            .ListDevicesWithOrderAsync(token, cancellationToken);
                    }

                    // The account changed while the read was awaited. Its result belongs to the
                    // old sign-in and is thrown away without touching rows or flags.
                    if (generation != _accountGeneration) return;

                    // A gesture is open: stage the data, leave the tree
                    // alone. The held read is drained at gesture-end so a
                    // rebuild can never land on a live drag.
                    if (_dragInProgress)
                        _heldRead = result;
                    else
                        ApplyRead(result);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled read leaves the surface as it was.
            }
            catch (Exception ex)
            {
                // A stale generation's cancellation may fail as a plain
                // exception rather than OperationCanceled, and it must not
                // leave a banner on a surface that reset.
                if (userInitiated && generation == _accountGeneration)
                {
                    // With nothing listed, the failure becomes the full-pane failed state. With
                    // rows already shown, those stay and a banner is added instead, so a transient
                    // error never blanks a working list.
                    if (Devices.Count == 0)
                        LoadFailed = true;
                    else
                        ErrorMessage = "Couldn't load your computers. Check your connection and try again.";
                }
            }
        }
        finally
        {
            // Order matters: the stale-generation check comes first,
            // then the remembered demands, then completing — so a waiter
            // never resumes while _loadInFlight is still true.
            // A remembered demand from before a reset is
            // discarded; serving it would relist for whoever has signed
            // in since.
            if (generation != _accountGeneration)
            {
                // Stale generation: Reset already cleared _loadInFlight and IsLoading, and a newer
                // load may own them now. Only the waiters are released, and queued demands from
                // the old account are never served.
                done.TrySetResult();
            }
            else
            {
                _loadInFlight = false;
                if (userInitiated) IsLoading = false;
                RaiseListProps();
                // Completing before serving the queued demand lets WaitForReadInFlightAsync
                // observe _loadInFlight == false. If the order were reversed, a waiter could
                // resume while the flag was still set and loop on a source that never completes
                // again.
                done.TrySetResult();
                if (_queuedUserRead)
                {
                    // A user read subsumes a pending silent one, so both flags clear and only one
                    // read follows.
                    _queuedUserRead = false;
                    _queuedSilentRead = false;
                    _ = LoadDevicesAsync(userInitiated: true, cancellationToken);
                }
                else if (_queuedSilentRead)
                {
                    _queuedSilentRead = false;
                    // A queued silent read runs as the timer and push paths
                    // do: LoadDevicesCoreAsync(false, true, None).
                    _ = LoadDevicesCoreAsync(userInitiated: false, queueWhenBusy: true, CancellationToken.None);
                }
            }
        }
    }

    private void ApplyRead(DeviceListResult result)
    {
        var localId = ReadLocalDeviceId();
        var now = _clock();
        var nowMs = now.ToUnixTimeMilliseconds();
        var mapped = new List<HostDeviceItem>();
        foreach (var dto in result.Devices)
            mapped.Add(HostDeviceItem.From(dto, nowMs));
        // The local row is matched by ordinal id. With no local id, no row is treated as this
        // machine and no presence is vouched for any row.
        var localRow = localId is null
            ? null
            : mapped.FirstOrDefault(m => string.Equals(m.DeviceId, localId, StringComparison.Ordinal));
        // The fetch is recorded before the vouch is computed, because CurrentVouch reads the
        // denial clock that RecordFetch just updated.
        RecordFetch(now, localRow?.RelayIsOnline);
        var thisMachineOnline = CurrentVouch();
        ThisMachineOnline = thisMachineOnline;
        foreach (var item in mapped)
        {
            item.IsThisComputer = localId is not null
                && string.Equals(item.DeviceId, localId, StringComparison.Ordinal);
            item.IsOnline = ResolveIsOnline(item.RelayIsOnline, item.IsThisComputer, thisMachineOnline);
        }

        // Bumped only here. RecheckAsync compares this counter before and after its read to tell
        // "read applied and row missing" apart from "read never applied".
        _readsApplied++;
        // A first other computer arriving on a later read, after a loaded
        // list that held none, is selected automatically.
        bool wasLoaded = HasLoadedOnce;
        // Captured before _rows is replaced. Auto-selection fires only on the transition from a
        // loaded list with no other computer to one that has one.
        bool hadOther = _rows.Any(r => !r.IsThisComputer);
        _rows = mapped;
        _accountOrder = result.Order;
        HasLoadedOnce = true;
        LastSuccessfulReadAt = now;
        LoadFailed = false;
        // A failed save leaves its dirty order in place until the next accepted read. That read
        // discards it, so RebuildDisplayed below falls back to the relay's order. The save error
        // banner clears only if it is still the one showing.
        if (_orderSaveFailed) { _orderSaveFailed = false; _orderSaver.ClearDirty(); if (ErrorMessage == SaveOrderFailedText) ErrorMessage = null; }
        RebuildDisplayed();

        // Auto-selection is skipped on the first load, when the user has already chosen, or while
        // a session is live, so a new device never steals focus.
        if (wasLoaded && !hadOther && SelectedDevice == null && !SessionIsLive())
        {
            var firstOther = _rows.FirstOrDefault(r => !r.IsThisComputer);
            if (firstOther is not null)
                SelectedDevice = firstOther;
        }
    }

    /// <summary>
    /// The accessor is assigned by the co-owning controls; a dead or
    /// absent accessor means no veto, which is exactly what a standalone VM
    /// wants.
    /// </summary>
    private bool SessionIsLive()
    {
        // A throwing accessor counts as "no live session", the same as a missing one.
        try { return IsSessionLive?.Invoke() == true; }
        catch { return false; }
    }

    /// <summary>Rebuilds Devices from the last accepted read in dirty-else-
    /// accepted effective order, reusing row objects so selection and
    /// bindings keep tracking identity.</summary>
    private void RebuildDisplayed()
    {
        // Precedence: the unsaved dirty order wins, then the account's stored order.
        // DeviceListRules.ApplyOrder arranges the mapped rows accordingly.
        var effective = DeviceListRules.ApplyOrder(_rows, _orderSaver.DirtyOrder ?? _accountOrder, r => r.DeviceId);
        var selectedId = SelectedDevice?.DeviceId;
        // Replace the collection only when the rendered content differs,
        // so a routine settle read that changed nothing the user can see
        // does not rebuild the rows under the cursor.
        if (!SameRows(Devices, effective))
        {
            Devices.Clear();
            foreach (var item in effective)
                Devices.Add(item);
        }
        if (selectedId is not null)
        {
            var same = Devices.FirstOrDefault(d => string.Equals(d.DeviceId, selectedId, StringComparison.Ordinal));
            // The selection is re-pointed by id to the row object now in Devices, and only when
            // the reference differs, to avoid a spurious SelectedDevice change notification.
            if (!ReferenceEquals(same, SelectedDevice)) SelectedDevice = same;
        }
        RaiseListProps();
    }

    /// <summary>Value equality on read-derived fields.</summary>
    private static bool SameRows(IList<HostDeviceItem> current, IList<HostDeviceItem> next)
    {
        // Compared position by position, so a pure reorder also counts as different and triggers a
        // rebuild.
        if (current.Count != next.Count) return false;
        for (var i = 0; i < current.Count; i++)
        {
            var a = current[i];
            var b = next[i];
            if (!string.Equals(a.DeviceId, b.DeviceId, StringComparison.Ordinal)
                || a.DisplayName != b.DisplayName
                || a.Subtitle != b.Subtitle
                || a.IsOnline != b.IsOnline
                || a.RelayIsOnline != b.RelayIsOnline
                || a.Label != b.Label
                || a.Hostname != b.Hostname
                || a.Platform != b.Platform)
                return false;
        }

        return true;
    }

    /// <summary>Own-change confirmation: after a
    /// successful save, wait out any in-flight GET and take a fresh one so
    /// the user sees the server's settlement, not a request-shape echo.
    /// The ordering that makes the wait itself work lives in
    /// LoadDevicesCoreAsync's finally: completing
    /// before clearing _loadInFlight was a self-inflicted deadlock no
    /// threading change could have dodged.</summary>
    private async Task RereadAfterOwnChangeAsync(CancellationToken cancellationToken = default)
    {
        await WaitForReadInFlightAsync().ConfigureAwait(true);
        await LoadDevicesAsync(userInitiated: false, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Awaits the in-flight load's completion, tolerating a
    /// cancelled or faulted one. Snapshots the completion source once so a
    /// second waiter keeps the same target unless the load being waited on
    /// replaced it.</summary>
    private async Task WaitForReadInFlightAsync()
    {
        // This loops rather than awaiting once. A queued read can start as soon as the awaited one
        // completes, and the waiter then waits on that newer read's completion source too.
        while (_loadInFlight)
        {
            var done = _loadDone;
            // A null source while the flag is set means nothing is left to wait on, so the loop
            // ends instead of spinning.
            if (done is null) break;
            try
            {
                await done.Task.ConfigureAwait(true);
            }
            catch
            {
                // A cancelled or faulted settle still ends the read.
            }
        }
    }

    /// <summary>
    /// The interim-state freshness rule, named and pure.
    /// The <b>relay row's</b> answer is the heartbeat TTL,
    /// not this client's uptime, so it can read <b>offline</b> for a
    /// freshly-launched client — and, because the native client's
    /// heartbeat runs on Task.Delay and freezes during machine suspend,
    /// for a machine that is in fact awake for longer than the TTL. That
    /// is the <b>local row only</b>, and local-only: on every other row
    /// the relay's answer is the whole answer, `isOnline == false`
    /// reaches `IsOnline` unchanged, and nothing is ever inferred for a
    /// row that names no machine.
    /// </summary>
    public static bool ResolveIsOnline(bool relaySaysOnline, bool isThisMachine, bool thisMachineOnline) =>
        relaySaysOnline || (isThisMachine && thisMachineOnline);

    /// <summary>
    /// The vouch, named and pure: offline outright is never vouched;
    /// an absent fetch stamp (relay unreachable) or no standing denial
    /// vouches; a heartbeat-confirmed fetch vouches unconditionally; and
    /// the vouch ends once the relay row has been denying for 30 seconds
    /// or more (boundary: exactly 30 s is outside).
    /// </summary>
    public static bool LocalVouchIsValid(bool advertising, DateTimeOffset? lastFetchAt,
        bool lastFetchConfirmedLocal, DateTimeOffset? relayDeniedSince)
    {
        // An example of the grace boundary: the first denial at t=0 and a fetch at t=29s give 29 <
        // 30, so the vouch still holds. A fetch at t=30s gives 30 < 30, which is false, so the
        // vouch ends.
        if (!advertising) return false;
        // When the relay itself reported the local row online on the last fetch, the vouch holds
        // no matter how old the denial clock is.
        if (lastFetchConfirmedLocal) return true;
        if (lastFetchAt is not { } fetchAt) return true;
        if (relayDeniedSince is not { } since) return true;
        return fetchAt - since < LocalPresenceGrace;
    }

    // ===================================================== vouch state

    private void RecordFetch(DateTimeOffset at, bool? localRowOnline)
    {
        _lastFetchAt = at;
        _lastFetchConfirmedLocal = localRowOnline == true;
        // Both true and null clear the clock. Null means the reply held no row for this machine.
        // Only an explicit false starts or continues a denial window.
        if (localRowOnline != false)
        {
            // Vouched (or no local row in the reply): the denial window
            // restarts on the next false.
            _relayDeniedSince = null;
            return;
        }

        // The clock starts at the relay's FIRST denial and is not pushed
        // by repeated denials.
        _relayDeniedSince ??= at;
    }

    private bool CurrentVouch()
    {
        var adv = ReadLocalDeviceIsOnline();
        if (!adv)
        {
            // A denied clock must not survive an offline period where the
            // grace merely went un-exercised (neg. 8): clear it so a later
            // denial starts a fresh grace window.
            _relayDeniedSince = null;
            return false;
        }

        return LocalVouchIsValid(adv, _lastFetchAt, _lastFetchConfirmedLocal, _relayDeniedSince);
    }

    private void MaybeRequestRelayRecheck(DateTimeOffset now)
    {
        // No recheck is requested before any fetch, or when the relay already confirmed this
        // machine.
        if (_lastFetchAt is not { } fetchAt) return;
        if (_lastFetchConfirmedLocal) return;
        // Two throttles: the last fetch must be at least 30 s old, and at most one recheck is
        // requested per 30 s window. This keeps ApplyLocalPresence from flooding the relay when it
        // is called often.
        if (now - fetchAt < LocalPresenceGrace) return;
        if (_lastRecheckRequestedAt is { } last && now - last < LocalPresenceGrace) return;

        // The timestamp is stamped before the call, so a throwing recheck still counts toward the
        // throttle.
        _lastRecheckRequestedAt = now;
        try
        {
            _requestRelayRecheck();
        }
        catch
        {
            // Best-effort; the ordinary timer and the failure path own
            // recovery.
        }
    }

    /// <summary>
    /// Re-applies the local-offline interim rule to the rows, with no
    /// network request, and fires the bounded recovery re-check.
    /// </summary>
    public void ApplyLocalPresence()
    {
        var localId = ReadLocalDeviceId();
        var thisMachineOnline = CurrentVouch();
        ThisMachineOnline = thisMachineOnline;
        var changed = false;
        // This works on Devices in place, with no rebuild, so row objects and the selection are
        // untouched.
        foreach (var item in Devices)
        {
            var isLocal = localId is not null
                && string.Equals(item.DeviceId, localId, StringComparison.Ordinal);
            var resolved = ResolveIsOnline(item.RelayIsOnline, isLocal, thisMachineOnline);
            if (item.IsOnline != resolved || item.IsThisComputer != isLocal)
            {
                item.IsOnline = resolved;
                item.IsThisComputer = isLocal;
                changed = true;
            }
        }

        // Rows changed in place: the derived list properties must be
        // raised again.
        if (changed) RaiseListProps();

        // A recheck is requested only while the vouch holds, because that is the only case where
        // the displayed online state may differ from the relay's.
        if (thisMachineOnline)
            MaybeRequestRelayRecheck(_clock());
    }

    private string? ReadLocalDeviceId()
    {
        if (_localDeviceId is null) return null;
        try
        {
            var id = _localDeviceId();
            // A blank id is treated as no local id, so a whitespace id can never match a row.
            return string.IsNullOrWhiteSpace(id) ? null : id;
        }
        catch
        {
            return null;
        }
    }

    private bool ReadLocalDeviceIsOnline()
    {
        if (_localDeviceIsOnline is null) return false;
        try
        {
            return _localDeviceIsOnline();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Joins the given device, or the selected one when none is given.
    /// </summary>
    [RelayCommand]
    private void JoinDevice(HostDeviceItem? device)
    {
        var target = device ?? SelectedDevice;
        if (target is null) return;
        _onJoinDevice?.Invoke(target);
    }

    /// <summary>
    /// The line an offline device's attach offers: the product cannot start
    /// the native launcher, so it says how the device comes back rather
    /// than pretending to do it.
    /// </summary>
    public static string OfflineLine(string displayName) =>
        displayName + " is offline. Open Scry on it to bring it online.";

    /// <summary>
    /// Opens the row's session when its heartbeat says it is online. For a
    /// heartbeat that has gone quiet it does ONE bounded recheck first: if
    /// the device came back this answers it and the session opens, and if
    /// not no join is attempted.
    /// </summary>
    public async Task ConnectAsync(HostDeviceItem? device)
    {
        var target = device ?? SelectedDevice;
        // This machine is never joined. It is also never joined when the row turns out to be this
        // computer after the recheck.
        if (target is null || target.IsThisComputer) return;

        if (target.IsOnline)
        {
            _onJoinDevice?.Invoke(target);
            return;
        }

        // An offline row gets one recheck and no more. The join runs only if the refreshed row
        // reads online.
        var refreshed = await RecheckAsync(target.DeviceId);
        if (refreshed is not null && refreshed.IsOnline && !refreshed.IsThisComputer)
            _onJoinDevice?.Invoke(refreshed);
    }

    /// <summary>
    /// One bounded round-trip for the row's Check again button: reads the
    /// list back from the relay, refreshes it, and re-applies the local
    /// vouch — so a row whose heartbeat has gone quiet could answer
    /// while this window was still open, instead of staying offline until
    /// something else re-lists.
    /// </summary>
    public Task CheckAgainAsync(HostDeviceItem? device) =>
        device is null ? Task.CompletedTask : RecheckAsync(device.DeviceId);

    /// <returns>The row as the relay knows it after the check; null when the
    /// account no longer holds it or the check itself failed.</returns>
    private async Task<HostDeviceItem?> RecheckAsync(string deviceId)
    {
        // One check runs at a time across all rows. A second request while one is in flight
        // returns null and does not join.
        if (CheckingDeviceId is not null) return null;
        CheckingDeviceId = deviceId;
        try
        {
            await WaitForReadInFlightAsync().ConfigureAwait(true);
            var before = _readsApplied;
            // Silent read: if another read started between the wait and here, this call is dropped
            // rather than queued, so the counter may not move. That is why a missing row only
            // counts as gone when a read was actually applied.
            await LoadDevicesAsync(userInitiated: false);
            // Counter, not references: the read
            // may have been queued and served after the wait settles with
            // identical content, so ReferenceEquals would false-positive
            // "no longer on your account" and latch the error line for the
            // rest of the session.
            var applied = _readsApplied != before;
            var row = Devices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.Ordinal));
            if (row is null && applied)
                ErrorMessage = DeviceGoneText;
            return row;
        }
        finally
        {
            CheckingDeviceId = null;
        }
    }

    /// <summary>Receive seam: the account's devices changed elsewhere;
    /// reuses the ordinary serialized read already used for failure
    /// recovery.</summary>
    public void OnDevicesChangedPush() => LoadDevicesCoreAsync(userInitiated: false, queueWhenBusy: true, CancellationToken.None);

    /// <summary>A local registration succeeded: the heartbeat view is ready
    /// and the relay registry may still carry the old offline meaning for
    /// a second or two. Hands the local device to the short settle policy.
    /// Every nudge runs through the serialized read path's coalescing.</summary>
    public void OnDeviceRegistered(string deviceId)
        => _settleLadder.Start(deviceId);

    /// <summary>Window activation is the existing data-surface cadence:
    /// re-entry reads only when the last read
    /// is stale.</summary>
    public void OnWindowFocused()
    {
        if (DeviceListFreshness.ShouldReadOnFocus(LastSuccessfulReadAt, _clock()))
            LoadDevicesAsync(userInitiated: false);
    }

    /// <summary>
    /// Clears the account's device data and everything the next sign-in
    /// would otherwise inherit: the last load's items, the selection, both
    /// banners, freshness, and the pending order state.
    /// </summary>
    public void Reset()
    {
        // Any in-flight load is now for the old account: its late arrival
        // is dropped rather than shown under the new sign-in.
        _accountGeneration++;
        // A load suspended at an await still counts as in flight; its
        // finally sees the new generation and leaves the flag alone, so
        // clearing it here is what keeps IsLoading authoritative.
        _loadInFlight = false;
        IsLoading = false;
        _settleLadder.Stop();
        _orderSaver.ClearDirty();
        _orderSaveFailed = false;
        _heldRead = null;
        // Any drag latch and staged read from the old account are dropped, so EndDrag cannot apply
        // a stale read.
        _dragInProgress = false;
        _queuedUserRead = false;
        _queuedSilentRead = false;
        _rows = new List<HostDeviceItem>();
        _accountOrder = null;
        HasLoadedOnce = false;
        LastSuccessfulReadAt = null;
        LoadFailed = false;
        ErrorMessage = null;
        JoinError = null;
        SelectedDevice = null;
        Devices.Clear();
        RaiseListProps();
    }

    // ================================================================
    // Drag-to-reorder and its keyboard / gesture-latch cooperation.
    // ================================================================

    public bool CanReorder => Devices.Count >= 2;

    public bool CanMoveUp(HostDeviceItem? device)
        => device is not null && Devices.IndexOf(device) > 0;

    public bool CanMoveDown(HostDeviceItem? device)
    {
        if (device is null) return false;
        var i = Devices.IndexOf(device);
        return i >= 0 && i < Devices.Count - 1;
    }

    public bool MoveUp(HostDeviceItem? device)
        => device is not null && MoveTo(device.DeviceId, Devices.IndexOf(device) - 1);

    public bool MoveDown(HostDeviceItem? device)
        => device is not null && MoveTo(device.DeviceId, Devices.IndexOf(device) + 1);

    /// <summary>
    /// Commits an effective order change: the projected rule is checked
    /// the instant it is known, the row tree is rebuilt from the last
    /// accepted read so the change is visible before the network is
    /// involved, and the newest dirty order becomes the one debounce
    /// intent — no timer, save, or read here. Returns false, and
    /// changes nothing, when the rule would not hold.
    /// </summary>
    public bool MoveTo(string deviceId, int newIndex)
    {
        // The range is checked against Devices, so MoveUp on the first row, whose index minus one
        // is -1, and MoveDown on the last row are rejected here.
        if (newIndex < 0 || newIndex >= Devices.Count) return false;
        var ids = Devices.Select(d => d.DeviceId).ToList();
        // DeviceListRules.MoveTo returns null when the move is not allowed. In that case nothing
        // is submitted and nothing is rebuilt.
        var projected = DeviceListRules.MoveTo(ids, deviceId, newIndex);
        if (projected is null) return false;

        if (ErrorMessage == SaveOrderFailedText)
            ErrorMessage = null;
        // A new move cancels the pending failure, so the next read keeps this dirty order instead
        // of discarding it.
        _orderSaveFailed = false;
        _orderSaver.Submit(projected);
        RebuildDisplayed();
        return true;
    }

    /// <summary>Position announcement for the handle's accessible name.</summary>
    public string PositionAnnouncement(string deviceId)
    {
        for (var i = 0; i < Devices.Count; i++)
            if (string.Equals(Devices[i].DeviceId, deviceId, StringComparison.Ordinal))
                return $"{Devices[i].DisplayName}, position {i + 1} of {Devices.Count}";
        // An unknown id yields an empty announcement rather than a wrong position.
        return string.Empty;
    }

    /// <summary>Gesture-begin latch: relay data may
    /// stage while the gesture is open, but nothing rebuilds the tree.</summary>
    public void BeginDrag() => _dragInProgress = true;

    /// <summary>Gesture-end release: drains a read staged during the
    /// gesture, so it lands as one rebuild after the drop settles the
    /// order (dirty, if the order changed).</summary>
    public void EndDrag()
    {
        _dragInProgress = false;
        var held = _heldRead;
        if (held is null) return;
        _heldRead = null;
        // The staged read is applied after the latch is cleared, so ApplyRead rebuilds from the
        // latest data and with the order the drop left dirty.
        ApplyRead(held);
    }

    // ---- Save flow ----

    private const string SaveOrderFailedText = "Couldn't save the new order. Check your connection.";

    /// <summary>The default order save: sends the order to the relay with
    /// the current token, or a forcibly renewed one when asked.</summary>
    private async Task<OrderSaveResult> SaveOrderToRelayAsync(IReadOnlyList<string> order, bool renewToken)
    {
        string? token;
        // A forced renewal is used only when asked for and when a forced provider exists.
        // Otherwise the ordinary token is reused.
        if (renewToken && _forcedTokenProvider is not null)
            token = await _forcedTokenProvider(true).ConfigureAwait(false);
        else
            token = await _tokenProvider().ConfigureAwait(false);
        if (string.IsNullOrEmpty(token))
            return OrderSaveResult.Of(OrderSaveStatus.Failed);
        try
        {
            var reply = await _relayFactory(_relayBaseUrl!)
                .SaveDeviceOrderAsync(order, token)
                .ConfigureAwait(false);
            return new OrderSaveResult(OrderSaveStatus.Saved, reply);
        }
        catch (ClientRelayClient.RelayRequestException ex)
        {
            // These relay statuses map to save outcomes: 401 becomes AuthRequired, 404 or 405
            // become Conflict, and every other status is a plain failure.
            return OrderSaveResult.Of(ex.StatusCode switch
            {
                401 => OrderSaveStatus.Unauthorized,
                404 or 405 => OrderSaveStatus.NotAvailable,
                _ => OrderSaveStatus.Failed,
            });
        }
    }

    /// <summary>Save accepted (200): the relay's stored order becomes the
    /// accepted baseline, and the ordinary own-change wait/fresh-read path
    /// confirms the server's answer.</summary>
    private void OnOrderSaved(IReadOnlyList<string> kept, int count)
    {
        // The saver calls back off the UI thread, so every state change goes through UiPost.
        RunOnUi(() =>
        {
            // The list is copied so that later changes to the saver's list cannot alter the
            // baseline.
            _accountOrder = new List<string>(kept);
            _orderSaveFailed = false;
            if (ErrorMessage == SaveOrderFailedText)
                ErrorMessage = null;
            _track?.Invoke(
                "devices_reordered",
                new Dictionary<string, object?> { ["count"] = count });
            RebuildDisplayed();
            // Not awaited. The confirming read runs in the background after the UI callback
            // returns.
            _ = RereadAfterOwnChangeAsync();
        });
    }

    /// <summary>A failed save raises the error and marks the failure; the
    /// next accepted read drops the unsaved order, so the rows return to
    /// the order the relay actually holds.</summary>
    private void OnOrderSaveFailed()
    {
        RunOnUi(() =>
        {
            _orderSaveFailed = true;
            ErrorMessage = SaveOrderFailedText;
        });
    }

    /// <summary>The platform-window seam for the saver's worker-thread
    /// callbacks; null runs inline (plain-runtime tests).</summary>
    public Action<Action>? UiPost { get; set; }

    private void RunOnUi(Action action)
    {
        if (UiPost is { } post) post(action);
        else action();
    }

    // ================================================================
    // Codes: the relay/control loop a friend's support session rides
    // ================================================================

    /// <summary>The Codes pane's current error, or null.</summary>
    [ObservableProperty]
    private string? _joinError;

    /// <summary>True while a typed code is being resolved against the
    /// relay, so a second submit cannot fire alongside the first.</summary>
    [ObservableProperty]
    private bool _isJoining;

    /// <summary>
    /// Resolves what the Codes box holds. A host's own code hands off to
    /// the support session rather than being offered as a host entry;
    /// anything else is asked of the relay,
    /// and a recognised support code with no live session behind it is
    /// <b>named</b> rather than left to time out in the background.
    /// </summary>
    public async Task SubmitJoinAsync(string text)
    {
        // Blank input and a submit while another is in flight are ignored silently, with no error
        // text.
        if (IsJoining || string.IsNullOrWhiteSpace(text)) return;

        var parsed = JoinInputParser.Parse(text);
        if (!parsed.IsValid)
        {
            JoinError = JoinInvalidText;
            return;
        }

        JoinError = null;
        IsJoining = true;
        try
        {
            var code = parsed.Code!;
            var token = await _tokenProvider();
            if (string.IsNullOrEmpty(token))
            {
                JoinError = JoinSignInText;
                return;
            }

            var result = await ResolveCodeAsync(code, token);
            // A 401 under a valid session means the relay's JWT-key set
            // is stale (observed after an auth-service redeploy while the
            // session stayed alive). One forced refresh and one retry
            // converts the stale set into a success or a genuine sign-in
            // error, instead of an indefinite "Sign in" state.
            // The retry's answer is accepted
            // unconditionally — a second stale set or any other status is
            // reported against the retried result, never re-retried.
            if (result.Status == ResolveSupportStatus.AuthRequired && _forcedTokenProvider is not null)
            {
                // The forced renewal runs once. If it yields no token, the original AuthRequired
                // result stands and reports as sign-in.
                var renewed = await _forcedTokenProvider(true);
                if (!string.IsNullOrEmpty(renewed))
                    result = await ResolveCodeAsync(code, renewed);
            }

            switch (result.Status)
            {
                case ResolveSupportStatus.HostCode:
                case ResolveSupportStatus.Resolved:
                    // Success hands off with NO text mutation of any kind
                    // (hold 15): the JoinError cleared above stays the clean
                    // state for the moment the entry closes.
                    _onJoinSupport?.Invoke(code);
                    break;
                case ResolveSupportStatus.AuthRequired:
                    JoinError = JoinSignInText;
                    break;
                case ResolveSupportStatus.NotFound:
                    // Hold 12: the row's Support pill already carries this
                    // device's current code, so a not-found pill-match — the
                    // gesture's intended target, just idle — falls back to
                    // exactly the row Connect an offline support device
                    // takes. An unmatched code keeps the explicit error.
                    var pillMatch = Devices.FirstOrDefault(d =>
                        !d.IsThisComputer
                        && string.Equals(
                            DeviceListRules.PairingCodeOf(d.DeviceId),
                            code,
                            StringComparison.Ordinal));
                    if (pillMatch is not null)
                        await ConnectAsync(pillMatch);
                    else
                        JoinError = JoinNotFoundText;
                    break;
                default:
                    // HTTP 503 is reported as the plan check being unavailable. Every other
                    // unmapped outcome reads as unreachable.
                    JoinError = result.HttpStatus == 503
                        ? JoinPlanUnreadableText
                        : JoinUnreachableText;
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // The dialog closed mid-flight; a completion must not open a
            // session nobody is watching.
        }
        catch (Exception)
        {
            JoinError = JoinUnreachableText;
        }
        finally
        {
            IsJoining = false;
        }
    }

    /// <summary>Resolves through the injected resolver when there is one,
    /// otherwise through the relay client on the relay base URL.</summary>
    private Task<ResolveSupportResult> ResolveCodeAsync(string code, string token)
    {
        if (_resolveCode is not null)
            return _resolveCode(code, token, CancellationToken.None);
        return _relayFactory(_relayBaseUrl!).ResolveSupportSessionAsync(code, token);
    }

    /// <summary>Toggles the pair-a-machine entry area. From the sidebar's
    /// "Pair a Machine" row this calls straight through here and never
    /// touches the session card, so that control can never leak out
    /// around the sidebar.</summary>
    [RelayCommand]
    private void ShowPairingCodeEntry()
    {
        IsPairingCodeEntryVisible = !IsPairingCodeEntryVisible;
    }

    [ObservableProperty]
    private string _pairingCodeInput = string.Empty;

    [RelayCommand]
    private void SubmitPairingCode()
    {
        // The code is trimmed before use, so surrounding whitespace is never sent as part of the
        // code.
        var code = PairingCodeInput?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(code)) return;
        _onJoinSupport?.Invoke(code);
    }

    /// <summary>
    /// Shortens a raw label for storage and display: trims whitespace and
    /// caps at <see cref="MaxDeviceLabelLength"/> (via
    /// the shared pure rule), returning null for empty input, which reads
    /// as "revert to automatic naming".
    /// </summary>
    public static string? NormalizeLabel(string? raw)
    {
        var trimmed = (raw ?? string.Empty).Trim();
        if (trimmed.Length == 0) return null;
        return DeviceListRules.TruncateLabel(trimmed, MaxDeviceLabelLength);
    }

    /// <summary>
    /// Renames a device and re-reads the list on success,
    /// so the view shows the server's answer rather than a guess.
    /// Returns null on success or when nothing changed, and the user-facing
    /// failure text otherwise.
    /// </summary>
    public async Task<string?> RenameDeviceAsync(HostDeviceItem device, string? newLabel, CancellationToken cancellationToken = default)
    {
        if (device is null || string.IsNullOrWhiteSpace(device.DeviceId))
            return "Couldn't rename that device.";

        var label = NormalizeLabel(newLabel);
        // A null label and an empty existing label compare equal. Clearing a device that has no
        // custom label is therefore a no-op and makes no request.
        if (string.Equals(label ?? string.Empty, device.Label ?? string.Empty, StringComparison.Ordinal))
            return null;

        try
        {
            var token = await _tokenProvider();
            if (string.IsNullOrEmpty(token))
                return "Sign in again to rename devices.";

            await _relayFactory(_relayBaseUrl!).RenameDeviceAsync(device.DeviceId, label, token, cancellationToken);
            _track?.Invoke("device_renamed", new Dictionary<string, object?>
            {
                ["device_id"] = device.DeviceId,
                ["platform"] = device.Platform,
                ["cleared"] = label is null,
            });
            // The rename already changed the account's data, so the
            // confirming read is the own-change path: it waits out any
            // in-flight GET and takes a fresh one.
            await RereadAfterOwnChangeAsync(cancellationToken);
            return null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of becoming user-facing text.
            throw;
        }
        catch (RelayRequestException statusEx)
        {
            switch (statusEx.StatusCode)
            {
                case 401:
                    return SessionExpiredText;
                case 404:
                    // The device is already gone on the relay. A silent read refreshes the list in
                    // the background while the text is returned.
                    _ = LoadDevicesAsync(userInitiated: false);
                    return DeviceGoneText;
                case 400:
                    return "Couldn't rename that device. Check the name and try again.";
                default:
                    return RenameFailedText;
            }
        }
        catch (Exception)
        {
            return RenameFailedText;
        }
    }

    /// <summary>
    /// The remove confirmation's title: names the exact device being
    /// removed (the title and the outcome must agree on
    /// the name).
    /// </summary>
    public static string RemoveTitle(string displayName) =>
        $"Remove \"{displayName}\"?";
    public const string RemoveMessage = "It won't be reachable from this list until it re-registers.";

    /// <summary>
    /// Removes a device through the relay and re-reads the list, which is
    /// the source of truth, exactly as after a rename. A 404 means the
    /// device is already gone: the error names that and a refresh runs.
    /// Returns null on success (the re-read renders the outcome), or the
    /// user-facing failure text.
    /// </summary>
    public async Task<string?> RemoveDeviceAsync(HostDeviceItem device, CancellationToken cancellationToken = default)
    {
        if (device is null || string.IsNullOrWhiteSpace(device.DeviceId))
            return "Couldn't remove that device.";

        try
        {
            var token = await _tokenProvider();
            if (string.IsNullOrEmpty(token))
                return ErrorMessage = "Sign in again to remove devices.";

            await _relayFactory(_relayBaseUrl!).DeleteDeviceAsync(device.DeviceId, token, cancellationToken);
            _track?.Invoke("device_removed", new Dictionary<string, object?>
            {
                ["device_id"] = device.DeviceId,
                ["platform"] = device.Platform,
            });
            ErrorMessage = null;
            // Optimistic exit: the row leaves the view immediately, before
            // the confirming refresh lands, so the removal is unmistakable.
            // The own-change re-read below replaces this with the relay's
            // list; a failed confirmation leaves the optimistic state, which
            // the relay has already confirmed true.
            _rows = _rows.Where(r => !string.Equals(r.DeviceId, device.DeviceId, StringComparison.Ordinal)).ToList();
            RebuildDisplayed();
            await RereadAfterOwnChangeAsync(cancellationToken);
            return null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (RelayRequestException statusEx)
        {
            switch (statusEx.StatusCode)
            {
                case 401:
                    return ErrorMessage = SessionExpiredText;
                case 404:
                    // Already gone: refresh so the row leaves with the
                    // next read.
                    _ = LoadDevicesAsync(userInitiated: false);
                    return ErrorMessage = DeviceGoneText;
                default:
                    return ErrorMessage = RemoveFailedText;
            }
        }
        catch (Exception)
        {
            return ErrorMessage = RemoveFailedText;
        }
    }
}
