using System.ComponentModel;
using System.Runtime.CompilerServices;
using BravelyAccount;
using BravelyAccountGtk;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Scry.Onboarding;
using ScryLinuxHost.Services;

namespace Scry.ViewModels;

/// <summary>
/// The Scry money surface. It owns the due-surface publisher
/// (<c>MoneySurfaceRouter.For</c> over the current access state), the chooser's busy /
/// purchase-state truth, and the calls the chooser speaks for:
/// <list type="bullet">
///   <item>start the no-card trial on the backend
///         (<c>StartNoCardTrial</c>), or extend it;</item>
///   <item>choose a paid plan — hosted checkout over
///         <c>PurchaseAsync</c>, followed by the activation wait.</item>
/// </list>
/// </summary>
public sealed class MoneySurfaceViewModel : INotifyPropertyChanged
{
    private readonly IOnboardingBackend _backend;
    private readonly ActivationOverlayViewModel _activation;

    /// <summary>
    /// The longest the chooser waits for one backend round trip before giving up
    /// on it, so a call that never answers cannot leave the surface spinning forever.
    /// </summary>
    internal static readonly TimeSpan DefaultSurfaceCallBudget = TimeSpan.FromSeconds(30);

    private readonly TimeSpan _surfaceCallBudget;

    /// <summary>
    /// The arming gate on the chooser's trial calls: a door only grants once its
    /// screen has been on show for <see cref="TrialDoorArming.ArmDelay"/>.
    /// </summary>
    private readonly TrialDoorArming _doors;

    /// <summary>Where the chooser presented — the back action's only route.</summary>
    private OffersOrigin _offersOrigin;

    /// <summary>The slot whose checkout tab was opened.</summary>
    private OfferSlot? _selectedSlot;

    /// <summary>The slot whose activation poll is currently running.</summary>
    private OfferSlot? _activationSlot;

    private OfferSlot? _busySlot;
    private bool _isBusy;
    private bool _activationCompleted;

    // Bumped by AccountLeft: an activation poll that was already in flight for
    // the previous account must not reach the chooser it would post onto.
    private int _accountEpoch;

    private ResolvedOfferScreens _offerScreens;

    /// <summary>The cards the chooser paints, built from <see cref="_offerScreens"/>.</summary>
    private OfferCardSet _offerCards;

    private CancellationTokenSource? _purchaseCts;

    private string? _statusMessage;
    private string? _chooserError;

    private const string CheckoutStartFailed = "We couldn't start your purchase. Please try again.";
    private const string RestoreNothingFound = "No active purchase found on this account.";
    private const string RestoreCheckFailed = "We couldn't check this account for purchases. Please try again.";

    private BravelyAccount.Onboarding.AccessState _access = BravelyAccount.Onboarding.AccessState.Unknown;

    /// <summary>
    /// Raised once the account is covered — after a trial, an extension, a
    /// completed purchase or a restore.
    /// </summary>
    public event Action? Entitled;

    /// <summary>Raised when the user signs out from the surface.</summary>
    public event Action? SignedOut;

    /// <summary>Raised when the chooser's Quit is pressed.</summary>
    public event Action? QuitRequested;

    /// <summary>Raised when the chooser's back leaves it.</summary>
    public event Action<OffersOrigin>? OffersBackRequested;

    /// <summary>Raised when the enrolled screen's Keep-trying is pressed.</summary>
    public event Action? KeepTryingRequested;

    /// <summary>
    /// A granted Try Now / +24h that did not cover the caller: the host
    /// re-presents this surface.
    /// </summary>
    public event Action? RerouteRequested;

    public MoneySurfaceViewModel(IOnboardingBackend backend) : this(backend, DefaultSurfaceCallBudget)
    {
    }

    /// <param name="doorClock">
    /// The arming clock the doors read — production reads the wall clock; a test
    /// injects a clock it controls.
    /// </param>
    internal MoneySurfaceViewModel(IOnboardingBackend backend, TimeSpan surfaceCallBudget,
        Func<TimeSpan>? doorClock = null)
    {
        _backend = backend;
        _surfaceCallBudget = surfaceCallBudget;
        _doors = new TrialDoorArming(doorClock);

        _activation = new ActivationOverlayViewModel(backend);
        // The overlay may change state from a background poll, so its changes are forwarded
        // through the UI dispatcher before GTK bindings read them.
        _activation.PropertyChanged += (_, _) => UiDispatcher.Post(() =>
        {
            OnPropertyChanged(nameof(IsActivating));
            OnPropertyChanged(nameof(ActivationHeader));
            OnPropertyChanged(nameof(ActivationDetail));
        });

        // Synchronous screens let the chooser paint cards at once; ResolveOfferScreensAsync may
        // replace them later.
        _offerScreens = backend.OfferScreensNow();
        _offerCards = OfferCards.Build(_offerScreens);
        AppTheme = OfferTheme.For("scry");
    }

