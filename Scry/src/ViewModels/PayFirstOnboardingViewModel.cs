using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BravelyAccount.Offer;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scry.Onboarding;
using ScryLinuxHost.Services;

namespace Scry.ViewModels;

/// <summary>
/// Drives the pay-first onboarding flow: splash, feature opt-out, heard-from,
/// other-apps awareness, the pay screen, the payment handoff, the account sign-in,
/// Activating, then the capability permission grants, the guided tour, and finally
/// the app-hub landing.
/// </summary>
public sealed partial class PayFirstOnboardingViewModel : ObservableObject
{
    public enum Step
    {
        S0Splash,
        S1FeatureOptOut,
        S2HeardFrom,
        S3OtherApps,
        S4PayScreen,
        S5Payment,
        S6Account,
        S7Activating,
        S8Permissions,
        S9Tour,
        S10Hub,
    }

    /// <summary>The back-stack of actual visits.</summary>
    private readonly List<Step> _history = [];

    private readonly IOnboardingBackend _backend;
    private readonly ActivationOverlayViewModel _activation;
    private readonly Action _onComplete;
    private readonly Action? _onFinishLater;
    private bool _didFireStarted;
    private bool _didFirePaywallReached;

    // Scry's onboarding config.
    private const string AppName = "Scry";
    private const string AppSlug = "scry";
    private const bool ShowGuarantee = true;

    /// <summary>The apps listed in the hub, as (slug, display name).</summary>
    private static readonly (string Slug, string Name)[] Portfolio =
    [
        ("scry", "Scry"),
        ("printscreenly", "PrintScreen.ly"),
        ("asapdf", "ASAPDF"),
        ("diskaroo", "Diskaroo"),
        ("markdly", "Markdly"),
        ("terminaltags", "Terminal Tags"),
        ("stickily", "Sticki.ly"),
        ("saycopypaste", "SayCopyPaste"),
        ("todoingly", "Todoing.ly"),
    ];

    public PayFirstOnboardingViewModel(
        IOnboardingBackend backend,
        ActivationOverlayViewModel activation,
        Action onComplete,
        Action? onFinishLater = null)
    {
        _backend = backend;
        _activation = activation;
        _onComplete = onComplete;
        _onFinishLater = onFinishLater;

        var kept = _backend.FeaturesKept;
        foreach (var feature in ScryFeatureInfo.All)
        {
            // An empty kept list means no choice has been saved yet, so every feature starts
            // enabled. It does not mean every feature was turned off. BuildPermissionRows reads
            // the empty list the same way.
            var enabled = kept.Count == 0 || kept.Contains(ScryFeatureInfo.RawValue(feature));
            Features.Add(new FeatureToggle(feature, enabled));
        }
        BuildOfferCards();
    }

    // -- Step + flow state ------------------------------------------------------------
    [ObservableProperty] private Step _currentStep = Step.S0Splash;
    [ObservableProperty] private bool _isWorking;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _comingRightUpMessage;
    [ObservableProperty] private bool _studioOptIn;
    [ObservableProperty] private CaptureReadiness? _readiness;

    // -- Capability steps + hub state --------------------------------------------------
    /// <summary>S1 — per-capability opt-out toggles, pre-set from the kept features.</summary>
    public ObservableCollection<FeatureToggle> Features { get; } = [];

    /// <summary>S2 free-text heard-from answer.</summary>
    [ObservableProperty] private string _heardFromText = string.Empty;

    /// <summary>One-tap answers (default ON).</summary>
    [ObservableProperty] private bool _shareToggle = true;
    [ObservableProperty] private bool _appOptIn = true;

    private IReadOnlyList<string> _accountEntitlements = [];

    /// <summary>Which offer card is currently processing (drives the per-card busy flip).</summary>
    [ObservableProperty] private OfferSlot? _busySlot;

    /// <summary>S10 hub — one row per portfolio app, marked owned or not.</summary>
    public ObservableCollection<AccountHubRow> HubRows { get; } = [];

    /// <summary>S8 — the permission request list, in the <see cref="ScryFeatureInfo.All"/>
    /// order, filtered to the kept capabilities that require readiness.</summary>
    public ObservableCollection<PermissionRow> PermissionRows { get; } = [];

    public ActivationOverlayViewModel Activation => _activation;

    /// <summary>The S0 splash eyebrow.</summary>
    public string OfferEyebrow => "Scry · Remote Desktop";

    /// <summary>The splash headline.</summary>
    public string OfferHeadline => "One app to control every computer you own.";

