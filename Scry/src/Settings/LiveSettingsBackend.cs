/*
 * Implements the settings backend by forwarding each setting, account and plan request to injected
 * services, with most writes persisted in the settings store. A few writes also go to a live
 * component: the host control channel, the session supervisor or the device service.
 * Error-reporting consent goes through the error service's consent object, which may not exist
 * yet, so reads fall back to false and writes throw. Subscription management goes through a lazily
 * created ManageSubscriptionOpener, which ignores repeat taps and validates the minted portal link
 * before opening it. SettingsPlanStatus turns the account's access state into the Pro flag.
 */
using System.Diagnostics;
using System.Net.Http;
using BravelyAccount;
using BravelyAccount.Diagnostics;
using BravelyAccount.Offer;
using Scry.Core.Diagnostics;
using ScryLinuxHost.Services;
using ScryLinuxHost.Utilities;
using Scry.Onboarding;
using Constants = ScryLinuxHost.Utilities.Constants;

namespace Scry.Settings;

/// <summary>
/// The live settings seam over the app's settings/account services: diagnostics,
/// analytics, display and stream settings, install controls, account and plan.
/// Every member delegates to an existing service API.
/// </summary>
public sealed class LiveSettingsBackend : ISettingsBackend
{
    /// <summary>
    /// Targets opened by the Open* methods. ManageAccountUrl holds the same value as
    /// ManageSubscriptionOpener.AccountPageUrl, so the account button and the subscription fallback
    /// land on the same page; change both together.
    /// </summary>
    public const string ManageAccountUrl = "https://studio.example/account";
    public const string DeleteAccountUrl = "https://studio.example/delete-account/scry";
    public const string SupportUrl = "https://studio.example/contact?app=scry";
    public const string PrivacyUrl = "https://studio.example/privacy/scry";
    public const string TermsUrl = "https://studio.example/terms/scry";

    private readonly GuiSettingsStore settings;
    private readonly AutostartManager autostart;
    private readonly HostDeviceService device;
    private readonly EntitlementService entitlement;
    private readonly BravelyAccountService account;
    /// <summary>
    /// Receives live changes that the store alone would not apply: audio capture restarts and the
    /// diagnostics toggle.
    /// </summary>
    private readonly SessionSupervisor supervisor;
    private readonly HostServiceControl hostService;
    /// <summary>
    /// Live channel to the running host service; the display and microphone choices are pushed here
    /// as well as saved.
    /// </summary>
    private readonly Scry.Services.HostControlClient control;
    private readonly AnalyticsService analytics;
    /// <summary>
    /// Not injected; the constructor builds it.
    /// </summary>
    private readonly DiagnosticUploader diagnostics;
    /// <summary>
    /// Its Consent can be null until error reporting is ready; see RequireConsent.
    /// </summary>
    private readonly ErrorFirehoseService firehose;
    private readonly IDisplayManager displayManager;
    private readonly CaptureReadinessProbe captureReadiness;
    private readonly Scry.Services.SignOutSequence signOut;

    // Created on first use; falls back to the account page when no portal URL can be minted.
    private ManageSubscriptionOpener? manageSubscription;

    /// <summary>
    /// The uploader is built from closures rather than values, so the id token and the diagnostics
    /// flag are read at each upload; turning diagnostics off later is honoured without rebuilding
    /// it.
    /// </summary>
    public LiveSettingsBackend(
        GuiSettingsStore settings,
        AutostartManager autostart,
        HostDeviceService device,
        EntitlementService entitlement,
        BravelyAccountService account,
        SessionSupervisor supervisor,
        HostServiceControl hostService,
        Scry.Services.HostControlClient control,
        AnalyticsService analytics,
        ErrorFirehoseService firehose,
        IDisplayManager displayManager,
        CaptureReadinessProbe captureReadiness,
        Scry.Services.SignOutSequence signOut)
    {
        this.settings = settings;
        this.autostart = autostart;
        this.device = device;
        this.entitlement = entitlement;
        this.account = account;
        this.supervisor = supervisor;
        this.hostService = hostService;
        this.control = control;
        this.analytics = analytics;
        this.firehose = firehose;
        this.displayManager = displayManager;
        this.captureReadiness = captureReadiness;
        this.signOut = signOut;

        // Uploads authenticate with the account's id token.
        diagnostics = ClientDiagnostics.CreateUploader(
            bearer: () => account.GetIdTokenAsync(),
            enabled: () => settings.DiagnosticsEnabled,
            analyticsTrack: (evt, props) => analytics.Track(evt, props as System.Collections.Generic.IDictionary<string, object?>));
    }

