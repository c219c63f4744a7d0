// The Linux settings backend seam.

using ScryLinuxHost.Services;
using CaptureReadiness = ScryLinuxHost.Services.CaptureReadiness;

namespace Scry.Settings;

/// <summary>
/// Each Settings row reads and writes through this interface. Some values are get-only with a Set
/// method, and others are plain properties.
/// </summary>
public interface ISettingsBackend
{
    string DeviceName { get; }
    /// <summary>
    /// DeviceName has no setter, so renames always go through this method.
    /// </summary>
    void   SetDeviceName(string deviceName);

    // ---- Background + lifecycle ------------------------------------------------
    // Per-user autostart entry state.
    bool   AutostartEnabled { get; }
    /// <summary>
    /// The bool result lets the row tell whether the change took. Re-read AutostartEnabled instead
    /// of assuming it flipped.
    /// </summary>
    bool   SetAutostartEnabled(bool enabled);
    // System host service controls. `SystemHostServiceSupported` = service definition available on
    // this install.
    bool   SystemHostServiceSupported { get; }
    /// <summary>
    /// Offer install, uninstall and restart only when SystemHostServiceSupported is true. Each
    /// reports success as a bool.
    /// </summary>
    bool   SystemHostServiceInstalled { get; }
    Task<bool> InstallSystemHostServiceAsync(CancellationToken ct = default);
    Task<bool> UninstallSystemHostServiceAsync(CancellationToken ct = default);
    Task<bool> RestartSystemHostServiceAsync(CancellationToken ct = default);

    // ---- Capture backend (Linux-only field) -------------------------------------
    string CaptureBackend { get; }
    /// <summary>
    /// The backend is an unconstrained string, so pass only values the host recognises.
    /// </summary>
    void   SetCaptureBackend(string backend);

    // ---- Audio capture toggle ----------------------------------------------------
    bool   ShareHostMicrophone { get; }
    // Whether a change takes effect immediately; when false the UI says "next connection".
    bool   HostMicrophoneAppliesLive { get; }
    /// <summary>
    /// Check HostMicrophoneAppliesLive before telling the user the change is immediate.
    /// </summary>
    void   SetShareHostMicrophone(bool enabled);

    // ---- Updates -----------------------------------------------------------------
    // When true, the host prefers the beta release feed over the stable feed.
    bool   BetaUpdates { get; }
    void   SetBetaUpdates(bool enabled);

    string Version { get; }
    Task   CheckForUpdatesAsync();

    // ---- Identity ----------------------------------------------------------------
    string DeviceId     { get; }
    /// <summary>
    /// Both are get-only, so the settings screen only displays them.
    /// </summary>
    string PairingCode  { get; }

    // ---- Capture readiness + display options -------------------------------------
    CaptureReadiness                       GetCaptureReadiness();
    IReadOnlyList<DisplayInfo>             GetDisplayOptions();
    /// <summary>
    /// Show the display picker only when this is true. A pinned PreferredDisplayId should be an Id
    /// from GetDisplayOptions.
    /// </summary>
    bool                                   SupportsDisplaySwitching { get; }
    // null = follow cursor; non-null = pin to a specific display Id.
    int?                                   PreferredDisplayId { get; set; }

    // ---- Video quality settings --------------------------------------------------
    string                                   StreamQualityPreset       { get; set; }
    /// <summary>
    /// The preset and the JSON are both plain strings with no validation here, so writers must keep
    /// them consistent with each other.
    /// </summary>
    string                                   StreamQualitySettingsJson { get; set; }

    // ---- Plane mode --------------------------------------------------------------
    bool   PlaneModeEnabled { get; set; }

    // ---- Send OS/system keyboard shortcuts --------------------------------------
    // When true, system shortcuts are sent to the remote side instead of being consumed locally.
    bool   SendSystemShortcuts { get; set; }

    // ---- Automatic resolution ----------------------------------------------------
    bool   AutomaticResolution { get; set; }