    /// <summary>The splash subhead.</summary>
    public string OfferSubhead =>
        "Mac, Windows, iOS, Android, Linux — fast, secure, and always in sync. "
      + "Premium remote desktop that follows you to every device.";

    /// <summary>Scry's offer theme.</summary>
    public OfferTheme OfferAppTheme => OfferTheme.For(AppSlug);

    /// <summary>"Bonus apps: A · B · ... + 5 more".</summary>
    public string BonusFootnote
    {
        get
        {
            // The names come from BravelyOffer.BonusApps; the "+ 5 more" count is fixed text and
            // does not depend on how many apps are listed.
            var names = BravelyOffer.BonusApps(AppSlug).Select(a => a.Name);
            return $"Bonus apps: {string.Join(" · ", names)} + 5 more";
        }
    }

    /// <summary>
    /// The upsell shows for a Pro user who does not own the bundle
    /// (<c>bravely_premium</c>).
    /// </summary>
    public bool ShowUpsell => !OwnsBundle && _backend.IsPro;

    public bool IsSplashStep => CurrentStep == Step.S0Splash;
    public bool IsFeatureOptOutStep => CurrentStep == Step.S1FeatureOptOut;
    public bool IsHeardFromStep => CurrentStep == Step.S2HeardFrom;
    public bool IsOtherAppsStep => CurrentStep == Step.S3OtherApps;
    public bool IsPayScreenStep => CurrentStep == Step.S4PayScreen;
    public bool IsPaymentStep => CurrentStep == Step.S5Payment;
    public bool IsAccountStep => CurrentStep == Step.S6Account;
    public bool IsActivatingStep => CurrentStep == Step.S7Activating;
    public bool IsPermissionsStep => CurrentStep == Step.S8Permissions;
    public bool IsTourStep => CurrentStep == Step.S9Tour;
    public bool IsHubStep => CurrentStep == Step.S10Hub;

    /// <summary>Back arrow shows on every step but <c>S0Splash</c>.</summary>
    public bool ShowBackButton => CurrentStep != Step.S0Splash;

    /// <summary>
    /// A back step EXISTS iff <c>_history</c> is NON-EMPTY. S6Account additionally
    /// needs no pending purchase; S7Activating always blocks so activation can run
    /// exactly once.
    /// </summary>
    public bool BackAllowed => CurrentStep switch
    {
        Step.S6Account => !_backend.HasPendingPurchase && _history.Count > 0,
        Step.S7Activating => false,
        _ => _history.Count > 0,
    };

    /// <summary>Finish-later off-ramp, on the account step.</summary>
    public bool ShowFinishLater => CurrentStep == Step.S6Account;

    /// <summary>True when the account step is entered as a returning sign-in.</summary>
    private bool _entryReturningSignIn;

    /// <summary>Unified headline — prospect vs. sign-in entry.</summary>
    public string AccountHeadline =>
        _entryReturningSignIn || _entryRestore
            ? "Welcome back"
            : "You're in. One last step.";

    /// <summary>Unified subtitle.</summary>
    public string AccountSubtitle =>
        _entryReturningSignIn || _entryRestore
            ? "Sign in to sync your Scry purchase to this machine."
            : "Set up your Bravely Account so your purchase follows you to every device.";

    /// <summary>The S4 pay screen's guarantee micro-line.</summary>
    public string PayScreenGuaranteeLine =>
        "I-Hate-Your-Apps-Give-Me-My-Money-Back: 30 days, no questions.";

    /// <summary>Bundle ownership (<c>bravely_premium</c>) — hides the upsell.</summary>
    private bool OwnsBundle => _accountEntitlements.Contains("bravely_premium");

    /// <summary>True when the account step is entered via the restore off-ramp
    /// (set only by <see cref="RestoreOffRamp"/>).</summary>
    private bool _entryRestore;

    // -- Flow handlers ---------------------------------------------------------------