    public bool SystemHostServiceSupported => this.hostService.IsSupported;

    public bool SystemHostServiceInstalled => this.hostService.IsInstalled;

    /// <summary>
    /// Tracks the request, then the outcome; a false result from InstallAsync is recorded as
    /// dismissed. Returns the installed state read afterwards, not InstallAsync's result. If
    /// InstallAsync throws, the second event is skipped and the exception reaches the caller.
    /// </summary>
    public async Task<bool> InstallSystemHostServiceAsync(CancellationToken ct = default)
    {
        this.analytics.Track(
            "system_service_install_requested",
            new Dictionary<string, object?> { ["surface"] = "settings" });
        var installNow = await this.hostService.InstallAsync(ct).ConfigureAwait(false);
        this.analytics.Track(
            installNow ? "system_service_installed" : "system_service_install_dismissed",
            new Dictionary<string, object?> { ["surface"] = "settings" });
        return this.hostService.IsInstalled;
    }

    /// <summary>
    /// No request event here; the uninstalled event is tracked whenever UninstallAsync returns
    /// normally. The return value is IsInstalled, so true means the service is still installed.
    /// </summary>
    public async Task<bool> UninstallSystemHostServiceAsync(CancellationToken ct = default)
    {
        await this.hostService.UninstallAsync(ct).ConfigureAwait(false);
        this.analytics.Track(
            "system_service_uninstalled",
            new Dictionary<string, object?> { ["surface"] = "settings" });
        return this.hostService.IsInstalled;
    }

    /// <summary>
    /// Unlike install and uninstall, these events are tagged with the main surface, and the method
    /// returns RestartAsync's own result rather than re-reading state.
    /// </summary>
    public async Task<bool> RestartSystemHostServiceAsync(CancellationToken ct = default)
    {
        this.analytics.Track(
            "system_service_restart_requested",
            new Dictionary<string, object?> { ["surface"] = "main" });
        var restarted = await this.hostService.RestartAsync(ct).ConfigureAwait(false);
        this.analytics.Track(
            restarted ? "system_service_restarted" : "system_service_restart_failed",
            new Dictionary<string, object?> { ["surface"] = "main" });
        return restarted;
    }

    /// <summary>
    /// A stored name wins only when it has visible text. A stored "  " counts as unset and the
    /// device service's name is shown instead.
    /// </summary>
    public string DeviceName =>
        !string.IsNullOrWhiteSpace(this.settings.DeviceName) ? this.settings.DeviceName! : this.device.DeviceName;

    /// <summary>
    /// Writes both places without validation; storing a blank name makes the getter fall back to
    /// the device's value.
    /// </summary>
    public void SetDeviceName(string deviceName)
    {
        this.settings.DeviceName = deviceName;
        this.device.SetDeviceName(deviceName);
    }

    public bool AutostartEnabled => this.autostart.IsEnabled();

    public bool SetAutostartEnabled(bool enabled) => this.autostart.SetEnabled(enabled);

    public string CaptureBackend => this.settings.CaptureBackend;

    public void SetCaptureBackend(string backend) => this.settings.CaptureBackend = backend;

    public bool ShareHostMicrophone => this.settings.ShareHostMicrophone;

    /// <summary>
    /// The host's mic toggle applies live when no system service is installed or the
    /// running service is not older than this app's version.
    /// </summary>
    public bool HostMicrophoneAppliesLive =>
        !this.hostService.IsInstalled ||
        !HostServiceControl.IsOlder(this.control.RunningServiceVersion, Constants.Version);