    // ---- Diagnostics -------------------------------------------------------------
    bool   DiagnosticsEnabled { get; set; }
    bool   VerboseDiagnostics { get; set; }
    /// <summary>
    /// VerboseDiagnostics is the stored choice, and this reports whether verbose output is actually
    /// in effect. The two can differ.
    /// </summary>
    bool   IsVerboseDiagnosticsActive { get; }

    // Automatic error reporting toggle.
    Task<bool> GetErrorTelemetryEnabledAsync(CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle null before reading it.
    /// </summary>
    Task<BravelyAccount.Diagnostics.ConsentToggleResult?> SetErrorTelemetryEnabledAsync(bool enabled, CancellationToken ct = default);

    // One-shot EU opt-in prompt: the gate, then the user's confirm or dismiss.
    Task<bool> NeedsEuOptInPromptAsync(CancellationToken ct = default);
    Task ConfirmEuOptInAsync(CancellationToken ct = default);
    /// <summary>
    /// Confirm and dismiss are alternative endings of the same one-shot prompt. Call only one after
    /// the gate returns true.
    /// </summary>
    Task DismissEuOptInAsync(CancellationToken ct = default);

    // Opt-out note: the gate, then keep reporting on or confirm turning it off.
    Task<bool> NeedsOptOutNoteAsync(CancellationToken ct = default);
    Task KeepErrorTelemetryEnabledAsync(CancellationToken ct = default);
    /// <summary>
    /// Keep and confirm are alternative endings of the opt-out note.
    /// </summary>
    Task ConfirmErrorTelemetryOptOutAsync(CancellationToken ct = default);
    // Whether the stored error-reporting choice could not be read.
    Task<bool>        IsErrorTelemetryChoiceUnreadableAsync(CancellationToken ct = default);
    Task RecordErrorTelemetryChoiceAsync(bool enabled, CancellationToken ct = default);
    // On-demand, user-initiated diagnostic report. Returns a human status line for the Settings row.
    Task<string> SendDiagnosticReportAsync(CancellationToken ct = default);

    // ---- Analytics ---------------------------------------------------------------
    bool   AnalyticsEnabled { get; set; }

    // Active plan source of truth for Pro gating. `RefreshPlanAsync` refreshes it.
    bool   IsPro { get; }
    /// <summary>
    /// IsPro reads cached state, so await this before a gating decision that must be current.
    /// </summary>
    Task   RefreshPlanAsync(CancellationToken ct = default);
    // ---- Account -----------------------------------------------------------------
    // `false` when no session.
    bool   IsSignedIn { get; }
    string SignedInEmail { get; }
    // The set of currently-active entitlement lookup keys on the cached snapshot.
    IReadOnlyList<string> ActiveEntitlements { get; }
    // The account's entitlement lookup keys fetched from the server.
    Task<IReadOnlyList<string>> GetAccountEntitlementLookupKeysAsync(CancellationToken ct = default);

    // Open the "Manage subscription" page in the default browser.
    Task   OpenManageSubscriptionAsync(string surface = "settings", CancellationToken ct = default);
    // Open the hosted account management page.
    void   OpenManageAccount();
    // Open the "Delete account" page in the default browser.
    void   OpenDeleteAccount();
    // Open the support page.
    void   OpenSupport();
    // Open the privacy policy page.
    void   OpenPrivacyPolicy();
    // Open the terms of service page.
    void   OpenTermsOfService();
    // Open a product's public landing page.
    void   OpenAppMarketingPage(string appSlug);

    // Open the annual upsell checkout. Returns true if the offer URL resolved and opened.
    Task<bool> OpenAnnualUpsellCheckoutAsync(CancellationToken ct = default);

    /// <summary>
    /// After sign-out, IsSignedIn, SignedInEmail and ActiveEntitlements no longer describe a
    /// session.
    /// </summary>
    Task   SignOutAsync(CancellationToken ct = default);

    void   Track(string eventName, IDictionary<string, object>? properties = null);

}
