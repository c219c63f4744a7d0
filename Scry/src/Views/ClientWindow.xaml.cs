/*
 * Builds the window and connects it to services taken from `App`, or to fresh fallbacks when none
 * exist. Most subscriptions are paired with an unsubscribe on `Closed`. The constructor starts
 * onboarding initialisation without awaiting it and refreshes once right away; until
 * initialisation ends, `_onboardingReady` keeps the UI in the paywall hold. Money surfaces are
 * built lazily and refilled with the current offer screens and the shared busy flag on each mount.
 * Purchase, restore and trial actions update them through `SetMoneyBusy` and `SetMoneyStatus`. The
 * file also keeps the window inside the work area of its monitor.
 */
using BravelyAccount.Onboarding;
using GalviRex;
using Scry.Onboarding;
using Scry.PayFirst;
using Scry.Services;
using Scry.Shared.Logging;
using Scry.Shell;
using Scry.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using WinForms = System.Windows.Forms;
using MSApp = System.Windows.Application;

namespace Scry.Views;

public partial class ClientWindow : Window
{
    private BravelyAccount.Onboarding.OnboardingFlow? _flow;

    private ScryOnboardingHost? _onboardingHost;

    /// <summary>
    /// Onboarding progress. Its `IsCurrent` and `State` drive the welcome, experience and
    /// paywall-hold decisions.
    /// </summary>
    private ScryOnboardingProgress? _progress;

    private BravelyAccount.BravelyAccountManager? _accountManager;

    /// <summary>
    /// The in-flight progress re-read, kept so `EnsureOnboardingCurrent` starts at most one at a
    /// time.
    /// </summary>
    private Task? _progressRefresh;

    /// <summary>
    /// In-memory override that makes `FirstRunDone` true before, or even without, the persisted
    /// flag.
    /// </summary>
    private bool _welcomeAcknowledged;

    /// <summary>
    /// Set on `Closed`. It stops the account wait loop and keeps late async work from refreshing a
    /// closed window.
    /// </summary>
    private bool _windowClosed;

    /// <summary>
    /// Becomes true once initialisation ends, whether it succeeded or not, unless the window has
    /// closed.
    /// </summary>
    private bool _onboardingReady;

    internal BravelyAccount.Onboarding.OnboardingSignals? OnboardingSignals => _signals;

    /// <summary>
    /// Returns a new cursor on each read. It is null unless an experience is running and both the
    /// flow and the host exist.
    /// </summary>
    internal IScryExperienceCursor? ExperienceCursor =>
        _experienceRunning && _flow is not null && _onboardingHost is not null
            ? new HostExperienceCursor(_onboardingHost, _flow)
            : null;

    private readonly BravelyAccount.Onboarding.OnboardingSignals _signals = new();

    private async Task InitializeOnboardingAsync()
    {
        // Subscribed first, so the account wait loop and the `finally` below see a close that
        // happens during initialisation.
        Closed += (_, _) => _windowClosed = true;

        try
        {
            var app = MSApp.Current as App;
            _onboardingHost = new ScryOnboardingHost(
                ExperienceOverlayLayer,
                BravelyAccount.Offer.OfferTheme.For(AppSlug),
                ScryWpfTheme.Coal,
                SendCorridorDownloadEmailAsync,
                platform => _flow?.EmitDownloadEmailRequested(
                    CrossDeviceTarget.Windows, "corridor", platform));

            var config = ScryOnboarding.BuildConfig(LoadAppIcon());

            // Without an `App`, the flow runs on an in-memory state store, and its progress reads
            // state straight from the flow.
            if (app is null)
            {
                var store = new BravelyAccount.Onboarding.InMemoryOnboardingStateStore();
                var flow = new BravelyAccount.Onboarding.OnboardingFlow(
                    config,
                    _onboardingHost,
                    _signals,
                    new BravelyAccount.Onboarding.BravelyJourney(
                        null, AppSlug, "windows", Scry.Utilities.AppVersion.Current, "0.11.0"),
                    store);
                _flow = flow;
                _progress = new ScryOnboardingProgress(
                    ct => flow.LoadStateAsync(ct),
                    () => null);
            }
            else
            {
                // Null comes back only once the window has closed. The `finally` then skips the
                // ready flag and the refresh.
                var observer = await WaitForAccountAsync(app).ConfigureAwait(true);
                if (observer is null) return;

                // A missing store throws. The catch below logs it and onboarding continues without
                // a flow.
                var storage = observer.Storage
                    ?? throw new InvalidOperationException(
                        "The account facade was built without its store.");
                _flow = await BravelyAccount.Onboarding.OnboardingFlow
                    .CreateAsync(config, _onboardingHost, _signals, observer.Manager, storage)
                    .ConfigureAwait(true);
                _progress = ScryOnboardingProgress.For(_flow, observer.Manager);
                _accountManager = observer.Manager;
                observer.Manager.PropertyChanged += OnAccountManagerChanged;
                Closed += (_, _) => observer.Manager.PropertyChanged -= OnAccountManagerChanged;
            }

            // A seeded first run means the cached state is outdated, so progress is read a second
            // time.
            _flow!.StepsOptionalWhen(ScryOnboarding.StepIsOptional);
            var state = await _progress!.RefreshAsync().ConfigureAwait(true);
            if (await SeedFirstRunForExistingInstallAsync(state).ConfigureAwait(true))
                await _progress.RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Scry.Shared.Logging.DiagnosticLogBuffer.Shared.Error(
                "ClientWindow", "Onboarding v2 init failed; continuing without the flow", ex);
        }
        finally
        {
            // Runs even after a failure, so the window leaves the paywall hold with whatever
            // onboarding state exists.
            if (!_windowClosed)
            {
                _onboardingReady = true;
                RefreshAccountUi();
            }
        }
    }

    private async Task<Scry.Services.BravelyAccountObserver?> WaitForAccountAsync(App app)
    {
        // Waits 2, 5, 10 and then 30 seconds between asks, staying at 30. Only closing the window
        // ends the loop.
        int[] backoffSeconds = { 2, 5, 10, 30 };
        int attempt = 0;
        while (!_windowClosed)
        {
            var observer = await app.EnsureAccountAsync(); 
            if (observer is not null) return observer;

            DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                "The account facade is not available yet; holding and asking again");
            await Task.Delay(
                TimeSpan.FromSeconds(backoffSeconds[Math.Min(attempt, backoffSeconds.Length - 1)]));
            attempt++;
        }

