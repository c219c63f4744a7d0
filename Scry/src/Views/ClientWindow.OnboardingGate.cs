/*
 * Decides which top-level panel the window shows and keeps it in step with sign-in, entitlement,
 * session storage and onboarding progress. `RefreshAccountUi` is the hub. It derives gate flags in
 * a fixed priority, sets panel visibility, sizes the window for the money step, arms or stops the
 * retry timers, mounts the matching screen and starts the onboarding experience when one is owed;
 * many handlers here end by calling it. Sign-in comes from provider taps or install tokens and
 * finishes in `RunPostAuthAsync`. Device connects and support sessions share one session view, and
 * their failures go through `HandleConnectEntryFailure`. Bounds saved before an offer-sized step
 * live in `_boundsBeforeOffer` and come back when no step is wanted.
 */
using BravelyAccount.OAuthClient;
using GalviRex;
using Scry.Onboarding;
using Scry.PayFirst;
using Scry.Services;
using Scry.Services.InstallTokens;
using Scry.Shared.Logging;
using Scry.Shell;
using Scry.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using MSApp = System.Windows.Application;

namespace Scry.Views;

public partial class ClientWindow
{
    /// <summary>
    /// Uses the blocking `Dispatcher.Invoke`, so the sign-out raiser waits until the panels have
    /// been recomputed on the UI thread.
    /// </summary>
    private void OnAuthSignedOut() =>
        Dispatcher.Invoke(new Action(RefreshAccountUi));

    private void ResetInstallTokenPanelOnSignOut()
    {
        // Queued rather than run inline because the sign-out event may be raised off the UI
        // thread; a missing panel makes it a no-op.
        Dispatcher.BeginInvoke(new Action(() => _installTokenPanel?.Reset()));
    }

    /// <summary>
    /// False when the current `Application` is not `App`, when no install-token service exists, or
    /// when that service reports it is idle.
    /// </summary>
    private static bool InstallTokenSignInRunning =>
        (MSApp.Current as App)?.TryGetInstallTokens()?.IsBusy ?? false;

    /// <summary>
    /// Returns null without doing anything while a provider sign-in is running. A missing service
    /// yields a Failed attempt carrying a user-facing message instead of throwing.
    /// </summary>
    private async Task<InstallTokenAttempt?> SubmitInstallTokenAsync(string token)
    {
        if (_isSigningIn) return null;

        var installTokens = (MSApp.Current as App)?.TryGetInstallTokens();
        if (installTokens is null)
        {
            return new InstallTokenAttempt(
                InstallTokenAttemptKind.Failed,
                null,
                "Sign in is not available right now. Try restarting Scry.",
                null);
        }

        // Clears earlier error and offline states so the new attempt starts from a clean screen.
        if (_signInScreen is not null)
        {
            _signInScreen.ErrorMessage = null;
            _signInScreen.IsOffline = false;
        }
        _installTokenScreen?.Started(InstallTokenOrigin.TextField);

        // Runs the sign-in on the thread pool and resumes on the UI thread
        // (`ConfigureAwait(true)`), because the code after it touches screen state. A null attempt
        // while the service is already idle is reported to the screen state as a failed end.
        var attempt = await Task.Run(() =>
            installTokens.SignInAsync(token, InstallTokenOrigin.TextField)).ConfigureAwait(true);
        if (attempt == null && !installTokens.IsBusy)
            _installTokenScreen?.Ended(InstallTokenAttemptKind.Failed);
        return attempt;
    }

    /// <summary>
    /// Install-token events can arrive off the UI thread, so the three handlers here queue their
    /// screen updates on the dispatcher. Each one does nothing while `_installTokenScreen` is null.
    /// </summary>
    private void OnInstallTokenAttemptStarted(InstallTokenOrigin origin)
    {
        Dispatcher.BeginInvoke(new Action(() => _installTokenScreen?.Started(origin)));
    }

    private void OnInstallTokenAttemptEnded(InstallTokenAttemptEnded ended)
    {
        Dispatcher.BeginInvoke(new Action(() => _installTokenScreen?.Ended(ended.Attempt.Kind)));
    }

    private void OnInstallTokenGateReleased()
    {
        Dispatcher.BeginInvoke(new Action(() => _installTokenScreen?.GateFreed()));
    }

