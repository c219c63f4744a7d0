/*
 * Backs the settings screen. It reads the stored settings from an ISettingsBackend in the
 * constructor and exposes them as observable properties. Each user change goes back to the backend
 * through the matching On…Changed hook, which usually also records a Track analytics event. Code
 * that sets a value itself wraps the assignment in _suppressPersist, and the hooks return early
 * while that flag is set. Longer operations run as async relay commands with busy flags and resume
 * on the captured context; these cover the host service install, diagnostic reports, sign-out and
 * error-telemetry consent. Navigation is left to subscribers through the SignedOut,
 * UnlockProRequested and AccountHubRequested events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scry.Services;
using Scry.Settings;
using ScryLinuxHost.Services;
using BravelyAccount.Diagnostics;

namespace Scry.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Most values are assigned straight to backing fields, which skips the generated change hooks,
    /// so nothing is persisted or tracked during construction.
    /// </summary>
    public SettingsViewModel(ISettingsBackend backend)
    {
        _backend = backend;
        SystemHostServiceSupported = backend.SystemHostServiceSupported;
        // Stays set while the fields are seeded, so any hook that does run returns early.
        _suppressPersist = true;
        _deviceName = backend.DeviceName;
        _autostartEnabled = backend.AutostartEnabled;
        _systemHostServiceInstalled = backend.SystemHostServiceInstalled;
        // The stored token is mapped to a display string such as "X11", so the value matches an
        // entry in CaptureBackendOptions.
        _selectedCaptureBackend = NormalizeForDisplay(backend.CaptureBackend);
        _betaUpdates = backend.BetaUpdates;
        _shareHostMicrophone = backend.ShareHostMicrophone;
        _hostMicrophoneAppliesLive = backend.HostMicrophoneAppliesLive;
        _diagnosticsEnabled = backend.DiagnosticsEnabled;
        _verboseDiagnostics = backend.IsVerboseDiagnosticsActive;
        _analyticsEnabled = backend.AnalyticsEnabled;
        // Started without awaiting. The error-telemetry switch and prompts fill in when the
        // backend calls complete, and that method handles its own failures and its own
        // suppression.
        _ = LoadErrorTelemetryStateAsync();
        DeviceId = backend.DeviceId;
        PairingCode = backend.PairingCode;
        _selectedDisplayId = backend.PreferredDisplayId;
        // Normalized through GuiSettingsStore before it reaches the preset picker.
        _selectedQualityPreset = GuiSettingsStore.NormalizeQualityPreset(backend.StreamQualityPreset);
        _planeModeEnabled = backend.PlaneModeEnabled;
        _sendSystemShortcuts = backend.SendSystemShortcuts;
        _automaticResolution = backend.AutomaticResolution;
        Version = backend.Version;
        _suppressPersist = false;
        // These run after the flag is cleared; the properties they set have no hooks that persist
        // anything.
        RefreshProState();
        RefreshCaptureReadiness();
    }

    /// <summary>
    /// Re-reads whether the host microphone setting applies live so the caption stays current.
    /// </summary>
    public void RefreshHostMicrophoneState() =>
        HostMicrophoneAppliesLive = _backend.HostMicrophoneAppliesLive;

    /// <summary>
    /// Keyed on the display string, not the token; every selection other than "Automatic" gets the
    /// override note.
    /// </summary>
    public string CaptureBackendNote =>
        SelectedCaptureBackend == "Automatic"
            ? "Scry detects X11 or Wayland for you. Changing this applies after a restart."
            : "Override the detected display server. Applies after a restart.";

    /// <summary>Fired when SignOutAsync completes.</summary>
    public event Action? SignedOut;

    /// <summary>
    /// Version, DeviceId and PairingCode are get-only, are read once in the constructor and never
    /// change afterwards.
    /// </summary>
    public string Version { get; }

    [RelayCommand]
    private async Task CheckForUpdates()
    {
        // Re-entry guard: a second call while a check is running returns at once. The finally
        // clears the flag even when the backend throws, and the exception still reaches the
        // command.
        if (IsCheckingForUpdates) return;
        IsCheckingForUpdates = true;
        try { await _backend.CheckForUpdatesAsync(); }
        finally { IsCheckingForUpdates = false; }
    }

    public string DeviceId { get; }

    public string PairingCode { get; }

    [ObservableProperty]
    private string _deviceName = string.Empty;

    /// <summary>
    /// Runs on every change of DeviceName, including the write-back in SaveDeviceName, which is why
    /// that method clears the flag after its assignment.
    /// </summary>
    partial void OnDeviceNameChanged(string value) => DeviceNameDirty = true;

    [ObservableProperty]
    private string _selectedCaptureBackend = "Automatic";

    partial void OnSelectedCaptureBackendChanged(string value)
    {
        // The note is refreshed before the suppression check, so it follows changes the code makes
        // itself as well as user changes.
        OnPropertyChanged(nameof(CaptureBackendNote));
        if (_suppressPersist) return;
        // Persisted and tracked as the token, for example "Wayland" becomes "wayland".
        _backend.SetCaptureBackend(ToToken(value));
        _backend.Track("settings_capture_backend_changed",
            new Dictionary<string, object?> { ["backend"] = ToToken(value) });
    }

    [ObservableProperty]
    private bool _betaUpdates;

    /// <summary>
    /// Same pattern as the other toggles: return when suppressed, persist the value, then track it.
    /// </summary>
    partial void OnBetaUpdatesChanged(bool value)
    {
        if (_suppressPersist) return;
        _backend.SetBetaUpdates(value);
        _backend.Track("settings_beta_updates_changed",
            new Dictionary<string, object?> { ["enabled"] = value });
    }

    [ObservableProperty]
    private bool _shareHostMicrophone;

    [ObservableProperty]
    private bool _hostMicrophoneAppliesLive;

    partial void OnShareHostMicrophoneChanged(bool value)
    {
        // The caption is refreshed before the suppression check, as in the capture-backend hook.
        OnPropertyChanged(nameof(ShareHostMicrophoneCaption));
        if (_suppressPersist) return;
        _backend.SetShareHostMicrophone(value);
        _backend.Track("host_microphone_setting_changed",
            new Dictionary<string, object?> { ["enabled"] = value });
    }

    /// <summary>
    /// The caption depends on whether the setting applies live or from the next session,
    /// hence the extra property notification.
    /// </summary>
    partial void OnHostMicrophoneAppliesLiveChanged(bool value) =>
        OnPropertyChanged(nameof(ShareHostMicrophoneCaption));

    /// <summary>
    /// Four cases. On and live gives the on caption, on and not live the next-session on caption,
    /// off and live the off caption, and off and not live the next-session off caption. Both inputs
    /// raise a notification for this property when they change.
    /// </summary>
    public string ShareHostMicrophoneCaption => ShareHostMicrophone
        ? (HostMicrophoneAppliesLive ? ShareHostMicrophoneOnCaption : ShareHostMicrophoneOnNextSessionCaption)
        : (HostMicrophoneAppliesLive ? ShareHostMicrophoneOffCaption : ShareHostMicrophoneOffNextSessionCaption);

    public const string ShareHostMicrophoneOnNextSessionCaption =
        "Applies to the next session. Scry only sends host microphone audio when this is on.";
    public const string ShareHostMicrophoneOffNextSessionCaption =
        "Applies to the next session. Remote clients receive this computer's screen without host microphone audio.";
    public const string ShareHostMicrophoneLabel = "Share this computer's microphone";
    public const string ShareHostMicrophoneOffCaption =
        "Off by default. Remote clients receive this computer's screen without host microphone audio.";
    public const string ShareHostMicrophoneOnCaption =
        "Scry only sends host microphone audio when this is on.";

    /// <summary>
    /// Holds the state the backend reported, which can differ from what the user last requested.
    /// </summary>
    [ObservableProperty]
    private bool _systemHostServiceInstalled;
    [ObservableProperty] private bool _systemHostServiceBusy;
    [ObservableProperty] private string? _systemHostServiceMessage;

    /// <summary>Whether the boot-launched host service option is available on this build.</summary>
    public bool SystemHostServiceSupported { get; }

    /// <summary>
    /// Installs or removes the boot-launched host service. If the outcome differs from the request,
    /// the switch shows the actual state and says why, so the per-user autostart option is still the working fallback.
    /// </summary>
    [RelayCommand]
    private async Task ToggleSystemHostService(bool requested)
    {
        // Ignored while a request is in flight, so flipping the switch again can't start an
        // install and an uninstall in parallel.
        if (_suppressPersist || SystemHostServiceBusy) return;
        SystemHostServiceBusy = true;
        try
        {
            // The backend returns the state it actually reached. For example, requesting true and
            // getting false means the install did not happen.
            var actual = requested
                ? await _backend.InstallSystemHostServiceAsync()
                : await _backend.UninstallSystemHostServiceAsync();
            // Written under suppression like the other internal sets. This also makes this command
            // and ToggleAutostart return early if they are invoked during the assignment.
            _suppressPersist = true;
            SystemHostServiceInstalled = actual;
            _suppressPersist = false;
            // Null clears any earlier message once the outcome matches the request; otherwise the
            // text depends on which direction failed.
            SystemHostServiceMessage = actual == requested
                ? null
                : requested
                    ? "Couldn't turn the host service on. You may have cancelled the password prompt — try again."
                    : "Couldn't turn the host service off — it's still running. Try again, or send a diagnostic report so we can look into it.";
        }
        finally
        {
            // Runs even if the backend throws, so the busy flag is never left set; the exception
            // itself is not caught here.
            SystemHostServiceBusy = false;
        }
    }

    [ObservableProperty]
    private bool _autostartEnabled;

    [RelayCommand]
    private void ToggleAutostart(bool requested)
    {
        if (_suppressPersist) return;
        // A synchronous backend call that returns the resulting autostart state.
        var actual = _backend.SetAutostartEnabled(requested);
        // Only a mismatch is written back; a successful request leaves the property unchanged.
        if (actual != requested)
        {
            _suppressPersist = true;
            AutostartEnabled = actual;
            _suppressPersist = false;
        }
        // Records the actual outcome, so a refused request is tracked as the state that stuck.
        _backend.Track("settings_autostart_changed",
            new Dictionary<string, object?> { ["enabled"] = actual });
    }

    [RelayCommand]
    private void SaveDeviceName()
    {
        // Null becomes empty and surrounding whitespace is dropped, so "  Den PC " is saved as
        // "Den PC".
        var trimmed = (DeviceName ?? string.Empty).Trim();
        _backend.SetDeviceName(trimmed);
        _suppressPersist = true;
        // The name is read back from the backend rather than reusing trimmed, so the field shows
        // whatever the backend stored.
        DeviceName = _backend.DeviceName;
        _suppressPersist = false;
        // Cleared after the write-back, because that assignment marks the name dirty again.
        DeviceNameDirty = false;
        _backend.Track("settings_device_name_changed");
    }

    [ObservableProperty] private bool _deviceNameDirty;

    // ── Diagnostics ─────────────────────────────────────────────────────────────

    [ObservableProperty] private bool _isSendingDiagnostics;
    [ObservableProperty] private string? _diagnosticCode;
    [ObservableProperty] private string? _diagnosticError;

    [RelayCommand]
    private async Task SendDiagnosticReport()
    {
        if (IsSendingDiagnostics) return;
        IsSendingDiagnostics = true;
        // Both outcome fields are cleared first, so a new attempt never shows the previous code or
        // error.
        DiagnosticCode = null;
        DiagnosticError = null;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the properties below are
            // set there and not on a thread-pool thread.
            var code = await _backend.SendDiagnosticReportAsync().ConfigureAwait(true);
            // A blank code still counts as success and is replaced by a thank-you line; otherwise
            // the code itself is shown.
            DiagnosticCode = string.IsNullOrWhiteSpace(code)
                ? "Report sent. Thank you."
                : code;
        }
        catch (Exception ex)
        {
            // Every exception is reduced to one of two fixed messages.
            DiagnosticError = FriendlyDiagnosticError(ex);
        }
        finally
        {
            IsSendingDiagnostics = false;
        }
    }

    [RelayCommand]
    private Task OpenManageSubscriptionAsync() => _backend.OpenManageSubscriptionAsync("settings");

    public event Action? UnlockProRequested;

    [RelayCommand]
    private void OpenUnlockPro()
    {
        // Tracks first, then raises the event; with no subscribers only the tracking happens.
        _backend.Track("unlock_row_pressed", new Dictionary<string, object?> { ["surface"] = "settings" });
        UnlockProRequested?.Invoke();
    }

    public event Action? AccountHubRequested;

    [RelayCommand]
    private void OpenAccountHub()
    {
        _backend.Track("account_hub_opened", new Dictionary<string, object?> { ["surface"] = "settings" });
        AccountHubRequested?.Invoke();
    }

    // ── Privacy & Diagnostics ─────────────────────────────────────────────────

    private readonly ISettingsBackend _backend;

    // Suppresses persistence while values are set programmatically.
    private bool _suppressPersist;

    /// <summary>
    /// All of these except ErrorTelemetryEnabled and the three prompt flags are seeded in the
    /// constructor. Those four are set by LoadErrorTelemetryStateAsync and the consent commands.
    /// </summary>
    [ObservableProperty] private bool _diagnosticsEnabled;
    [ObservableProperty] private bool _verboseDiagnostics;
    /// <summary>
    /// The true initializer is overwritten from the backend in the constructor.
    /// </summary>
    [ObservableProperty] private bool _analyticsEnabled = true;
    [ObservableProperty] private bool _errorTelemetryEnabled;
    [ObservableProperty] private bool _showOptOutNote;
    [ObservableProperty] private bool _showEuOptInPrompt;
    [ObservableProperty] private bool _showErrorTelemetryReask;

    /// <summary>
    /// Reads the error-telemetry state off the backend: an unreadable stored choice shows the re-ask,
    /// otherwise the stored value and EU opt-in eligibility. Best-effort — a read failure leaves it OFF.
    /// </summary>
    private async Task LoadErrorTelemetryStateAsync()
    {
        try
        {
            // Checked first, so an unreadable choice takes precedence over the stored value and
            // the EU prompt.
            if (await _backend.IsErrorTelemetryChoiceUnreadableAsync().ConfigureAwait(true))
            {
                // The stored choice can't be read — show it OFF and offer the re-ask.
                _suppressPersist = true;
                ErrorTelemetryEnabled = false;
                ShowEuOptInPrompt = false;
                ShowErrorTelemetryReask = true;
                // Returning inside try still runs the finally, which clears the flag.
                return;
            }

            var enabled = await _backend.GetErrorTelemetryEnabledAsync().ConfigureAwait(true);
            var needsEu = await _backend.NeedsEuOptInPromptAsync().ConfigureAwait(true);
            // The flag is raised only after both awaits, so user changes made while the reads are
            // pending are still persisted.
            _suppressPersist = true;
            ErrorTelemetryEnabled = enabled;
            ShowEuOptInPrompt = needsEu;
        }
        catch
        {
            // A failed read shows the switch OFF; the prompt flags keep whatever values they had.
            _suppressPersist = true;
            ErrorTelemetryEnabled = false;
        }
        finally
        {
            _suppressPersist = false;
        }
    }

    /// <summary>The re-ask's answer: persist it, drop the prompt.</summary>
    [RelayCommand]
    private async Task RecordErrorTelemetryChoice(bool enabled)
    {
        try
        {
            // The switch changes only after the backend accepts the choice. On failure the switch
            // is forced OFF and the re-ask stays visible.
            await _backend.RecordErrorTelemetryChoiceAsync(enabled).ConfigureAwait(true);
            _suppressPersist = true;
            ErrorTelemetryEnabled = enabled;
            _suppressPersist = false;
            ShowErrorTelemetryReask = false;
        }
        catch
        {
            _suppressPersist = true;
            ErrorTelemetryEnabled = false;
            _suppressPersist = false;
        }
    }

    partial void OnErrorTelemetryEnabledChanged(bool value)
    {
        if (_suppressPersist) return;
        // A partial void hook can't be async, so the returned task is not awaited; the method
        // catches its own failures.
        HandleErrorTelemetryChangedAsync(value);
    }

    /// <summary>
    /// Interactive toggle. A turn-OFF shows the opt-out note when the backend asks for it;
    /// a failed turn-ON reverts the switch.
    /// </summary>
    private async Task HandleErrorTelemetryChangedAsync(bool value)
    {
        try
        {
            var result = await _backend.SetErrorTelemetryEnabledAsync(value).ConfigureAwait(true);
            // The note applies only to a turn-OFF; a turn-ON ignores the result.
            if (!value && result == ConsentToggleResult.ShowOptOutNote)
            {
                ShowOptOutNote = true;
            }
        }
        catch
        {
            // A failed turn-OFF is not reverted, so the switch stays OFF.
            if (value) // best-effort revert on a failed opt-in
            {
                _suppressPersist = true;
                ErrorTelemetryEnabled = false;
                _suppressPersist = false;
            }
        }
    }

    /// <summary>The opt-out note's Keep On: turn it back ON.</summary>
    [RelayCommand]
    private async Task KeepErrorTelemetryEnabled()
    {
        try
        {
            // If the backend call fails the switch is left unchanged, but the finally still hides
            // the note.
            await _backend.KeepErrorTelemetryEnabledAsync().ConfigureAwait(true);
            _suppressPersist = true;
            ErrorTelemetryEnabled = true;
            _suppressPersist = false;
        }
        catch { }
        finally { ShowOptOutNote = false; }
    }

    /// <summary>The opt-out note's Turn Off: persist the opt-out now (best effort).</summary>
    [RelayCommand]
    private async Task ConfirmErrorTelemetryOptOut()
    {
        try
        {
            // The switch is normally already OFF from the toggle that raised the note. This sets
            // it again without persisting a second time.
            await _backend.ConfirmErrorTelemetryOptOutAsync().ConfigureAwait(true);
            _suppressPersist = true;
            ErrorTelemetryEnabled = false;
            _suppressPersist = false;
        }
        catch { }
        finally { ShowOptOutNote = false; }
    }

    /// <summary>EU opt-in prompt: Yes — enable now.</summary>
    [RelayCommand]
    private async Task ConfirmEuOptIn()
    {
        try
        {
            // Set under suppression because the backend call has already enabled it. A failure
            // leaves the switch as it was and still closes the prompt.
            await _backend.ConfirmEuOptInAsync().ConfigureAwait(true);
            _suppressPersist = true;
            ErrorTelemetryEnabled = true;
            _suppressPersist = false;
        }
        catch { }
        finally { ShowEuOptInPrompt = false; }
    }

    /// <summary>EU opt-in prompt: Not now — leave OFF.</summary>
    [RelayCommand]
    private async Task DismissEuOptIn()
    {
        try
        {
            // Failures are ignored; the prompt closes either way.
            await _backend.DismissEuOptInAsync().ConfigureAwait(true);
        }
        catch { }
        finally { ShowEuOptInPrompt = false; }
    }

    partial void OnDiagnosticsEnabledChanged(bool value)
    {
        if (_suppressPersist) return;
        _backend.DiagnosticsEnabled = value;
        _backend.Track("settings_diagnostics_enabled_changed",
            new Dictionary<string, object?> { ["enabled"] = value });
    }

    partial void OnVerboseDiagnosticsChanged(bool value)
    {
        if (_suppressPersist) return;
        _backend.VerboseDiagnostics = value;
        _backend.Track("settings_verbose_diagnostics_changed",
            new Dictionary<string, object?> { ["enabled"] = value });
    }

    partial void OnAnalyticsEnabledChanged(bool value)
    {
        if (_suppressPersist) return;
        // Unlike the neighbouring toggles, this one persists without a Track call.
        _backend.AnalyticsEnabled = value;
    }

    // ── Pro + account ─────────────────────────────────────────────────────────

    [ObservableProperty] private bool _isPro;
    [ObservableProperty] private bool _isSignedIn;
    [ObservableProperty] private string? _accountEmail;
    [ObservableProperty] private string _proStatusLabel = "Inactive";
    [ObservableProperty] private string _proStatusDetail = string.Empty;
    [ObservableProperty] private string _accountStatusDetail = "Not signed in";

    [ObservableProperty] private bool _isConfirmingSignOut;
    [ObservableProperty] private bool _isSigningOut;

    [RelayCommand]
    private void OpenManageAccount() => _backend.OpenManageAccount();

    [RelayCommand]
    private void OpenDeleteAccount() => _backend.OpenDeleteAccount();

    [RelayCommand]
    private void OpenSupport() => _backend.OpenSupport();

    [RelayCommand]
    private void OpenPrivacyPolicy() => _backend.OpenPrivacyPolicy();

    [RelayCommand]
    private void OpenTermsOfService() => _backend.OpenTermsOfService();

    /// <summary>
    /// Reads the plan and sign-in state from the backend and derives the labels from it. For
    /// example, signed in with a blank email gives "Signed in", and with an email gives "Signed in
    /// as" followed by the address.
    /// </summary>
    public void RefreshProState()
    {
        IsPro = _backend.IsPro;
        IsSignedIn = _backend.IsSignedIn;
        AccountEmail = _backend.SignedInEmail;
        // Derived from IsPro after it is set, so the labels match the value just read.
        ProStatusLabel = IsPro ? "Active" : "Inactive";
        ProStatusDetail = IsPro
            ? "Your subscription is active on this machine. Everything is unlocked."
            : "Your subscription isn't active on this machine right now. Sign in again to sync your purchases.";
        AccountStatusDetail = IsSignedIn
            ? (string.IsNullOrWhiteSpace(AccountEmail) ? "Signed in" : $"Signed in as {AccountEmail}")
            : "Not signed in";
    }

    /// <summary>Link under the diagnostics toggle. Best-effort open of the anchored privacy section.</summary>
    [RelayCommand]
    private void OpenPrivacyLink()
    {
        try
        {
            // First starts xdg-open directly without the shell. If that fails to start, it falls
            // back to opening the address through shell execution, and a second failure is
            // swallowed.
            Process.Start(new ProcessStartInfo("xdg-open", "https://vendor.example/privacy#error-reports") { UseShellExecute = false });
        }
        catch
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://vendor.example/privacy#error-reports") { UseShellExecute = true });
            }
            catch { }
        }
    }

    [RelayCommand]
    private void RequestSignOut() => IsConfirmingSignOut = true;

    [RelayCommand]
    private void CancelSignOut() => IsConfirmingSignOut = false;

    [RelayCommand]
    private async Task ConfirmSignOut()
    {
        if (IsSigningOut) return;
        IsSigningOut = true;
        try
        {
            // If sign-out throws, the confirmation stays open, SignedOut is not raised, and the
            // exception propagates after IsSigningOut is cleared.
            await _backend.SignOutAsync().ConfigureAwait(true);
            IsConfirmingSignOut = false;
            RefreshProState();
            // Raised only after the state is refreshed, so handlers see the signed-out values.
            SignedOut?.Invoke();
        }
        finally
        {
            IsSigningOut = false;
        }
    }

    public async Task RefreshPlanAsync()
    {
        // Refreshes from the backend's current state before and after the plan refresh, so the
        // screen updates at once and again when the refresh completes.
        RefreshProState();
        await _backend.RefreshPlanAsync().ConfigureAwait(true);
        RefreshProState();
    }

    // ── Advanced ────────────────────────────────────────────────────────────────

    [ObservableProperty] private bool _captureReady;
    [ObservableProperty] private string _captureReadinessBackend = string.Empty;
    [ObservableProperty] private string _captureDetail = string.Empty;
    [ObservableProperty] private bool _inputReady;
    [ObservableProperty] private string _inputDetail = string.Empty;
    [ObservableProperty] private bool _clipboardReady;
    [ObservableProperty] private string _clipboardDetail = string.Empty;
    [ObservableProperty] private bool _permissionsPortalInteractive;
    [ObservableProperty] private bool _isCheckingForUpdates;

    [ObservableProperty]
    private string? _installCommand;

    /// <summary>
    /// Whitespace-only counts as absent. Because this property is computed, the hook below raises
    /// its notification.
    /// </summary>
    public bool HasInstallCommand => !string.IsNullOrWhiteSpace(InstallCommand);

    partial void OnInstallCommandChanged(string? value) => OnPropertyChanged(nameof(HasInstallCommand));

    [RelayCommand]
    private void RefreshCaptureReadiness()
    {
        // Copies one readiness snapshot field by field; running the command again reads a new one.
        var r = _backend.GetCaptureReadiness();
        CaptureReadinessBackend = r.Backend;
        CaptureReady = r.CaptureReady;
        CaptureDetail = r.CaptureDetail;
        InputReady = r.InputReady;
        InputDetail = r.InputDetail;
        ClipboardReady = r.ClipboardReady;
        ClipboardDetail = r.ClipboardDetail;
        PermissionsPortalInteractive = r.PortalInteractive;
        InstallCommand = r.InstallCommand;
    }

    /// <summary>
    /// Queried from the backend on every read; nothing is cached here.
    /// </summary>
    public IReadOnlyList<DisplayInfo> DisplayOptions => _backend.GetDisplayOptions();
    public bool SupportsDisplaySwitching => _backend.SupportsDisplaySwitching;

    [ObservableProperty]
    private int? _selectedDisplayId;

    partial void OnSelectedDisplayIdChanged(int? value)
    {
        if (_suppressPersist) return;
        // A null id is passed to the backend as it is.
        _backend.PreferredDisplayId = value;
        _backend.Track("settings_preferred_display_changed",
            new Dictionary<string, object?> { ["display_id"] = value });
    }

    [ObservableProperty]
    private string _selectedQualityPreset = "balanced";

    partial void OnSelectedQualityPresetChanged(string value)
    {
        if (_suppressPersist) return;
        // Stored as given; normalization happens in the constructor and in SetQualitySettings.
        _backend.StreamQualityPreset = value;
        _backend.Track("settings_quality_preset_changed",
            new Dictionary<string, object?> { ["preset"] = value });
    }

    /// <summary>
    /// Rebuilt on each read from the stored JSON and preset, so it reflects the latest
    /// SetQualitySettings call.
    /// </summary>
    public StreamQualitySettings QualitySettings =>
        StreamQualitySettings.FromStored(_backend.StreamQualitySettingsJson, _backend.StreamQualityPreset);

    public void SetQualitySettings(StreamQualitySettings next)
    {
        // Normalizes first and persists the JSON before the preset is touched.
        var normalized = next.Normalized();
        _backend.StreamQualitySettingsJson = normalized.ToJson();
        var rawPreset = StreamQualityPresets.RawValue(normalized.Preset);
        // Only a different preset is assigned. The assignment is not suppressed, so
        // OnSelectedQualityPresetChanged persists and tracks it: detailed settings that map to
        // another preset record that preset too.
        if (!string.Equals(SelectedQualityPreset, rawPreset, StringComparison.Ordinal))
        {
            SelectedQualityPreset = rawPreset;
        }
        // Publishes the saved settings to the shared status once both values are stored.
        StreamQualityStatus.Shared.Set(StreamQualityStatus.Saved(normalized));
    }

    [ObservableProperty]
    private bool _planeModeEnabled;

    partial void OnPlaneModeEnabledChanged(bool value)
    {
        if (_suppressPersist) return;
        // Persisted, then reported to the shared plane-mode status, then tracked.
        _backend.PlaneModeEnabled = value;
        Scry.Client.PlaneModeStatus.Shared.SwitchChanged(value);
        _backend.Track("settings_plane_mode_changed", new Dictionary<string, object?> { ["enabled"] = value });
    }

    [ObservableProperty]
    private bool _sendSystemShortcuts;

    partial void OnSendSystemShortcutsChanged(bool value)
    {
        if (_suppressPersist) return;
        _backend.SendSystemShortcuts = value;
        _backend.Track("system_shortcuts_toggled", new Dictionary<string, object?>
        {
            ["enabled"] = value, ["source"] = "settings"
        });
    }

    [ObservableProperty]
    private bool _automaticResolution;

    partial void OnAutomaticResolutionChanged(bool value)
    {
        if (_suppressPersist) return;
        _backend.AutomaticResolution = value;
        _backend.Track("automatic_resolution_toggled",
            new Dictionary<string, object?> { ["enabled"] = value });
    }

    // CaptureBackend options — display strings paired with the on-disk token.
    public ObservableCollection<string> CaptureBackendOptions { get; } =
        new ObservableCollection<string> { "Automatic", "X11", "Wayland" };

    private static readonly string[] BackendTokens = { "auto", "x11", "wayland" };

    /// <summary>
    /// Maps a stored token to its display string through GuiSettingsStore.NormalizeBackend;
    /// anything other than x11 or wayland shows as Automatic.
    /// </summary>
    private static string NormalizeForDisplay(string token) =>
        GuiSettingsStore.NormalizeBackend(token) switch
        {
            "x11" => "X11",
            "wayland" => "Wayland",
            _ => "Automatic",
        };

    /// <summary>
    /// Reverses NormalizeForDisplay for the three display strings; any other string maps to "auto".
    /// </summary>
    private static string ToToken(string display) => display switch
    {
        "X11" => "x11",
        "Wayland" => "wayland",
        _ => "auto",
    };

    // Friendly mapping of a send failure — never surfaces the raw error.
    private static string FriendlyDiagnosticError(Exception ex)
    {
        // A null message counts as empty. A message containing "sign in" in any letter case gets
        // the sign-in prompt, and all others get the connection message.
        if ((ex.Message ?? string.Empty).Contains("Sign in", StringComparison.OrdinalIgnoreCase))
            return "Sign in to Scry before sending a diagnostic report.";
        return "We couldn't send the report. Check your connection and try again.";
    }
}