        return null;
    }

    /// <summary>
    /// Only account, state and storage-status changes matter. The refresh is queued on the UI
    /// thread and skipped after close.
    /// </summary>
    private void OnAccountManagerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not ("Account" or "CurrentState" or "SessionStorageStatus"))
            return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_windowClosed) RefreshAccountUi();
        }));
    }

    /// <summary>
    /// Returns true when there is no progress or it is current. Otherwise it starts a re-read
    /// unless one is running, and returns false, which `RefreshAccountUi` treats as a hold.
    /// </summary>
    private bool EnsureOnboardingCurrent()
    {
        if (_progress is null || _progress.IsCurrent) return true;

        var inflight = _progressRefresh;
        if (inflight is not null && !inflight.IsCompleted) return false;

        _progressRefresh = RefreshOnboardingForAccountAsync();
        return false;
    }

    private async Task RefreshOnboardingForAccountAsync()
    {
        // Yields first, so this method returns to `EnsureOnboardingCurrent` before refreshing.
        // `_progressRefresh` is therefore assigned before the refresh below can call back into it.
        await Task.Yield();

        try
        {
            if (_progress is not null) await _progress.RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                "Re-reading onboarding progress for the signed-in account threw; holding and asking again", ex);
            // The one-second pause spaces out retries. The refresh that follows calls
            // `EnsureOnboardingCurrent` again, and that starts the next attempt.
            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(true);
        }

        if (!_windowClosed) RefreshAccountUi();
    }

    private bool FirstRunDone()
    {
        if (_welcomeAcknowledged) return true;
        return _progress?.State.FirstRunCompleted ?? false;
    }

    /// <summary>
    /// An existing install counts as a veteran when it has a stored email or account id, a
    /// registered device, or any first-connection record. A veteran gets first run marked complete,
    /// so the welcome is skipped. A probe failure is treated as a new install.
    /// </summary>
    private async Task<bool> SeedFirstRunForExistingInstallAsync(
        BravelyAccount.Onboarding.OnboardingState state)
    {
        if (state.FirstRunCompleted || _flow is null) return false;

        bool veteran = false;
        try
        {
            bool signedInBefore = !string.IsNullOrWhiteSpace(_device.SignedInEmail)
                || !string.IsNullOrWhiteSpace(_auth.BravelyAccountId);
            bool registeredBefore = false;
            if (!signedInBefore)
            {
                var deviceBefore = (MSApp.Current as App)?.TryGetDevice();
                registeredBefore = deviceBefore?.IsRegistered == true;
            }

            bool paidBefore = signedInBefore || registeredBefore;

            veteran = paidBefore
                || PayFirstOnboardingState.Load().FirstConnectionAt.Count > 0;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                "First-run seeding probe threw; treating this as a new install", ex);
        }

        if (!veteran) return false;
        await _flow.MarkFirstRunCompletedAsync().ConfigureAwait(true);
        return true;
    }

    private GalviRex.BravelyWelcomeScreen? _welcomeScreen;

    /// <summary>
    /// Built and hosted once. Later calls leave the existing screen as it is.
    /// </summary>
    private void MountWelcome()
    {
        if (_welcomeScreen is null)
        {
            _welcomeScreen = new GalviRex.BravelyWelcomeScreen
            {
                AppName = "Scry",
                Promise = "Your computers, from anywhere.",
                AppIcon = LoadAppIcon(),
                AppTheme = BravelyAccount.Offer.OfferTheme.For(AppSlug),
                SurfaceTheme = ScryWpfTheme.Coal,
                PrivacyUri = new Uri("https://vendor.example/privacy/scry"),
                TermsUri = new Uri("https://vendor.example/terms/scry"),
                Journey = _activation.Journey
            };
            _welcomeScreen.GetStartedRequested += OnWelcomeGetStarted;
            WelcomeHost.Content = _welcomeScreen;
        }
    }

    private async void OnWelcomeGetStarted(object? sender, EventArgs e)
    {
        // Set before persisting, so a failure to save still moves the UI on to sign-in.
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
                "Marking first run complete failed; continuing to sign-in", ex);
        }
        RefreshAccountUi();
    }

    private CancellationTokenSource? _experienceCts;

    private bool _experienceRunning;

    /// <summary>
    /// False without a flow or with stale progress, so a stale read never starts the experience.
    /// </summary>
    private bool ExperiencePending()
    {
        if (_flow is null || _progress is not { IsCurrent: true } progress) return false;

        return ScryOnboardingProgress.ExperienceOwed(
            progress.State, FirstConnection.HasCompleted(_auth.BravelyAccountId));
    }

    /// <summary>
    /// The running flag and the token source are set before the run starts, so a refresh during the
    /// run cannot start a second one.
    /// </summary>
    private void StartExperienceIfNeeded()
    {
        if (_experienceRunning || _flow is null || !ExperiencePending()) return;

        _experienceRunning = true;
        _experienceCts = new CancellationTokenSource();
        _progress?.RunStarted();
        _ = RunExperienceAsync(_experienceCts.Token);
    }

    /// <summary>
    /// After the run, progress is re-read. The outcome, access state and first connection decide
    /// whether the money question is raised. Cancellation is silent, and the `finally` always ends
    /// the run and refreshes unless a session is live.
    /// </summary>
    private async Task RunExperienceAsync(CancellationToken ct)
    {
        try
        {
            var result = await _flow!.RunAsync(ct).ConfigureAwait(true);
            if (_progress is not null)
                await _progress.RefreshAsync().ConfigureAwait(true);

            if (ScryExperienceEnding.OwesMoneyQuestion(
                    result.Outcome,
                    _activation.AccessState,
                    FirstConnection.HasCompleted(_auth.BravelyAccountId)))
            {
                RaiseMoneyFor(MoneyTrigger.ExperienceEnded);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Error("ClientWindow",
                "Onboarding experience run failed", ex);
        }
        finally
        {
            _progress?.RunEnded();
            _experienceRunning = false;
            if (_sessionView is not { IsBusy: true })
                RefreshAccountUi();
        }
    }

    /// <summary>
    /// Takes and nulls the source first, so repeated calls do nothing. `_experienceRunning` is
    /// reset by the `finally` in `RunExperienceAsync`, not here.
    /// </summary>
    private void StopExperience()
    {
        var cts = _experienceCts;
        _experienceCts = null;
        if (cts is null) return;
        try { cts.Cancel(); } catch { }
        cts.Dispose();
    }

    private async Task<bool> SendCorridorDownloadEmailAsync(
        BravelyAccount.Onboarding.DesktopPlatform platform, CancellationToken ct)
    {
        // Unknown platforms return false without sending a request. The analytics event is
        // captured only when the result is Requested.
        var wire = platform switch
        {
            BravelyAccount.Onboarding.DesktopPlatform.Mac => "mac",
            BravelyAccount.Onboarding.DesktopPlatform.Windows => "windows",
            BravelyAccount.Onboarding.DesktopPlatform.Linux => "linux",
            _ => null
        };
        if (wire is null) return false;

        var result = await _activation
            .RequestDownloadEmailAsync(wire, "corridor", ct).ConfigureAwait(true);
        bool requested = result == BravelyAccount.DownloadEmailResult.Requested;
        if (requested)
        {
            _analytics?.Capture("download_link_email_sent", new Dictionary<string, object>
            {
                ["platform"] = wire,
                ["surface"] = "windows_corridor"
            });
        }
        return requested;
    }

    private BravelyAccount.Onboarding.MoneySurface WantedMoneySurface() =>
        BravelyAccount.Onboarding.MoneySurfaceRouter.For(_activation.AccessState);

    /// <summary>
    /// None clears the host and both offers flags. Offers show when the user opened them, or when
    /// the trial-options screens say to go straight to offers. An entitlement check starts only
    /// when the surface, the offers mount or the direct flag changes, not on every refresh.
    /// </summary>
    private void MountMoneySurface(BravelyAccount.Onboarding.MoneySurface surface)
    {
        if (surface == BravelyAccount.Onboarding.MoneySurface.None)
        {
            MoneySurfaceHost.Content = null;
            MoneySurfaceHost.Visibility = Visibility.Collapsed;
            _moneySurface = BravelyAccount.Onboarding.MoneySurface.None;
            _offersOpen = false;
            _offersDirect = false;
            return;
        }

        MoneySurfaceHost.Visibility = Visibility.Visible;

        bool goesToOffersPage = !_offersOpen
            && TrialOptionsOpensOffersDirectly(surface);
        bool showOffers = _offersOpen || goesToOffersPage;

        if (_moneySurface != surface
            || showOffers != _offersMounted
            || goesToOffersPage != _offersDirect)
        {
            ConfirmEntitlementBehindMoneySurface(OpenMoneySurfaceKind.Wall);
        }

        UIElement? replacement = showOffers
            ? EnsureOffersPage(goesToOffersPage
                ? BravelyAccount.Onboarding.OffersOrigin.DirectFromTrialOptions
                : _offersOrigin)
            : surface switch
            {
                BravelyAccount.Onboarding.MoneySurface.TrialOptions => EnsureTrialChooser(),
                BravelyAccount.Onboarding.MoneySurface.ExpiryChoice => EnsureExpiryChooser(),
                BravelyAccount.Onboarding.MoneySurface.FinalPaywall => EnsureFinalPaywall(),
                _ => null
            };
        // Assigned only when the element differs, so an already-hosted control is not re-set on
        // each refresh.
        if (!ReferenceEquals(MoneySurfaceHost.Content, replacement))
            MoneySurfaceHost.Content = replacement;
        _moneySurface = surface;
        _offersMounted = showOffers;
        _offersDirect = goesToOffersPage;
    }

    /// <summary>
    /// On window activation this replaces the focus refresh whenever a money surface is open.
    /// </summary>
    private bool ResumeMoneySurfaceRead()
    {
        if (StandingMoneySurfaceKind() is not { } kind) return false;
        ConfirmEntitlementBehindMoneySurface(kind);
        return true;
    }

    /// <summary>
    /// Priority: an open nudge, then the offers sheet, then a wall surface in the main area.
    /// </summary>
    private OpenMoneySurfaceKind? StandingMoneySurfaceKind()
    {
        if (_nudgeOpen) return OpenMoneySurfaceKind.SheetOverTheApp;
        if (_offersMountedAsSheet) return ConfirmOnOpenRule.KindFor(BravelyAccount.Onboarding.OffersOrigin.ChipSheet);
        if (_moneySurface != BravelyAccount.Onboarding.MoneySurface.None)
            return OpenMoneySurfaceKind.Wall;
        return null;
    }

    /// <summary>
    /// Runs off the UI thread with a captured `_activation`. When the rule says to dismiss, it
    /// returns to the UI thread, completes any showing sheet with true and refreshes. Failures are
    /// only logged.
    /// </summary>
    private void ConfirmEntitlementBehindMoneySurface(OpenMoneySurfaceKind open)
    {
        var activation = _activation;
        _ = Task.Run(async () =>
        {
            try
            {
                var state = await activation
                    .ConfirmAccessStateAsync(CancellationToken.None)
                    .ConfigureAwait(false);

                if (!ConfirmOnOpenRule.ShouldDismiss(state, open)) return;

                await Dispatcher.InvokeAsync(() =>
                {
                    if (ModalHost.IsShowing)
                    {
                        _offersMountedAsSheet = false;
                        ModalHost.Complete(true);
                    }
                    RefreshAccountUi();
                });
            }
            catch (Exception ex)
            {
                Scry.Shared.Logging.DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                    "Entitlement confirmation on money-surface open failed", ex);
            }
        });
    }

    /// <summary>
    /// Rebuilds `_cards` on every call. The `Ensure` methods rely on this side effect when they
    /// read `_cards` right after.
    /// </summary>
    private BravelyAccount.Offer.ResolvedOfferScreens OfferScreensNow()
    {
        var screens = ScryPlanScreens.Current(_accountManager);
        _cards = BravelyAccount.Offer.OfferCards.Build(screens);
        return screens;
    }

    private Task PrepareOfferScreensAsync() => ScryPlanScreens.PrepareAsync(_accountManager);

    private bool TrialOptionsOpensOffersDirectly(BravelyAccount.Onboarding.MoneySurface surface)
    {
        return ScryPlanScreens.OpensOffersDirectly(
            surface, ScryPlanScreens.Current(_accountManager));
    }

    /// <summary>
    /// Built and wired once. Every call refills its screens, email, try-now availability and busy
    /// state, and fills in the journey if it was missing at creation.
    /// </summary>
    private BravelyTrialChooser EnsureTrialChooser()
    {
        if (_trialChooser is null)
        {
            _trialChooser = new BravelyTrialChooser
            {
                AppName = "Scry",
                AppIcon = LoadAppIcon(),
                AppTheme = BravelyAccount.Offer.OfferTheme.For(AppSlug),
                SurfaceTheme = ScryWpfTheme.Coal,
                ShowQuit = true,
                Journey = _activation.Journey,
            };
            _trialChooser.SeeOffersRequested += (_, _) => OpenOffers(BravelyAccount.Onboarding.OffersOrigin.TrialOptions);
            _trialChooser.TryNowRequested += (_, _) => StartNoCardTrialAsync();
            _trialChooser.RestorePurchasesRequested += (_, _) => SyncPurchasesFromMoneySurfaceAsync();
            _trialChooser.UseDifferentAccountRequested += (_, _) => SignOutAndReturnToSignInAsync();
            _trialChooser.SignOutRequested += (_, _) => SignOutAndReturnToSignInAsync();
            _trialChooser.QuitRequested += (_, _) => Application.Current.Shutdown();
            _trialChooser.TermsRequested += (_, _) => OpenExternal("https://vendor.example/terms/scry");
            _trialChooser.PrivacyRequested += (_, _) => OpenExternal("https://vendor.example/privacy/scry");
        }

        _trialChooser.Screens = OfferScreensNow();
        _trialChooser.SignedInEmail = _auth.SignedInEmail ?? _device.SignedInEmail;
        _trialChooser.TryNowAvailable =
            BravelyAccount.Onboarding.TrialChooserPolicy.TryNowAvailable(_activation.AccessState);
        _trialChooser.IsBusy = _moneyBusy;
        _trialChooser.Journey ??= _activation.Journey;
        return _trialChooser;
    }

    /// <summary>
    /// Same pattern as the chooser. The origin is set on every call, because one page serves the
    /// wall, the chip sheet and the in-app sheet.
    /// </summary>
    private BravelyOffersPage EnsureOffersPage(BravelyAccount.Onboarding.OffersOrigin origin)
    {
        if (_offersPage is null)
        {
            _offersPage = new BravelyOffersPage
            {
                AppName = "Scry",
                AppTheme = BravelyAccount.Offer.OfferTheme.For(AppSlug),
                SurfaceTheme = ScryWpfTheme.Coal,
                ShowQuit = true,
                Journey = _activation.Journey,
            };
            _offersPage.SlotPurchaseRequested += OnMoneySlotPurchaseRequested;
            _offersPage.BackRequested += (_, _) => CloseOffers();
            _offersPage.SyncPurchasesRequested += (_, _) => SyncPurchasesFromMoneySurfaceAsync();
            _offersPage.SignOutRequested += (_, _) => SignOutAndReturnToSignInAsync();
            _offersPage.QuitRequested += (_, _) => Application.Current.Shutdown();
            _offersPage.ContinueInBackgroundRequested += (_, _) => OnActivationContinuedInBackground();
        }

        _offersPage.ApplyOfferScreens(OfferScreensNow(), _cards!.Offers);
        _offersPage.Origin = origin;
        _offersPage.IsBusy = _moneyBusy;
        _offersPage.Journey ??= _activation.Journey;
        return _offersPage;
    }

    private BravelyTrialExpiryChooser EnsureExpiryChooser()
    {
        if (_expiryChooser is null)
        {
            _expiryChooser = new BravelyTrialExpiryChooser
            {
                AppName = "Scry",
                AppTheme = BravelyAccount.Offer.OfferTheme.For(AppSlug),
                SurfaceTheme = ScryWpfTheme.Coal,
                ShowQuit = true,
                Journey = _activation.Journey,
            };
            _expiryChooser.SeeOffersRequested += (_, _) => OpenOffers(BravelyAccount.Onboarding.OffersOrigin.TrialExpiry);
            _expiryChooser.ExtendRequested += (_, _) => ExtendTrialAsync();
            _expiryChooser.QuitRequested += (_, _) => Application.Current.Shutdown();
        }

        _expiryChooser.Screens = OfferScreensNow();
        _expiryChooser.ExtensionAvailable = _activation.AccessState.ExtensionAvailable;
        _expiryChooser.IsBusy = _moneyBusy;
        _expiryChooser.Journey ??= _activation.Journey;
        return _expiryChooser;
    }

    private BravelyFinalPaywall EnsureFinalPaywall()
    {
        if (_finalPaywall is null)
        {
            _finalPaywall = new BravelyFinalPaywall
            {
                AppName = "Scry",
                AppTheme = BravelyAccount.Offer.OfferTheme.For(AppSlug),
                SurfaceTheme = ScryWpfTheme.Coal,
                Journey = _activation.Journey,
            };
            _finalPaywall.SlotPurchaseRequested += OnMoneySlotPurchaseRequested;
            _finalPaywall.SyncPurchasesRequested += (_, _) => SyncPurchasesFromMoneySurfaceAsync();
            _finalPaywall.SignOutRequested += (_, _) => SignOutAndReturnToSignInAsync();
            _finalPaywall.QuitRequested += (_, _) => Application.Current.Shutdown();
            _finalPaywall.ContinueInBackgroundRequested += (_, _) => OnActivationContinuedInBackground();
        }

        _finalPaywall.ApplyOfferScreens(OfferScreensNow(), _cards!.Final);
        _finalPaywall.IsBusy = _moneyBusy;
        _finalPaywall.Journey ??= _activation.Journey;
        return _finalPaywall;
    }

    /// <summary>
    /// Takes effect on refresh: `MountMoneySurface` swaps in the offers page and the fit picks the
    /// Offers size.
    /// </summary>
    private void OpenOffers(BravelyAccount.Onboarding.OffersOrigin origin)
    {
        _offersOpen = true;
        _offersOrigin = origin;
        RefreshAccountUi();
    }

    /// <summary>
    /// As a sheet, the page closes by completing the modal with false, and the wall flag is not
    /// touched.
    /// </summary>
    private void CloseOffers()
    {
        if (_offersMountedAsSheet)
        {
            _offersMountedAsSheet = false;
            ModalHost.Complete(false);
            return;
        }
        _offersOpen = false;
        RefreshAccountUi();
    }

    /// <summary>
    /// Offers and final paywall show any message. The choosers show only errors, and a non-error
    /// call clears them.
    /// </summary>
    private void SetMoneyStatus(string? message, bool isError = false)
    {
        if (_offersPage is not null) _offersPage.StatusMessage = message;
        if (_finalPaywall is not null) _finalPaywall.StatusMessage = message;
        if (_trialChooser is not null) _trialChooser.ErrorMessage = isError ? message : null;
        if (_expiryChooser is not null) _expiryChooser.ErrorMessage = isError ? message : null;
    }

    private void SetMoneyBusy(bool busy)
    {
        // Stored so surfaces built or refilled later start with the same busy state.
        _moneyBusy = busy;
        if (_trialChooser is not null) _trialChooser.IsBusy = busy;
        if (_offersPage is not null) _offersPage.IsBusy = busy;
        if (_expiryChooser is not null) _expiryChooser.IsBusy = busy;
        if (_finalPaywall is not null) _finalPaywall.IsBusy = busy;
        if (_trialNudge is not null) _trialNudge.IsBusy = busy;
    }

    /// <summary>
    /// Ignored while a money action runs. A fresh random identifier goes with each attempt. The
    /// result counts as a failure when it is null or has no grant, trial or existing entitlement.
    /// Only success falls through to close the offers and refresh, and busy is cleared in every
    /// case.
    /// </summary>
    private async Task StartNoCardTrialAsync()
    {
        if (_moneyBusy) return;
        SetMoneyBusy(true);
        SetMoneyStatus(null);
        try
        {
            var installId = (MSApp.Current as App)?.TryGetInstallId();
            var grant = await _activation.StartNoCardTrialAsync(
                Guid.NewGuid().ToString("N"), installId, CancellationToken.None);
            if (grant is null || (!grant.Granted && grant.Trial is null && !grant.AlreadyEntitled))
            {
                SetMoneyStatus("We couldn't start that just now. Please try again.", isError: true);
                return;
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Error("ClientWindow", "Starting the 24-hour trial failed", ex);
            SetMoneyStatus("We couldn't start that just now. Please try again.", isError: true);
            return;
        }
        finally
        {
            SetMoneyBusy(false);
        }

        _offersOpen = false;
        RefreshAccountUi();
    }

    /// <summary>
    /// Same shape as the trial start. A missing result or trial counts as a failure and leaves the
    /// surface open with an error.
    /// </summary>
    private async Task ExtendTrialAsync()
    {
        if (_moneyBusy) return;
        SetMoneyBusy(true);
        SetMoneyStatus(null);
        try
        {
            var result = await _activation.ExtendTrialAsync(null, CancellationToken.None);
            if (result is null || result.Trial is null)
            {
                SetMoneyStatus("We couldn't add those hours just now. Please try again.", isError: true);
                return;
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Error("ClientWindow", "Extending the 24-hour trial failed", ex);
            SetMoneyStatus("We couldn't add those hours just now. Please try again.", isError: true);
            return;
        }
        finally
        {
            SetMoneyBusy(false);
        }

        _offersOpen = false;
        RefreshAccountUi();
    }

    private async void OnMoneySlotPurchaseRequested(object? sender, OfferSlotEventArgs e)
    {
        if (_moneyBusy) return;

        // A copy with no matching card stops before any busy state or overlay.
        var card = _cards is null ? null : ScryPlanScreens.CardFor(_cards, e.Copy);
        if (card is null)
        {
            DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                "Offer purchase not started: no card for slot " + e.Slot.WireValue());
            SetMoneyStatus("Checkout failed. Try again.", isError: true);
            return;
        }

        SetMoneyBusy(true);
        _selectedOfferSlot = card.Slot;
        _selectedOfferCard = card;
        SetMoneyStatus(null);

        // Monthly uses the immediate lane and the other slots use polling.
        bool immediate = card.Slot == BravelyAccount.Offer.OfferSlot.Monthly;
        _overlayHost?.Show(immediate ? ActivationLaneMode.Immediate : ActivationLaneMode.Polling);
        try
        {
            var token = _overlayHost?.Token ?? CancellationToken.None;
            var result = await _activation.StartOfferPurchaseAsync("offer_page", card, token);
            _overlayHost?.Hide(); 
            SetMoneyStatus(result.Message ?? "Checkout opened in your browser.");
            if (result.Type == ActivationResultType.Active)
            {
                // Without an overlay, an Active result completes straight away. With one, only a
                // fresh grant completes, and anything else leaves a waiting message.
                if (_overlayHost is null || _overlayHost.IsFreshGrant())
                {
                    _overlayHost?.ResolveLane(); 
                    CompleteOfferActivation();
                }
                else
                {
                    SetMoneyStatus("Still finishing up. Scry unlocks automatically once your purchase lands, or tap Sync purchases.");
                }
            }
        }
        catch (OperationCanceledException)
        {

        }
        catch (Exception ex)
        {
            _overlayHost?.Hide();
            SetMoneyStatus("Checkout failed. Try again.", isError: true);
            DiagnosticLogBuffer.Shared.Error("ClientWindow", "Offer checkout failed", ex);
        }
        finally
        {
            SetMoneyBusy(false);
        }
    }

    /// <summary>
    /// Activation completes when either the restore result or the service reports pro. A cancel is
    /// silent, and other failures are logged and show the same not-found message.
    /// </summary>
    private async Task SyncPurchasesFromMoneySurfaceAsync()
    {
        if (_moneyBusy) return;
        SetMoneyBusy(true);
        _overlayHost?.Show(ActivationLaneMode.Restore);
        try
        {
            var token = _overlayHost?.Token ?? CancellationToken.None;
            var result = await _activation.RestoreAsync("offer_page", token);
            _overlayHost?.Hide();
            if (result.IsPro || _activation.IsPro)
            {
                CompleteOfferActivation();
            }
            else
            {
                SetMoneyStatus("No active purchase found on this account.");
            }
        }
        catch (OperationCanceledException)
        {

        }
        catch (Exception ex)
        {
            _overlayHost?.Hide();
            SetMoneyStatus("No active purchase found on this account.");
            DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                "Sync purchases from the money surface failed", ex);
        }
        finally
        {
            SetMoneyBusy(false);
        }
    }

    private static void OpenExternal(string url)
    {
        try
        {
            // Shell execute hands the URL to the system's default handler, and failures are only
            // logged.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("ClientWindow", "Opening " + url + " failed", ex);
        }
    }

    private TextBlock? _trialChipText;

    private System.Windows.Threading.DispatcherTimer? _chipTimer;

    /// <summary>
    /// Outside an active trial, the chip, the tray text and the timer are all cleared. Otherwise
    /// the chip UI is built once, its text comes from the remaining time, the tray mirrors it, and
    /// a one-minute timer keeps both current.
    /// </summary>
    private void RefreshTrialChip()
    {
        var access = _activation.AccessState;
        if (access.Kind != BravelyAccount.Onboarding.AccessStateKind.ActiveTrial)
        {
            TrialChipHost.Visibility = Visibility.Collapsed;
            StopChipTimer();
            (MSApp.Current as App)?.UpdateTrayTrialChip(null);
            return;
        }

        var remaining = access.Remaining(DateTimeOffset.UtcNow);
        if (_trialChipText is null)
        {
            _trialChipText = new TextBlock
            {
                Style = (Style)FindResource("ScryCaption"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            var see = new Button
            {
                Content = "See offers",
                Style = (Style)FindResource("ScryTextButton"),
                VerticalAlignment = VerticalAlignment.Center
            };
            see.Click += (_, _) => OpenOffersSheetFromChipAsync();
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(_trialChipText);
            panel.Children.Add(see);
            TrialChipHost.Content = panel;
        }
        string chip = BravelyAccount.Onboarding.OnboardingCopy.ChipText(remaining);
        _trialChipText.Text = chip;
        TrialChipHost.Visibility = Visibility.Visible;
        (MSApp.Current as App)?.UpdateTrayTrialChip(chip);
        StartChipTimer();
    }

    /// <summary>
    /// At most one timer exists. `StopChipTimer` nulls it, so a later start builds a new one.
    /// </summary>
    private void StartChipTimer()
    {
        if (_chipTimer is not null)
            return;
        _chipTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(1)
        };
        _chipTimer.Tick += (_, _) => RefreshTrialChip();
        _chipTimer.Start();
    }

    private void StopChipTimer()
    {
        _chipTimer?.Stop();
        _chipTimer = null;
    }

    /// <summary>
    /// The mounted check comes after the await. Whichever quick click resumes first sets the flag
    /// before yielding, so the second one returns.
    /// </summary>
    private async void OpenOffersSheetFromChipAsync()
    {
        await PrepareOfferScreensAsync();
        if (_offersMountedAsSheet) return;

        var page = EnsureOffersPage(BravelyAccount.Onboarding.OffersOrigin.ChipSheet);
        DetachFromParent(page);
        _offersMountedAsSheet = true;
        ConfirmEntitlementBehindMoneySurface(ConfirmOnOpenRule.KindFor(BravelyAccount.Onboarding.OffersOrigin.ChipSheet));
        _ = ShowOffersSheetAsync(page);
    }

    private void MarkOffersMountedAsSheet() => _offersMountedAsSheet = true;

    private async Task ShowOffersSheetAsync(BravelyOffersPage page)
    {
        try
        {
            await ModalHost.ShowSheetAsync(
                new OffersSheet(page),
                dismissOnScrim: true,
                maxWidth: 1268);
        }
        finally
        {
            // Cleared however the sheet closes, so the next chip click can open it again.
            _offersMountedAsSheet = false;
        }
    }

    /// <summary>
    /// The nudge requires a flow, an active trial with a start time, no live session and no showing
    /// modal. Those checks repeat after the awaits, because any of them may change meanwhile.
    /// `_nudgeOpen` covers the whole time the sheet is open.
    /// </summary>
    private async Task MaybeShowTrialNudgeAsync()
    {
        if (_flow is null || _nudgeOpen) return;

        var access = _activation.AccessState;
        if (access.Kind != BravelyAccount.Onboarding.AccessStateKind.ActiveTrial) return;
        if (_sessionView is { IsBusy: true }) return;
        if (ModalHost.IsShowing) return;

        var startedAt = _activation.Trial?.StartedAt;
        if (startedAt is null) return;

        await PrepareOfferScreensAsync();
        var cadence = ScryPlanScreens.NudgeCadence(
            ScryPlanScreens.Current(_accountManager));

        if (!await _flow.ShouldShowTrialNudgeAsync(startedAt, cadence)) return;

        if (_nudgeOpen || ModalHost.IsShowing || _sessionView is { IsBusy: true })
            return;

        _nudgeOpen = true;
        try
        {
            if (_trialNudge is null)
            {
                _trialNudge = new GalviRex.BravelyTrialNudge
                {
                    AppName = "Scry",
                    AppTheme = BravelyAccount.Offer.OfferTheme.For(AppSlug),
                    SurfaceTheme = ScryWpfTheme.Coal,
                    Journey = _activation.Journey,
                };
                _trialNudge.SlotPurchaseRequested += OnMoneySlotPurchaseRequested;
                _trialNudge.KeepTryingRequested += (_, _) => ModalHost.Complete(false);
            }
            _trialNudge.Journey ??= _activation.Journey;

            _trialNudge.ApplyOfferScreens(OfferScreensNow(), _cards!.Nudge);
            _trialNudge.TrialAge = DateTimeOffset.UtcNow - startedAt.Value;
            _trialNudge.Remaining = access.Remaining(DateTimeOffset.UtcNow);

            ConfirmEntitlementBehindMoneySurface(OpenMoneySurfaceKind.SheetOverTheApp);

            // Scrim clicks do not dismiss the nudge; only the keep-trying button or the sheet's
            // own cancel closes it.
            await ModalHost.ShowSheetAsync(
                new OffersSheet(_trialNudge),
                dismissOnScrim: false,
                maxWidth: 1268);
        }
        finally
        {
            _nudgeOpen = false;
        }
    }

    private void EmitAppLandedOnce()
    {
        if (_flow is null) return;
        // Fire and forget: the returned task is not awaited.
        _flow.TryEmitAppLandedAsync(_activation.AccessState);
    }

    /// <summary>
    /// Only while a session is live. The first device that matches it renames the target and the
    /// window title.
    /// </summary>
    private void OnDevicesUpdatedForSession(IReadOnlyList<ScryDevice> devices)
    {
        if (_sessionView is not { IsBusy: true }) return;

        foreach (var device in devices)
        {
            if (_sessionView.IsForDevice(device))
            {
                _sessionView.RefreshTargetName(device);
                _connectedTitle = device.DisplayName;
                SetWindowTitleForShell();
                break;
            }
        }
    }

    private void OpenPendingJoinLinkIfAny()
    {
        if (_deviceListView is null) return;
        // Skipped while a modal is showing, before the pending link is taken, so a later refresh
        // can still open it.
        if (ModalHost.IsShowing) return;

        var app = MSApp.Current as App;
        var pending = app?.PendingJoinLink.Take();
        if (pending is null) return;
        _deviceListView.OpenJoinLink(pending);
    }

    /// <summary>
    /// Set in the constructor and never cleared, so it is non-null after construction.
    /// </summary>
    internal ModalOverlayHost ModalHost => _modalHost!;

    internal ActivationOverlayHost? ActivationOverlay => _overlayHost;

    internal SessionController? GetActiveSessionController() => _sessionView?.GetActiveController();

    /// <summary>
    /// Can be called from any thread. The disconnect runs on the UI thread, the inner task is
    /// unwrapped and awaited, and errors are ignored.
    /// </summary>
    public async Task EndActiveSessionForUpdateAsync()
    {
        try
        {
            await Dispatcher.InvokeAsync(() =>
                _sessionView?.DisconnectAsync("update_pending") ?? Task.CompletedTask).Task.Unwrap()
                   .ConfigureAwait(false);
        }
        catch
        {

        }
    }

    private const string AppSlug = "scry";

    private readonly ClientDeviceService _device;

    private readonly ActivationService _activation;

    private readonly AnalyticsService _analytics;

    private readonly BravelyAuthService _auth;

    public ClientWindow()
    {
        InitializeComponent();
        // Checked twice, because the size is only final once content has rendered.
        SourceInitialized += (_, _) => EnsureOnScreen();
        ContentRendered += (_, _) => EnsureOnScreen();

        ContentRendered += (_, _) =>
            SecondDisplaySetupService.BringPromptForwardAtLaunch(base.Dispatcher);

        Closing += OnClosingHandleHostLifecycle;

        PreviewKeyDown += OnPreviewKeyDownForSettingsShortcut;

        SourceInitialized += (_, _) => ApplyMaximizedChromeMargin();
        StateChanged += OnWindowStateChangedSyncChrome;

        var app = MSApp.Current as App;
        // Each service falls back to a new instance when `App` has none, so the window also works
        // without `App`.
        _device = app?.TryGetClientDevice() ?? new ClientDeviceService();
        _activation = app?.TryGetActivation()
            ?? new ActivationService(_device);
        _analytics = app?.TryGetAnalytics() ?? new AnalyticsService(
            ConfigLoader.Load(), _activation, _device);
        _auth = app?.TryGetAuth()
            ?? new BravelyAuthService(ConfigLoader.Load());
        _auth.SignedOut += OnAuthSignedOut;
        Closed += (_, _) => _auth.SignedOut -= OnAuthSignedOut;

        _activation.EntitlementChanged += OnEntitlementChanged;
        Closed += (_, _) => _activation.EntitlementChanged -= OnEntitlementChanged;

        _overlayHost = new ActivationOverlayHost(this, _activation, AppSlug);
        _overlayHost.ContinueInBackgroundRequested += OnActivationContinuedInBackground;
        Closed += (_, _) =>
        {
            if (_overlayHost is not null)
                _overlayHost.ContinueInBackgroundRequested -= OnActivationContinuedInBackground;
        };

        _modalHost = new ModalOverlayHost(this);

        _signInScreen = new GalviRex.BravelySignInScreen
        {
            AppName = "Scry",
            ValueLine = "Your computers, from anywhere.",
            AppIcon = LoadAppIcon(),
            ProviderStyle = GalviRex.BravelyProviderButtonStyle.Dark(ScryBrandAccent()),
            SurfaceTheme = ScryWpfTheme.Coal,
            PrivacyUri = new Uri("https://vendor.example/privacy/scry"),
            TermsUri = new Uri("https://vendor.example/terms/scry"),
        };
        _signInScreen.ProviderTapped += OnSignInProviderTapped;
        _signInScreen.RetryRequested += OnSignInRetryRequested;
        _signInScreen.SignInCancelRequested += OnSignInCancelRequested;
        _signInScreen.ContinueToPlansRequested +=
            (_, _) => RaiseMoneyFor(MoneyTrigger.ContinueToPlans);
        _signInScreen.UseDifferentAccountRequested +=
            (_, _) => SignOutAndReturnToSignInAsync();
        SignInHost.Content = _signInScreen;

        _installTokenPanel = new InstallTokenSignInPanel(SubmitInstallTokenAsync);
        _installTokenScreen = new Scry.Services.InstallTokens.InstallTokenScreenState(
            new TokenSignInScreen(this), () => InstallTokenSignInRunning);
        // Falls back to inserting the panel, 340 wide, right after the sign-in host when it cannot
        // be attached below the provider buttons.
        if (!InstallTokenSignInPanel.AttachBelowProviderButtons(
                _signInScreen, _installTokenPanel))
        {
            _installTokenPanel.Width = 340;
            SignedOutColumn.Children.Insert(
                SignedOutColumn.Children.IndexOf(SignInHost) + 1, _installTokenPanel);
        }
        _auth.SignedOut += ResetInstallTokenPanelOnSignOut;
        Closed += (_, _) => _auth.SignedOut -= ResetInstallTokenPanelOnSignOut;

        var installTokens = app?.TryGetInstallTokens();
        if (installTokens is not null)
        {
            installTokens.AttemptStarted += OnInstallTokenAttemptStarted;
            installTokens.AttemptEnded += OnInstallTokenAttemptEnded;
            installTokens.GateReleased += OnInstallTokenGateReleased;
            Closed += (_, _) =>
            {
                installTokens.AttemptStarted -= OnInstallTokenAttemptStarted;
                installTokens.AttemptEnded -= OnInstallTokenAttemptEnded;
                installTokens.GateReleased -= OnInstallTokenGateReleased;
            };
        }

        SiwaConsentConfirm.ContinueRequested += OnConsentContinueRequested;
        Closed += (_, _) => SiwaConsentConfirm.ContinueRequested -= OnConsentContinueRequested;

        _hostControlClient = app?.TryGetHostControlClient();
        if (_hostControlClient is not null)
        {
            _hostControlClient.StatusChanged += OnPermissionsHostStatusChanged;
            Closed += (_, _) =>
                _hostControlClient.StatusChanged -= OnPermissionsHostStatusChanged;
        }

        AutomationProperties.SetAutomationId(this, "ClientWindow");

        // Not awaited. The refresh below runs first with `_onboardingReady` still false, so the
        // window opens in the paywall hold.
        _ = InitializeOnboardingAsync();

        RefreshAccountUi();

        // On activation an open money surface gets an entitlement confirmation; otherwise
        // entitlement is refreshed, and a failure is logged.
        Activated += async (_, _) =>
        {
            if (ResumeMoneySurfaceRead()) return;

            try
            {
                await _activation.RefreshOnFocusAsync();
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("ClientWindow",
                    "RefreshOnFocusAsync threw on window activation; entitlement state may be stale", ex);
            }
        };
    }

    /// <summary>
    /// Does nothing if an earlier handler cancelled the close. With advertising off, closing shuts
    /// the app down; otherwise the app stays in the tray, and a stored setting makes the balloon
    /// show only once.
    /// </summary>
    private void OnClosingHandleHostLifecycle(object? sender, CancelEventArgs e)
    {
        if (e.Cancel) return;
        _sessionView?.EndSessionForWindowClose();

        if (!HostSettingsStore.AdvertiseEnabled)
        {
            System.Windows.Application.Current.Shutdown();
            return;
        }

        if (!HostSettingsStore.SuppressClientCloseHostRunningPrompt)
        {
            HostSettingsStore.SuppressClientCloseHostRunningPrompt = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                (MSApp.Current as App)?.ShowTrayBalloon(
                    "Scry is still running",
                    "Scry is still in your system tray. Other devices can still connect to this PC. " +
                    "Right-click the tray icon to open Scry, change settings, or stop sharing. " +
                    "(This message only shows once.)");
            }));
        }
    }

    #region Window Orientation

    /// <summary>
    /// Only for Normal windows. The size falls back from actual to set size, then to the work area,
    /// and is capped to the work area. A position more than 4 units outside, or unset, recentres
    /// and clamps. Example: a 1200×800 window at Left 2500 on a 1920×1040 work area is moved to
    /// (360, 120).
    /// </summary>
    private void EnsureOnScreen()
    {
        try
        {
            if (WindowState != WindowState.Normal) return;

            Rect wa = WorkAreaForThisWindow();
            if (wa.Width <= 0 || wa.Height <= 0) return;

            double w = double.IsNaN(ActualWidth)  || ActualWidth  <= 0 ? Width  : ActualWidth;
            double h = double.IsNaN(ActualHeight) || ActualHeight <= 0 ? Height : ActualHeight;
            if (double.IsNaN(w) || w <= 0) w = wa.Width;
            if (double.IsNaN(h) || h <= 0) h = wa.Height;

            if (w > wa.Width)  { Width  = wa.Width;  w = wa.Width;  }
            if (h > wa.Height) { Height = wa.Height; h = wa.Height; }

            bool off = double.IsNaN(Left) || double.IsNaN(Top)
                    || Left < wa.Left - 4 || Top < wa.Top - 4
                    || Left + w > wa.Right + 4 || Top + h > wa.Bottom + 4;
            if (!off) return;

            (double cx, double cy) = WindowPlacement.ClampToWorkArea(
                wa.Left + Math.Max(0, (wa.Width  - w) / 2),
                wa.Top  + Math.Max(0, (wa.Height - h) / 2),
                w, h, wa);
            Left = cx;
            Top  = cy;
        }
        catch
        {

        }
    }

    /// <summary>
    /// Uses the working area of the screen holding the window, in physical pixels, converted to
    /// device-independent units. Without a handle yet, it uses the cursor's screen.
    /// </summary>
    private Rect WorkAreaForThisWindow()
    {
        try
        {
            var helper = new WindowInteropHelper(this);
            if (helper.Handle != IntPtr.Zero)
            {
                var screen = WinForms.Screen.FromHandle(helper.Handle);
                var wa = screen.WorkingArea; 
                return PhysicalRectToDip(new Rect(wa.X, wa.Y, wa.Width, wa.Height));
            }
        }
        catch
        {

        }

        return PhysicalRectToDip(WindowPlacement.CursorScreenWorkArea());
    }

    /// <summary>
    /// Divides by the DPI scale, treating zero as 1. Example: at 150%, 2880×1560 pixels become
    /// 1920×1040. If reading the DPI fails, the rectangle is returned unchanged.
    /// </summary>
    private Rect PhysicalRectToDip(Rect physical)
    {
        try
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            double sx = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1.0;
            double sy = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1.0;
            return new Rect(physical.X / sx, physical.Y / sy, physical.Width / sx, physical.Height / sy);
        }
        catch
        {
            return physical;
        }
    }

    #endregion
}