    internal Task CompleteInstallTokenSignInAsync(AuthResult result)
    {
        // Creates the screen state on first use if the constructor's instance is missing, then
        // passes it two callbacks. One records first-run completion. The other resets the token
        // panel, clears the sign-in error and runs the interactive post-auth path with the token's
        // result.
        return (_installTokenScreen ??= new InstallTokenScreenState(
                new TokenSignInScreen(this), () => InstallTokenSignInRunning))
            .CompleteAsync(
                async () =>
                {
                    if (FirstRunDone()) return;
                    // Set before the awaits, so `FirstRunDone` is already true even if persisting
                    // the flag throws; such failures are only logged.
                    _welcomeAcknowledged = true;
                    try
                    {
                        if (_flow is not null)
                            await _flow.MarkFirstRunCompletedAsync().ConfigureAwait(true);
                        if (_progress is not null)
                            await _progress.RefreshAsync().ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                            "Marking first run complete after an install token sign-in failed; continuing", ex);
                    }
                },
                async () =>
                {
                    _installTokenPanel?.Reset();
                    if (_signInScreen is not null) _signInScreen.ErrorMessage = null;
                    await RunPostAuthAsync(interactive: true, result);
                });
    }

    internal void ShowInstallTokenRejected(string message)
    {
        // Acknowledging the welcome makes `FirstRunDone` true, so the refresh cannot land on the
        // welcome panel and the rejection message stays on the sign-in side.
        _welcomeAcknowledged = true;
        _installTokenPanel?.ShowError(message);
        RefreshAccountUi();
    }

    private GalviRex.BravelySignInScreen? _signInScreen;

    private InstallTokenSignInPanel? _installTokenPanel;

    private InstallTokenScreenState? _installTokenScreen;

    /// <summary>
    /// Fixed accent colour used for the provider buttons on the sign-in screen.
    /// </summary>
    internal static Color ScryBrandAccent() => Color.FromRgb(0xA7, 0x8B, 0xFA);

    /// <summary>
    /// In account-aware mode the screen shows the signed-in email, falling back to the account id
    /// when the email is blank; otherwise no email is shown. The storage message is added only when
    /// the screen is idle and shows no other error. It is removed only when the current error is
    /// exactly that message (ordinal compare), so other errors survive either way.
    /// </summary>
    private void MountSignInScreen(bool accountAware, string? email, bool storageUnreadable = false)
    {
        if (_signInScreen is null) return;
        _signInScreen.SignedInEmail = accountAware
            ? (string.IsNullOrWhiteSpace(email) ? _auth.BravelyAccountId : email)
            : null;

        if (storageUnreadable)
        {
            if (!_signInScreen.IsBusy && string.IsNullOrWhiteSpace(_signInScreen.ErrorMessage))
                _signInScreen.ErrorMessage = StorageUnreadableMessage;
        }
        else if (string.Equals(_signInScreen.ErrorMessage, StorageUnreadableMessage, StringComparison.Ordinal))
        {
            _signInScreen.ErrorMessage = null;
        }

        // Only the plain sign-in mode counts as the login screen being shown; the once-only guard
        // sits in `MaybeTrackLoginShown`.
        if (!accountAware) MaybeTrackLoginShown();
    }

    /// <summary>
    /// Compared by ordinal equality in `MountSignInScreen`, so this same constant is what both sets
    /// and clears the message.
    /// </summary>
    internal const string StorageUnreadableMessage =
        "We couldn't read your saved sign-in on this PC. Sign in again to continue.";

    /// <summary>
    /// One-shot backoff timer that re-reads session storage while the storage hold is Unavailable.
    /// It is created once and reused.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _storageHoldRetryTimer;

    /// <summary>
    /// Index into the backoff table. It grows by one per timer tick and returns to zero when the
    /// hold ends.
    /// </summary>
    private int _storageHoldRetryAttempt;

    /// <summary>
    /// Returns at once while the timer is running, so repeated `RefreshAccountUi` calls do not
    /// restart the countdown. The non-null `Tag` marks that the `Tick` handler is already attached,
    /// which keeps it from being added again on reuse.
    /// </summary>
    private void ArmStorageHoldRetry()
    {
        _storageHoldRetryTimer ??= new System.Windows.Threading.DispatcherTimer();
        if (_storageHoldRetryTimer.IsEnabled) return;

        if (_storageHoldRetryTimer.Tag is null)
        {
            _storageHoldRetryTimer.Tag = "wired";
            _storageHoldRetryTimer.Tick += async (_, _) =>
            {
                // Stops first, making each arm a single shot. The retry ends in
                // `RefreshAccountUi`, which re-arms the timer with the next delay if storage is
                // still Unavailable.
                _storageHoldRetryTimer.Stop();
                _storageHoldRetryAttempt++;
                await RetrySessionStorageAsync();
            };
        }

        // Delay chosen by attempt: 0 gives 2 s, 1 gives 5 s, 2 gives 10 s, and 3 or more stay at
        // 30 s because the index is clamped to the last entry.
        int[] backoffSeconds = { 2, 5, 10, 30 };
        _storageHoldRetryTimer.Interval = TimeSpan.FromSeconds(
            backoffSeconds[Math.Min(_storageHoldRetryAttempt, backoffSeconds.Length - 1)]);
        _storageHoldRetryTimer.Start();
    }

    /// <summary>
    /// Resetting the attempt means the next hold starts again at the 2-second delay.
    /// </summary>
    private void StopStorageHoldRetry()
    {
        _storageHoldRetryTimer?.Stop();
        _storageHoldRetryAttempt = 0;
    }

    /// <summary>
    /// Does nothing without an account manager. The restore result is ignored, because the panels
    /// re-read the storage state through `ScryStorageHolds` on refresh. Failures are logged, and
    /// the UI is refreshed unless the window has closed.
    /// </summary>
    private async Task RetrySessionStorageAsync()
    {
        var manager = _accountManager;
        if (manager is null) return;

        try
        {
            await manager.RestoreWithResultAsync();
        }
        catch (Exception ex)
        {
            Scry.Shared.Logging.DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                "Asking the session store again threw; the hold stands", ex);
        }

        if (!_windowClosed) RefreshAccountUi();
    }

    /// <summary>
    /// Ignored while either kind of sign-in runs. The button is disabled for the duration and
    /// re-enabled in `finally`, even if the retry throws.
    /// </summary>
    private async void StorageUnreadableRetry_Click(object sender, RoutedEventArgs e)
    {
        if (_isSigningIn || InstallTokenSignInRunning) return;
        StorageUnreadableRetryButton.IsEnabled = false;
        try
        {
            await RetrySessionStorageAsync();
        }
        finally
        {
            StorageUnreadableRetryButton.IsEnabled = true;
        }
    }

    internal void RefreshAccountUiPublic()
    {
        // Re-arms the trial nudge so the next canvas landing may show it again.
        _nudgePendingForThisOpen = true;
        RefreshAccountUi();
    }

    /// <summary>
    /// Starts true, and is cleared the first time the nudge is attempted on the canvas.
    /// </summary>
    private bool _nudgePendingForThisOpen = true;

    /// <summary>
    /// Each gate flag excludes the ones before it, in this priority: paywall hold, unreadable
    /// storage, welcome, sign-in, consent confirmation, then the entitlement cases. The entitlement
    /// cases are: offered (not entitled, not yet resolved), finalizing (the router says to hold),
    /// and awaiting a purchase read (resolved but not entitled). Example: signed in, not entitled
    /// and unresolved gives offered, which shows the paywall and resolving panels. The same user
    /// once resolved, and not finalizing, gives awaiting-purchase-read.
    /// </summary>
    private void RefreshAccountUi()
    {
        var email = _auth.SignedInEmail ?? _device.SignedInEmail;
        bool signedIn = IsSignedIn();
        bool entitled = _activation.IsUsable;
        bool resolved = _activation.EntitlementResolved;

        var hostDevice = (MSApp.Current as App)?.TryGetDevice();
        // This PC counts as onboarded only when its host device is registered to the same
        // non-blank uid that is signed in.
        bool thisPcOnboarded = hostDevice is not null
            && hostDevice.IsRegistered
            && !string.IsNullOrWhiteSpace(_auth.SignedInUid)
            && string.Equals(hostDevice.OwnerUid, _auth.SignedInUid, StringComparison.Ordinal);

        var storageHold = ScryStorageHolds.For(_accountManager);

        // A progress that says the run must end cancels the experience before any gate is
        // computed.
        if (_progress?.RunMustEnd == true)
            StopExperience();

        // The money-due flag belongs to the account that raised it. A different or null account id
        // drops it, so it never carries across a sign-out or an account switch.
        if (_moneyDue
            && !string.Equals(_moneyDueAccountId, _auth.BravelyAccountId, StringComparison.Ordinal))
        {
            _moneyDue = false;
            _moneyDueAccountId = null;
        }

        // `EnsureOnboardingCurrent` has a side effect: when progress is stale it starts a re-read
        // and returns false. The window then holds until that re-read refreshes the UI again.
        bool paywallHold = !_onboardingReady
            || !EnsureOnboardingCurrent()
            || storageHold == ScryStorageHold.Unavailable;
        bool storageUnreadable = !paywallHold && storageHold == ScryStorageHold.Unreadable;
        bool welcomeNeeded = !paywallHold && !storageUnreadable && !FirstRunDone();
        bool signInNeeded = !paywallHold && !welcomeNeeded && !signedIn;
        bool awaitingConsentConfirm = !paywallHold && !welcomeNeeded && signedIn
            && _pendingConsentConfirm;
        bool offered = !paywallHold && !welcomeNeeded && !awaitingConsentConfirm && signedIn
            && !entitled && !resolved;
        // Unlike offered, this flag does not look at whether entitlement is resolved, so both can
        // be true together. Awaiting-purchase-read excludes it explicitly.
        bool finalizing = !paywallHold && !welcomeNeeded && !awaitingConsentConfirm && signedIn
            && !entitled
            && BravelyAccount.BravelyLaunchRouter.IsHold(
                BravelyAccount.BravelyLaunchRouter.RouteAfterExperience(_activation.AccessState));
        bool awaitingPurchaseRead = !paywallHold
            && !welcomeNeeded
            && !awaitingConsentConfirm
            && signedIn
            && !entitled
            && resolved
            && !finalizing;

        bool sessionLive = _sessionView is { IsBusy: true };
        bool experienceOwed = ExperiencePending();
        // Requires this PC to be onboarded as well as an owed experience; when true, the
        // experience is started further down.
        bool permissionsNeeded = signedIn
            && !paywallHold
            && !welcomeNeeded
            && !offered
            && !awaitingConsentConfirm
            && thisPcOnboarded
            && experienceOwed
            && (entitled || awaitingPurchaseRead);

        bool firstConnectionDone = FirstConnection.HasCompleted(_auth.BravelyAccountId);
        bool resumeOwed = _moneyDue || _pendingPurchaseResume;
        // Holds on the account-aware sign-in panel when the first connection is done, no
        // experience is owed, no session is live and nothing is owed for money. The same state
        // with money owed gets a money surface instead.
        bool holdForMoney = awaitingPurchaseRead && firstConnectionDone && !experienceOwed && !sessionLive && !resumeOwed;
        BravelyAccount.Onboarding.MoneySurface moneySurface = awaitingPurchaseRead && !experienceOwed && !sessionLive && resumeOwed
            ? WantedMoneySurface()
            : BravelyAccount.Onboarding.MoneySurface.None;
        bool money = moneySurface != BravelyAccount.Onboarding.MoneySurface.None;

        // Setup steps and canvas split the same cases. With the shared conditions true, setup
        // shows only when this PC is not onboarded and no session is live, and the canvas shows
        // otherwise.
        bool showSetupSteps = !paywallHold && !welcomeNeeded
            && !offered && !awaitingConsentConfirm && !holdForMoney
            && signedIn && !thisPcOnboarded
            && !sessionLive
            && !money
            && (entitled || awaitingPurchaseRead);

        bool canvasNeeded = !paywallHold && !welcomeNeeded
            && !offered && !awaitingConsentConfirm && !holdForMoney
            && signedIn
            && !showSetupSteps && !money
            && (entitled || awaitingPurchaseRead);

        WelcomePanel.Visibility = welcomeNeeded ? Visibility.Visible : Visibility.Collapsed;

        SignedOutPanel.Visibility =
            (signInNeeded || holdForMoney)
                ? Visibility.Visible
                : Visibility.Collapsed;
        ConsentGatePanel.Visibility = awaitingConsentConfirm
            ? Visibility.Visible
            : Visibility.Collapsed;

        PaywallGatePanel.Visibility =
            (paywallHold || offered || finalizing || money)
                ? Visibility.Visible
                : Visibility.Collapsed;
        // Shows for the same holds as the paywall panel, except when a money surface has been
        // chosen.
        GateResolvingPanel.Visibility =
            (paywallHold || offered || finalizing)
                ? Visibility.Visible
                : Visibility.Collapsed;
        PermissionsGatePanel.Visibility = showSetupSteps
            ? Visibility.Visible
            : Visibility.Collapsed;

        SignedInSplit.Visibility = canvasNeeded
            ? Visibility.Visible
            : Visibility.Collapsed;
        SidebarToggleButton.Visibility = canvasNeeded
            ? Visibility.Visible
            : Visibility.Collapsed;
        HeaderRefreshButton.Visibility = canvasNeeded
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Must run before the fit, because mounting updates `_offersOpen` and `_offersDirect`,
        // which `ApplyShellWindowFit` reads to choose the window step.
        MountMoneySurface(moneySurface);

        ApplyShellWindowFit(moneySurface, welcomeNeeded, signInNeeded || holdForMoney || paywallHold);

        // The two conditions are exact opposites. The slow-reveal label resets once no hold
        // remains and stays armed while one does.
        if (!offered && !paywallHold && !finalizing)
            ResetGateSlowReveal();

        if (paywallHold || offered || finalizing)
            ArmGateSlowReveal();

        // The 15-second entitlement re-read runs only while finalizing.
        if (finalizing)
            ArmNonAnswerRetry();
        else
            StopNonAnswerRetry();

        // Only the Unavailable hold retries on a timer. The Unreadable state instead shows the
        // manual retry button.
        if (storageHold == ScryStorageHold.Unavailable)
            ArmStorageHoldRetry();
        else
            StopStorageHoldRetry();
        StorageUnreadableRetryButton.Visibility = storageUnreadable
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (welcomeNeeded)
        {
            MountWelcome();
        }
        else if (signInNeeded)
        {
            MountSignInScreen(accountAware: false, email: null, storageUnreadable);
        }
        else if (holdForMoney)
        {
            MountSignInScreen(accountAware: true, email: email);
        }
        else if (showSetupSteps)
        {
            ApplyLaunchAtLoginDefaultOnce();
            RefreshPermissionsChecklist();
        }
        else if (canvasNeeded)
        {
            // Given the flag logic above, the canvas can be reached without this PC onboarded only
            // while a session is live. Registration happens there.
            if (!thisPcOnboarded) EnsureHostRegistered();
            EnsureSplitShell();

            MaybeShowFreshLaunchToast();
        }

        if (permissionsNeeded)
            StartExperienceIfNeeded();

        // The onboarding overlay is suppressed unless the experience is owed and no session is
        // live.
        _onboardingHost?.SetSuppressed(!permissionsNeeded || sessionLive);

        RefreshTrialChip();

        if (canvasNeeded && !permissionsNeeded)
            EmitAppLandedOnce();

        if (canvasNeeded && !permissionsNeeded) OpenPendingJoinLinkIfAny();

        // The nudge is tried at most once per window open, and only on the canvas with no
        // experience owed and no live session.
        if (_nudgePendingForThisOpen && canvasNeeded && !permissionsNeeded && !sessionLive)
        {
            _nudgePendingForThisOpen = false;
            _ = MaybeShowTrialNudgeAsync();
        }
        SetWindowTitleForShell();
    }

    /// <summary>
    /// Step the window is currently sized for. Refreshes that want the same step leave the bounds
    /// alone.
    /// </summary>
    private BravelyAccount.Offer.OfferWindowStep? _fittedStep;

    private void ApplyShellWindowFit(
        BravelyAccount.Onboarding.MoneySurface money,
        bool welcome,
        bool signIn)
    {
        // The `when` clause covers both surfaces in the first arm. Trial options or expiry choice
        // with the offers page open or entered directly use the Offers size, and otherwise the
        // Chooser size. The final paywall always uses Offers. The welcome and sign-in steps apply
        // only when no money surface is mounted.
        BravelyAccount.Offer.OfferWindowStep? wanted = money switch
        {
            BravelyAccount.Onboarding.MoneySurface.TrialOptions or
            BravelyAccount.Onboarding.MoneySurface.ExpiryChoice when _offersOpen || _offersDirect
                => BravelyAccount.Offer.OfferWindowStep.Offers,
            BravelyAccount.Onboarding.MoneySurface.TrialOptions or
            BravelyAccount.Onboarding.MoneySurface.ExpiryChoice
                => BravelyAccount.Offer.OfferWindowStep.Chooser,
            BravelyAccount.Onboarding.MoneySurface.FinalPaywall => BravelyAccount.Offer.OfferWindowStep.Offers,
            _ when welcome => BravelyAccount.Offer.OfferWindowStep.Welcome,
            _ when signIn => BravelyAccount.Offer.OfferWindowStep.SignIn,
            _ => null
        };

        // With no step wanted, the bounds saved before the first fitted step are restored once and
        // then forgotten.
        if (wanted is not { } step)
        {
            if (_boundsBeforeOffer is { } b)
            {
                Width = b.Width; Height = b.Height; Left = b.Left; Top = b.Top;
                _boundsBeforeOffer = null;
            }
            _fittedStep = null;
            return;
        }

        if (_fittedStep == step) return;
        // While minimised or maximised, the step is recorded without touching the bounds, so this
        // step counts as already fitted from then on.
        if (WindowState != WindowState.Normal) { _fittedStep = step; return; }

        // Only the first fitted step saves bounds. Moving between steps keeps the original
        // pre-offer size for the final restore.
        var before = _boundsBeforeOffer ?? (Width, Height, Left, Top);
        _boundsBeforeOffer ??= before;

        var wa = SystemParameters.WorkArea;
        var size = BravelyAccount.Offer.BravelyOfferWindowSizer.Preferred(wa.Width, wa.Height, step);
        // Offers gets 48 extra units of height, capped at the work area. Example: a preferred
        // height of 1008 on a 1040-tall work area gives min(1040, 1056) = 1040.
        double h = step == BravelyAccount.Offer.OfferWindowStep.Offers
            ? Math.Min(wa.Height, size.Height + 48)
            : size.Height;

        // Centres in the work area. Example: a 1920-wide work area at 0 with a 1308-wide window
        // gives Left = 306.
        Left = wa.Left + (wa.Width - size.Width) / 2;
        Top = wa.Top + (wa.Height - h) / 2;
        Width = size.Width;
        Height = h;
        _fittedStep = step;
    }

    private DispatcherTimer? _gateSlowRevealTimer;

    /// <summary>
    /// Shows the "taking a while" label after 10 seconds of resolving. It returns immediately once
    /// the label is visible, and a running timer is not restarted. The one-shot `Tick` reveals the
    /// label only if the resolving panel is still on screen.
    /// </summary>
    private void ArmGateSlowReveal()
    {
        if (GateResolvingSlowLabel.Visibility == Visibility.Visible) return;

        _gateSlowRevealTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        if (_gateSlowRevealTimer.Tag is null)
        {
            _gateSlowRevealTimer.Tag = "wired";
            _gateSlowRevealTimer.Tick += (_, _) =>
            {
                _gateSlowRevealTimer.Stop();
                if (GateResolvingPanel.IsVisible)
                    GateResolvingSlowLabel.Visibility = Visibility.Visible;
            };
        }
        if (!_gateSlowRevealTimer.IsEnabled) _gateSlowRevealTimer.Start();
    }

    private DispatcherTimer? _nonAnswerRetryTimer;

    /// <summary>
    /// Unlike the other timers, the `Tick` does not stop it, so it repeats every 15 seconds. Each
    /// tick forces an activation re-read and a UI refresh, and that refresh calls
    /// `StopNonAnswerRetry` once finalizing ends.
    /// </summary>
    private void ArmNonAnswerRetry()
    {
        _nonAnswerRetryTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        if (_nonAnswerRetryTimer.Tag is null)
        {
            _nonAnswerRetryTimer.Tag = "wired";
            _nonAnswerRetryTimer.Tick += async (_, _) =>
            {
                try
                {
                    await _activation.RefreshAsync(true);
                }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                        "The held re-read threw; the hold stands", ex);
                }

                RefreshAccountUi();
            };
        }
        if (!_nonAnswerRetryTimer.IsEnabled) _nonAnswerRetryTimer.Start();
    }

    private void StopNonAnswerRetry()
    {
        _nonAnswerRetryTimer?.Stop();
    }

    private void ResetGateSlowReveal()
    {
        _gateSlowRevealTimer?.Stop();
        GateResolvingSlowLabel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds the device list once and wires its events. Every call then re-hosts the list in the
    /// sidebar, refreshes it and the canvas, and queues a join-sheet attempt at idle priority,
    /// after layout and input work.
    /// </summary>
    private void EnsureSplitShell()
    {
        if (_deviceListView is null)
        {
            _deviceListView = new DeviceListView(_device, _activation, _analytics, _auth);
            _deviceListView.ConnectRequested += OnConnectRequested;
            _deviceListView.DeviceSelectionChanged += OnDeviceSelectionChanged;
            _deviceListView.SupportSessionRequested += OnSupportSessionRequested;
            _deviceListView.DevicesUpdated += OnDevicesUpdatedForSession;
            _deviceListView.IsSessionLive = () => _sessionView is { IsBusy: true };
            // The "connect_attempt" source goes through the money gate. Any other source opens the
            // in-app offers sheet directly.
            _deviceListView.UpsellRequested += src =>
            {
                if (src == "connect_attempt")
                    RaiseMoneyFor(MoneyTrigger.SubsequentConnectAttempt);
                else
                    ShowInAppOffersSheetAsync(src);
            };
            // The anchor is registered when it loads and also right away if it has already loaded,
            // so a list reused after its first load still gets registered.
            _deviceListView.ConnectAnchor.Loaded += (_, _) =>
                _onboardingHost?.RegisterAnchor("device_list", _deviceListView.ConnectAnchor);
            if (_deviceListView.ConnectAnchor.IsLoaded)
                _onboardingHost?.RegisterAnchor("device_list", _deviceListView.ConnectAnchor);
        }

        SidebarHost.Content = _deviceListView;
        _ = _deviceListView.RefreshAsync();
        RefreshCanvas();

        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            new Action(TryOpenRequestedJoinSheet));
    }

    /// <summary>
    /// A join-sheet request older than this is dropped instead of opened.
    /// </summary>
    internal static readonly TimeSpan JoinSheetRequestLifetime = TimeSpan.FromSeconds(15);

    private DateTime? _joinSheetRequestedAtUtc;

    /// <summary>
    /// Also rejects timestamps later than now. Example: a request at 10:00:00 is fresh through
    /// 10:00:15 and stale at 10:00:16.
    /// </summary>
    internal static bool IsJoinSheetRequestFresh(DateTime? requestedAtUtc, DateTime nowUtc)
    {
        return requestedAtUtc is { } requestedAt
            && nowUtc - requestedAt <= JoinSheetRequestLifetime
            && nowUtc >= requestedAt;
    }

    internal void OpenJoinSheetWhenReady()
    {
        _joinSheetRequestedAtUtc = DateTime.UtcNow;
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            new Action(TryOpenRequestedJoinSheet));
    }

    /// <summary>
    /// A stale request is cleared. A fresh one is kept until the device list is actually the
    /// sidebar content, so the next idle attempt (for example from `EnsureSplitShell`) can open it.
    /// </summary>
    private void TryOpenRequestedJoinSheet()
    {
        if (!IsJoinSheetRequestFresh(_joinSheetRequestedAtUtc, DateTime.UtcNow))
        {
            _joinSheetRequestedAtUtc = null;
            return;
        }

        if (_deviceListView is null || !ReferenceEquals(SidebarHost.Content, _deviceListView))
            return;

        _joinSheetRequestedAtUtc = null;
        _deviceListView.OpenJoinSheet();
    }

    /// <summary>
    /// Ordered steps: load the offer screens, take the page out of its current parent (a WPF
    /// element can have only one), flag it as a sheet and start a background entitlement check.
    /// Then size the window, show the sheet, and restore the bounds in `finally`. Once the sheet
    /// closes, a live unpaid session is ended.
    /// </summary>
    private async Task ShowInAppOffersSheetAsync(string src)
    {
        await PrepareOfferScreensAsync();
        var page = EnsureOffersPage(BravelyAccount.Onboarding.OffersOrigin.InAppLock);
        DetachFromParent(page);
        MarkOffersMountedAsSheet();

        ConfirmEntitlementBehindMoneySurface(
            ConfirmOnOpenRule.KindFor(BravelyAccount.Onboarding.OffersOrigin.InAppLock));

        ApplyStepFit(BravelyAccount.Offer.OfferWindowStep.Offers);
        try
        {
            await ShowOffersSheetAsync(page);
        }
        finally
        {
            ApplyStepFit(null);
        }

        await EndUnpaidSessionAfterOfferAsync();
    }

    internal void ShowOffersFromChip()
    {
        OpenOffersSheetFromChipAsync();
    }

    internal void ShowUnlockRowOffers()
    {
        RaiseMoneyFor(MoneyTrigger.SettingsUnlockRow);
    }

    /// <summary>
    /// A `ContentControl` parent is cleared only if it still holds this element, and a `Panel`
    /// parent drops it from its children. Any other parent is left alone.
    /// </summary>
    private static void DetachFromParent(System.Windows.FrameworkElement element)
    {
        switch (element.Parent)
        {
            case System.Windows.Controls.ContentControl cc when ReferenceEquals(cc.Content, element):
                cc.Content = null;
                break;
            case System.Windows.Controls.Panel panel:
                panel.Children.Remove(element);
                break;
        }
    }

    /// <summary>
    /// Unlike `ApplyShellWindowFit`, it always adds the 48-unit margin and refits even for the same
    /// step. When the window is not Normal, it returns without recording the step.
    /// </summary>
    private void ApplyStepFit(BravelyAccount.Offer.OfferWindowStep? step)
    {
        if (step is not { } resolved)
        {
            if (_boundsBeforeOffer is { } before)
            {
                Width = before.Width;
                Height = before.Height;
                Left = before.Left;
                Top = before.Top;
                _boundsBeforeOffer = null;
            }
            _fittedStep = null;
            return;
        }

        if (WindowState != WindowState.Normal) return;

        // Saves the current bounds only if none are saved yet.
        var saved = _boundsBeforeOffer ??= (Width, Height, Left, Top);

        var wa = SystemParameters.WorkArea;
        var size = BravelyAccount.Offer.BravelyOfferWindowSizer.Preferred(
            wa.Width, wa.Height, resolved);
        double h = Math.Min(wa.Height, size.Height + 48);

        Left = wa.Left + (wa.Width - size.Width) / 2;
        Top = wa.Top + (wa.Height - h) / 2;
        Width = size.Width;
        Height = h;
        _fittedStep = resolved;
    }

    /// <summary>
    /// Refused unless the money gate allows this trigger given the account's first-connection
    /// record; refusals are only logged. When allowed, money becomes due for the current account,
    /// and a background chain loads the offer screens, ends a live unpaid session and refreshes.
    /// </summary>
    private void RaiseMoneyQuestionAfterFirstConnection(MoneyTrigger trigger, string reason)
    {
        if (!ScryMoneyGate.MayRaise(trigger, FirstConnection.HasCompleted(_auth.BravelyAccountId)))
        {
            DiagnosticLogBuffer.Shared.Info("ClientWindow",
                $"Money question REFUSED for {trigger} ({reason}) - the sequence has not been delivered");
            return;
        }

        DiagnosticLogBuffer.Shared.Info("ClientWindow",
            "Money question raised after a session (" + reason + ")");
        _moneyDue = true;
        _moneyDueAccountId = _auth.BravelyAccountId;
        _ = RaiseMoneyQuestionAfterFirstConnectionAsync();
    }

    /// <summary>
    /// Refusal still refreshes the UI, so the caller's surface is redrawn from the current state.
    /// </summary>
    private void RaiseMoneyFor(MoneyTrigger trigger)
    {
        if (ScryMoneyGate.MayRaise(trigger, FirstConnection.HasCompleted(_auth.BravelyAccountId)))
        {
            _moneyDue = true;
            _moneyDueAccountId = _auth.BravelyAccountId;
            PrepareOfferScreensThenRefreshAsync();
            return;
        }

        DiagnosticLogBuffer.Shared.Info("ClientWindow",
            $"Money surface REFUSED for {trigger} - the first-connection sequence has not been delivered");
        RefreshAccountUi();
    }

    private async Task PrepareOfferScreensThenRefreshAsync()
    {
        await PrepareOfferScreensAsync();
        RefreshAccountUi();
    }

    private async Task RaiseMoneyQuestionAfterFirstConnectionAsync()
    {
        await PrepareOfferScreensAsync();   
        await EndUnpaidSessionAfterOfferAsync();
        RefreshAccountUi();
    }

    /// <summary>
    /// Does nothing when the user is entitled, when an activation lane is pending on the overlay,
    /// or when no session is live. Disconnect errors are swallowed, and the canvas and title are
    /// always reset afterwards.
    /// </summary>
    private async Task EndUnpaidSessionAfterOfferAsync()
    {
        if (_activation.IsUsable) return;
        if (_overlayHost is { LanePending: true }) return;

        var session = _sessionView;
        if (session is null || !session.IsBusy)
            return; 

        try
        {
            await session.DisconnectAsync("offer_raised_unentitled");
        }
        catch { }

        OnSessionBack();
    }

    private void ShowEmptyCanvas()
    {
        _emptyCanvasView ??= new EmptyCanvasView(_activation, _analytics, _device);
        CanvasHost.Content = _emptyCanvasView;
    }

    private void OnDeviceSelectionChanged(ScryDevice? device)
    {
        _selectedDevice = device;
        RefreshCanvas();
    }

    /// <summary>
    /// Precedence: a live session for the selected device, then a live session with nothing
    /// selected, then the ready view for the selection, and finally the empty canvas.
    /// </summary>
    private void RefreshCanvas()
    {
        var session = _sessionView;
        bool sessionActive = session is { IsBusy: true };

        if (sessionActive && session!.IsForDevice(_selectedDevice))
        {
            CanvasHost.Content = session;
            ApplySessionBandVisibility();
            return;
        }

        if (sessionActive && _selectedDevice is null)
        {

            CanvasHost.Content = session;
            ApplySessionBandVisibility();
            return;
        }

        if (_selectedDevice is not null)
        {
            ShowReadyCanvas(_selectedDevice);
            return;
        }

        ShowEmptyCanvas();
    }

    private void ShowReadyCanvas(ScryDevice device)
    {
        if (_readyCanvasView is null)
        {
            _readyCanvasView = new ReadyCanvasView();
            _readyCanvasView.ConnectRequested += OnConnectRequested;
            _readyCanvasView.CheckAgainRequested += () => _deviceListView?.CheckAgainAsync() ?? Task.CompletedTask;
        }
        _readyCanvasView.Bind(device);
        CanvasHost.Content = _readyCanvasView;
    }

    /// <summary>
    /// A connect that the first-connection rules gate raises the money question instead. Because
    /// this is async void, every failure, including a previous session's disconnect, is caught here
    /// or in `SafeStartSessionAsync`.
    /// </summary>
    private async void OnConnectRequested(ScryDevice device)
    {
        if (Scry.Services.FirstConnection.ShouldGateConnect(
                _activation.AccessState, _activation.EntitlementResolved, _auth.BravelyAccountId))
        {
            RaiseMoneyFor(MoneyTrigger.SubsequentConnectAttempt);
            return;
        }

        try
        {
            var session = EnsureSessionView();
            AttachFileTransferToSidebar();

            if (session.IsBusy)
            {
                // A live session is disconnected before switching. Its errors are ignored so the
                // new connect still proceeds.
                try { await session.DisconnectAsync("switch_device"); }
                catch { }
            }

            _selectedDevice = device;
            _connectedTitle = device.DisplayName;
            SetWindowTitleForShell(connectedTitle: _connectedTitle);
            CanvasHost.Content = session;
            ApplySessionBandVisibility();

            await SafeStartSessionAsync(session.ConnectAsync(device), device.DisplayName);
        }
        catch (Exception ex)
        {
            HandleConnectEntryFailure(ex, device.DisplayName);
        }
    }

    /// <summary>
    /// The session view is created once. Removing the `BackRequested` handler before adding it
    /// keeps exactly one subscription however often this is called.
    /// </summary>
    private SessionView EnsureSessionView()
    {
        if (_sessionView is null)
        {
            _sessionView = new SessionView(_analytics, _auth, _activation);
            _sessionView.UpsellRequested += (trigger, reason) =>
                RaiseMoneyQuestionAfterFirstConnection(trigger, reason);
        }

        _sessionView.BackRequested -= OnSessionBack;
        _sessionView.BackRequested += OnSessionBack;
        return _sessionView;
    }

    private void OnSessionBack()
    {
        _connectedTitle = null;
        SetWindowTitleForShell(connectedTitle: null);
        RefreshCanvas();
    }

    /// <summary>
    /// A blank label falls back to "Support session". The device selection is cleared, because a
    /// support session has no device in the list.
    /// </summary>
    private async void OnSupportSessionRequested(string sessionId, string code, string label)
    {
        string displayLabel = string.IsNullOrWhiteSpace(label) ? "Support session" : label;

        try
        {
            var session = EnsureSessionView();
            AttachFileTransferToSidebar();

            if (session.IsBusy)
            {
                try { await session.DisconnectAsync("switch_to_support_session"); }
                catch { }
            }

            _selectedDevice = null;
            _deviceListView?.ClearSelection();
            _connectedTitle = displayLabel;
            SetWindowTitleForShell(connectedTitle: _connectedTitle);
            CanvasHost.Content = session;
            ApplySessionBandVisibility();

            await SafeStartSessionAsync(session.JoinSupportSessionAsync(sessionId, code, label), displayLabel);
        }
        catch (Exception ex)
        {
            HandleConnectEntryFailure(ex, displayLabel);
        }
    }

    /// <summary>
    /// Catches faults of an already-started session task, so a failed connect shows the same dialog
    /// and canvas reset as a synchronous failure.
    /// </summary>
    private async Task SafeStartSessionAsync(Task sessionTask, string label)
    {
        try
        {
            await sessionTask;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Error("ClientWindow",
                $"Session task faulted for '{label}'; surfacing graceful error", ex);
            HandleConnectEntryFailure(ex, label);
        }
    }

    /// <summary>
    /// Each step has its own try, so a failing dialog still lets the title and canvas reset run.
    /// </summary>
    private void HandleConnectEntryFailure(Exception ex, string label)
    {
        DiagnosticLogBuffer.Shared.Error("ClientWindow",
            $"Connect entry failed for '{label}'", ex);

        try
        {
            ScryDialog.Alert(
                owner: this,
                title: "Couldn't start the session",
                message: $"Scry ran into a problem connecting to {label}. Please try again.",
                detail: null,
                buttonText: "OK");
        }
        catch (Exception dialogEx)
        {
            DiagnosticLogBuffer.Shared.Error("ClientWindow",
                "Connect-failure dialog also failed", dialogEx);
        }

        try
        {
            _connectedTitle = null;
            SetWindowTitleForShell(connectedTitle: null);
            RefreshCanvas();
        }
        catch (Exception restoreEx)
        {
            DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                "Canvas reset after connect failure failed", restoreEx);
        }
    }

    private bool _hasShownFreshLaunchToast;

    /// <summary>
    /// Shown once per sign-in, since `ReturnToSignInAfterSignOut` clears the flag. The hide runs as
    /// a thread-pool continuation after 3 seconds, and `Dispatcher.Invoke` brings it back to the UI
    /// thread.
    /// </summary>
    private void MaybeShowFreshLaunchToast()
    {
        if (_hasShownFreshLaunchToast) return;
        _hasShownFreshLaunchToast = true;
        try
        {
            FreshLaunchToast.Visibility = Visibility.Visible;
            var dismissAfter = TimeSpan.FromSeconds(3);
            _ = Task.Delay(dismissAfter).ContinueWith(_ =>
            {
                Dispatcher.Invoke(() =>
                {
                    try { FreshLaunchToast.Visibility = Visibility.Collapsed; }
                    catch { }
                });
            });
        }
        catch { }
    }

    internal async Task SignOutAndReturnToSignInAsync()
    {
        if (MSApp.Current is App app)
            await app.SignOutAsync();
    }

    internal async Task EndViewerSessionForSignOutAsync()
    {
        if (_sessionView is { IsBusy: true })
        {
            try { await _sessionView.DisconnectAsync("signed_out"); }
            catch { }
        }
    }

    internal void StopDeviceListForSignOut()
    {
        _deviceListView?.StopLiveUpdatesAndClear();
    }

    /// <summary>
    /// Clears every per-account flag and the session view, so the next account starts with no
    /// money, purchase, consent or selection state left over.
    /// </summary>
    internal void ReturnToSignInAfterSignOut()
    {
        _hasShownFreshLaunchToast = false;
        _moneyDue = false;
        _moneyDueAccountId = null;
        _pendingPurchaseResume = false;
        _pendingConsentConfirm = false;
        _connectedTitle = null;
        _selectedDevice = null;
        CanvasHost.Content = null;
        _sessionView = null;
        _deviceListView?.DetachFileTransfer();
        RefreshAccountUi();
    }

    private bool IsSignedIn()
    {
        // Requires a non-blank account id as well as the auth flag.
        return _auth.IsSignedIn && !string.IsNullOrWhiteSpace(_auth.BravelyAccountId);
    }

    private string? _connectedTitle;

    private void SetWindowTitleForShell(string? connectedTitle = null)
    {
        // An explicit title wins, then the stored connected title. Null on both gives the default
        // window title from `DeviceNaming`.
        var title = connectedTitle ?? _connectedTitle;
        Title = DeviceNaming.WindowTitle(title);
    }

    private bool _didTrackLoginShown;

    /// <summary>
    /// Counted once per window; sign-out does not reset this flag.
    /// </summary>
    private void MaybeTrackLoginShown()
    {
        if (_didTrackLoginShown) return;
        _didTrackLoginShown = true;
        _flow?.EmitLoginScreenShown();
    }

    /// <summary>
    /// True while a sign-in attempt owns the sign-in screen. It blocks new provider taps, token
    /// submissions and the storage retry.
    /// </summary>
    private bool _isSigningIn;

    /// <summary>
    /// Token source of the current provider attempt. Cancel requests use it, and `finally` compares
    /// against it to tell whether this attempt is still current.
    /// </summary>
    private CancellationTokenSource? _signInCts;

    private bool _didOfferActivate;

    private BravelyAccount.Offer.OfferSlot? _selectedOfferSlot;

    private BravelyAccount.Offer.ResolvedOfferCard? _selectedOfferCard;

    /// <summary>
    /// Set when the money gate allows a question. Paired with `_moneyDueAccountId` so that
    /// `RefreshAccountUi` drops it when the account changes.
    /// </summary>
    private bool _moneyDue;

    private string? _moneyDueAccountId;

    /// <summary>
    /// True when post-auth found a purchase begun before sign-in. It makes money owed until an
    /// activation completes.
    /// </summary>
    private bool _pendingPurchaseResume;

    /// <summary>
    /// Set when an interactive sign-in needs consent confirmation. It holds the consent panel until
    /// the user continues.
    /// </summary>
    private bool _pendingConsentConfirm;

    private async void OnSignInProviderTapped(object? sender, ProviderHint provider)
    {
        // Each attempt gets its own cancellation source. After an awaited call, a requested cancel
        // makes the handler return at once, because the cancel handler has already reset the
        // screen.
        if (_isSigningIn || _signInScreen is null || InstallTokenSignInRunning) return;
        _isSigningIn = true;
        _installTokenPanel?.ShowError(null);
        _signInScreen.ErrorMessage = null;
        _signInScreen.IsOffline = false;
        _signInScreen.IsBusy = true;
        _signInScreen.BusyText = "Finish signing in using your browser.";
        var cts = new CancellationTokenSource();
        _signInCts = cts;

        try
        {
            var result = await _auth.SignInWithProviderAsync(provider, cts.Token).ConfigureAwait(true);
            if (cts.IsCancellationRequested) return;

            if (result.Succeeded)
            {
                await RunPostAuthAsync(interactive: true, result);
                return;
            }

            // On an unsuccessful result, a connectivity probe decides between the offline state
            // and an error message.
            _signInScreen.IsBusy = false;
            var connected = await ProbeConnectivityAsync().ConfigureAwait(true);
            if (!connected)
                _signInScreen.IsOffline = true;
            else
                _signInScreen.ErrorMessage = result.ErrorMessage ?? "Sign-in didn't finish. Please try again.";
        }
        catch (Exception ex)
        {
            if (cts.IsCancellationRequested) return;
            DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                "Sign-in provider tap threw; falling back to offline probe", ex);
            _signInScreen.IsBusy = false;
            var connected = await ProbeConnectivityAsync().ConfigureAwait(true);
            if (!connected)
                _signInScreen.IsOffline = true;
            else
                _signInScreen.ErrorMessage = "Sign-in didn't finish. Please try again.";
        }
        finally
        {
            // Only the attempt that still owns `_signInCts` clears the shared flags. A newer tap
            // made after a cancel keeps its busy state, while this source is always disposed.
            if (ReferenceEquals(_signInCts, cts))
            {
                _isSigningIn = false;
                _signInCts = null;
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Clears the offline and error states only when the probe succeeds. An exception marks the
    /// screen offline, and a failed probe leaves it unchanged.
    /// </summary>
    private async void OnSignInRetryRequested(object? sender, EventArgs e)
    {
        if (_signInScreen is null) return;
        try
        {
            var connected = await ProbeConnectivityAsync().ConfigureAwait(true);
            if (connected)
            {
                _signInScreen.IsOffline = false;
                _signInScreen.ErrorMessage = null;
            }
        }
        catch
        {
            _signInScreen.IsOffline = true;
        }
    }

    private void OnSignInCancelRequested(object? sender, EventArgs e)
    {
        // While an install-token attempt is busy, cancel goes to that service and the provider
        // sign-in state is left untouched.
        if (_installTokenScreen is { IsBusy: true }
            && (MSApp.Current as App)?.TryGetInstallTokens() is { } installTokens)
        {
            installTokens.CancelCurrent();
            return;
        }

        _signInCts?.Cancel();
        _isSigningIn = false;
        if (_signInScreen is not null)
        {
            _signInScreen.IsBusy = false;
            _signInScreen.ErrorMessage = null;
            _signInScreen.IsOffline = false;
        }
    }

    /// <summary>
    /// Records the user on the device service, with the email trimmed and lower-cased or falling
    /// back to the uid. Then it claims a pending purchase, refreshes entitlement, and either stops
    /// at consent confirmation or finishes.
    /// </summary>
    private async Task RunPostAuthAsync(bool interactive, AuthResult? result)
    {
        var uid = result?.Uid;
        if (!string.IsNullOrEmpty(uid))
        {
            string email = result?.Email?.Trim().ToLowerInvariant() ?? uid;
            try { _device?.SetSignedInUser(uid, email); }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("ClientWindow", "RunPostAuth: SetSignedInUser failed", ex);
            }
        }

        // A purchase started before sign-in leaves a claim token. Consuming it only adds an
        // analytics event on success, and a failure is logged and otherwise ignored.
        var state = PayFirstOnboardingState.Load();
        if (state.HasPendingPurchase)
        {
            var claimToken = state.PendingClaimToken;
            if (!string.IsNullOrEmpty(claimToken))
            {
                var accountManager = (MSApp.Current as App)?.BravelyAccountObserver?.Manager;
                if (accountManager is not null)
                {
                    try
                    {
                        var claim = await accountManager.ConsumeClaimAsync(claimToken);
                        if (claim.Bound)
                        {
                            _analytics?.Capture("account_linked",
                                new Dictionary<string, object>
                                {
                                    ["app_slug"] = AppSlug,
                                });
                        }
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLogBuffer.Shared.Warn(
                            "ClientWindow",
                            "ConsumeClaimAsync failed (non-fatal; activation poll is source of truth)",
                            ex);
                    }
                }
            }
        }

        // Entitlement is force-refreshed when interactive, when not yet pro, or when a purchase is
        // pending; otherwise the cached state is trusted.
        if (interactive || !_activation.IsPro || state.HasPendingPurchase)
        {
            try
            {
                await _activation.ForceRefreshAllAsync(force: true, fallbackToCache: true);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                    "Post-auth entitlement refresh failed (non-fatal); cached IsPro state will be used", ex);
            }
        }

        // Sampled after the refresh. Only this value decides whether `FinishPostAuth` clears the
        // pending purchase.
        bool normalNewUser = _activation.IsPro;

        _pendingPurchaseResume = state.HasPendingPurchase;
        if (_pendingPurchaseResume)
            await PrepareOfferScreensAsync();

        // Stops short of finishing. `OnConsentContinueRequested` reloads the pay-first state and
        // finishes later with the entitlement current at that time.
        if (interactive && result is { NeedsConsentConfirm: true })
        {
            _pendingConsentConfirm = true;
            if (_signInScreen is not null) _signInScreen.IsBusy = false;
            RefreshAccountUi();
            return;
        }

        FinishPostAuth(state, normalNewUser);
    }

    private void FinishPostAuth(PayFirstOnboardingState state, bool entitled)
    {
        // The pending purchase is cleared only once entitled, so an unpaid pending purchase
        // survives for the resume path.
        if (entitled) state.ClearPendingPurchase();
        if (_signInScreen is not null) _signInScreen.IsBusy = false;
        RefreshAccountUi();
    }

    private void OnConsentContinueRequested(object? sender, EventArgs e)
    {
        _pendingConsentConfirm = false;
        var state = PayFirstOnboardingState.Load();

        FinishPostAuth(state, _activation.IsPro);
    }

    /// <summary>
    /// With a selected slot, records the purchase event using the card's store id, or a plan token
    /// derived from the slot. It always clears the stored pending purchase and the resume flag,
    /// then refreshes.
    /// </summary>
    private void CompleteOfferActivation()
    {
        if (!_didOfferActivate)
        {
            _didOfferActivate = true;
            if (_selectedOfferSlot is { } slot)
            {
                _analytics?.Capture("purchase_completed", new Dictionary<string, object>
                {
                    ["slot"] = slot.WireValue(),
                    ["offer_slot"] = slot.TelemetryValue(),
                    ["product_id"] = slot.WireValue(),
                    ["sku"] = slot.WireValue(),
                    ["plan"] = _selectedOfferCard?.Product.StoreId
                        ?? OfferPlanToken(slot),
                    ["channel"] = "paddle",
                });
            }
            PayFirstOnboardingState.Load().ClearPendingPurchase();
        }
        _didOfferActivate = false;
        _pendingPurchaseResume = false;
        RefreshAccountUi();
    }

    /// <summary>
    /// Used only when the selected card has no store id. Any slot outside the three listed maps to
    /// "monthly".
    /// </summary>
    private static string OfferPlanToken(BravelyAccount.Offer.OfferSlot slot) => slot switch
    {
        BravelyAccount.Offer.OfferSlot.Monthly => "monthly",
        BravelyAccount.Offer.OfferSlot.Annual => "premium_annual",
        BravelyAccount.Offer.OfferSlot.Lifetime => "premium_lifetime",
        _ => "monthly",
    };

    private bool _launchAtLoginDefaultChecked;
    private bool _launchAtLoginDefaultWaitingForShow;

    /// <summary>
    /// Applies the launch-at-login default once, and only while the window is visible. When the
    /// window is hidden, it subscribes once to `IsVisibleChanged` and waits.
    /// </summary>
    private void ApplyLaunchAtLoginDefaultOnce()
    {
        if (_launchAtLoginDefaultChecked) return;
        if (!IsVisible)
        {
            if (_launchAtLoginDefaultWaitingForShow) return;
            _launchAtLoginDefaultWaitingForShow = true;
            IsVisibleChanged += ApplyLaunchAtLoginDefaultOnShow;
            return;
        }
        _launchAtLoginDefaultChecked = true;
        LaunchAtLoginSetup.ApplyDefault();
    }

    private void ApplyLaunchAtLoginDefaultOnShow(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Keeps waiting until the window is visible and the permissions panel is showing. It then
        // unsubscribes and both applies the default and redraws the checklist.
        if (!IsVisible || PermissionsGatePanel.Visibility != Visibility.Visible) return;
        IsVisibleChanged -= ApplyLaunchAtLoginDefaultOnShow;
        _launchAtLoginDefaultWaitingForShow = false;
        ApplyLaunchAtLoginDefaultOnce();
        RefreshPermissionsChecklist();
    }

    /// <summary>
    /// A failed startup read counts as off. The host counts as granted only when the control client
    /// is connected and its status label is not exactly the unavailable text.
    /// </summary>
    private void RefreshPermissionsChecklist()
    {
        bool atLoginOn = false;
        try { atLoginOn = StartupManager.IsEnabled; } catch { }
        LaunchAtLoginToggle.IsChecked = atLoginOn;
        LaunchAtLoginDot.Fill = (Brush)FindResource(atLoginOn ? "ScrySuccessBrush" : "ScryOfflineBrush");

        bool hostGranted = false;
        try
        {
            hostGranted = (_hostControlClient?.IsConnected ?? false)
                && !_hostControlClient.CurrentStatus.StatusLabel
                    .Equals("Host service unavailable", StringComparison.Ordinal);
        }
        catch { }

        HostServiceDot.Fill = (Brush)FindResource(hostGranted ? "ScrySuccessBrush" : "ScryOfflineBrush");
        HostServiceEnableButton.Visibility = hostGranted ? Visibility.Collapsed : Visibility.Visible;
        HostServiceGrantedLabel.Visibility = hostGranted ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Host status arrives off the UI thread. The checklist is redrawn only while the permissions
    /// panel is visible.
    /// </summary>
    private void OnPermissionsHostStatusChanged(Scry.Shared.Ipc.HostStatusBody _)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (PermissionsGatePanel.Visibility == Visibility.Visible) RefreshPermissionsChecklist();
        }));
    }

    private void LaunchAtLoginToggle_Click(object sender, RoutedEventArgs e)
    {
        LaunchAtLoginSetup.Set(LaunchAtLoginToggle.IsChecked == true);
        RefreshPermissionsChecklist();
    }

    private void HostServiceEnableButton_Click(object sender, RoutedEventArgs e)
    {
        // Install errors are ignored here; the checklist redraw right after shows whether the host
        // is now present.
        try { ServiceEnsurer.EnsureInstalled(); } catch { }
        RefreshPermissionsChecklist();
    }

    /// <summary>
    /// Marks this PC registered only when it is not already registered to the signed-in uid and
    /// that uid is not blank, using the email or else the uid as the label. Advertising is then
    /// requested on the thread pool when the advertising setting is on.
    /// </summary>
    private void EnsureHostRegistered()
    {
        try
        {
            var deviceService = (MSApp.Current as App)?.TryGetDevice();
            var uid = _auth.SignedInUid;
            bool alreadyRegistered = deviceService is not null
                && deviceService.IsRegistered
                && string.Equals(deviceService.OwnerUid, uid, StringComparison.Ordinal);
            if (deviceService is not null && !alreadyRegistered && !string.IsNullOrWhiteSpace(uid))
                deviceService.MarkRegistered(uid, _auth.SignedInEmail ?? uid);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                "MarkRegistered threw during onboarding; device may appear unregistered on next launch", ex);
        }

        try
        {
            var control = _hostControlClient;
            if (control is not null && HostSettingsStore.AdvertiseEnabled)
            {
                _ = Task.Run(async () =>
                {
                    try { await control.SetAdvertisingAsync(true); }
                    catch (Exception innerEx)
                    {
                        DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                            "SetAdvertising(true) pipe call failed after sign-in; this PC may not appear on the account's device list", innerEx);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                "Could not ask the host service to start advertising after sign-in", ex);
        }
    }

    /// <summary>
    /// Saves the toggle, registers this PC and refreshes. With registration done, `thisPcOnboarded`
    /// turns true and the setup panel gives way to the canvas.
    /// </summary>
    private void PermissionsStartButton_Click(object sender, RoutedEventArgs e)
    {
        LaunchAtLoginSetup.Set(LaunchAtLoginToggle.IsChecked == true);
        EnsureHostRegistered();
        RefreshAccountUi();
    }

    private HostControlClient? _hostControlClient;

    /// <summary>
    /// Shared client for the probe, with an 8-second timeout.
    /// </summary>
    private static readonly HttpClient ProbeHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// Any HTTP response, including an error status, counts as connected. A thrown exception,
    /// including a timeout, counts as offline.
    /// </summary>
    private static async Task<bool> ProbeConnectivityAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://identity.vendor.example/api/whoami");
            using var response = await ProbeHttp.SendAsync(request).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Freezing makes the bitmap usable from any thread. Any failure, or the absence of an icon,
    /// returns null.
    /// </summary>
    internal static ImageSource? LoadAppIcon()
    {
        try
        {
            using var icon = LoadIcon();
            if (icon is null) return null;
            var source = Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries in order: `app.ico` beside the executable, the packed resource, then the executable's
    /// associated icon. Files and resources are requested at 256×256, and any exception yields
    /// null.
    /// </summary>
    private static System.Drawing.Icon? LoadIcon()
    {
        try
        {
            var size = new System.Drawing.Size(256, 256);

            var swapped = System.IO.Path.Combine(
                AppContext.BaseDirectory, "Resources", "app.ico");
            if (File.Exists(swapped))
                return new System.Drawing.Icon(swapped, size);

            var iconUri = new Uri("pack://application:,,,/Resources/app.ico", UriKind.Absolute);
            var resourceInfo = Application.GetResourceStream(iconUri);
            if (resourceInfo?.Stream is { } stream)
            {
                using (stream)
                    return new System.Drawing.Icon(stream, size);
            }

            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exePath))
                return System.Drawing.Icon.ExtractAssociatedIcon(exePath);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Shows the activation overlay and passes its token to the operation. The overlay is hidden in
    /// `finally`, so a cancel returns silently with the overlay already gone. Any result message
    /// goes to the device list before its type picks the status and refresh.
    /// </summary>
    private async Task RunActivationLaneAsync(
        Func<CancellationToken, Task<ActivationResult>> operation,
        ActivationLaneMode overlayMode)
    {
        _overlayHost?.Show(overlayMode);

        ActivationResult result;
        try
        {
            result = await operation(_overlayHost?.Token ?? CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            return; 
        }
        finally
        {
            _overlayHost?.Hide();
        }

        if (!string.IsNullOrWhiteSpace(result.Message))
            _deviceListView?.ShowLicenseMessage(result.Message);

        switch (result.Type)
        {
            case ActivationResultType.AuthRequired:
                break;
            case ActivationResultType.Blocked:
            case ActivationResultType.Failed:
                SetActivationStatus(result.Message ?? "We couldn't finish that. Try again.", isError: true);
                break;
            case ActivationResultType.NoSubscription:
                SetActivationStatus(result.Message ?? "No active subscription or trial found on this account.");
                RefreshAccountUi();
                break;
            default:
                RefreshAccountUi();
                break;
        }
    }

    private ActivationOverlayHost? _overlayHost;

    private ModalOverlayHost? _modalHost;

    /// <summary>
    /// Re-posts itself to the UI thread when raised elsewhere. While an activation lane is pending,
    /// changes that are not fresh grants are ignored, and a pro state resolves the lane before the
    /// refresh.
    /// </summary>
    private void OnEntitlementChanged()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OnEntitlementChanged));
            return;
        }

        if (_overlayHost is { LanePending: true })
        {
            if (!_overlayHost.IsFreshGrant())
                return;

            if (_activation.IsPro)
                _overlayHost.ResolveLane();
        }
        RefreshAccountUi();
    }

    private void OnActivationContinuedInBackground()
    {
        SetActivationStatus("No problem, finish in your browser anytime, then tap Sync purchases.");
        RefreshAccountUi();
    }

    private void SetActivationStatus(string message, bool isError = false)
    {
        SetMoneyStatus(message, isError);
    }

    private SessionView? _sessionView;

    private EmptyCanvasView? _emptyCanvasView;

    private ReadyCanvasView? _readyCanvasView;

    private DeviceListView? _deviceListView;

    private ScryDevice? _selectedDevice;

    /// <summary>
    /// Width restored when the sidebar reopens. Absolute values under 260, and non-absolute values,
    /// fall back to 260.
    /// </summary>
    private GridLength _savedSidebarWidth = new(260);

    private bool _sidebarCollapsed;

    private bool _sidebarHiddenForFullscreen;

    /// <summary>
    /// Remembers whether the user had collapsed the sidebar before fullscreen, so leaving
    /// fullscreen reopens it only if it was open.
    /// </summary>
    private bool _sidebarWasCollapsedBeforeFullscreen;

    public void SetChromeBandVisible(bool visible)
    {
        // When hidden, the root margin is zero. When shown, it is recomputed for the window state.
        ChromeBandBorder.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible)
        {
            RootGrid.Margin = new Thickness(0);
        }
        else
        {
            ApplyMaximizedChromeMargin();
        }
    }

    public void SetSessionFullscreen(bool on)
    {
        SetChromeBandVisible(!on);

        var chrome = WindowChrome.GetWindowChrome(this);
        // Fullscreen removes the caption area; otherwise the caption is 48 units tall.
        if (chrome is not null)
            chrome.CaptionHeight = on ? 0d : 48d;

        // Repeating the current mode returns here after the chrome updates, so the saved sidebar
        // state is not overwritten.
        if (on == _sidebarHiddenForFullscreen) return;

        if (on)
        {
            _sidebarWasCollapsedBeforeFullscreen = _sidebarCollapsed;
            if (!_sidebarCollapsed)
            {
                _savedSidebarWidth = SidebarColumn.Width;
                SidebarColumn.MinWidth = 0;
                SidebarColumn.Width = new GridLength(0);
                SidebarSplitter.Visibility = Visibility.Collapsed;
                _sidebarCollapsed = true;
                SidebarToggleButton.ToolTip = "Show sidebar";
            }
            _sidebarHiddenForFullscreen = true;
        }
        else
        {
            if (!_sidebarWasCollapsedBeforeFullscreen && _sidebarCollapsed)
            {
                
                SidebarColumn.MinWidth = 260;
                // Example: a saved width of 320 comes back as 320, while 200 or a star width comes
                // back as 260.
                SidebarColumn.Width = _savedSidebarWidth.IsAbsolute && _savedSidebarWidth.Value >= 260
                    ? _savedSidebarWidth
                    : new GridLength(260);
                SidebarSplitter.Visibility = Visibility.Visible;
                _sidebarCollapsed = false;
                SidebarToggleButton.ToolTip = "Hide sidebar";
            }
            _sidebarHiddenForFullscreen = false;
        }

        ApplySessionBandVisibility();
    }

    private void HeaderRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        _deviceListView?.RefreshFromButtonAsync();
    }

    /// <summary>
    /// Bounds saved before an offer-sized layout. Shared by the three fit methods, and whichever
    /// clears it restores the window.
    /// </summary>
    private (double Width, double Height, double Left, double Top)? _boundsBeforeOffer;

    /// <summary>
    /// Fits the window to at most 1308×1008, centred in the work area, saving the bounds only if
    /// none are saved and the window is Normal. Turning it off restores the saved bounds.
    /// </summary>
    private void ApplyOfferWindowFit(bool on)
    {
        if (on)
        {
            if (_boundsBeforeOffer.HasValue) return;
            if (WindowState != WindowState.Normal) return;

            _boundsBeforeOffer = (Width, Height, Left, Top);

            var wa = SystemParameters.WorkArea;
            double fitW = Math.Min(wa.Width, 1308);
            double fitH = Math.Min(wa.Height, 1008);
            Left = wa.Left + (wa.Width - fitW) / 2;
            Top = wa.Top + (wa.Height - fitH) / 2;
            Width = fitW;
            Height = fitH;
        }
        else
        {
            if (_boundsBeforeOffer is { } b)
            {
                Width = b.Width;
                Height = b.Height;
                Left = b.Left;
                Top = b.Top;
                _boundsBeforeOffer = null;
            }
        }
    }

    private void SidebarToggleButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_sidebarCollapsed)
        {
            _savedSidebarWidth = SidebarColumn.Width;
            SidebarColumn.MinWidth = 0;
            SidebarColumn.Width = new GridLength(0);
            SidebarSplitter.Visibility = Visibility.Collapsed;
            _sidebarCollapsed = true;
            SidebarToggleButton.ToolTip = "Show sidebar";
        }
        else
        {
            SidebarColumn.MinWidth = 260;
            SidebarColumn.Width = _savedSidebarWidth.IsAbsolute && _savedSidebarWidth.Value >= 260
                ? _savedSidebarWidth
                : new GridLength(260);
            SidebarSplitter.Visibility = Visibility.Visible;
            _sidebarCollapsed = false;
            SidebarToggleButton.ToolTip = "Hide sidebar";
        }

        ApplySessionBandVisibility();
    }

    /// <summary>
    /// The session band shows while the sidebar is open, or while it is hidden only because of
    /// fullscreen.
    /// </summary>
    private void ApplySessionBandVisibility()
    {
        _sessionView?.SetSessionBandVisible(!_sidebarCollapsed || _sidebarHiddenForFullscreen);
    }

    private void AttachFileTransferToSidebar()
    {
        var controller = _sessionView?.GetActiveController();
        if (controller is not null)
        {
            _deviceListView?.AttachFileTransfer(controller.FileTransfer);
        }
    }

    /// <summary>
    /// The remote side keeps the shortcut whenever it has keyboard focus.
    /// </summary>
    internal static bool ShouldOpenSettingsFromKey(Key key, ModifierKeys modifiers, bool remoteHasKeyboard)
    {
        return !remoteHasKeyboard && IsSettingsShortcut(key, modifiers);
    }

    private void OnPreviewKeyDownForSettingsShortcut(object sender, KeyEventArgs e)
    {
        // The remote counts as holding the keyboard only when the session view is the canvas
        // content and reports focus.
        bool remoteHasKeyboard = _sessionView is not null
            && ReferenceEquals(CanvasHost.Content, _sessionView)
            && _sessionView.RemoteHasKeyboardFocus;

        if (!ShouldOpenSettingsFromKey(e.Key, Keyboard.Modifiers, remoteHasKeyboard))
            return;

        if (!SettingsButton.IsVisible || !SettingsButton.IsEnabled)
            return;

        e.Handled = true;
        SettingsButton_Click(this, new RoutedEventArgs());
    }
    internal static bool IsSettingsShortcut(Key key, ModifierKeys modifiers)
    {
        // Needs exactly Ctrl; adding Shift or Alt does not match.
        return key == Key.OemComma && modifiers == ModifierKeys.Control;
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Uses the live session's controller when there is one, otherwise a new controller that
        // fetches id tokens from auth.
        SessionController ctrl;
        if (_sessionView is not null)
        {
            ctrl = _sessionView.GetActiveController()
                ?? new SessionController(
                    () => _auth.GetIdTokenAsync(),
                    _analytics);
        }
        else
        {
            ctrl = new SessionController(
                () => _auth.GetIdTokenAsync(),
                _analytics);
        }
        (MSApp.Current as App)?.ShowSettings(ctrl);
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnWindowStateChangedSyncChrome(object? sender, EventArgs e)
    {
        var isMaximized = WindowState == WindowState.Maximized;
        MaximizeRestoreButton.Content = isMaximized ? "\uE923" : "\uE922";
        MaximizeRestoreButton.ToolTip = isMaximized ? "Restore" : "Maximize";
        ApplyMaximizedChromeMargin();
    }

    /// <summary>
    /// While maximised, the root grid is padded by the system resize-border thickness; in every
    /// other state the padding is zero. A DPI change recomputes it.
    /// </summary>
    private void ApplyMaximizedChromeMargin()
    {
        if (WindowState == WindowState.Maximized)
        {
            var visibleFrame = SystemParameters.WindowResizeBorderThickness;
            RootGrid.Margin = new Thickness(
                visibleFrame.Left,
                visibleFrame.Top,
                visibleFrame.Right,
                visibleFrame.Bottom);
        }
        else
        {
            RootGrid.Margin = new Thickness(0);
        }
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        ApplyMaximizedChromeMargin();
    }
}