    // Every chooser await is bounded: the surface's own spinner is the
    // only affordance on this screen, so a hung wait here meant a dead surface.
    private Task<T> WithinBudget<T>(Task<T> call) => call.WaitAsync(_surfaceCallBudget);

    private Task WithinBudget(Task call) => call.WaitAsync(_surfaceCallBudget);

    /// <summary>The offer screens currently resolved for the chooser.</summary>
    public ResolvedOfferScreens Screens => _offerScreens;

    /// <summary>The cards the chooser paints, built from the resolved offer screens.</summary>
    public OfferCardSet Cards => _offerCards;

    /// <summary>
    /// The copy of the offer cards to paint right now. Raises property changes
    /// when fresh screens are applied so the chooser repaints.
    /// </summary>
    public IReadOnlyList<OfferSlotCopy> Slots => OfferCardSet.Copies(_offerCards.Offers);

    /// <summary>The theme the chooser renders with.</summary>
    public OfferTheme AppTheme { get; }

    public string AppName => "Scry";
    public string SignedInEmail => _backend.SignedInEmail;
    public AccessState Access => _access;

    /// <summary>Whether the chooser offers Try Now for the current access state.</summary>
    public bool TryNowAvailable => TrialChooserPolicy.TryNowAvailable(_access);

    public bool ExtensionAvailable => _access.ExtensionAvailable;
    /// <summary>
    /// Computed on each read against the current time, so it only updates when a property change is
    /// raised, as ApplyAccess does.
    /// </summary>
    public TimeSpan TrialRemaining => _access.Remaining(DateTimeOffset.UtcNow);

    /// <summary>How long the device has trialed.</summary>
    public TimeSpan TrialAge =>
        _backend.Trial is { } trial ? DateTimeOffset.UtcNow - trial.StartedAt : TimeSpan.Zero;