    /// <summary>
    /// Session-resume check. Runs once, the first time the root is presented, so a
    /// customer mid-sign-in (pending purchase but NOT yet entitled) resumes on the
    /// Account step instead of bouncing back to the S0 splash.
    /// </summary>
    public void Start()
    {
        // Order matters here. A pending purchase without entitlement is checked before
        // authentication, so a user who paid but has not finished sign-in resumes on Account even
        // when already signed in. A pending purchase held by a user who is already Pro falls
        // through to the next check.
        if (_backend.HasPendingPurchase && !_backend.IsPro)
        {
            // Leaving this false makes the Account step show the prospect headline and lets
            // AfterSignInAsync treat the sign-in as new rather than existing_trial.
            _entryReturningSignIn = false; // pending purchase from this round
            CurrentStep = Step.S6Account;
            return;
        }

        if (_backend.IsAuthenticated && _backend.IsPro)
        {
            // GoToPostActivation records the current step, S0Splash, in _history. Back from the
            // permissions or tour step can therefore return to the splash.
            GoToPostActivation();
            return;
        }

        if (_backend.IsAuthenticated && !_backend.IsPro)
        {
            // Returning signed-in user without entitlement re-enters at the feature opt-out step.
            _entryReturningSignIn = true;
            CurrentStep = Step.S1FeatureOptOut;
            return;
        }

        CurrentStep = Step.S0Splash;
        _backend.Track("onboarding_page_viewed",
            new Dictionary<string, object?> { ["step"] = StepId(Step.S0Splash) });
    }

    [RelayCommand]
    private void Back()
    {
        // BackAllowed is false whenever _history is empty. The empty-history branch below is
        // therefore reached only if that rule changes.
        if (!BackAllowed) { return; }

        // Pop the most-recently-visited step; empty history → Finish later.
        if (_history.Count == 0)
        {
            _onFinishLater?.Invoke();
            return;
        }
        var previous = _history[^1];
        _history.RemoveAt(_history.Count - 1);
        CurrentStep = previous;
    }

    [RelayCommand]
    private void FinishLater() => (_onFinishLater ?? _onComplete)();

    /// <summary>Route to <paramref name="next"/>, recording the CURRENT step as the visit
    /// we head back to.</summary>
    private void Go(Step next)
    {
        // Routing to the step already shown pushes nothing. Without this check, a repeated Go
        // would leave a duplicate entry and Back would appear to do nothing.
        if (next == CurrentStep) { return; }
        _history.Add(CurrentStep);
        CurrentStep = next;
    }

    /// <summary>
    /// Prospect entry: reset the entry flags, fire <c>onboarding_started</c> once and
    /// go to the feature opt-out step.
    /// </summary>
    [RelayCommand]
    private void GetStarted()
    {
        _entryReturningSignIn = false;
        _entryRestore = false;
        FireStartedOnce("get_started");
        Go(Step.S1FeatureOptOut);
    }

    /// <summary>
    /// "I already have an account" — lands directly on the Account step as a returning
    /// sign-in.
    /// </summary>
    [RelayCommand]
    private void HaveAccount()
    {
        _entryReturningSignIn = true;
        FireStartedOnce("have_account");
        // Go records the splash in _history, so Back from Account returns to the splash unless a
        // purchase is pending.
        Go(Step.S6Account);
    }

    /// <summary>Onboarding has begun — one-shot across both Get Started and Have-account paths.</summary>
    private void FireStartedOnce(string entryChoice)
    {
        if (_didFireStarted) { return; }
        _didFireStarted = true;
        _backend.Track("onboarding_started",
            new Dictionary<string, object?> { ["entry_choice"] = entryChoice });
    }

    // -- Capability onboarding handlers -----------------------------------------------

    /// <summary>S1 answered — persist the explicit per-capability opt-outs, fire, advance.</summary>
    [RelayCommand]
    private void FeatureOptOutContinue()
    {
        // Only the enabled features are saved. If every feature is turned off, the saved list is
        // empty, which the rest of this class reads as all kept.
        var kept = Features.Where(f => f.Enabled).Select(f => ScryFeatureInfo.RawValue(f.Feature)).ToList();
        _backend.SetFeaturesKept(kept);
        var dropped = Features.Where(f => !f.Enabled).Select(f => ScryFeatureInfo.RawValue(f.Feature)).ToList();
        _backend.Track("feature_optout_set",
            new Dictionary<string, object?> { ["kept"] = kept, ["dropped"] = dropped });
        Go(Step.S2HeardFrom);
    }

    /// <summary>
    /// S2 heard-from — submit a non-empty answer, then advance.
    /// </summary>
    [RelayCommand]
    private async Task HeardFromSubmit()
    {
        // The answer is trimmed, so a whitespace-only answer records has_text false and skips the
        // submission. The step still advances.
        var text = (HeardFromText ?? string.Empty).Trim();
        _backend.Track("heard_from_submitted",
            new Dictionary<string, object?> { ["has_text"] = text.Length > 0 });
        if (text.Length > 0)
        {
            await HeardFrom.SubmitAsync(AppSlug, text, "linux").ConfigureAwait(true);
        }
        Go(Step.S3OtherApps);
    }

