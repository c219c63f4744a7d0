/*
 * Backs the settings window. The constructor takes shared services from the running App, or builds
 * fallbacks when the App is absent. It fills every card from persisted host settings. It then
 * subscribes to entitlement, host-status, session, quality-commit and plane-mode events, which
 * OnClosed and a Closed handler detach later. Account surfaces are repainted only by RefreshUi,
 * and every sign-in, purchase, checkout and focus path calls it last. Quality controls edit one
 * draft: _loadingClientForm silences change handlers while code sets selections, and
 * _committingQuality drops this window's own commit echo. Host-side toggles save locally first,
 * then push to the host service on a background task whose failure is only logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BravelyAccount;
using BravelyAccount.Offer;
using Microsoft.Extensions.Logging;
using Scry.Services;
using Scry.Services.InstallTokens;
using Scry.Services.Input;
using Scry.Shared.Logging;
using Scry.Shared.State;
using Scry.Utilities;

namespace Scry.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Identifier handed to the activation overlay host; no other member reads it.
    /// </summary>
    private const string AppSlug = "scry";

    /// <summary>
    /// Source of the device name and id, the fallback pairing code and the analytics opt-out flag.
    /// </summary>
    private readonly HostDeviceService _device;
    /// <summary>
    /// Entitlement source. Checkout, restore, the overlay and cross-app counts are reached only
    /// when this is an ActivationService; other providers get the simpler paths.
    /// </summary>
    private readonly IPaywallProvider _activation;
    private readonly BravelyAuthService _auth;
    /// <summary>
    /// Null unless _activation is an ActivationService. Its Token cancels restores and checkouts,
    /// and its LanePending state gates OnEntitlementChanged.
    /// </summary>
    private ActivationOverlayHost? _overlayHost;
    /// <summary>
    /// Not readonly because BetaUpdatesCheckbox_Click can swap in a rebuilt provider. Later update
    /// checks use whichever instance is current.
    /// </summary>
    private IUpdateProvider _updateService;
    /// <summary>
    /// May stay null, because the constructor gives it no fallback; every use is null-conditional
    /// or null-checked.
    /// </summary>
    private readonly AnalyticsService? _analytics;
    /// <summary>
    /// Null when the App supplies no host connection. Every host push then returns early, so only
    /// the local setting changes.
    /// </summary>
    private readonly HostControlClient? _hostControlClient;
    /// <summary>
    /// Null means no live session. Quality commits then become defaults for the next session, and
    /// Apply to Active Session only shows a hint.
    /// </summary>
    private readonly SessionController? _sessionController;
    /// <summary>
    /// Set while code fills or selects the quality combos and toggles, so their change handlers
    /// return early instead of committing a half-loaded form.
    /// </summary>
    private bool _loadingClientForm;
    /// <summary>
    /// True only while StreamQualityCommit.Apply runs. This lets OnStreamQualityCommitted ignore
    /// the Committed event raised by this window's own commit.
    /// </summary>
    private bool _committingQuality;
    // The one console-quality draft; LoadQualityForm reloads it from the live session when connected.
    private StreamQualitySettings _draftQuality = HostSettingsStore.DefaultStreamQuality;

    /// <summary>
    /// Opens with no live session and the cached or default pane.
    /// </summary>
    public SettingsWindow()
        : this(null, null)
    {
    }

    /// <summary>
    /// Opens bound to a live session, on the cached or default pane.
    /// </summary>
    public SettingsWindow(SessionController? sessionController)
        : this(sessionController, null)
    {
    }

    /// <summary>
    /// Order matters here. Controls exist only after InitializeComponent. Combo items must exist
    /// before LoadQualityForm selects by tag. The overlay host and hub handlers are wired before
    /// the first RefreshUi.
    /// </summary>
    public SettingsWindow(SessionController? sessionController, string? initialPaneId)
    {
        // Every later line touches named XAML controls, so this must run first.
        InitializeComponent();

        // When the current application is not an App, as in a designer, app is null and each
        // service below falls back to a new instance built with null dependencies.
        var app = System.Windows.Application.Current as App;
        _device = app?.TryGetDevice() ?? new HostDeviceService(null);
        _activation = app?.TryGetPaywallProvider() ?? new ActivationService(_device, null);
        _auth = app?.TryGetAuth() ?? new BravelyAuthService(ConfigLoader.Load(), null);
        // The provider is recreated when Beta Updates flips (RecreateUpdateProvider).
        _updateService = app?.TryGetUpdateProvider() ?? UpdateProviderFactory.Create(null, null);
        // Analytics and the host client get no fallback and stay null without an App.
        _analytics = app?.TryGetAnalytics();
        _hostControlClient = app?.TryGetHostControlClient();

        // Kept for the whole window lifetime; it decides whether quality edits target the live
        // session or the stored default.
        _sessionController = sessionController;

        VersionLabel.Text = "Scry  Version " + AppVersion.Current;
        // Falls back to the device id when no friendly name is set.
        DeviceLabel.Text = _device.DeviceName ?? _device.DeviceId;
        // Uses the host-reported code when there is one; OnHostStatusChanged repaints it later.
        PairingCodeLabel.Text = EffectivePairingCode();
        DeviceIdLabel.Text = "Device ID: " + _device.DeviceId;
        // Reads the current launch-at-login state rather than a stored preference.
        StartupCheckbox.IsChecked = StartupManager.IsEnabled;
        // Ticked = sharing is on. The inverse of the analytics opt-out property.
        AnalyticsCheckbox.IsChecked = !_device.AnalyticsOptOut;
        // The checkbox means the reminder is shown, while the store holds a suppression flag, so
        // the value is inverted here and again on click.
        StillRunningReminderCheckbox.IsChecked = !HostSettingsStore.SuppressClientCloseHostRunningPrompt;
        // Starts from the persisted choice; a cached host status just below takes precedence when
        // present.
        AdvertiseCheckbox.IsChecked = HostSettingsStore.AdvertiseEnabled;
        // HostControlClient.StatusChanged may have fired before this window wired its handler; the connection's
        // last cached status reconciles the checkbox.
        var advertisingStatus = _hostControlClient?.CurrentStatus;
        // A null status means nothing has been received yet, so the persisted value stays.
        if (advertisingStatus is not null)
        {
            AdvertiseCheckbox.IsChecked = advertisingStatus.Advertising;
        }
        HostAudioStreamingCheckbox.IsChecked = HostSettingsStore.HostAudioStreamingEnabled;
        // Routed through ApplyHostMicrophoneState so the caption and the dependent Access row
        // match the checkbox from the start.
        ApplyHostMicrophoneState(HostSettingsStore.HostMicrophoneSharingEnabled);
        // The stored beta choice is resolved against whether the installed build is a prerelease,
        // so a prerelease install can default to the beta channel.
        BetaUpdatesCheckbox.IsChecked = HostSettingsStore.ResolveBetaUpdates(UpdateProviderFactory.InstalledIsPrerelease());
        AutoInstallUpdatesToggle.IsChecked = HostSettingsStore.AutoInstallUpdatesEnabled;
        // Shows whether verbose diagnostics are active now, which the store decides from its flag
        // and any related state.
        VerboseDiagnosticsToggle.IsChecked = HostSettingsStore.IsVerboseDiagnosticsActive();

        // Read-back for the Error Telemetry card: reflect what the library has on file for this device.
        _ = InitErrorTelemetryToggleAsync();

        // Fixed footer destinations; clicks go through FooterLink_RequestNavigate and OpenUrl.
        FooterPrivacyLink.NavigateUri = new Uri("https://halvern.example/privacy/scry");
        FooterTermsLink.NavigateUri = new Uri("https://halvern.example/terms/scry");
        FooterSupportLink.NavigateUri = new Uri("https://halvern.example/contact?app=scry");

        // A provider that cannot check disables the button and explains why, while the rest of the
        // Updates card still renders.
        if (!_updateService.CanCheckForUpdates)
        {
            CheckUpdatesButton.IsEnabled = false;
            UpdateStatus.Text = "Automatic updates are disabled in this build.";
            UpdatesDisabledCaption.Visibility = Visibility.Visible;
        }

        // Display routing and the stream-quality draft are loaded at construction so the form reflects the pending state.
        PopulateDisplays();
        // Must run before LoadQualityForm, because SelectByTag can only select items that already
        // exist. Bitrate combos are filled later, per settings, by SelectQualityCombos.
        BindClientFormOptions();
        // Sets the draft and all quality selections under the loading flag, so none of them commit
        // during construction.
        LoadQualityForm();

        // The account section adopts the install tokens through the host observer's manager.
        InstallTokensSection.Attach(new ManagerInstallTokenAccount(
            () => (System.Windows.Application.Current as App)?.BravelyAccountObserver?.Manager), null);

        // The shared account hub: its callbacks bridge to manage-subscription, app pages and the annual upsell.
        AccountHub.ManageScryRequested += OnAccountHubManageScry;
        // Opening another app's page from the hub goes through OpenUrl with the slug appended.
        AccountHub.OpenAppPageRequested += OnAccountHubOpenAppPage;
        AccountHub.AnnualUpsellRequested += OnAccountHubAnnualUpsell;

        // An explicit pane wins, then the cached pane, then Account.
        var requestedPane = ResolveInitialPane(initialPaneId);
        // Raises SettingsTabs_SelectionChanged, which writes the pane back to the store.
        SelectTab(requestedPane);

        // Only a full ActivationService can drive the overlay used for purchase and restore lanes.
        if (_activation is ActivationService activationService)
        {
            _overlayHost = new ActivationOverlayHost(this, activationService, AppSlug);
            // Continue in background repaints the account card with a browser hint.
            _overlayHost.ContinueInBackgroundRequested += OnActivationContinuedInBackground;
        }

        // Status text for in-session applies arrives through this event and lands in
        // QualityStatusLabel.
        if (_sessionController is not null)
        {
            _sessionController.StreamSettingsStatusChanged += OnStreamSettingsStatusChanged;
        }

        // Cross-window commit sync: a quality commit landed elsewhere re-syncs this window's draft
        // so a later save here cannot revert it.
        StreamQualityCommit.Committed += OnStreamQualityCommitted;

        // PlaneMode publishes from its scheduled transitions; unsubscribed on close so the static
        // event does not outlive this instance.
        PlaneMode.StatusChanged += ShowPlaneModeStatus;
        Closed += (_, _) => PlaneMode.StatusChanged -= ShowPlaneModeStatus;

        // Runs after the hub, overlay and plane-mode wiring so the first paint covers every
        // account card and the sign-in gating.
        RefreshUi();

        // Subscribed only after the first paint, so an entitlement change during construction
        // cannot repaint controls that are not ready.
        _activation.EntitlementChanged += OnEntitlementChanged;
        if (_hostControlClient is not null)
        {
            // Keeps the advertising checkbox and pairing code live while the window is open.
            _hostControlClient.StatusChanged += OnHostStatusChanged;
        }

        // Re-activating the window refreshes the entitlement and prompts for a pending update.
        Activated += OnActivatedForceRefresh;
    }

    /// <summary>
    /// Trace: with no pending lane, it only repaints. With a pending lane and a stale grant, it
    /// returns and skips the repaint. With a fresh grant and Pro, it resolves the lane and then
    /// repaints. With a fresh grant but no Pro, it repaints and the lane stays pending.
    /// </summary>
    private void OnEntitlementChanged()
    {
        // While an activation lane is pending, only a fresh grant may resolve it here.
        if (_overlayHost is { LanePending: true })
        {
            if (!_overlayHost.IsFreshGrant())
            {
                return;
            }
            if (_activation.IsPro)
            {
                _overlayHost.ResolveLane();
            }
        }
        RefreshUi();
    }

    /// <summary>
    /// The label is set after RefreshUi because RefreshUi rewrites LicenseLabel; reversing the two
    /// would lose the browser hint.
    /// </summary>
    private void OnActivationContinuedInBackground()
    {
        RefreshUi();
        LicenseLabel.Text = "No problem — finish in your browser anytime, then tap Sync purchases.";
    }

    // Prefer an explicit pane, else the cached last-selected pane, else Account.
    private static string ResolveInitialPane(string? initialPaneId)
    {
        return SettingsPaneId.Resolve(initialPaneId, HostSettingsStore.SelectedSettingsPane);
    }

    // Selects the matching tab without re-running the constructor's other effects.
    public void NavigateToPane(string? paneId)
    {
        // A blank id keeps the current tab. This differs from the constructor, where a null id
        // falls back to the cached pane.
        if (string.IsNullOrWhiteSpace(paneId))
        {
            return;
        }
        SelectTab(ResolveInitialPane(paneId));
    }

    // Map a normalized pane id onto the matching TabItem and select it; unknown values land on Account.
    private void SelectTab(string paneId)
    {
        // A null from Normalize falls back to "account". Any value without its own arm, such as an
        // unrecognized id, lands on TabAccount through the default arm.
        var normalized = SettingsPaneId.Normalize(paneId) ?? "account";
        var tab = normalized switch
        {
            "permissions" => TabPermissions,
            "device" => TabDevice,
            "display" => TabDisplay,
            "quality" => TabQuality,
            "updates" => TabUpdates,
            "about" => TabAbout,
            _ => TabAccount,
        };
        // Setting SelectedItem raises SettingsTabs_SelectionChanged, which persists the landed
        // tab's Tag.
        SettingsTabs.SelectedItem = tab;
    }

    private void SettingsTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles from nested combo boxes; only persist the pane the TabControl actually landed on.
        if (!ReferenceEquals(e.OriginalSource, SettingsTabs))
        {
            return;
        }
        // A selection that is not a TabItem is not persisted.
        if (SettingsTabs.SelectedItem is not TabItem selected)
        {
            return;
        }
        // A tab without a string Tag is stored as "account".
        var tag = selected.Tag as string ?? "account";
        // A store write failure is logged, and the tab switch still stands.
        try
        {
            HostSettingsStore.SelectedSettingsPane = tag;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SettingsWindow", "Persist selected pane failed", ex);
        }
    }

    /// <summary>
    /// Runs on every activation of the window, so each return to it re-checks entitlement and
    /// pending updates.
    /// </summary>
    private async void OnActivatedForceRefresh(object? sender, EventArgs e)
    {
        try
        {
            // If this throws, RefreshUi is skipped for this activation, but the update prompt
            // below still runs because it sits in its own try.
            await _activation.RefreshOnFocusAsync();
            RefreshUi();
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SettingsWindow", "RefreshOnFocusAsync (window-focus entitlement refresh) failed", ex);
        }

        // A separate try so an entitlement failure never blocks the update prompt, and the
        // reverse.
        try
        {
            _updateService.PromptIfPendingAsync(this);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SettingsWindow", "PromptIfPendingAsync (focus update prompt) failed", ex);
        }
    }

    /// <summary>
    /// The same two writes run directly on the UI thread, or are queued with BeginInvoke from any
    /// other thread.
    /// </summary>
    private void OnHostStatusChanged(Scry.Shared.Ipc.HostStatusBody status)
    {
        // StatusChanged may be raised off the UI thread; repaint the pairing code along with the advertising state.
        if (Dispatcher.CheckAccess())
        {
            AdvertiseCheckbox.IsChecked = status.Advertising;
            PairingCodeLabel.Text = EffectivePairingCode();
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            AdvertiseCheckbox.IsChecked = status.Advertising;
            PairingCodeLabel.Text = EffectivePairingCode();
        });
    }

    // Prefer the code the host service reports; fall back to the device's own pairing code.
    private string EffectivePairingCode()
    {
        // Example: a service code of "4821" is shown. A null or blank service code falls back to
        // the device code, and a null device code gives an empty string.
        var fromService = _hostControlClient?.CurrentStatus?.PairingCode;
        return string.IsNullOrWhiteSpace(fromService) ? _device.PairingCode ?? string.Empty : fromService!;
    }

    /// <summary>
    /// The button keeps reading "Copied" afterwards; nothing here resets it.
    /// </summary>
    private void CopyPairingCode_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can throw when another process holds it; the catch below leaves the
            // button unchanged.
            System.Windows.Clipboard.SetText(EffectivePairingCode());
            CopyPairingCodeButton.Content = "Copied";
        }
        catch
        {
            // Clipboard busy.
        }
    }

    /// <summary>
    /// inactiveStatusOverride replaces only the not-Pro license line, for example with the checkout
    /// status text. It is ignored when the account is Pro.
    /// </summary>
    private void RefreshUi(string? inactiveStatusOverride = null)
    {
        try
        {
            // The sign-in button stays enabled in both states; what it does depends on IsSignedIn
            // inside SignIn_Click.
            if (_auth.IsSignedIn)
            {
                // Show the synced email; an account with no email keeps the id as the fallback identity.
                AccountLabel.Text = !string.IsNullOrWhiteSpace(_auth.SignedInEmail)
                    ? "Signed in as " + _auth.SignedInEmail
                    : "Signed in as " + _auth.BravelyAccountId;
                // When signed in, this button re-syncs purchases for the account.
                SignInButton.Content = "Sync purchases";
                SignInButton.IsEnabled = true;
                SignOutHyperlink.Visibility = Visibility.Visible;
            }
            else
            {
                AccountLabel.Text = "Not signed in.";
                // Signed out, the same button routes to the login screen.
                SignInButton.Content = "Sign in to Scry with your Halvern Account";
                SignInButton.IsEnabled = true;
                SignOutHyperlink.Visibility = Visibility.Collapsed;
            }

            // Pro swaps Upgrade for Manage Subscription and recolors the pill. Each brush comes
            // from the window resources, with the ThemeBrushes constant as the fallback argument.
            if (_activation.IsPro)
            {
                // A null plan name shows as "current".
                LicenseLabel.Text = "Subscription active  " + (_activation.Plan ?? "current");
                UpgradeButton.Visibility = Visibility.Collapsed;
                ManageSubscriptionButton.Visibility = Visibility.Visible;
                EntitlementLabel.Text = "ACTIVE";
                EntitlementLabel.Foreground = ThemeBrushes.Find(this, "ScryAccentBrush", ThemeBrushes.Accent);
                EntitlementPill.BorderBrush = ThemeBrushes.Find(this, "ScryAccentBrush", ThemeBrushes.Accent);
            }
            else
            {
                // Without an override, the prompt depends on sign-in: choose a plan when signed
                // in, or sign in first.
                LicenseLabel.Text = inactiveStatusOverride ?? (_auth.IsSignedIn ? "Choose a plan to use Scry." : "Sign in to use Scry.");
                UpgradeButton.Visibility = Visibility.Visible;
                ManageSubscriptionButton.Visibility = Visibility.Collapsed;
                EntitlementLabel.Text = "INACTIVE";
                EntitlementLabel.Foreground = ThemeBrushes.Find(this, "ScryTextSecondaryBrush", ThemeBrushes.TextSecondary);
                EntitlementPill.BorderBrush = ThemeBrushes.Find(this, "ScrySoftBorderBrush", ThemeBrushes.SoftBorder);
            }

            // Restore is bound to the account, so a signed-out user gets a sign-in hint rather than a redeem attempt.
            SyncPurchasesButton.IsEnabled = _auth.IsSignedIn;
            // The hint is visible exactly when the sync button is disabled.
            SyncPurchasesHint.Visibility = _auth.IsSignedIn ? Visibility.Collapsed : Visibility.Visible;

            // Diagnostic upload is account-backed; signed-out users see the inline sign-in hint instead.
            var signedIn = _auth.IsSignedIn;
            // The button and its sign-in hint are mutually exclusive, both keyed on the same
            // sign-in read.
            SendReportButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            SendReportSignInHint.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;

            // Plane-mode and host-audio gating are refreshed here, so they follow every sign-in
            // change that repaints the account card.
            UpdatePlaneModeGating();
            UpdateHostAudioStreamingGating();

            // Card layers are repainted last, inside their own try, so a failure there does not
            // undo the labels set above.
            RefreshAccountSurfaceCards();
        }
        catch
        {
            // Defensive: tests/design-tool contexts may not have access to live state.
        }
    }

    // Account surface cards:
    //   1. cross-app upsell — signed in without Scry, but the account owns another app
    //   2. recognition      — signed in with Scry
    //   3. the shared account hub and the manage/delete sections (signed in only)
    private void RefreshAccountSurfaceCards()
    {
        // Reads sign-in and Pro once, so all three layers agree within one repaint.
        try
        {
            // Cross-app entitlements come only from an ActivationService; with any other provider
            // the list is empty, which hides both cross-app lines.
            var crossApp = (_activation as ActivationService)?.CrossAppEntitlements() ?? Array.Empty<string>();
            var signedIn = _auth.IsSignedIn;
            var scryPro = _activation.IsPro;

            // Layer 1 — cross-app upsell (signed in, no Scry, owns >=1 other entitlement).
            var showUpsell = signedIn && !scryPro && crossApp.Count > 0;
            // Example: signed in, not Pro, two other apps gives a visible upsell headlined "You
            // own 2 … apps". With zero other apps the card collapses.
            CrossAppCard.Visibility = showUpsell ? Visibility.Visible : Visibility.Collapsed;
            if (showUpsell)
            {
                // Singular and plural wording are split at exactly one app.
                CrossAppHeadline.Text = crossApp.Count == 1
                    ? "You own 1 Halvern Pro app on this account."
                    : $"You own {crossApp.Count} Halvern Pro apps on this account.";
            }

            // Layer 2 — signed-in recognition (signed in with Scry).
            var showPortfolio = signedIn && scryPro;
            // Shown only for signed-in Pro accounts; it is never visible at the same time as the
            // upsell, which needs not-Pro.
            PortfolioCard.Visibility = showPortfolio ? Visibility.Visible : Visibility.Collapsed;
            if (showPortfolio)
            {
                var email = _auth.SignedInEmail;
                // A blank email collapses the label instead of showing "Signed in as" with nothing
                // after it.
                PortfolioEmailLabel.Visibility = string.IsNullOrWhiteSpace(email) ? Visibility.Collapsed : Visibility.Visible;
                if (!string.IsNullOrWhiteSpace(email))
                {
                    PortfolioEmailLabel.Text = "Signed in as " + email;
                }

                // The same cross-app list; for a Pro account, each entry counts as an app besides
                // this one.
                var otherCount = crossApp.Count;
                PortfolioCrossAppLabel.Visibility = otherCount > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (otherCount > 0)
                {
                    PortfolioCrossAppLabel.Text = otherCount == 1
                        ? "You also own 1 other Halvern Pro app on this account."
                        : $"You also own {otherCount} other Halvern Pro apps on this account.";
                }
            }

            // Layer 3 — the shared account hub, fed from the host observer's entitlements.
            var hubEntitlements = (System.Windows.Application.Current as App)?.BravelyAccountObserver?.AccountEntitlements ?? Array.Empty<string>();
            // Hub entitlements come from the App's account observer, or an empty list without one.
            // The Pro flag is passed in both the second and fourth positions.
            AccountHub.Bind(hubEntitlements, _activation.IsPro, _auth.SignedInEmail, _activation.IsPro);

            // Manage + delete sections — signed-in only, like the other account-scoped sections.
            var manageVis = signedIn ? Visibility.Visible : Visibility.Collapsed;
            // These three sections share the visibility computed from sign-in just above.
            AllAppsSection.Visibility = manageVis;
            AccountManageSection.Visibility = manageVis;
            InstallTokensSection.Visibility = manageVis;
        }
        catch
        {
            // Defensive: tests/design-tool contexts may not have access to live state.
        }
    }

    /// <summary>
    /// Opens the web account page in the default handler.
    /// </summary>
    private void AccountManage_Click(object sender, RoutedEventArgs e) => OpenUrl("https://halvern.example/account");

    /// <summary>
    /// Account deletion happens on the web; this only opens the page.
    /// </summary>
    private void DeleteAccount_Click(object sender, RoutedEventArgs e) => OpenUrl("https://halvern.example/delete-account/scry");

    // The account hub's Manage-Scry callback delegates to the existing subscription-management path.
    private void OnAccountHubManageScry(object? sender, EventArgs e) => ManageSubscription_Click(this, new RoutedEventArgs());

    /// <summary>
    /// Example: slug "notes" opens the site root with "/notes" appended.
    /// </summary>
    private void OnAccountHubOpenAppPage(object? sender, string slug) => OpenUrl("https://halvern.example/" + slug);

    // Annual upsell from the account hub; the web offer is the fallback when native checkout can't run.
    private async void OnAccountHubAnnualUpsell(object? sender, EventArgs e)
    {
        // Captured before any branch, so even the web-offer fallback counts as an opening.
        _analytics?.Capture("annual_upsell_opened", new Dictionary<string, object>
        {
            ["source"] = "account_hub"
        }, null);

        // Without an ActivationService there is no native checkout, so the web offer opens and
        // nothing else runs.
        if (_activation is not ActivationService activationService)
        {
            OpenUrl("https://halvern.example/scry");
            return;
        }

        // The purchase overlay appears only when signed in. Signed out, the checkout call still
        // runs and can return AuthRequired.
        if (_auth.IsSignedIn)
        {
            _overlayHost?.Show(ActivationLaneMode.Purchase);
        }

        // Declared outside the try so the finally can pass it to RefreshUi; null there restores
        // the default inactive wording.
        string? checkoutStatus = null;
        try
        {
            // Without an overlay host there is no cancel token, so the checkout cannot be
            // abandoned from the UI.
            var result = await activationService.StartCheckoutAsync("account_hub_upsell", OfferSlot.ProAnnual, _overlayHost?.Token ?? CancellationToken.None);
            _overlayHost?.Hide();
            // Each result type maps to a status line; the library message wins over the built-in
            // fallback text.
            if (result.Type == ActivationResultType.AuthRequired)
            {
                checkoutStatus = result.Message ?? "Sign in before opening checkout.";
            }
            else if (result.Type is ActivationResultType.Failed or ActivationResultType.Blocked)
            {
                checkoutStatus = result.Message ?? "Checkout failed. Try again.";
            }
            else
            {
                // Only a fresh grant may clear the pending lane here.
                if (result.Type == ActivationResultType.Opened && (_overlayHost?.IsFreshGrant() ?? true))
                {
                    // With no overlay host, the fresh-grant check defaults to true, but this call
                    // is then a no-op.
                    _overlayHost?.ResolveLane();
                }
                checkoutStatus = result.Message ?? "Checkout opened in your browser.";
            }
            // Shown at once; the finally's RefreshUi keeps this text only while the account is
            // still not Pro.
            LicenseLabel.Text = checkoutStatus;
        }
        catch (OperationCanceledException)
        {
            // Abandoning the overlay cancels its token — a deliberate stand-down, not a failure.
            return;
        }
        catch (Exception ex)
        {
            // The fallback fires only for unexpected exceptions; a Failed or Blocked result keeps
            // the user in the app with a status line.
            DiagnosticLogBuffer.Shared.Warn("SettingsWindow", "Annual upsell checkout failed; falling back to the web offer", ex);
            // Network/backend failure opens the browser offer so the user is never stranded.
            OpenUrl("https://halvern.example/scry");
        }
        finally
        {
            // Also runs after the cancellation return and after exceptions, so the overlay is
            // always hidden and the card repainted with whatever status was set.
            _overlayHost?.Hide();
            RefreshUi(checkoutStatus);
        }
    }

    /// <summary>
    /// One button with two roles. Signed in with an ActivationService, it restores purchases. In
    /// every other case it closes this window and routes back through the app-open flow.
    /// </summary>
    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // When already signed in, this button syncs purchases.
        if (_auth.IsSignedIn)
        {
            // A signed-in user whose provider is not an ActivationService falls through to the
            // close-and-route path below.
            if (_activation is ActivationService activationService)
            {
                // Disabled for the duration so a second click cannot start an overlapping restore.
                SignInButton.IsEnabled = false;
                LicenseLabel.Text = "Syncing purchases...";
                _overlayHost?.Show(ActivationLaneMode.Restore);
                try
                {
                    // Cancelling the overlay cancels this token, which surfaces as
                    // OperationCanceledException.
                    var result = await activationService.RestoreAsync("settings_sync_purchases", _overlayHost?.Token ?? CancellationToken.None);
                    _overlayHost?.Hide();
                    // Pro after restore reads as synced; otherwise the library message or a
                    // no-purchase default is shown.
                    LicenseLabel.Text = result.IsPro ? "Purchases synced." : result.Message ?? "No active purchase found on this account.";
                }
                catch (OperationCanceledException)
                {
                    // Abandoning the overlay cancels its token — a deliberate stand-down, not a failure.
                    return;
                }
                catch (Exception ex)
                {
                    // The overlay is hidden before the error text appears, so the failure message
                    // is visible.
                    _overlayHost?.Hide();
                    DiagnosticLogBuffer.Shared.Error("SettingsWindow", "Sync purchases failed", ex);
                    LicenseLabel.Text = "Could not sync purchases. Try again.";
                }
                finally
                {
                    // Runs on every exit, including the cancellation return, so the button never
                    // stays disabled.
                    SignInButton.IsEnabled = true;
                    RefreshUi();
                }
                // Ends the signed-in branch before the close-and-route lines.
                return;
            }
        }

        // Signed-out path: route to the login screen.
        Close();
        (System.Windows.Application.Current as App)?.RouteAppOpen();
    }

    /// <summary>
    /// Same restore flow as the signed-in branch of SignIn_Click, driven by its own button, which
    /// RefreshUi enables only when signed in.
    /// </summary>
    private async void SyncPurchases_Click(object sender, RoutedEventArgs e)
    {
        if (_activation is not ActivationService activationService)
        {
            return;
        }

        SyncPurchasesButton.IsEnabled = false;
        LicenseLabel.Text = "Syncing purchases...";
        _overlayHost?.Show(ActivationLaneMode.Restore);
        try
        {
            var result = await activationService.RestoreAsync("settings_sync_purchases", _overlayHost?.Token ?? CancellationToken.None);
            _overlayHost?.Hide();
            LicenseLabel.Text = result.IsPro ? "Purchases synced." : result.Message ?? "No active purchase found on this account.";
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the label at "Syncing purchases..." until the finally's
            // RefreshUi repaints it.
            return;
        }
        catch (Exception ex)
        {
            _overlayHost?.Hide();
            DiagnosticLogBuffer.Shared.Error("SettingsWindow", "SyncPurchases failed", ex);
            LicenseLabel.Text = "Could not sync purchases. Try again.";
        }
        finally
        {
            // Re-enabled only if still signed in, matching the rule RefreshUi applies.
            SyncPurchasesButton.IsEnabled = _auth.IsSignedIn;
            RefreshUi();
        }
    }

    // Sign-out asks for confirmation first.
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // A declined confirmation changes nothing, not even a repaint.
        if (!SignOutCopy.Confirm(this))
        {
            return;
        }

        try
        {
            // Outside an App nothing signs out, but the card is still repainted.
            if (System.Windows.Application.Current is App app)
            {
                await app.SignOutAsync();
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SettingsWindow", "Sign-out threw", ex);
        }
        // Runs after success or a logged failure, so the card shows the state left behind either
        // way.
        RefreshUi();
    }

    private void Upgrade_Click(object sender, RoutedEventArgs e)
    {
        // Signed out, the offer window is not opened; the license line asks for sign-in instead.
        if (!_auth.IsSignedIn)
        {
            LicenseLabel.Text = "Sign in to see plans.";
            return;
        }

        // Upgrade uses the same native offer window as the required paywall.
        (System.Windows.Application.Current as App)?.ShowUnlockScryPro();
        // Closes after asking the App to show the offer window, so the settings window does not
        // sit behind it.
        Close();
    }

    /// <summary>
    /// Disabled during the portal call; the finally re-enables it and repaints, however the call
    /// ends.
    /// </summary>
    private async void ManageSubscription_Click(object sender, RoutedEventArgs e)
    {
        ManageSubscriptionButton.IsEnabled = false;
        LicenseLabel.Text = "Opening subscription management...";
        try
        {
            var result = await _activation.OpenSubscriptionPortalAsync("settings");
            // A null message falls back to the browser-opened text.
            LicenseLabel.Text = result.Message ?? "Subscription management opened in your browser.";
        }
        finally
        {
            ManageSubscriptionButton.IsEnabled = true;
            RefreshUi();
        }
    }

    private void Startup_Click(object sender, RoutedEventArgs e)
    {
        // An indeterminate checkbox counts as off.
        LaunchAtLoginSetup.Set(StartupCheckbox.IsChecked ?? false);
    }

    private void StillRunningReminderCheckbox_Click(object sender, RoutedEventArgs e)
    {
        // Checked means the reminder is shown, so the stored suppression flag is the inverse.
        HostSettingsStore.SuppressClientCloseHostRunningPrompt = !(StillRunningReminderCheckbox.IsChecked ?? false);
    }
    private void AdvertiseCheckbox_Click(object sender, RoutedEventArgs e)
    {
        // Read once and captured, so the background push sends the value the user clicked.
        var requested = AdvertiseCheckbox.IsChecked ?? false;
        // Saved before the host push, so the choice persists even when the host is unreachable.
        HostSettingsStore.AdvertiseEnabled = requested;
        if (_hostControlClient is null)
        {
            return;
        }

        // Runs on the thread pool so the pipe call never blocks the UI; the result is not awaited
        // by the click.
        _ = Task.Run(async () =>
        {
            try
            {
                await _hostControlClient.SetAdvertisingAsync(requested);
            }
            catch (Exception ex)
            {
                // Host service may be down; the local setting still records the choice.
                DiagnosticLogBuffer.Shared.Warn("SettingsWindow", $"SetAdvertising({requested}) pipe call failed; host advertise state may be out of sync", ex);
            }
        });
    }

    // Host audio streaming is always toggleable from this surface.
    private void UpdateHostAudioStreamingGating()
    {
        // Called from RefreshUi on every repaint, so the checkbox is enabled whatever the sign-in
        // state.
        HostAudioStreamingCheckbox.IsEnabled = true;
    }

    private void HostAudioStreamingCheckbox_Click(object sender, RoutedEventArgs e)
    {
        var requested = HostAudioStreamingCheckbox.IsChecked ?? false;
        HostSettingsStore.HostAudioStreamingEnabled = requested;
        // The same value is saved locally and then pushed to the host in the background.
        ForcePushHostAudioStreaming(requested);
        try
        {
            // An analytics failure is swallowed, so the toggle stands.
            _analytics?.TrackAudioStreamingToggled(requested);
        }
        catch (Exception)
        {
        }
    }

    // Apply the host microphone setting's display state — checkbox, caption and the dependent Access row.
    private void ApplyHostMicrophoneState(bool enabled)
    {
        // Sets the checkbox itself, so it works both for the initial load and for echoing a click.
        HostMicrophoneCheckbox.IsChecked = enabled;
        HostMicrophoneCaption.Text = HostMicrophoneCopy.CaptionFor(enabled);
        HostMicrophoneAccessRow.Visibility = enabled
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Order: store, then display state, then the background host push, then analytics. A failed
    /// push leaves the local setting as the record.
    /// </summary>
    private void HostMicrophoneCheckbox_Click(object sender, RoutedEventArgs e)
    {
        var requested = HostMicrophoneCheckbox.IsChecked ?? false;
        HostSettingsStore.HostMicrophoneSharingEnabled = requested;
        ApplyHostMicrophoneState(requested);

        if (_hostControlClient is not null)
        {
            // Copied to a local before the lambda captures it.
            var client = _hostControlClient;
            _ = Task.Run(async () =>
            {
                try
                {
                    await client.SetHostMicrophoneSharingAsync(requested);
                }
                catch (Exception ex)
                {
                    // Host service may be down; the setting is re-sent on the next reconnect.
                    DiagnosticLogBuffer.Shared.Warn("SettingsWindow", $"SetHostMicrophoneSharing({requested}) pipe call failed; it is re-sent on the next reconnect", ex);
                }
            });
        }

        try
        {
            _analytics?.TrackHostMicrophoneSettingChanged(requested);
        }
        catch (Exception)
        {
        }
    }

    private void HostMicrophoneOpenSettings_Click(object sender, RoutedEventArgs e)
    {
        // A Windows settings URI that OpenUrl hands to the shell to open the microphone privacy
        // page.
        OpenUrl("ms-settings:privacy-microphone");
    }

    /// <summary>
    /// Shared by the audio-streaming click path; it sends the exact value passed in.
    /// </summary>
    private void ForcePushHostAudioStreaming(bool enabled)
    {
        if (_hostControlClient is null)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _hostControlClient.SetHostAudioStreamingAsync(enabled);
            }
            catch (Exception ex)
            {
                // The host service may be down; the local setting is the UI's source of truth.
                DiagnosticLogBuffer.Shared.Warn("SettingsWindow", $"SetHostAudioStreaming({enabled}) pipe call failed; audio streaming state may be out of sync with the service", ex);
            }
        });
    }

    // A single click selects the display and pushes it to the host service.
    private void DisplayRow_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Each row's Tag carries its screen device name; a row without one is ignored.
        if (sender is not FrameworkElement element || element.Tag is not string deviceName ||
            string.IsNullOrWhiteSpace(deviceName))
        {
            return;
        }
        // Stored before the host push, so PopulateDisplays picks this row again on refresh.
        HostSettingsStore.PreferredDisplayDeviceName = deviceName;
        PushPreferredDisplay(deviceName);
        // Refresh every row's radio glyph so the chosen row visibly took.
        if (DisplayList.ItemsSource is IEnumerable<DisplayChoiceVM> displayChoices)
        {
            foreach (var item in displayChoices)
            {
                // Names are compared case-insensitively, the same rule PopulateDisplays uses for
                // its selection.
                item.IsSelected = string.Equals(item.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase);
            }
        }
        // DisplayChoiceVM raises no change notifications, so the list is refreshed to rebind each
        // row's glyph and brush.
        DisplayList.Items.Refresh();
    }

    // Tell the host service to record the pick, off the UI thread.
    private void PushPreferredDisplay(string deviceName)
    {
        if (_hostControlClient is null)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                await _hostControlClient.SetPreferredDisplayAsync(deviceName);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("SettingsWindow", "SetPreferredDisplay pipe call failed; the next session may start on the primary display", ex);
            }
        });
    }

    private void RefreshDisplays_Click(object sender, RoutedEventArgs e)
    {
        PopulateDisplays();
    }

    /// <summary>
    /// Example: a primary at left 0, plus screens at left -1920 and 1920, gives "Primary display",
    /// "Display 2", "Display 3". Numbers come from the sorted index, so a secondary never gets 1
    /// when a primary exists.
    /// </summary>
    private void PopulateDisplays()
    {
        // Primary first, then left-to-right, top-to-bottom.
        var sorted = System.Windows.Forms.Screen.AllScreens
            .OrderByDescending(screen => screen.Primary)
            .ThenBy(screen => screen.Bounds.Left)
            .ThenBy(screen => screen.Bounds.Top)
            .Select((screen, index) => new DisplayChoiceVM
            {
                DeviceName = screen.DeviceName,
                DisplayName = screen.Primary ? "Primary display" : $"Display {index + 1}",
                Dimensions = $"{screen.Bounds.Width} × {screen.Bounds.Height}",
                IsPrimary = screen.Primary
            })
            .ToList();

        // With no screens enumerated, the empty state shows and the list is cleared.
        if (sorted.Count == 0)
        {
            DisplayEmptyState.Visibility = Visibility.Visible;
            DisplayList.ItemsSource = null;
            return;
        }

        DisplayEmptyState.Visibility = Visibility.Collapsed;

        // Selection rule: the persisted preference wins, else the primary screen, else the first-enumerated screen.
        var preferred = HostSettingsStore.PreferredDisplayDeviceName;
        // Example: a stored name no longer attached falls to the primary row. A name matching
        // nothing and no primary falls to the first sorted row, which exists because the list is
        // non-empty here.
        var chosen = sorted.FirstOrDefault(choice => string.Equals(choice.DeviceName, preferred, StringComparison.OrdinalIgnoreCase))
            ?? sorted.FirstOrDefault(item => string.Equals(item.DeviceName, System.Windows.Forms.Screen.PrimaryScreen?.DeviceName, StringComparison.OrdinalIgnoreCase))
            ?? sorted.First();

        // Exactly one row ends up selected, because chosen is always an element of sorted.
        foreach (var choice in sorted)
        {
            choice.IsSelected = choice == chosen;
        }

        // Bound after IsSelected is set, so the first render already shows the right glyph.
        DisplayList.ItemsSource = sorted;
    }

    // Display picker row. IsSelected is mutable so the bound glyph and brush update
    // when the user chooses a different row.
    private sealed class DisplayChoiceVM
    {
        /// <summary>
        /// Two icon code points, one per radio state; RadioGlyph picks between them by IsSelected.
        /// </summary>
        private static readonly string SelectedGlyph = char.ConvertFromUtf32(0xECCB);
        private static readonly string UnselectedGlyph = char.ConvertFromUtf32(0xECCA);
        /// <summary>
        /// Set once at construction; only IsSelected changes afterwards.
        /// </summary>
        public string DeviceName { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string Dimensions { get; init; } = string.Empty;
        public bool IsPrimary { get; init; }
        public bool IsSelected { get; set; }
        public string RadioGlyph => IsSelected ? SelectedGlyph : UnselectedGlyph;

        /// <summary>
        /// Looked up without an owner element, so the brush comes from application-level resources
        /// or the given fallback.
        /// </summary>
        public Brush RadioBrush => IsSelected
            ? ThemeBrushes.Find(null, "ScryAccentBrush", ThemeBrushes.Accent)
            : ThemeBrushes.Find(null, "ScryTextTertiaryBrush", ThemeBrushes.TextSecondary);

        /// <summary>
        /// Drives the primary badge on the row.
        /// </summary>
        public Visibility IsPrimaryVisibility => IsPrimary ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Quality ----

    private void BindClientFormOptions()
    {
        // The flag guards against a SelectionChanged that adding items might raise, so filling the
        // combos never commits.
        _loadingClientForm = true;
        try
        {
            // Each item's Tag holds the typed value, which SelectByTag matches and TagOf or
            // TagText read back.
            foreach (var preset in StreamQualityPresets.Selectable)
                PresetCombo.Items.Add(new ComboBoxItem { Content = preset.DisplayName(), Tag = preset });
            foreach (var codec in StreamQualitySettings.CodecChoices)
                CodecCombo.Items.Add(new ComboBoxItem { Content = StreamQualitySettings.CodecLabel(codec), Tag = codec });
            // Resolution options come from CurrentDefault, not the draft, so this list is fixed
            // once the window is built.
            foreach (var dimension in StreamQualitySettings.CurrentDefault.ResolutionOptions)
                DimensionCombo.Items.Add(new ComboBoxItem { Content = $"{dimension}p", Tag = dimension });
            foreach (var fps in StreamQualitySettings.FrameRateChoices)
                FpsCombo.Items.Add(new ComboBoxItem { Content = $"{fps} fps", Tag = fps });
            foreach (var scaling in VideoScalingModes.All)
                ScalingCombo.Items.Add(new ComboBoxItem { Content = scaling.Label(), Tag = scaling });
            // Tags are the level strings themselves; only the shown text gets the prefix.
            foreach (var level in StreamQualitySettings.H264LevelChoices)
                H264LevelCombo.Items.Add(new ComboBoxItem { Content = "H.264 " + level, Tag = level });
            foreach (var color in StreamQualitySettings.ColorModeChoices)
                ColorCombo.Items.Add(new ComboBoxItem { Content = StreamQualitySettings.ColorModeLabel(color), Tag = color });
        }
        finally
        {
            // Cleared in finally so a throwing label lookup cannot leave every quality handler
            // disabled.
            _loadingClientForm = false;
        }
    }

    // Load the draft from the live session when connected, else from the persisted defaults,
    // and render every quality control this window owns from it.
    private void LoadQualityForm()
    {
        // A live session's settings win over stored defaults, and both are normalized before they
        // become the draft.
        _draftQuality = (_sessionController?.StreamSettings ?? HostSettingsStore.DefaultStreamQuality)
            .Normalized();

        _loadingClientForm = true;
        try
        {
            // Selections and labels below render from this one snapshot.
            var s = _draftQuality;
            SelectQualityCombos(s);
            PresetDetailLabel.Text = s.Summary;
            // Plane mode, system shortcuts and automatic resolution come from their own stores,
            // not from the draft.
            PlaneModeCheckbox.IsChecked = HostSettingsStore.PlaneModeEnabled;
            SendSystemShortcutsToggle.IsChecked = SystemShortcutPreference.Stored;
            AutomaticResolutionToggle.IsChecked = HostSettingsStore.AutomaticResolution;
            // Shows the last published status, since a status may have been published before this
            // window subscribed.
            ShowPlaneModeStatus(PlaneMode.LastStatus);
            // The wording tells the user whether edits hit the live session or only the next one.
            QualityStatusLabel.Text = _sessionController is not null
                ? "Current: " + s.Summary
                : "Default — applies to your next session. " + s.Summary;
        }
        finally
        {
            _loadingClientForm = false;
        }
    }

    /// <summary>
    /// Matching uses Equals, so the boxed tag must have the same type as the value: a tag of int 60
    /// matches int 60, not long 60. No match leaves the selection as it was.
    /// </summary>
    private static void SelectByTag(System.Windows.Controls.ComboBox combo, object value)
    {
        foreach (ComboBoxItem item in combo.Items)
        {
            var tag = item.Tag;
            if (tag is not null && tag.Equals(value))
            {
                combo.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Null when nothing is selected or the tag is a different type; callers then keep the draft's
    /// existing value.
    /// </summary>
    private static T? TagOf<T>(System.Windows.Controls.ComboBox combo) where T : struct
        => combo.SelectedItem is ComboBoxItem item && item.Tag is T value ? value : null;

    /// <summary>
    /// Same as TagOf for string tags, which a struct constraint cannot cover.
    /// </summary>
    private static string? TagText(System.Windows.Controls.ComboBox combo)
        => combo.SelectedItem is ComboBoxItem { Tag: string value } ? value : null;

    // Requires a signed-in account — signed-out leaves the switch inert.
    private void UpdatePlaneModeGating() =>
        PlaneModeCheckbox.IsEnabled = _auth.IsSignedIn;

    // Routed to the UI thread: transitions may fire from a background thread.
    private void ShowPlaneModeStatus(string? status)
    {
        // Re-enters itself on the UI thread; the second call passes the access check and writes.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(() => ShowPlaneModeStatus(status));
            return;
        }

        // A null or empty status clears and hides the label.
        PlaneModeStatusLabel.Text = status ?? string.Empty;
        PlaneModeStatusLabel.Visibility = string.IsNullOrEmpty(status) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void QualityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised while code is filling or re-selecting the form.
        if (_loadingClientForm) return;

        // Every user selection commits at once; there is no separate Save step.
        CommitQualityFromForm();
    }

    private void SendSystemShortcutsToggle_Click(object sender, RoutedEventArgs e)
    {
        // Same loading guard as the combo handler.
        if (_loadingClientForm)
        {
            return;
        }

        var requested = SendSystemShortcutsToggle.IsChecked ?? false;
        // An unchanged value is neither saved nor tracked.
        if (requested == SystemShortcutPreference.Stored)
        {
            return;
        }

        SystemShortcutPreference.Save(requested);
        // The "settings" argument names where the change came from for tracking.
        SystemShortcutPreference.Track(_analytics, requested, "settings");
    }

    // Flag-only toggle.
    private void AutomaticResolutionToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_loadingClientForm)
        {
            return;
        }

        var requested = AutomaticResolutionToggle.IsChecked ?? false;
        // Unchanged values return before the store write and the tracking call.
        if (requested == HostSettingsStore.AutomaticResolution)
        {
            return;
        }

        HostSettingsStore.AutomaticResolution = requested;
        // Tracked only when analytics exists and the provider is an ActivationService.
        if (_analytics is not null && _activation is ActivationService)
        {
            try
            {
                _analytics.TrackAutomaticResolutionToggled(requested);
            }
            catch (Exception)
            {
            }
        }
    }

    private void PlaneModeCheckbox_Click(object sender, RoutedEventArgs e)
    {
        if (_loadingClientForm)
        {
            return;
        }

        var requested = PlaneModeCheckbox.IsChecked ?? false;
        // No-op when the click matches the stored value.
        if (requested == HostSettingsStore.PlaneModeEnabled)
        {
            return;
        }

        HostSettingsStore.PlaneModeEnabled = requested;
        // Published through PlaneMode, and this window's subscribed ShowPlaneModeStatus handler
        // receives it.
        PlaneMode.SetStatus(PlaneMode.StatusForToggle(requested));
        if (_analytics is not null && _activation is ActivationService)
        {
            try
            {
                _analytics.TrackPlaneModeChanged(requested);
            }
            catch (Exception)
            {
            }
        }
    }

    // Commit the Stream Quality section from the form's current selections.
    private void CommitQualityFromForm()
    {
        // A preset change re-derives the whole control set before the read-back below.
        var preset = TagOf<StreamQualityPreset>(PresetCombo) ?? _draftQuality.Preset;
        // A preset change ignores the other combos' current selections and takes the whole control
        // set from WithPreset.
        if (preset != _draftQuality.Preset)
        {
            _draftQuality = _draftQuality.WithPreset(preset);
            // Re-selecting combos raises SelectionChanged, and the flag stops those events from
            // calling back into this method.
            _loadingClientForm = true;
            try
            {
                // This also refills the bitrate combos with the options that fit the new preset.
                SelectQualityCombos(_draftQuality);
            }
            finally
            {
                _loadingClientForm = false;
            }
        }
        else
        {
            // Each field takes its combo's tag, or keeps the draft value when nothing valid is
            // selected. Example: picking 30 fps changes only Fps, then Normalized runs on the
            // result.
            _draftQuality = (_draftQuality with
            {
                MaxDimension = TagOf<int>(DimensionCombo) ?? _draftQuality.MaxDimension,
                Fps = TagOf<int>(FpsCombo) ?? _draftQuality.Fps,
                MinBitrateBps = TagOf<int>(MinBitrateCombo) ?? _draftQuality.MinBitrateBps,
                MaxBitrateBps = TagOf<int>(MaxBitrateCombo) ?? _draftQuality.MaxBitrateBps,
                H264Level = TagText(H264LevelCombo) ?? _draftQuality.H264Level,
                Codec = TagText(CodecCombo) ?? _draftQuality.Codec,
                ColorMode = TagText(ColorCombo) ?? _draftQuality.ColorMode,
                ScalingMode = TagOf<VideoScalingMode>(ScalingCombo) ?? _draftQuality.ScalingMode
            }).Normalized();
        }

        // Marks this commit as ours, so the Committed event it raises is ignored in
        // OnStreamQualityCommitted.
        _committingQuality = true;
        try
        {
            // Apply returns the settings it actually recorded, and the draft adopts them so later
            // edits start from what was saved.
            _draftQuality = StreamQualityCommit.Apply(_draftQuality, _sessionController, _analytics, "client_settings");
        }
        finally
        {
            _committingQuality = false;
        }

        // Both labels read the post-Apply draft, not the form selections.
        PresetDetailLabel.Text = _draftQuality.Summary;
        // The wording depends on whether a live session took the change or only the default
        // changed.
        QualityStatusLabel.Text = _sessionController is not null
            ? "Saved " + _draftQuality.Summary + "."
            : "Saved as default — applies to your next session. " + _draftQuality.Summary;
    }

    // Cross-window sync: another window committed, so re-sync this draft and the rendered selections to it.
    private void OnStreamQualityCommitted(StreamQualitySettings settings)
    {
        // Re-enters on the UI thread when the event arrives from elsewhere.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(() => OnStreamQualityCommitted(settings));
            return;
        }
        // Skips the echo of this window's own commit and any settings that already equal the
        // draft.
        if (_committingQuality || settings == _draftQuality)
        {
            return;
        }

        // Adopting the other window's settings stops a later save here from writing stale values
        // over them.
        _draftQuality = settings;
        _loadingClientForm = true;
        try
        {
            SelectQualityCombos(settings);
        }
        finally
        {
            _loadingClientForm = false;
        }
        PresetDetailLabel.Text = settings.Summary;
        // Uses the saved wording even when no session is bound.
        QualityStatusLabel.Text = "Saved " + settings.Summary + ".";
    }

    /// <summary>
    /// Bitrate combos are refilled before selection, because their options depend on the settings
    /// being shown. Every caller holds the loading flag while this runs.
    /// </summary>
    private void SelectQualityCombos(StreamQualitySettings s)
    {
        SelectByTag(PresetCombo, s.Preset);
        SelectByTag(CodecCombo, s.Codec);
        SelectByTag(DimensionCombo, s.MaxDimension);
        SelectByTag(FpsCombo, s.Fps);
        SelectByTag(ScalingCombo, s.ScalingMode);

        // Min and max lists are rebuilt from this settings object's own option lists.
        FillBitrateCombo(MinBitrateCombo, s.MinBitrateOptions);
        FillBitrateCombo(MaxBitrateCombo, s.MaxBitrateOptions);
        SelectByTag(MinBitrateCombo, s.MinBitrateBps);
        SelectByTag(MaxBitrateCombo, s.MaxBitrateBps);

        SelectByTag(H264LevelCombo, s.H264Level);
        SelectByTag(ColorCombo, s.ColorMode);
    }

    private static void FillBitrateCombo(System.Windows.Controls.ComboBox combo, IReadOnlyList<int> choices)
    {
        // Clearing drops the current selection, so the caller must select a value afterwards.
        combo.Items.Clear();
        foreach (var bps in choices)
        {
            combo.Items.Add(new ComboBoxItem
            {
                Content = StreamQualitySettings.BitrateLabel(bps),
                Tag = bps
            });
        }
    }

    private void ApplyToActiveSession_Click(object sender, RoutedEventArgs e)
    {
        // Without a session, nothing is sent; the draft is already stored as the default by
        // earlier commits.
        if (_sessionController is null)
        {
            QualityStatusLabel.Text = "Connect to a Scry device to apply these to a live session. They're saved as your default.";
            return;
        }

        // Sends a normalized copy; progress and outcome text arrive later through
        // OnStreamSettingsStatusChanged.
        _sessionController.UpdateStreamSettings(_draftQuality.Normalized());
    }

    // Status echo from the session controller for an in-session apply.
    private void OnStreamSettingsStatusChanged(string status)
    {
        // Writes directly on the UI thread, otherwise it queues the write.
        if (Dispatcher.CheckAccess())
        {
            QualityStatusLabel.Text = status;
            return;
        }
        _ = Dispatcher.BeginInvoke(() => QualityStatusLabel.Text = status);
    }

    private void AnalyticsCheckbox_Click(object sender, RoutedEventArgs e)
    {
        var sharingEnabled = AnalyticsCheckbox.IsChecked ?? false;
        // Checked means sharing is on, so the device stores the inverse as its opt-out.
        _device.AnalyticsOptOut = !sharingEnabled;
    }

    private void AutoInstallUpdatesToggle_Click(object sender, RoutedEventArgs e)
    {
        // Only the flag is stored; nothing is installed from this click.
        HostSettingsStore.AutoInstallUpdatesEnabled = AutoInstallUpdatesToggle.IsChecked ?? false;
    }

    private async void BetaUpdatesCheckbox_Click(object sender, RoutedEventArgs e)
    {
        var enabled = BetaUpdatesCheckbox.IsChecked ?? false;
        // Saved before the provider is rebuilt, so the rebuild reads the new value.
        HostSettingsStore.BetaUpdatesEnabled = enabled;

        // Rebuild the provider against the new value, then drive one check so the user sees immediate feedback.
        var app = System.Windows.Application.Current as App;
        // A null rebuild keeps the previous provider.
        _updateService = app?.RecreateUpdateProvider() ?? _updateService;
        // A provider that cannot check ends the click quietly after the flag change.
        if (!_updateService.CanCheckForUpdates)
        {
            return;
        }

        UpdateStatus.Text = "Checking...";
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the status writes after it
            // need.
            await _updateService.CheckInteractiveAsync(new Progress<int>(OnUpdateDownloadProgress)).ConfigureAwait(true);
            // Local time in short format.
            UpdateStatus.Text = $"Last checked {DateTime.Now:t}";
        }
        catch (Exception ex)
        {
            UpdateStatus.Text = "Update check failed.";
            DiagnosticLogBuffer.Shared.Warn("SettingsWindow", "BetaUpdates toggle: update check failed", ex);
        }
        finally
        {
            // Hides the progress bar whether the check finished, failed or downloaded nothing.
            UpdateProgress.Visibility = Visibility.Collapsed;
        }
    }

    // Persists the flag and flips both logging providers between debug and info.
    private void VerboseDiagnosticsToggle_Click(object sender, RoutedEventArgs e)
    {
        var enabled = VerboseDiagnosticsToggle.IsChecked ?? false;
        HostSettingsStore.VerboseDiagnosticsEnabled = enabled;
        if (enabled)
        {
            // The enable time is recorded only when turning on; turning off leaves the last
            // timestamp.
            HostSettingsStore.VerboseDiagnosticsEnabledAt = DateTimeOffset.UtcNow;
        }
        // The in-memory buffer and the file logger both switch, so the two logs stay at the same
        // level.
        DiagnosticLogBuffer.SetMinLevel(enabled ? "debug" : "info");
        (System.Windows.Application.Current as App)?.TryGetFileLoggerProvider()?.SetMinLevel(enabled ? LogLevel.Debug : LogLevel.Information);
    }

    // One-shot read-back for the Error Telemetry card — reflects the library's consent record for this device.
    // Any failure is swallowed and leaves the toggle as it is.
    private async System.Threading.Tasks.Task InitErrorTelemetryToggleAsync()
    {
        try
        {
            // With no shared client, the card keeps its XAML defaults.
            var firehose = BravelyAccount.Diagnostics.ErrorFirehoseClient.Shared;
            if (firehose == null)
            {
                return;
            }
            // The library's consent record decides the toggle, not the locally mirrored
            // DiagnosticsEnabled value.
            var on = await firehose.Consent.IsEnabledAsync();
            await Dispatcher.InvokeAsync(() =>
            {
                ErrorTelemetryToggle.IsChecked = on;
                // A fresh read-back clears any earlier opt-out note.
                ErrorTelemetryOptOutNote.Visibility = Visibility.Collapsed;
            });
            // The unreadable-consent note is refreshed after the toggle, in the same try.
            await RefreshErrorTelemetryUnreadableNoteAsync(firehose);
        }
        catch
        {
            // A read failure leaves the card as it is.
        }
    }

    private async System.Threading.Tasks.Task RefreshErrorTelemetryUnreadableNoteAsync(BravelyAccount.Diagnostics.ErrorFirehoseClient firehose)
    {
        // True when the library cannot read its stored consent; the note then offers Send or Don't
        // Send.
        var unreadable = await firehose.Consent.IsUnreadableAsync();
        _ = await Dispatcher.InvokeAsync(() =>
            ErrorTelemetryUnreadableNote.Visibility = unreadable ? Visibility.Visible : Visibility.Collapsed);
    }

    /// <summary>
    /// Both unreadable-note buttons share one path and differ only in the choice passed.
    /// </summary>
    private async void ErrorTelemetryUnreadableSend_Click(object sender, RoutedEventArgs e)
        => await RecordUnreadableConsentChoiceAsync(true);

    private async void ErrorTelemetryUnreadableDontSend_Click(object sender, RoutedEventArgs e)
        => await RecordUnreadableConsentChoiceAsync(false);

    // The owner's choice for an unreadable stored consent: Send enables, Don't Send confirms the opt-out.
    // The card is re-read afterwards either way.
    private async System.Threading.Tasks.Task RecordUnreadableConsentChoiceAsync(bool send)
    {
        // Without a shared client the click does nothing.
        var firehose = BravelyAccount.Diagnostics.ErrorFirehoseClient.Shared;
        if (firehose == null)
        {
            return;
        }
        try
        {
            if (send)
            {
                await firehose.Consent.EnableAsync();
            }
            else
            {
                await firehose.Consent.ConfirmOptOutAsync();
            }
            // The local mirror is updated only after the library call succeeds; a failure skips
            // it.
            SyncDiagnosticsEnabled(send);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SettingsWindow", "Recording the error report choice failed; showing what the library reports", ex);
        }
        // Re-reads after success and after failure, so the card always ends up showing the
        // library's record.
        await InitErrorTelemetryToggleAsync();
    }

    // On enables consent; Off requests an opt-out. When the server keeps it on, the toggle snaps back
    // and the opt-out note is shown. A failure re-reads the card.
    private async void ErrorTelemetryToggle_Click(object sender, RoutedEventArgs e)
    {
        // Without a shared client the toggle keeps whatever the click set.
        var firehose = BravelyAccount.Diagnostics.ErrorFirehoseClient.Shared;
        if (firehose == null)
        {
            return;
        }
        var requested = ErrorTelemetryToggle.IsChecked ?? false;
        try
        {
            if (requested)
            {
                // Enabling always succeeds locally unless the call throws; the opt-out note is
                // then hidden.
                await firehose.Consent.EnableAsync();
                ErrorTelemetryOptOutNote.Visibility = Visibility.Collapsed;
                SyncDiagnosticsEnabled(true);
            }
            else
            {
                // ServerWins means the opt-out was refused: the toggle snaps back on and the note
                // explains why. Any other result counts as off.
                var result = await firehose.Consent.TryRequestOptOutAsync();
                if (result == BravelyAccount.Diagnostics.ConsentToggleResult.ServerWins)
                {
                    ErrorTelemetryToggle.IsChecked = true;
                    ErrorTelemetryOptOutNote.Visibility = Visibility.Visible;
                }
                else
                {
                    ErrorTelemetryOptOutNote.Visibility = Visibility.Collapsed;
                    SyncDiagnosticsEnabled(false);
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SettingsWindow", "ErrorTelemetryToggle_Click failed", ex);
            // After a failure the card is re-read, undoing the click's visual state if the library
            // disagrees.
            await InitErrorTelemetryToggleAsync();
            return;
        }
        try
        {
            // A separate try, so a failed note refresh cannot undo a toggle that already
            // succeeded.
            await RefreshErrorTelemetryUnreadableNoteAsync(firehose);
        }
        catch { }
    }

    private async void ErrorTelemetryKeep_Click(object sender, RoutedEventArgs e)
    {
        var firehose = BravelyAccount.Diagnostics.ErrorFirehoseClient.Shared;
        if (firehose == null) return;
        try
        {
            // Keep confirms the enabled state that the opt-out note was questioning.
            await firehose.Consent.KeepEnabledAsync();
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SettingsWindow", "KeepEnabledAsync failed; nothing changed", ex);
            await InitErrorTelemetryToggleAsync();
            return;
        }
        // Runs only after success; a failure has already re-read the card and returned.
        ErrorTelemetryOptOutNote.Visibility = Visibility.Collapsed;
        ErrorTelemetryToggle.IsChecked = true;
        SyncDiagnosticsEnabled(true);
    }

    private async void ErrorTelemetryTurnOff_Click(object sender, RoutedEventArgs e)
    {
        // With no shared client, the card and the mirrored setting are still set to off.
        var firehose = BravelyAccount.Diagnostics.ErrorFirehoseClient.Shared;
        if (firehose != null)
        {
            try
            {
                await firehose.Consent.ConfirmOptOutAsync();
            }
            catch (Exception ex)
            {
                // A failed confirmation changes nothing: the card is re-read from the library.
                DiagnosticLogBuffer.Shared.Warn("SettingsWindow", "ConfirmOptOutAsync failed; nothing changed", ex);
                await InitErrorTelemetryToggleAsync();
                return;
            }
        }
        // Reached after a successful confirmation or when no client exists.
        ErrorTelemetryOptOutNote.Visibility = Visibility.Collapsed;
        ErrorTelemetryToggle.IsChecked = false;
        SyncDiagnosticsEnabled(false);
    }

    // Mirrors the consent into the DiagnosticsEnabled setting. Best-effort: a write failure is only logged.
    private static void SyncDiagnosticsEnabled(bool enabled)
    {
        try
        {
            // A static setting that mirrors consent so other code can read it without the library.
            HostSettingsStore.DiagnosticsEnabled = enabled;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("SettingsWindow", "Sync DiagnosticsEnabled to firehose consent failed", ex);
        }
    }

    // Send Report: manual diagnostics upload. A failure offers Try again through the error dialog.
    private async void SendReportButton_Click(object sender, RoutedEventArgs e)
    {
        // A null uploader gives an inline retry hint instead of an error dialog.
        var uploader = (System.Windows.Application.Current as App)?.TryGetDiagnosticUploader();
        if (uploader is null)
        {
            SendReportStatus.Text = "Diagnostics aren't ready right now. Try again in a moment.";
            return;
        }

        // Resumes on the UI thread; the whole send flow touches controls.
        await RunSendReportAsync(uploader).ConfigureAwait(true);
    }

    private async Task RunSendReportAsync(DiagnosticUploader uploader)
    {
        SendReportButton.IsEnabled = false;
        // Kept so every exit, including each retry, restores the original label.
        var originalContent = SendReportButton.Content;
        SendReportButton.Content = "Sending…";
        SendReportStatus.Text = string.Empty;
        try
        {
            // A two-minute limit; a timeout arrives as an exception and takes the error path.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var shareCode = await uploader.UploadManualAsync(cts.Token);
            // A blank share code gives the plain thanks; otherwise the code is shown for support.
            SendReportStatus.Text = string.IsNullOrWhiteSpace(shareCode)
                ? "Report sent. Thanks!"
                : $"Sent — share {shareCode} with support.";
            DiagnosticReportDialog.ShowSuccess(this, shareCode);
        }
        catch (Exception ex)
        {
            SendReportStatus.Text = $"Couldn't send the report: {ex.Message}";
            // The dialog returns the user's choice; only TryAgain leads to another attempt.
            var outcome = DiagnosticReportDialog.ShowError(
                this,
                "Check your connection and try again, or contact support directly.",
                ex.Message,
                showSetupConsoleLink: false);
            // A retry runs the whole flow again inside this call. The outer finally runs after it,
            // so the button is re-enabled once the last attempt ends.
            if (outcome == DiagnosticReportDialog.DialogOutcome.TryAgain)
            {
                SendReportButton.IsEnabled = true;
                SendReportButton.Content = originalContent;
                await RunSendReportAsync(uploader).ConfigureAwait(true);
                return;
            }
        }
        finally
        {
            SendReportButton.IsEnabled = true;
            SendReportButton.Content = originalContent;
        }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdatesButton.IsEnabled = false;
        UpdateStatus.Text = "Checking...";
        try
        {
            // Progress reports feed OnUpdateDownloadProgress on the UI thread.
            await _updateService.CheckInteractiveAsync(new Progress<int>(OnUpdateDownloadProgress));
            UpdateStatus.Text = $"Last checked {DateTime.Now:t}";
        }
        catch (Exception ex)
        {
            UpdateStatus.Text = "Update check failed.";
            DiagnosticLogBuffer.Shared.Warn("SettingsWindow", "CheckUpdates failed", ex);
        }
        finally
        {
            // Re-enabled on every exit so a failed check can be retried.
            CheckUpdatesButton.IsEnabled = true;
            UpdateProgress.Visibility = Visibility.Collapsed;
        }
    }

    // Download progress from the provider, clamped to 0-100.
    private void OnUpdateDownloadProgress(int pct)
    {
        // Example: 120 shows as 100% and -5 as 0%.
        pct = Math.Clamp(pct, 0, 100);
        UpdateStatus.Text = $"Downloading… {pct}%";
        // The bar appears on the first report; the click handlers collapse it again when they end.
        if (UpdateProgress.Visibility != Visibility.Visible)
        {
            UpdateProgress.Visibility = Visibility.Visible;
        }
        UpdateProgress.Value = pct;
    }

    private void FooterLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        OpenUrl(e.Uri.AbsoluteUri);
        // Marked handled so the hyperlink does not also try to navigate by itself.
        e.Handled = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // Shell execution lets web links and settings URIs open in their registered handler;
            // any launch error is swallowed.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            // Browser launch failures should never break the console window.
        }
    }

    /// <summary>
    /// Detaches every instance handler attached in the constructor except PlaneMode, which the
    /// Closed lambda removes. Shared sources then hold no reference to this closed window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _activation.EntitlementChanged -= OnEntitlementChanged;
        Activated -= OnActivatedForceRefresh;
        if (_overlayHost is not null)
        {
            _overlayHost.ContinueInBackgroundRequested -= OnActivationContinuedInBackground;
        }

        if (_hostControlClient is not null)
        {
            _hostControlClient.StatusChanged -= OnHostStatusChanged;
        }

        if (_sessionController is not null)
        {
            _sessionController.StreamSettingsStatusChanged -= OnStreamSettingsStatusChanged;
        }

        // A static event, so without this line a closed window would keep receiving commits.
        StreamQualityCommit.Committed -= OnStreamQualityCommitted;

        AccountHub.ManageScryRequested -= OnAccountHubManageScry;
        AccountHub.OpenAppPageRequested -= OnAccountHubOpenAppPage;
        AccountHub.AnnualUpsellRequested -= OnAccountHubAnnualUpsell;

        base.OnClosed(e);
    }
}