    /// <summary>
    /// Saves the flag, tells the host, and then restarts audio capture, so the restart happens only
    /// after both the store and the host have the new value.
    /// </summary>
    public void SetShareHostMicrophone(bool enabled)
    {
        this.settings.ShareHostMicrophone = enabled;
        this.control.SetHostMicrophone(enabled);
        supervisor.RestartAudioCapture();
    }

    /// <summary>
    /// The getter does not return the stored flag directly. It passes whether the installed build
    /// is a prerelease to the store's resolver, so the value read back is the resolver's answer,
    /// not simply the last value set.
    /// </summary>
    public bool BetaUpdates => this.settings.ResolveBetaUpdates(Scry.Services.VelopackUpdateService.InstalledIsPrerelease());

    public void SetBetaUpdates(bool enabled) => this.settings.BetaUpdates = enabled;

    public string Version => Constants.Version;

    /// <summary>Manual, user-initiated update check.</summary>
    public Task CheckForUpdatesAsync() => App.CheckForUpdatesInteractiveAsync();

    public string DeviceId => this.device.DeviceId;

    public string? PairingCode => this.device.PairingCode;

    public CaptureReadiness GetCaptureReadiness() => this.captureReadiness.Probe();

    // display picker
    public System.Collections.Generic.IReadOnlyList<DisplayInfo> GetDisplayOptions() => this.displayManager.Enumerate();

    public bool SupportsDisplaySwitching => this.displayManager.SupportsSwitching;

    /// <summary>
    /// Null is allowed and goes to the host control unchanged.
    /// </summary>
    public int? PreferredDisplayId
    {
        get => this.settings.PreferredDisplayId;
        set
        {
            this.settings.PreferredDisplayId = value;
            this.control.SetPreferredDisplay(value);
        }
    }

    /// <summary>
    /// The preset and the JSON are stored independently; nothing here keeps them consistent.
    /// </summary>
    public string StreamQualityPreset
    {
        get => this.settings.StreamQualityPreset;
        set => this.settings.StreamQualityPreset = value;
    }

    public string StreamQualitySettingsJson
    {
        get => this.settings.StreamQualitySettingsJson;
        set => this.settings.StreamQualitySettingsJson = value;
    }

    // sidebar preferences
    public bool PlaneModeEnabled
    {
        get => this.settings.PlaneModeEnabled;
        set => this.settings.PlaneModeEnabled = value;
    }

    public bool SendSystemShortcuts
    {
        get => this.settings.SendSystemShortcuts;
        set => this.settings.SendSystemShortcuts = value;
    }

    public bool AutomaticResolution
    {
        get => this.settings.AutomaticResolution;
        set => this.settings.AutomaticResolution = value;
    }

    // diagnostics + analytics
    public bool DiagnosticsEnabled
    {
        get => this.settings.DiagnosticsEnabled;
        set
        {
            // The uploader's enabled closure reads this same stored flag, so uploads follow the
            // new value; the supervisor is told separately.
            this.settings.DiagnosticsEnabled = value;
            this.supervisor.SetDiagnosticsEnabled(value);
        }
    }

    public bool VerboseDiagnostics
    {
        get => this.settings.VerboseDiagnostics;
        set => this.settings.VerboseDiagnostics = value;
    }

    public bool IsVerboseDiagnosticsActive => this.settings.IsVerboseDiagnosticsActive;

    /// <summary>
    /// Returns false while consent is not ready instead of throwing as the setters do.
    /// </summary>
    public Task<bool> GetErrorTelemetryEnabledAsync(CancellationToken ct = default) =>
        this.firehose.Consent?.IsEnabledAsync(ct) ?? Task.FromResult(false);