    /// <summary>S2 skipped → advance with no submission.</summary>
    [RelayCommand]
    private void HeardFromSkip() => Go(Step.S3OtherApps);

    /// <summary>S3 "Yep" — telemetry, advance.</summary>
    [RelayCommand]
    private void OtherAppsYes() => OtherAppsAnswer("yep");

    /// <summary>S3 "Nope" — telemetry, advance.</summary>
    [RelayCommand]
    private void OtherAppsNo() => OtherAppsAnswer("nope");

    /// <summary>Shared S3 telemetry { answer: "yep"|"nope" }, then advance.</summary>
    private void OtherAppsAnswer(string answer)
    {
        _backend.Track("other_apps_awareness",
            new Dictionary<string, object?> { ["answer"] = answer });
        Go(Step.S4PayScreen);
    }

    /// <summary>The slot chosen on the pay screen.</summary>
    private OfferSlot? _selectedSlot;

    /// <summary>User picked a slot on the pay screen: spin only that card, fire the
    /// selection telemetry and run the checkout with it. A null copy is a no-op.</summary>
    public void SelectSlot(OfferSlotCopy? copy)
    {
        // The slot is stored before checkout starts, so RetryCheckout and AdvancePastActivation
        // can use it later.
        if (copy is null) { return; }
        _selectedSlot = copy.Slot;
        BusySlot = copy.Slot;
        _backend.Track("slot_selected",
            new Dictionary<string, object?>
            { ["slot"] = copy.Slot.WireValue(), ["app_slug"] = AppSlug, ["model"] = "3slot" });
        _backend.Track("checkout_started",
            new Dictionary<string, object?>
            {
                ["slot"] = copy.Slot.WireValue(), ["app_slug"] = AppSlug,
                ["offer_slot"] = copy.Slot.TelemetryValue(), ["plan"] = copy.Slot.PlanToken(),
                ["value"] = copy.Bonus?.ValuePill ?? string.Empty, ["sku"] = copy.Slot.WireValue(),
            });
        // Go runs before checkout starts, so S5 is already visible while the browser opens. The
        // checkout task is not awaited. Its failures surface through ErrorMessage or
        // ComingRightUpMessage on S5, not as an exception to the caller.
        Go(Step.S5Payment);
        _ = StartCheckoutAsync();
    }

    /// <summary>
    /// Restore off-ramp — "Restore purchase + offline key". Lands directly on the
    /// Account step (added to <c>_history</c> by <c>Go</c>) as a RETURNING sign-in with no
    /// selected slot (zero telemetry, zero checkout calls).
    /// </summary>
    [RelayCommand]
    private void RestoreOffRamp()
    {
        _entryRestore = true;
        _entryReturningSignIn = true;
        // Both flags are set, so the Account step shows the welcome-back copy. No slot is stored,
        // so activation later reports no purchase.
        Go(Step.S6Account);
    }

    /// <summary>Rerun the checkout for the remembered slot.</summary>
    [RelayCommand]
    private Task RetryCheckout() => StartCheckoutAsync();