    public OffersOrigin OffersOrigin
    {
        get => _offersOrigin;
        set
        {
            if (_offersOrigin == value) return;
            _offersOrigin = value;
            OnPropertyChanged();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy == value) return;
            _isBusy = value;
            OnPropertyChanged();
        }
    }

    public OfferSlot? BusySlot
    {
        get => _busySlot;
        private set
        {
            if (_busySlot == value) return;
            _busySlot = value;
            OnPropertyChanged();
        }
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (_statusMessage == value) return;
            _statusMessage = value;
            OnPropertyChanged();
        }
    }

    public string? ChooserError
    {
        get => _chooserError;
        private set
        {
            if (_chooserError == value) return;
            _chooserError = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Drawn over the chooser while the paid route is finalising.</summary>
    public bool IsActivating => _activation.IsVisible;

    public string ActivationHeader => _activation.Title;
    public string ActivationDetail => _activation.Detail;

    /// <summary>
    /// The due surface over the current access state: nothing due means the
    /// account is covered.
    /// </summary>
    public MoneySurface DueSurface => MoneySurfaceRouter.For(_access);

    private static bool Covered(AccessState access) => MoneySurfaceRouter.For(access) == MoneySurface.None;

    /// <summary>
    /// Adopt a freshly read access state and notify every property derived from it.
    /// </summary>
    public void ApplyAccess(AccessState access)
    {
        _access = access;
        OnPropertyChanged(nameof(Access));
        OnPropertyChanged(nameof(TryNowAvailable));
        OnPropertyChanged(nameof(ExtensionAvailable));
        OnPropertyChanged(nameof(TrialRemaining));
        OnPropertyChanged(nameof(TrialAge));
        OnPropertyChanged(nameof(DueSurface));
    }

    /// <summary>
    /// Re-read access after the surface opened and dismiss it only when the
    /// open's own rule says the read settles it.
    /// </summary>
    public void ConfirmOnOpen(OpenMoneySurfaceKind open) => _ = ConfirmOnOpenAsync(open);

    private async Task ConfirmOnOpenAsync(OpenMoneySurfaceKind open)
    {
        // Not bounded by the surface budget and not fenced by the account epoch; a slow read
        // applies whenever it arrives.
        var read = await _backend.ReadAccessAsync(
            BravelyEntitlementReadKind.ReadAccessAfterOpen).ConfigureAwait(false);
        UiDispatcher.Post(() =>
        {
            ApplyAccess(read);
            if (ConfirmOnOpenRule.ShouldDismiss(read, open))
            {
                Entitled?.Invoke();
            }
        });
    }

    /// <summary>
    /// A door screen newly reached stands armed <see cref="TrialDoorArming.ArmDelay"/>
    /// after <b>now</b> — the host calls this once per screen entry.
    /// Bindable: the cards gate on <see cref="DoorsArmed"/>.
    /// </summary>
    public void DoorsShown()
    {
        _doors.Shown();
        OnPropertyChanged(nameof(DoorsArmed));
    }

    /// <summary>The doors are only sensitive once their screen has stood that long.</summary>
    public bool DoorsArmed => _doors.IsArmed;

    /// <summary>How long until the doors arm.</summary>
    public TimeSpan UntilDoorsArmed => _doors.UntilArmed;

    /// <summary>
    /// Gates a door's action: true only once this screen has stood
    /// <see cref="TrialDoorArming.ArmDelay"/>; a press inside that window is
    /// ignored. Every refused door is logged to the diagnostic log.
    /// </summary>
    private bool DoorMayGrant(string door)
    {
        if (_doors.IsArmed)
        {
            return true;
        }

        DiagnosticLogBuffer.Shared.Add(
            "warn", "commerce",
            $"MoneySurfaceViewModel: {door} ignored: its screen had been on show for " +
            $"{(_doors.OnShowFor is { } shown ? $"{shown.TotalMilliseconds:0} ms" : "never")}, " +
            $"under the {TrialDoorArming.ArmDelay.TotalMilliseconds:0} ms a choice needs (#1916)");
        return false;
    }

    /// <summary>The chooser's Try Now.</summary>
    public void StartNoCardTrial() => _ = StartNoCardTrialAsync();

    private async Task StartNoCardTrialAsync()
    {
        if (IsBusy) return;
        // Checked after IsBusy and before setting it, so a press refused for arriving too early
        // leaves the chooser idle and the press can be repeated once the doors arm.
        if (!DoorMayGrant("Try Now")) return;
        IsBusy = true;
        ChooserError = null;
        try
        {
            TrialGrantResult grant;
            AccessState access;
            try
            {
                grant = await WithinBudget(
                    _backend.StartNoCardTrialAsync()).ConfigureAwait(false);
                access = await WithinBudget(
                    _backend.ReadAccessAsync(BravelyEntitlementReadKind.StartNoCardTrialReread)).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // Didn't answer inside the surface budget — say so rather than
                // spin forever.
                DiagnosticLogBuffer.Shared.Add(
                    "warn", "commerce", "MoneySurfaceViewModel: the no-card trial call did not answer within the surface budget", error);
                UiDispatcher.Post(() => ChooserError = "We couldn't start that just now. Please try again.");
                return;
            }

            UiDispatcher.Post(() =>
            {
                ApplyAccess(access);
                // Access is applied first even when no grant came back, so the chooser reflects
                // the fresh read alongside the error.
                if (grant is null)
                {
                    ChooserError = "We couldn't start that just now. Please try again.";
                    return;
                }

                if (Covered(access))
                {
                    Entitled?.Invoke();
                }
                else
                {
                    // The trial was granted yet the fresh read still shows a due surface, so the
                    // host re-presents the surface rather than closing it.
                    RerouteRequested?.Invoke();
                }
            });
        }
        finally
        {
            // Posted rather than set directly because this runs after ConfigureAwait(false) off
            // the UI thread; the post queues behind the result post, so the chooser is never idle
            // before it shows the outcome.
            UiDispatcher.Post(() => IsBusy = false);
        }
    }

    /// <summary>The chooser's +24 Hours — extends the no-card trial.</summary>
    public void ExtendTrial() => _ = ExtendTrialAsync();

    private async Task ExtendTrialAsync()
    {
        if (IsBusy) return;
        if (!DoorMayGrant("+24 Hours")) return;
        IsBusy = true;
        ChooserError = null;
        try
        {
            TrialExtensionResult? result;
            AccessState access;
            try
            {
                result = await WithinBudget(
                    _backend.ExtendNoCardTrialAsync()).ConfigureAwait(false);
                access = await WithinBudget(
                    _backend.ReadAccessAsync(BravelyEntitlementReadKind.ExtendTrialReread)).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                DiagnosticLogBuffer.Shared.Add(
                    "warn", "commerce", "MoneySurfaceViewModel: the trial extension call did not answer within the surface budget", error);
                UiDispatcher.Post(() => ChooserError = "We couldn't add those hours just now. Please try again.");
                return;
            }

            UiDispatcher.Post(() =>
            {
                ApplyAccess(access);
                // A successful extension counts as entitlement even if the reread still lags;
                // otherwise a covered read alone also suffices.
                if (result?.Extended == true || Covered(access))
                {
                    Entitled?.Invoke();
                }
                else if (result is not null)
                {
                    // Granted, but not covering this caller.
                    RerouteRequested?.Invoke();
                }
                else
                {
                    ChooserError = "We couldn't add those hours just now. Please try again.";
                }
            });
        }
        finally
        {
            UiDispatcher.Post(() => IsBusy = false);
        }
    }

    /// <summary>
    /// Choose a paid plan by its slot: hosted checkout, awaited into the
    /// activation overlay.
    /// </summary>
    public void RequestPurchase(OfferSlot slot)
    {
        var card = Cards.Offers.FirstOrDefault(c => c.Slot == slot);
        if (card != null) _ = RequestPurchaseAsync(card);
    }

    /// <summary>
    /// The chooser's own adapter call: a tapped row names its
    /// wire copy, and this resolves it to the one offer card built for it.
    /// </summary>
    public void RequestPurchase(OfferSlotCopy copy)
    {
        var card = CardFor(copy);
        if (card != null) _ = RequestPurchaseAsync(card);
    }

    /// <summary>The one offer card for a tapped copy — by the card set's own
    /// lookup, then any card carrying the same store product.</summary>
    internal ResolvedOfferCard? CardFor(OfferSlotCopy copy) => CardFor(_offerCards, copy);

    /// <summary>The one offer card for a tapped copy, on the one resolver every
    /// click path shares: the card set's lookup first, then any offer, final or
    /// nudge card whose store product matches the copy's, preferring the copy's
    /// own card id.</summary>
    internal static ResolvedOfferCard? CardFor(OfferCardSet cards, OfferSlotCopy copy) =>
        cards.CardFor(copy)
        ?? cards.Offers
            .Concat(cards.Final)
            .Concat(cards.Nudge)
            .Where(c => !string.IsNullOrEmpty(copy.OfferProduct) && c.Product.StoreId == copy.OfferProduct)
            .OrderByDescending(c => c.Id == copy.CardId)
            .FirstOrDefault();

    private async Task RequestPurchaseAsync(ResolvedOfferCard card)
    {
        // Re-entrancy guard (SCRY-3R9): one selection chain at a time, and never
        // over an open wait — a card tapped mid-wait must not run a second chain in
        // parallel and clobber _purchaseCts (which would leak the first wait's CTS).
        if (IsBusy || _purchaseCts != null) return;
        var slot = card.Slot;
        var plan = card.Product.StoreId;
        IsBusy = true;
        BusySlot = slot;
        StatusMessage = null;
        // Captured before any await so every later post can tell whether AccountLeft ran in
        // between; if the epoch moved, the result belongs to an account that is no longer signed
        // in and is dropped.
        var account = Volatile.Read(ref _accountEpoch);
        var cts = new CancellationTokenSource();
        _purchaseCts = cts;

        bool opened = false;
        try
        {
            _backend.Track("checkout_started", new Dictionary<string, object?>
            {
                ["slot"] = slot.WireValue(),
                ["app_slug"] = "scry",
                ["offer_slot"] = slot.TelemetryValue(),
                ["plan"] = plan,
                ["sku"] = slot.WireValue(),
            });
            DiagnosticLogBuffer.Shared.Add("info", "checkout", $"Checkout started: step=offer_purchase plan={plan} card={card.Id} setup={OfferSetupId()}");

            OfferPurchaseOutcome outcome;
            try
            {
                // Opening the browser is the handoff: once the tab is up, the
                // paid spinner leaves and the activation overlay takes over the
                // wait, unless this chain has been superseded meanwhile.
                outcome = await _backend
                    .PurchaseAsync(
                        card,
                        () =>
                        {
                            // Set on the backend's thread before the post, so the catch below can
                            // still tell a fault after the tab opened (treated as pending) from
                            // one before it (treated as a network failure).
                            opened = true;
                            UiDispatcher.Post(() =>
                            {
                                // Superseded by a card change / account change: the
                                // standing tab stays with the user and no poll is the
                                // cards' to start.
                                if (!ReferenceEquals(_purchaseCts, cts)) return;
                                _selectedSlot = slot;
                                _activationSlot = slot;
                                IsBusy = false;
                                BusySlot = null;
                                _activation.BeginExternal();
                            });
                        },
                        cts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception error)
            {
                // If the tab never opened, checkout genuinely failed; otherwise
                // the purchase is in flight and is treated as pending.
                // A fault escaping the adapter's own containment is logged
                // raw — distinguishable from a product decline below.
                DiagnosticLogBuffer.Shared.Add(
                    "warn", "commerce", "MoneySurfaceViewModel: unexpected fault in the purchase runner", error);
                // Network is the reason reported for any fault before the tab opened, whatever the
                // underlying error was.
                outcome = opened ? new OfferPurchaseOutcome.Pending() : new OfferPurchaseOutcome.Failed(OfferPurchaseFailure.Network);
            }

            if (outcome is OfferPurchaseOutcome.Failed failed)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "checkout", $"Checkout failed: step=session_create plan={plan} reason={failed.Reason}");
                _backend.Track("checkout_failed", new Dictionary<string, object?>
                {
                    ["slot"] = slot.WireValue(),
                    ["app_slug"] = "scry",
                    ["plan"] = plan,
                    ["reason"] = failed.Reason.ToString(),
                });
                UiDispatcher.Post(() => StatusMessage = CheckoutStartFailed);
                return;
            }

            if (outcome is OfferPurchaseOutcome.Purchased)
            {
                DiagnosticLogBuffer.Shared.Add("info", "checkout", $"Checkout completed: plan={plan} outcome=purchased");
                try
                {
                    // A failed refresh must not undo a purchase the runner already reported as
                    // done, so it is logged and activation still completes.
                    await _backend.RefreshIsProAsync().ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    DiagnosticLogBuffer.Shared.Add(
                        "warn", "commerce", "MoneySurfaceViewModel: the refresh after a purchase failed; continuing", error);
                }

                UiDispatcher.Post(() =>
                {
                    // Even a completed purchase is not reported if the account changed meanwhile,
                    // so purchase telemetry and Entitled never fire for the account that replaced
                    // it.
                    if (account != Volatile.Read(ref _accountEpoch)) return;
                    CompleteActivation(slot);
                });
                return;
            }

            // Still pending when the poll ran out — keep the finalising state.
            // A cancelled wait emits nothing of its own: the act
            // that cancelled it (sync / sign-out / leave) emits its own outcome.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            DiagnosticLogBuffer.Shared.Add("info", "checkout", $"Checkout still pending when the activation poll ran out: plan={plan}");
            UiDispatcher.Post(() =>
            {
                if (account != Volatile.Read(ref _accountEpoch)) return;
                _activation.FinishExternal(false);
            });
        }
        finally
        {
            UiDispatcher.Post(() =>
            {
                // Clear the field only if it still holds this chain's source; a newer chain may
                // own it by now, and nulling that one would let a third chain start over an open
                // wait.
                if (ReferenceEquals(_purchaseCts, cts)) _purchaseCts = null;
                // Disposed on the UI thread after the field is released, so StopPurchaseWait there
                // cannot cancel a source already disposed; its ObjectDisposedException catch
                // covers any other interleaving.
                cts.Dispose();
                IsBusy = false;
                BusySlot = null;
            });
        }
    }

    private string OfferSetupId() => _offerScreens.Source.Setup;

    private void StopPurchaseWait()
    {
        try
        {
            _purchaseCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Called when the window is shown again — resume a pending purchase by
    /// redeeming its claim and starting the activation wait.
    /// </summary>
    public void ResumePendingPurchase() => _ = ResumePendingPurchaseAsync();

    private async Task ResumePendingPurchaseAsync()
    {
        if (!_backend.HasPendingPurchase) return;
        // Unknown or missing pending slot names map to null, which still runs activation but skips
        // the purchase_completed event unless a slot was selected in this session.
        var slot = ResolvePendingSlot(_backend.PendingOfferSlot);

        // Redeem the pending claim token first, then wait for activation.
        var claim = await _backend.ConsumePayFirstClaimAsync(_backend.PendingClaimToken ?? "").ConfigureAwait(false);
        var properties = new Dictionary<string, object?>
        {
            ["app_slug"] = "scry",
        };
        if (!claim.Bound)
        {
            // Falls back to "recoverable" when the backend gives no reason, so
            // account_link_pending always carries a reason.
            properties["reason"] = claim.NotBoundReason ?? "recoverable";
        }
        _backend.Track(claim.Bound ? "account_linked" : "account_link_pending", properties);

        await BeginActivationAsync(slot).ConfigureAwait(false);
    }

    /// <summary>
    /// Called when the window gains OS focus: the user may have completed
    /// checkout in their browser and returned — re-arm the activation poll
    /// so they land in the app.
    /// </summary>
    public void RearmActivationPollOnFocus()
    {
        // Skips when the account already has Pro or a chooser call is running, and the next check
        // skips when the overlay's own poll is already running, so returning focus never starts a
        // second poll.
        if (_activationCompleted || IsBusy || _backend.IsPro) return;
        if (_activation.IsBusy) return;
        // Only polls when there is something to wait for: a slot from this session or a pending
        // purchase kept by the backend. The pattern variables serve only as null tests.
        if (_activationSlot is not { } slot && _selectedSlot is not { } prior
            && !_backend.HasPendingPurchase) return;
        _ = BeginActivationAsync(_activationSlot ?? _selectedSlot);
    }

    private async Task BeginActivationAsync(OfferSlot? slot)
    {
        var account = Volatile.Read(ref _accountEpoch);
        _activationSlot = slot;
        var settled = await _activation.BeginAsync().ConfigureAwait(false);
        // An unsettled poll still completes when the backend already reports Pro, for example when
        // the purchase landed by another route during the wait.
        if (!settled && !_backend.IsPro) return;

        UiDispatcher.Post(() =>
        {
            if (account != Volatile.Read(ref _accountEpoch)) return;
            CompleteActivation(slot);
        });
    }

    private void CompleteActivation(OfferSlot? slot)
    {
        // Both the purchase runner and the focus-triggered poll can reach here for the same
        // purchase; the flag keeps telemetry, pending-purchase clearing and Entitled to a single
        // run.
        if (_activationCompleted) return;
        _activationCompleted = true;
        // The slot whose checkout tab opened wins over the one passed in, so a resumed or re-armed
        // wait still reports the plan the user actually bought; with none of the three set, only
        // subscription_activated is tracked.
        var completed = _selectedSlot ?? slot ?? _activationSlot;
        if (completed is { } selected)
        {
            _backend.Track("purchase_completed", new Dictionary<string, object?>
            {
                ["slot"] = selected.WireValue(),
                ["app_slug"] = "scry",
                ["offer_slot"] = selected.TelemetryValue(),
                ["sku"] = selected.WireValue(),
                ["plan"] = selected.PlanToken(),
                ["channel"] = "paddle",
            });
        }
        _backend.Track("subscription_activated", new Dictionary<string, object?> { ["source"] = "login_first_offer" });
        _backend.ClearPendingPurchase();
        _activation.Dismiss();

        Entitled?.Invoke();
    }

    /// <summary>
    /// Sign-out or account change: an open paid wait belongs to the account
    /// that left, and an activation overlay still drawn would keep spinning.
    /// </summary>
    public void AccountLeft()
    {
        // Incremented before anything else so that posts already queued by an in-flight poll or
        // purchase compare against the new value and stop.
        Interlocked.Increment(ref _accountEpoch); // fence the in-flight activation poll
        StopPurchaseWait();
        _activation.Dismiss();
        _activationSlot = null;
        _selectedSlot = null;
        // Reset so the next account can complete its own activation; CompleteActivation runs at
        // most once per account.
        _activationCompleted = false;
        StatusMessage = null;
        // Only non-bundled screens are swapped back, so leaving an account that already shows the
        // built-in copy raises no property changes.
        if (_offerScreens.Source != ResolvedOfferScreens.SourceInfo.Builtin)
        {
            // Back to the bundled copy for the next account.
            UseOfferScreens(ScryOffers.BuiltinScreens());
        }
    }

    /// <summary>Leave the paid wait and dismiss the activation overlay.</summary>
    public void ContinueInBackground()
    {
        StopPurchaseWait();
        _activation.Dismiss();
        StatusMessage = null;
    }

    public void SyncPurchases() => _ = SyncPurchasesAsync();

    private async Task SyncPurchasesAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        StatusMessage = null;
        ChooserError = null;
        _backend.Track("restore_started", new Dictionary<string, object?> { ["source"] = "offer_offramp" });
        try
        {
            AccessState access;
            try
            {
                access = await WithinBudget(
                    _backend.ReadAccessAsync(BravelyEntitlementReadKind.RestorePurchasesReread)).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // A refresh that never answers must not read as "nothing found" — the
                // user may well have an active plan.
                DiagnosticLogBuffer.Shared.Add(
                    "warn", "commerce", "MoneySurfaceViewModel: the restore read did not answer within the surface budget", error);
                // A timeout is reported distinctly from a read that found no plan, so the user is
                // not told a live purchase does not exist.
                UiDispatcher.Post(() => Report(RestoreCheckFailed));
                return;
            }

            UiDispatcher.Post(() =>
            {
                ApplyAccess(access);
                // Only a Paid access state counts as restored; a trial that is still covering the
                // account reports "nothing found".
                if (access.Kind == AccessStateKind.Paid)
                {
                    _backend.Track("subscription_restored", new Dictionary<string, object?> { ["source"] = "offer_offramp" });
                    Entitled?.Invoke();
                    return;
                }

                Report(RestoreNothingFound);
            });
        }
        finally
        {
            UiDispatcher.Post(() => IsBusy = false);
        }
    }

    private void Report(string message)
    {
        StatusMessage = message;
        ChooserError = message;
    }

    public void SignOut() => _ = SignOutAsync();

    private async Task SignOutAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            try
            {
                await WithinBudget(_backend.SignOutAsync()).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // The user chose to leave; finish the exit rather than trap them here.
                DiagnosticLogBuffer.Shared.Add(
                    "warn", "auth", "MoneySurfaceViewModel: sign-out did not answer within the surface budget; leaving anyway", error);
            }

            // Raised even when the backend call failed or timed out.
            UiDispatcher.Post(() => SignedOut?.Invoke());
        }
        finally
        {
            UiDispatcher.Post(() => IsBusy = false);
        }
    }

    public void Quit() => QuitRequested?.Invoke();

    // --- offer_screens sequence ---

    /// <summary>
    /// Fetches the offer screens from the backend and, on the UI thread, applies
    /// them only when their source differs from the screens already in use.
    /// </summary>
    public async Task ResolveOfferScreensAsync()
    {
        var screens = await _backend.OfferScreensAsync().ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() =>
        {
            // Screens from the same source are not reapplied, which avoids rebuilding cards and
            // repainting the chooser for no change.
            if (screens.Source == _offerScreens.Source) return;
            UseOfferScreens(screens);
        }).ConfigureAwait(false);
    }

    /// <summary>Derives the published cards from freshly resolved screens and
    /// notifies the chooser.</summary>
    internal void UseOfferScreens(ResolvedOfferScreens screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        _offerScreens = screens;
        _offerCards = OfferCards.Build(screens);
        OnPropertyChanged(nameof(Screens));
        OnPropertyChanged(nameof(Cards));
        OnPropertyChanged(nameof(Slots));
    }

    /// <summary>The footer's back control; the host navigates what
    /// <see cref="OffersOrigin"/> names.</summary>
    public void OffersBack() => OffersBackRequested?.Invoke(OffersOrigin);

    /// <summary>The enrolled screen's Keep-trying control.</summary>
    public void KeepTrying() => KeepTryingRequested?.Invoke();

    public void OpenUrl(string url) => _backend.OpenSystemBrowser(url);

    private static OfferSlot? ResolvePendingSlot(string? pending) => pending?.Trim().ToUpperInvariant() switch
    {
        "HOOK" => OfferSlot.Hook,
        "GSO" => OfferSlot.GsoBackup,
        "FRONT_LTV" => OfferSlot.FrontLtv,
        _ => null,
    };

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;
}