    /// <summary>
    /// Enabling returns null. Disabling returns whatever TryRequestOptOutAsync decides. Both paths
    /// throw InvalidOperationException while consent is not ready.
    /// </summary>
    public async Task<BravelyAccount.Diagnostics.ConsentToggleResult?> SetErrorTelemetryEnabledAsync(
        bool enabled,
        CancellationToken ct = default)
    {
        var consent = RequireConsent();
        if (enabled)
        {
            await consent.EnableAsync(ct).ConfigureAwait(false);
            return null;
        }

        return await consent.TryRequestOptOutAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// True only for an EU region where the prompt has not been shown. The second check is awaited
    /// only when the first is true.
    /// </summary>
    public async Task<bool> NeedsEuOptInPromptAsync(CancellationToken ct = default)
    {
        var consent = this.firehose.Consent;
        if (consent is null)
        {
            return false;
        }

        return await consent.IsEuRegionAsync(ct).ConfigureAwait(false)
            && !await consent.IsEuOptInShownAsync(ct).ConfigureAwait(false);
    }

    public Task ConfirmEuOptInAsync(CancellationToken ct = default) =>
        RequireConsent().ConfirmEuOptInAsync(ct);

    public Task DismissEuOptInAsync(CancellationToken ct = default) =>
        RequireConsent().DismissEuOptInAsync(ct);

    /// <summary>
    /// Constant false here; no consent state is consulted.
    /// </summary>
    public Task<bool> NeedsOptOutNoteAsync(CancellationToken ct = default) => Task.FromResult(false);

    public Task KeepErrorTelemetryEnabledAsync(CancellationToken ct = default) =>
        RequireConsent().KeepEnabledAsync(ct);

    public Task ConfirmErrorTelemetryOptOutAsync(CancellationToken ct = default) =>
        RequireConsent().ConfirmOptOutAsync(ct);

    /// <summary>
    /// False while consent is not ready.
    /// </summary>
    public Task<bool> IsErrorTelemetryChoiceUnreadableAsync(CancellationToken ct = default) =>
        this.firehose.Consent?.IsUnreadableAsync(ct) ?? Task.FromResult(false);

    /// <summary>
    /// Unlike SetErrorTelemetryEnabledAsync, false goes straight to ConfirmOptOutAsync and skips
    /// TryRequestOptOutAsync.
    /// </summary>
    public Task RecordErrorTelemetryChoiceAsync(bool enabled, CancellationToken ct = default) =>
        enabled ? RequireConsent().EnableAsync(ct) : RequireConsent().ConfirmOptOutAsync(ct);

    /// <summary>
    /// The single place where consent calls fail early when error reporting is not ready.
    /// </summary>
    private ErrorTelemetryConsent RequireConsent() =>
        this.firehose.Consent ?? throw new InvalidOperationException("Error reporting is not ready yet.");

    /// <summary>
    /// The host state is written to the log first so it is part of the upload. The bare catch also
    /// swallows cancellation during that step, so the upload still runs with the same token.
    /// </summary>
    public async Task<string?> SendDiagnosticReportAsync(CancellationToken ct = default)
    {
        // Enrich the log with the host service's state before uploading.
        // Every failure is ignored (capture is best-effort).
        try
        {
            await ScryLinuxHost.Services.HostServiceDiagnostics.CaptureToLogAsync(
                    this.hostService.State,
                    this.control.IsConnected,
                    this.control.PermissionDenied,
                    Scry.Services.HostControlClient.ProbeControlSocketPath(),
                    this.control.RunningServiceVersion,
                    this.hostService.InstalledVersion,
                    ct,
                    this.control.LatestStatus?.HostAudio)
                .ConfigureAwait(false);
        }
        catch
        {
            // Diagnostics are auxiliary; the report must still be sent.
        }

        return await this.diagnostics.UploadManualAsync(ct).ConfigureAwait(false);
    }

    public bool AnalyticsEnabled
    {
        // Stored inverted as an opt-out flag.
        get => !this.settings.AnalyticsOptOut;
        set => this.settings.AnalyticsOptOut = !value;
    }

    // account + plan
    public bool IsPro => SettingsPlanStatus.IsActive(this.account.Access, this.entitlement.IsPro);

    /// <summary>
    /// Signed-out users get no server call. Failures other than cancellation are logged and
    /// swallowed, while cancellation propagates to the caller.
    /// </summary>
    public async Task RefreshPlanAsync(CancellationToken ct = default)
    {
        if (!this.account.IsSignedIn)
        {
            return;
        }

        try
        {
            await this.account.ReadAccessAsync(BravelyEntitlementReadKind.SettingsCacheOrRefresh, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A refresh failure leaves the last server-confirmed answer standing.
            DiagnosticLogBuffer.Shared.Add("warn", "entitlement",
                "Settings plan refresh failed; the last answer stands", ex);
        }
    }

    public bool IsSignedIn => this.account.IsSignedIn;

    public string? SignedInEmail => this.account.SignedInEmail;

    public System.Collections.Generic.IReadOnlyList<string> ActiveEntitlements =>
        this.entitlement.ActiveEntitlements;

    /// <summary>
    /// The opener is created once and reused, so its in-flight guard spans calls; its delegates
    /// read account state fresh each time. A repeat tap during an open returns without opening
    /// anything. Every exception is logged here, including cancellation.
    /// </summary>
    public async Task OpenManageSubscriptionAsync(string surface = "settings", CancellationToken ct = default)
    {
        this.manageSubscription ??= new ManageSubscriptionOpener(
            isSignedIn: () => this.account.IsSignedIn,
            mintPortalUrl: ct => this.account.GetSubscriptionPortalUrlAsync(ct),
            openUrl: OpenSystemBrowser,
            opened: (from, usedFallback) => this.analytics.Track(
                "subscription_management_opened",
                new Dictionary<string, object?>
                {
                    ["surface"] = from,
                    ["used_fallback"] = usedFallback,
                }));
        try
        {
            await this.manageSubscription.OpenAsync(surface, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "OpenManageSubscriptionAsync: could not open the billing page", ex);
        }
    }

    /// <summary>
    /// These open fixed pages; OpenSystemBrowser swallows any failure, so none of them reports an
    /// error.
    /// </summary>
    public void OpenManageAccount() => OpenSystemBrowser(ManageAccountUrl);

    public void OpenDeleteAccount() => OpenSystemBrowser(DeleteAccountUrl);

    public void OpenSupport() => OpenSystemBrowser(SupportUrl);

    public void OpenPrivacyPolicy() => OpenSystemBrowser(PrivacyUrl);

    public void OpenTermsOfService() => OpenSystemBrowser(TermsUrl);

    public Task<System.Collections.Generic.IReadOnlyList<string>> GetAccountEntitlementLookupKeysAsync(CancellationToken ct = default) =>
        this.account.GetAccountEntitlementLookupKeysAsync(ct);

    /// <summary>Opens the public marketing page for a studio app.</summary>
    public void OpenAppMarketingPage(string appSlug)
    {
        // A blank slug opens nothing.
        if (string.IsNullOrWhiteSpace(appSlug))
        {
            return;
        }

        // The slug is trimmed and lowercased before it is appended, so " Foo " becomes "foo".
        OpenSystemBrowser("https://studio.example/" + appSlug.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// Opens direct annual checkout from the billing hub. Returns false on any failure
    /// (failures are logged) so the UI can offer a manage fallback.
    /// </summary>
    public async Task<bool> OpenAnnualUpsellCheckoutAsync(CancellationToken ct = default)
    {
        // Tracked before the attempt, so failed checkouts are counted too.
        this.analytics.Track("annual_upsell_opened", new Dictionary<string, object?> { ["source"] = "account_hub" });
        try
        {
            var result = await this.account.OpenCheckoutAsync(OfferSlot.Annual, ct).ConfigureAwait(false);
            // An unsuccessful result or a blank link returns false without opening anything. The
            // catch below also turns cancellation and other exceptions into false.
            if (!result.Succeeded || string.IsNullOrWhiteSpace(result.CheckoutUrl))
            {
                return false;
            }

            OpenSystemBrowser(result.CheckoutUrl!);
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "OpenAnnualUpsellCheckoutAsync: checkout session creation failed", ex);
            return false;
        }
    }

    /// <summary>Signs out via the shared sign-out sequence.</summary>
    public Task SignOutAsync(CancellationToken ct = default) =>
        this.signOut.RunAsync("settings", ct);

    /// <summary>Forwards an analytics event to the shared AnalyticsService.</summary>
    public void Track(string eventName, System.Collections.Generic.IDictionary<string, object?>? properties = null) =>
        this.analytics.Track(eventName, properties);

    /// <summary>
    /// Tries xdg-open first and then the shell's URL handler; a failure of both is swallowed, so
    /// callers never see an error.
    /// </summary>
    private void OpenSystemBrowser(string url)
    {
        try
        {
            // Without a shell, ArgumentList passes the URL as one argument, so characters in it
            // are not reinterpreted by a shell.
            var startInfo = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            startInfo.ArgumentList.Add(url);
            Process.Start(startInfo);
        }
        catch
        {
            // Fallback when xdg-open is unavailable: the OS URL handler.
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // Nothing else we can do; the UI stays responsive without the browser.
            }
        }
    }
}

/// <summary>
/// Manage-subscription opening: mint the signed-in portal URL and open it; on any
/// failure or an unusable mint, fall back to the account page.
/// </summary>
internal sealed class ManageSubscriptionOpener
{
    public const string AccountPageUrl = "https://studio.example/account";

    private readonly Func<bool> isSignedIn;
    private readonly Func<CancellationToken, Task<string?>> mintPortalUrl;
    private readonly Action<string> openUrl;
    private readonly Action<string, bool> opened; // (surface, used_fallback)
    /// <summary>
    /// 0 when idle and 1 while an open is running; it is only touched atomically.
    /// </summary>
    private int inFlight;

    public ManageSubscriptionOpener(
        Func<bool> isSignedIn,
        Func<CancellationToken, Task<string?>> mintPortalUrl,
        Action<string> openUrl,
        Action<string, bool> opened)
    {
        this.isSignedIn = isSignedIn;
        this.mintPortalUrl = mintPortalUrl;
        this.openUrl = openUrl;
        this.opened = opened;
    }

    /// <summary>
    /// Opens the manage page and returns the chosen destination (portal or the
    /// account-page fallback), or null when an open is already in flight.
    /// </summary>
    public async Task<string?> OpenAsync(string surface, CancellationToken ct = default)
    {
        // Exchange stores 1 and returns the old value. A second tap sees 1 and returns null
        // without tracking or opening; the first tap saw 0 and proceeds.
        if (Interlocked.Exchange(ref this.inFlight, 1) == 1)
        {
            return null; // already opening; ignore the re-tap
        }

        try
        {
            // A null from MintAsync means the account page is used, and it is reported with
            // used_fallback true.
            var portal = await this.MintAsync(ct).ConfigureAwait(false);
            var destination = portal ?? AccountPageUrl;
            // The analytics callback runs before the URL is opened.
            this.opened(surface, portal is null);
            this.openUrl(destination);
            return destination;
        }
        finally
        {
            // Reset in finally so a throw or cancellation does not block later opens.
            Volatile.Write(ref this.inFlight, 0);
        }
    }

    /// <summary>
    /// Returns null without minting when signed out. Rethrows cancellation only when this token
    /// asked for it; any other exception, or a result that is not a usable https link, becomes
    /// null.
    /// </summary>
    private async Task<string?> MintAsync(CancellationToken ct)
    {
        if (!this.isSignedIn())
        {
            return null;
        }

        string? minted;
        try
        {
            minted = await this.mintPortalUrl(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // Mint failure → the account page is the fallback destination.
            return null;
        }

        return IsHttpsUrl(minted) ? minted : null;
    }

    /// <summary>
    /// Needs an absolute URI with the https scheme and a non-empty host. A relative path, a file
    /// path or another scheme is rejected.
    /// </summary>
    internal static bool IsHttpsUrl(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && !string.IsNullOrEmpty(uri.Host);
    }
}

/// <summary>
/// Decides whether the plan shows as active from the server's access answer.
/// </summary>
public static class SettingsPlanStatus
{
    /// <summary>
    /// Follows the server answer once it is resolved; while unresolved, the local
    /// signal is used.
    /// </summary>
    public static bool IsActive(BravelyAccount.Onboarding.AccessState access, bool localSignalWhileResolving) =>
        access.Kind switch
        {
            BravelyAccount.Onboarding.AccessStateKind.Unresolved => localSignalWhileResolving,
            BravelyAccount.Onboarding.AccessStateKind.ActivePlan => true,
            BravelyAccount.Onboarding.AccessStateKind.ActiveDeviceOwner => true,
            _ => false,
        };
}