    /// <summary>
    /// The S5 create-checkout step for the remembered slot: captures the marketing
    /// consent, creates the checkout session, stores the pending claim, opens the
    /// system browser and advances to the Account step.
    /// </summary>
    private async Task StartCheckoutAsync()
    {
        // With no selected slot there is no offer to check out, so return to the pay screen.
        if (_selectedSlot is not { } slot)
        {
            Go(Step.S4PayScreen);
            return;
        }
        // Earlier messages are cleared first, so a retry does not keep showing a stale error next
        // to the new status.
        ErrorMessage = null;
        ComingRightUpMessage = null;
        StatusMessage = "Opening secure checkout in your browser…";
        IsWorking = true;
        _backend.CaptureMarketingConsentAsync(AppOptIn, StudioOptIn);
        try
        {
            var result = await _backend.CreatePayFirstCheckoutSessionAsync(slot, FlattenedAttribution()).ConfigureAwait(true);
            // A success flag without a usable URL counts as unavailable. The soft "coming right
            // up" copy is shown instead of an error, and the user stays on S5.
            if (!result.Succeeded || string.IsNullOrWhiteSpace(result.CheckoutUrl))
            {
                StatusMessage = null;
                ComingRightUpMessage = "This option is coming right up — we couldn't open it just now. Try another option, or check back in a moment.";
                return;
            }
            // The pending claim is saved before the browser opens. If the app is closed during
            // checkout, Start sees HasPendingPurchase on the next launch and resumes on the
            // Account step. A missing token or id is stored as an empty string.
            _backend.SetPendingPurchase(result.ClaimToken ?? string.Empty, result.ProvisionalId ?? string.Empty, slot.WireValue());
            _backend.OpenSystemBrowser(result.CheckoutUrl!);
            StatusMessage =
                "Finish checkout in your browser. When you're done, set up your account to activate.";
            Go(Step.S6Account);
        }
        catch (Exception ex)
        {
            StatusMessage = null;
            ErrorMessage = FriendlyError(ex);
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>
    /// Flat string attribution forwarded to the checkout session.
    /// </summary>
    private static IReadOnlyDictionary<string, string> FlattenedAttribution() => new Dictionary<string, string>
    {
        ["platform"] = "linux",
        ["app_version"] = "0.5.1",
        ["surface"] = "linux_onboarding",
    };

    // -- Sign-in handlers ------------------------------------------------------------

    /// <summary>
    /// Sign in with the given provider; on success, claim the purchase and branch.
    /// </summary>
    public async Task SignInAsync(AuthProviderHint provider)
    {
        // This guard rejects a second sign-in while one is running, whether it comes from another
        // provider button or from a checkout still in progress. IsWorking is cleared only in the
        // finally block.
        if (IsWorking) { return; }
        IsWorking = true;
        ErrorMessage = null;
        StatusMessage = "Opening your browser…";
        try
        {
            var result = await _backend.SignInAsync(provider).ConfigureAwait(true);
            StatusMessage = null;
            if (!result.Succeeded)
            {
                ErrorMessage = result.ErrorMessage ?? "Sign-in failed. Please try again.";
                return;
            }

            await AfterSignInAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusMessage = null;
            ErrorMessage = FriendlyError(ex);
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>Claim + entitlement check, then branch.</summary>
    private async Task AfterSignInAsync()
    {
        // Claim the purchase FIRST, while pendingClaimToken is still in hand.
        var token = _backend.PendingClaimToken;
        if (!string.IsNullOrEmpty(token))
        {
            var claim = await _backend.ConsumePayFirstClaimAsync(token).ConfigureAwait(true);
            if (claim.Bound)
            {
                StatusMessage = null;
                _backend.Track("account_linked", new Dictionary<string, object?> { ["app_slug"] = AppSlug });
            }
            else
            {
                // An unbound claim is not treated as an error. The flow still goes on to
                // activation below, because HasPendingPurchase stays true.
                StatusMessage = "We\'re finishing your purchase. This only takes a moment…";
                _backend.Track("account_link_pending", new Dictionary<string, object?>
                {
                    ["app_slug"] = AppSlug,
                    ["reason"] = claim.NotBoundReason ?? "recoverable",
                });
            }
        }

        // Fetch the account entitlements.
        _accountEntitlements =
            await _backend.GetAccountEntitlementsAsync().ConfigureAwait(true);

        // The pending purchase is sampled once, after the claim attempt, so the outcome label and
        // the branch below use the same value.
        bool hasBindableCheckout = _backend.HasPendingPurchase;
        string methodOutcome;
        // "already_owns" is reported when the user is Pro or owns the bundle, even if a checkout
        // is pending. Telemetry and routing can therefore differ: a Pro user with a pending
        // checkout is labelled already_owns but still goes through activation.
        if (OwnsBundle || _backend.IsPro)
        {
            methodOutcome = "already_owns";
        }
        else if (hasBindableCheckout)
        {
            methodOutcome = "new";
        }
        else
        {
            // No bindable checkout AND does not own Bundle/this app.
            methodOutcome = _entryReturningSignIn ? "existing_trial" : "new";
        }
        _backend.Track("sign_in_completed",
            new Dictionary<string, object?> { ["provider"] = "picker", ["outcome"] = methodOutcome });

        // Bundle owner → complete onboarding.
        if (OwnsBundle)
        {
            _backend.ClearPendingPurchase();
            _backend.MarkOnboardingComplete();
            _onComplete();
        }
        // Already entitled with no bindable checkout → post-activation.
        else if (_backend.IsPro && !hasBindableCheckout)
        {
            GoToPostActivation();
            return;
        }
        else if (_entryReturningSignIn && !hasBindableCheckout)
        {
            // Returning sign-in without a checkout → feature opt-out.
            Go(Step.S1FeatureOptOut);
        }
        // ACTIVATING: new paying customer → activation.
        else
        {
            Go(Step.S7Activating);
            await RunActivationAsync().ConfigureAwait(true);
        }
    }

    /// <summary>S7 — activation through the shared overlay.</summary>
    public async Task RunActivationAsync()
    {
        var succeeded = await _activation.BeginAsync().ConfigureAwait(true);
        // Activation also counts as successful if the backend already reports Pro. This covers the
        // case where the entitlement arrived through another path while the overlay failed.
        if (succeeded || _backend.IsPro)
        {
            AdvancePastActivation();
        }
    }

    /// <summary>S7 Retry → <c>_activation.RetryAsync()</c>; advance on success / already-entitled.</summary>
    [RelayCommand]
    private async Task ActivationRetry()
    {
        var succeeded = await _activation.RetryAsync().ConfigureAwait(true);
        if (succeeded || _backend.IsPro)
        {
            AdvancePastActivation();
        }
    }

    /// <summary>Active → fire telemetry, clear the claim, route to the post-activation steps.</summary>
    private void AdvancePastActivation()
    {
        _activation.Dismiss();
        // purchase_completed needs two things: a slot chosen in this session, and a pending offer
        // slot still held by the backend. A restore or returning sign-in never reports a purchase.
        if (_selectedSlot is { } slot)
        {
            // Only a real pay-first checkout (this flow supplied a slot) fires
            // purchase_completed.
            if (_backend.PendingOfferSlot is not null)
            {
                _backend.Track("purchase_completed", new Dictionary<string, object?>
                {
                    ["slot"] = slot.WireValue(), ["app_slug"] = AppSlug,
                    ["offer_slot"] = slot.TelemetryValue(), ["sku"] = slot.WireValue(),
                    ["plan"] = slot.PlanToken(), ["channel"] = "paddle",
                });
            }
        }
        _backend.Track("subscription_activated", new Dictionary<string, object?>
        {
            ["source"] = "payfirst_onboarding",
        });
        // The pending purchase is cleared only after the purchase telemetry, because
        // PendingOfferSlot is read above.
        _backend.ClearPendingPurchase();
        GoToPostActivation();
    }

    /// <summary>
    /// Route after the setup lands: OS permissions first, then the guided tour.
    /// </summary>
    private void GoToPostActivation()
    {
        // PERMISSIONS then TOUR; with no permission rows go straight to the TOUR.
        BuildPermissionRows();
        // When no kept feature needs readiness, the permissions step is skipped entirely, and Back
        // from the tour never shows an empty S8.
        if (PermissionRows.Count == 0) { Go(Step.S9Tour); }
        else { Go(Step.S8Permissions); }
        // The finished Activating step is not a place to go back to.
        if (_history.Count > 0 && _history[^1] == Step.S7Activating) { _history.RemoveAt(_history.Count - 1); }
    }

    // -- Capability steps + hub ------------------------------------------------------

    [RelayCommand]
    private void RefreshReadiness()
    {
        Readiness = _backend.ProbeCaptureReadiness();
        RefreshPermissionGrants();
    }

    /// <summary>S8 Continue advances to the guided tour.</summary>
    [RelayCommand]
    private void PermissionsContinue() => Go(Step.S9Tour);

    /// <summary>
    /// Builds the permission request list from the capability order
    /// (<see cref="ScryFeatureInfo.All"/>), filtered to the kept capabilities that
    /// require readiness, and snapshots the readiness probe once so the rows show
    /// honest checks.
    /// </summary>
    private void BuildPermissionRows()
    {
        PermissionRows.Clear();
        var keptRaw = _backend.FeaturesKept;
        // A kept list with no saved choice shows every feature, matching the constructor's default
        // of all enabled.
        var shown = keptRaw.Count == 0
            ? [.. ScryFeatureInfo.All]
            : ScryFeatureInfo.All.Where(f => keptRaw.Contains(ScryFeatureInfo.RawValue(f))).ToList();
        foreach (var feature in shown.Where(ScryFeatureInfo.RequiresReadiness))
        {
            PermissionRows.Add(new PermissionRow(feature));
        }

        // Probe readiness once, then refresh the rows.
        if (PermissionRows.Count > 0)
        {
            // The probe runs only if no readiness snapshot exists yet. Later updates come from
            // RefreshReadiness, which always probes again.
            Readiness ??= _backend.ProbeCaptureReadiness();
            RefreshPermissionGrants();
        }
    }

    /// <summary>
    /// Refreshes each row's HONEST enabled/checked state from the readiness probe.
    /// READ-ONLY: never requests permission.
    /// </summary>
    private void RefreshPermissionGrants()
    {
        var readiness = Readiness;
        foreach (var row in PermissionRows)
        {
            // Only screen capture and remote input map to probe results. A missing probe shows
            // them as not granted. Any other feature that requires readiness is shown as granted.
            row.Granted = row.Feature switch
            {
                ScryFeature.ScreenCapture => readiness?.CaptureReady ?? false,
                ScryFeature.RemoteInput => readiness?.InputReady ?? false,
                _ => true,
            };
        }
    }

    /// <summary>
    /// Guided-tour skip — fires <c>tour_skipped</c> and enters the hub.
    /// </summary>
    [RelayCommand]
    private void TourSkip()
    {
        _backend.Track("tour_skipped", null);
        EnterHub();
    }

    /// <summary>
    /// Tour cross-device link — fires
    /// <c>cross_device_link_sent { from_platform: "linux", to_platform: "mobile" }</c>,
    /// opens the landing page and enters the hub.
    /// </summary>
    [RelayCommand]
    private void SendCrossDeviceLink()
    {
        _backend.Track("cross_device_link_sent",
            new Dictionary<string, object?> { ["from_platform"] = "linux", ["to_platform"] = "mobile" });
        _backend.OpenSystemBrowser("https://vendor.example/scry");
        EnterHub();
    }

    /// <summary>Skip/Send-link → S10 home (app-hub) landing. Load/Refresh the rows and
    /// re-gate the upsell.</summary>
    private void EnterHub()
    {
        Go(Step.S10Hub);
        // The hub step shows at once, and ownership rows fill in when the entitlement fetch
        // finishes. The task is not awaited, so a failed fetch leaves the rows from any earlier
        // build.
        _ = RefreshHubAsync();
    }

    /// <summary>Re-gate the hub: membership ∪ per-app, then re-gate the upsell.</summary>
    public async Task RefreshHubAsync()
    {
        _accountEntitlements = await _backend.GetAccountEntitlementsAsync().ConfigureAwait(true);
        BuildHubRows();
        // ShowUpsell depends on the entitlements just fetched, and it has no change notification
        // of its own.
        OnPropertyChanged(nameof(ShowUpsell));
    }

    /// <summary>Hub 'Manage subscription' → the manage-subscription URL, else the landing page.</summary>
    [RelayCommand]
    private async Task OpenManageSubscription()
    {
        var manage = await _backend.GetManageSubscriptionUrlAsync().ConfigureAwait(true);
        _backend.OpenSystemBrowser(manage ?? "https://vendor.example/scry");
    }

    /// <summary>
    /// Hub 'Upgrade to annual'. Emits
    /// <c>annual_upsell_opened { source: "account_hub" }</c> FIRST, then creates an
    /// annual checkout session and opens it, falling back to the landing page on failure.
    /// </summary>
    [RelayCommand]
    private async Task UpgradeToAnnual()
    {
        // The upsell event is tracked before the session request, so it is recorded even when
        // checkout creation fails or throws.
        _backend.Track("annual_upsell_opened",
            new Dictionary<string, object?> { ["source"] = "account_hub" });
        var url = "https://vendor.example/scry";
        try
        {
            var result = await _backend.CreatePayFirstCheckoutSessionAsync(OfferSlot.Annual, new Dictionary<string, string>
            {
                ["platform"] = "linux", ["surface"] = "account_hub_upsell",
            }).ConfigureAwait(true);
            if (result.Succeeded && !string.IsNullOrWhiteSpace(result.CheckoutUrl)) { url = result.CheckoutUrl!; }
        }
        catch (Exception)
        {
            // Fall back to the landing page.
        }
        _backend.OpenSystemBrowser(url);
    }

    /// <summary>Hub 'Finish' → onboarding_completed { method, source: "hub" }, then complete.</summary>
    [RelayCommand]
    private void FinishOnboarding()
    {
        _backend.Track("onboarding_completed",
            new Dictionary<string, object?> { ["method"] = "payfirst", ["source"] = "hub" });
        _backend.MarkOnboardingComplete();
        _onComplete();
    }

    // -- Helpers ---------------------------------------------------------------------

    /// <summary>
    /// S4 slot-card deck.
    /// </summary>
    public ObservableCollection<OfferSlotCopy> OfferCards { get; } = [];

    /// <summary>Build the hub rows (data-driven on <see cref="Portfolio"/>).</summary>
    private void BuildHubRows()
    {
        HubRows.Clear();
        var ownsBundle = _accountEntitlements.Contains("bravely_premium");
        foreach (var (slug, name) in Portfolio)
        {
            // A row counts as owned if the bundle entitlement is present, if the row is this app
            // and the backend reports Pro, or if a "<slug>_pro" entitlement exists. For example,
            // "markdly_pro" marks only the Markdly row as owned.
            var owned = ownsBundle
                || (slug == AppSlug && _backend.IsPro)
                || _accountEntitlements.Contains($"{slug}_pro");
            HubRows.Add(new AccountHubRow(slug, name, owned, slug == AppSlug));
        }
    }

    /// <summary>
    /// Builds the 3-slot deck.
    /// </summary>
    private void BuildOfferCards()
    {
        // Clear keeps the deck from holding duplicate cards if it is rebuilt.
        OfferCards.Clear();
        foreach (var copy in BravelyOffer.Slots(AppName, AppSlug, AppValueType.App, ShowGuarantee))
        {
            OfferCards.Add(copy);
        }
    }

    private static string FriendlyError(Exception ex)
    {
        var msg = ex.Message?.ToLowerInvariant() ?? string.Empty;
        // Messages are matched case-insensitively on substrings in order. A cancellation wins over
        // network wording, and both win over the checkout exception's own message. Any other
        // exception, or a checkout exception with a blank message, gets the generic text.
        if (msg.Contains("cancel"))
        {
            return "Sign-in was cancelled. Try again.";
        }
        if (msg.Contains("network") || msg.Contains("offline") || msg.Contains("connection"))
        {
            return "Can't reach the network. Check your connection and try again.";
        }
        if (ex is PayFirstCheckoutException && !string.IsNullOrWhiteSpace(ex.Message))
        {
            // Checkout exception messages are shown as recovery copy.
            return ex.Message;
        }
        return "Something went wrong. Please try again.";
    }

    /// <summary>Stable per-step id for <c>onboarding_page_viewed</c>.</summary>
    public static string StepId(Step step) => step switch
    {
        Step.S0Splash => "s0_splash",
        Step.S1FeatureOptOut => "s1_feature_optout",
        Step.S2HeardFrom => "s2_heard_from",
        Step.S3OtherApps => "s3_other_apps",
        Step.S4PayScreen => "s4_pay_screen",
        Step.S5Payment => "s5_payment",
        Step.S6Account => "s6_account",
        Step.S7Activating => "s7_activating",
        Step.S8Permissions => "s8_permissions",
        Step.S9Tour => "s9_tour",
        Step.S10Hub => "s10_hub",
        _ => "unknown",
    };

    partial void OnCurrentStepChanged(Step value)
    {
        // Clear the card spin whenever the pay screen is shown.
        if (value == Step.S4PayScreen) { BusySlot = null; }
        _backend.Track("onboarding_page_viewed",
            new Dictionary<string, object?> { ["step"] = StepId(value) });

        // paywall_reached ONCE on S4 + one slot_viewed per card.
        if (value == Step.S4PayScreen && !_didFirePaywallReached)
        {
            _didFirePaywallReached = true;
            _backend.Track("paywall_reached",
                new Dictionary<string, object?>
                { ["app_slug"] = AppSlug, ["app_type"] = "rva", ["slots_shown"] = 3 });
            foreach (var card in OfferCards)
            {
                _backend.Track("slot_viewed",
                    new Dictionary<string, object?>
                    { ["slot"] = card.Slot.WireValue(), ["app_slug"] = AppSlug, ["model"] = "3slot" });
            }
        }

        // Step-gated flags MUST re-evaluate when the step changes.
        foreach (var flag in new[]
        {
            nameof(IsSplashStep), nameof(IsFeatureOptOutStep),
            nameof(IsHeardFromStep), nameof(IsOtherAppsStep), nameof(IsPayScreenStep),
            nameof(IsPaymentStep), nameof(IsAccountStep), nameof(IsActivatingStep),
            nameof(IsPermissionsStep), nameof(IsTourStep), nameof(IsHubStep),
            nameof(ShowBackButton), nameof(BackAllowed), nameof(ShowFinishLater),
            nameof(AccountHeadline), nameof(AccountSubtitle),
        })
        {
            OnPropertyChanged(flag);
        }
    }
}
