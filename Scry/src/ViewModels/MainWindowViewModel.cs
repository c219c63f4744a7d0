using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ScryLinuxHost.Services;
using ScryLinuxHost.Shared.Ipc;
using Scry.Services;
using System.Threading;
using System.Threading.Tasks;

namespace Scry.ViewModels;

/// <summary>
/// View model for the main window: a home page that refreshes live and shows
/// this computer's access code prominently. Pure presentation/refresh — the
/// supervisor and control client do all the real work.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private readonly SessionSupervisor _supervisor;
    private readonly HostControlClient _control;
    private readonly Action? _onOpenSettings;
    private readonly Action? _onConnectToMachine;
    private readonly Action? _onJoinSomeone;
    private readonly Action? _onOpenAccountHub;
    private readonly Action? _onSignOut;
    private readonly Func<Task<bool>>? _onRestartHostService;
    private readonly Func<bool>? _hostServiceInstalled;
    // The UI-thread context, so pushes arriving on the control client's
    // read-loop thread are marshalled back onto the UI thread. Captured once at
    // construction (this VM is created on the UI thread).
    private readonly SynchronizationContext? _ui;
    private System.Threading.Timer? _pollTimer;
    private bool _disposed;

    /// <summary>
    /// True while the user has sharing toggled ON. Lets the UI tell a host
    /// service that isn't responding apart from sharing that is simply off.
    /// </summary>
    private bool _wantedSharing;

    [ObservableProperty]
    private string _version = string.Empty;

    [ObservableProperty]
    private string _deviceName = string.Empty;

    [ObservableProperty]
    private string _deviceId = string.Empty;

    [ObservableProperty]
    private string? _ownerBravelyAccountId;

    [ObservableProperty]
    private string _presenceState = "Disconnected";

    [ObservableProperty]
    private string? _presenceMessage;

    [ObservableProperty]
    private bool _canRestartHostService;

    [ObservableProperty]
    private bool _isRestartingHostService;

    [ObservableProperty]
    private string _pairingCode = string.Empty;

    [ObservableProperty]
    private string? _captureBackend;

    [ObservableProperty]
    private string _captureSummary = "Not capturing";

    [ObservableProperty]
    private bool _clipboardSyncAvailable = true;

    [ObservableProperty]
    private string? _clientEmail;

    [ObservableProperty]
    private bool _isSharing;

    [ObservableProperty]
    private bool _isStartingSupport;

    [ObservableProperty]
    private bool _supportSessionActive;

    [ObservableProperty]
    private string _supportJoinCode = string.Empty;

    [ObservableProperty]
    private string? _supportError;

    [ObservableProperty]
    private bool _supportGuestConnected;

    [ObservableProperty]
    private bool _serviceViewerConnected;

    [ObservableProperty]
    private string _supportCodeCaption = string.Empty;

    private DateTime? _supportCodeExpiresAtUtc;

    public MainWindowViewModel(
        SessionSupervisor supervisor,
        HostControlClient control,
        bool shareEnabledOnLaunch = false,
        Action? onOpenSettings = null,
        Action? onConnectToMachine = null,
        Action? onJoinSomeone = null,
        Action? onOpenAccountHub = null,
        Action? onSignOut = null,
        Func<Task<bool>>? onRestartHostService = null,
        Func<bool>? hostServiceInstalled = null)
    {
        _supervisor = supervisor;
        _control = control;
        _onRestartHostService = onRestartHostService;
        _hostServiceInstalled = hostServiceInstalled;
        _onOpenSettings = onOpenSettings;
        _onConnectToMachine = onConnectToMachine;
        _onJoinSomeone = onJoinSomeone;
        _onOpenAccountHub = onOpenAccountHub;
        _onSignOut = onSignOut;
        _ui = SynchronizationContext.Current;

        _supervisor.SupportGuestConnected += OnSupportGuestConnected;
        _supervisor.SupportSessionEnded += OnSupportSessionEnded;

        // On Linux the daemon pushes a HostStatus on every connection-state /
        // pairing change, so refresh on each push: the "connecting" state
        // flips to "Connected" and the pairing code appears the same second the
        // connection opens, with no waiting on the polling timer tick.
        _control.StatusChanged += OnControlStatusChanged;

        // The first snapshot is taken before the launch-time advertising request; later pushes and
        // ticks reflect it.
        Refresh();
        if (shareEnabledOnLaunch)
        {
            _wantedSharing = true;
            _control.SetAdvertising(true);
        }
    }

    private void OnControlStatusChanged() => PostToUi(Refresh);

    public bool HasPairingCode => !string.IsNullOrWhiteSpace(PairingCode);
    public bool ClipboardSyncUnavailable => !ClipboardSyncAvailable;
    public bool HasConnectedClient => !string.IsNullOrWhiteSpace(ClientEmail);
    public string ShareToggleLabel => IsSharing ? "Sharing this machine" : "Share this machine";

    /// <summary>
    /// HasPairingCode and the other computed properties have no backing field, so each change is
    /// raised by hand from its source property.
    /// </summary>
    partial void OnPairingCodeChanged(string value) => OnPropertyChanged(nameof(HasPairingCode));

    partial void OnClipboardSyncAvailableChanged(bool value) => OnPropertyChanged(nameof(ClipboardSyncUnavailable));

    partial void OnClientEmailChanged(string? value) => OnPropertyChanged(nameof(HasConnectedClient));

    partial void OnIsSharingChanged(bool value) => OnPropertyChanged(nameof(ShareToggleLabel));

    partial void OnSupportErrorChanged(string? value) => OnPropertyChanged(nameof(HasSupportError));

    /// <summary>
    /// End the active hosted (supporter-led) session. While a supporter is
    /// connected this ends the support session; otherwise it ends the
    /// host's current session.
    /// </summary>
    public void EndHostedSession()
    {
        // The support session is ended only once a guest has actually joined; otherwise the host's
        // own session is ended.
        if (SupportSessionActive && SupportGuestConnected)
            _supervisor.EndSupportSessionByHost();
        else
            _control.EndSession();
    }

    // ---- Hosted support-session actions/status ----

    public bool HasSupportError => !string.IsNullOrWhiteSpace(SupportError);

    /// <summary>The raw access code, kept for Copy (no dashes).</summary>
    public string SupportJoinCodeRaw { get; private set; } = string.Empty;

    [RelayCommand]
    private async Task StartSupportSessionAsync()
    {
        // IsStartingSupport is set before the await, so a second click during the start, or while
        // a session is active, does nothing.
        if (IsStartingSupport || SupportSessionActive) return;

        IsStartingSupport = true;
        SupportError = null;
        try
        {
            // The supervisor returns both the display code and its expiry, so
            // the caption we show matches the session, not a re-derived
            // approximation.
            var info = await _supervisor.StartSupportSessionAsync().ConfigureAwait(true);
            SupportJoinCodeRaw = info.JoinCode;
            SupportJoinCode = FormatJoinCode(info.JoinCode);
            SupportGuestConnected = false;
            _supportCodeExpiresAtUtc = ResolveCodeExpiry(info.ExpiresAt);
            RefreshSupportCodeCaption();
            // Set last, so that whenever the session shows as active its code and caption are
            // already filled in. The caption refresh above still runs because the expiry is
            // already non-null.
            SupportSessionActive = true;
            // The support countdown needs the per-second refresh tick.
            EnsurePolling();
        }
        catch (InvalidOperationException ex)
        {
            SupportError = ex.Message;
        }
        catch
        {
            SupportError = "Couldn't start a session right now. Please try again.";
        }
        finally
        {
            IsStartingSupport = false;
        }
    }

    [RelayCommand]
    private void StopSupportSession()
    {
        _supervisor.StopSupportSession();
        ClearSupportSessionState();
    }

    private void ClearSupportSessionState()
    {
        SupportSessionActive = false;
        SupportGuestConnected = false;
        SupportJoinCode = string.Empty;
        SupportJoinCodeRaw = string.Empty;
        SupportCodeCaption = string.Empty;
        // With the expiry cleared, RefreshSupportCodeCaption leaves the caption empty.
        _supportCodeExpiresAtUtc = null;
    }

    private void OnSupportGuestConnected()
    {
        PostToUi(() => { SupportGuestConnected = true; });
    }

    private void OnSupportSessionEnded()
    {
        PostToUi(ClearSupportSessionState);
    }

    private void PostToUi(Action action)
    {
        // With no captured context the action runs inline on the calling thread.
        if (_ui is not null)
            _ui.Post(_ => action(), null);
        else
            action();
    }

    // ---- Access-code expiry resolution ----

    /// <summary>
    /// Normalize an absolute expiry (Unix seconds; milliseconds also accepted)
    /// to UTC, clamped to a sane 1-hour window so a clock-domain mix-up can
    /// never produce a wrong countdown. Falls back to now+15min when no
    /// usable expiry is reported.
    /// </summary>
    private static DateTime ResolveCodeExpiry(double? expiresAt)
    {
        if (expiresAt is > 0)
        {
            try
            {
                var value = expiresAt.Value;
                // Values above 1e11 are read as milliseconds, since 1e11 seconds lies thousands of
                // years out. For example, 1_700_000_000 is read as seconds and 1_700_000_000_000
                // as milliseconds.
                DateTime utc = value > 1e11
                    ? DateTimeOffset.FromUnixTimeMilliseconds((long)value).UtcDateTime
                    : DateTimeOffset.FromUnixTimeSeconds((long)value).UtcDateTime;
                // The expiry is accepted only if it is strictly in the future and no more than one
                // hour away. Anything else, including a past expiry, falls through to the
                // 15-minute default.
                if (utc > DateTime.UtcNow && utc <= DateTime.UtcNow.AddHours(1)) return utc;
            }
            catch { /* unrecognized scale — fall through to the default window */ }
        }
        return DateTime.UtcNow.AddMinutes(15);
    }

    /// <summary>
    /// Drive the caption after the session starts, without waiting for the poller tick.
    /// </summary>
    private void RefreshSupportCodeCaption()
    {
        if (!SupportSessionActive && _supportCodeExpiresAtUtc is null)
            return;

        if (_supportCodeExpiresAtUtc is not { } expiresAt)
            return;
        SupportCodeCaption = FormatCodeCaption(expiresAt - DateTime.UtcNow);
    }

    /// <summary>
    /// Relative expiry caption. Sub-minute remainders read in seconds rather than
    /// saturating at "min".
    /// </summary>
    internal static string FormatCodeCaption(TimeSpan remaining)
    {
        // Floor the seconds, then round whole minutes up. 59.9s reads "Expires in 59s", 60s reads
        // "1 min", 61s reads "2 min", and anything under one second, or negative, reads as
        // expired.
        int seconds = (int)Math.Floor(remaining.TotalSeconds);
        if (seconds <= 0)
            return "This code has expired";
        if (seconds >= 60)
        {
            int minutes = (int)Math.Ceiling(seconds / 60.0);
            return $"Expires in {minutes} min";
        }
        return $"Expires in {seconds}s";
    }

    private static string FormatJoinCode(string code)
    {
        if (string.IsNullOrEmpty(code))
            return string.Empty;
        string hex = code.Replace("-", string.Empty);
        // Only codes that are 8 characters once dashes are removed get regrouped 4-4, so
        // "abcd1234" becomes "abcd-1234". Any other length is returned as given, dashes included.
        if (hex.Length != 8)
            return code;
        return hex[..4] + "-" + hex[4..];
    }

    [RelayCommand]
    private void OpenSettings()
    {
        _onOpenSettings?.Invoke();
    }

    [RelayCommand]
    private void OpenAccountHub()
    {
        _onOpenAccountHub?.Invoke();
    }

    [RelayCommand]
    private void SignOut()
    {
        _onSignOut?.Invoke();
    }

    [RelayCommand]
    private async Task RestartHostService()
    {
        if (_onRestartHostService is null || IsRestartingHostService)
            return;

        IsRestartingHostService = true;
        // Disabled at once. The Refresh in finally recomputes it from the current state.
        CanRestartHostService = false;
        PresenceMessage = "Restarting the host service…";

        try
        {
            await _onRestartHostService();
        }
        catch
        {
            // The restart callback owns its own presentation.
        }
        finally
        {
            IsRestartingHostService = false;
            Refresh();
        }
    }

    [RelayCommand]
    private void ConnectToMachine()
    {
        _onConnectToMachine?.Invoke();
    }

    [RelayCommand]
    private void JoinSomeone()
    {
        _onJoinSomeone?.Invoke();
    }

    [RelayCommand]
    private void ToggleSharing(bool requested)
    {
        // Setting the toggle to the value it already has sends no advertising request.
        if (requested == IsSharing)
            return;
        _wantedSharing = requested;
        _control.SetAdvertising(requested);
        // Reports sharing only while the control connection is up. The Refresh below then replaces
        // this with the host's own Advertising flag once a status exists.
        IsSharing = requested && _control.IsConnected;
        Refresh();
        EnsurePolling();
    }

    [RelayCommand]
    private void RefreshNow()
    {
        Refresh();
    }

    public void EnsurePolling()
    {
        // Calling this again is a no-op, and no timer is created after Dispose.
        if (_disposed || _pollTimer is not null)
            return;
        // The first tick comes after one second, then every second. Callbacks arrive on a
        // thread-pool thread, which is why each tick is posted to the UI.
        _pollTimer = new System.Threading.Timer(_ => PostRefresh(),
            null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public void StopPolling()
    {
        _pollTimer?.Dispose();
        _pollTimer = null;
    }

    private void PostRefresh()
    {
        if (_ui is not null)
            _ui.Post(_ => Refresh(), null);
        else
            Refresh();
    }

    public void Refresh()
    {
        var status = _supervisor.BuildStatusSnapshot();
        Version = status.Version;
        // An empty or whitespace device name is shown as "This machine".
        DeviceName = string.IsNullOrWhiteSpace(status.DeviceName) ? "This machine" : status.DeviceName;
        DeviceId = status.DeviceId;
        OwnerBravelyAccountId = status.OwnerBravelyAccountId;
        PairingCode = status.PairingCode;
        ClipboardSyncAvailable = status.ClipboardSyncAvailable;

        var hostStatus = _control.LatestStatus;
        // Sharing is wanted, access wasn't refused, the control connection is
        // down and the host service is installed: the service isn't responding.
        bool serviceStarting = _wantedSharing && !_control.PermissionDenied
            && !_control.IsConnected && (_hostServiceInstalled?.Invoke() ?? false);
        // A received host status always wins; the derived states below apply only before any
        // status has arrived.
        if (hostStatus is not null)
        {
            IsSharing = hostStatus.Advertising;
            PresenceState = hostStatus.StatusLabel;
            PresenceMessage = hostStatus.PresenceMessage;
        }
        else
        {
            IsSharing = false;
            if (_wantedSharing && _control.PermissionDenied)
            {
                // The service was refused before it could start; signing out
                // and back in (or restarting) finishes enabling it.
                PresenceState = "Finishing setup";
                PresenceMessage = "Sharing is set up — sign out of this computer once (or restart) to finish enabling it.";
            }
            else if (serviceStarting)
            {
                // No push has arrived and the service hasn't answered; a
                // restart brings it back, so the affordance says so.
                PresenceState = "Host service not responding";
                PresenceMessage = "Sharing is on, but the host service isn't responding. Restart it to make this machine reachable.";
            }
            else
            {
                PresenceState = "Not sharing";
                PresenceMessage = _wantedSharing && !_control.IsConnected
                    ? "Turn on the system host service in Settings to share this machine."
                    : null;
            }
        }

        // Restart is offered only in the "not responding" state, only if a restart callback
        // exists, and never while a restart is running.
        CanRestartHostService = serviceStarting
            && _onRestartHostService is not null
            && !IsRestartingHostService;

        // Capture diagnostics: a live capture size wins; otherwise an active
        // session's posture; otherwise the supervisor's own backend text.
        if (status.CaptureWidth is > 0 && status.CaptureHeight is > 0)
        {
            CaptureBackend = status.CaptureBackend;
            // A missing frame rate shows as "0fps".
            CaptureSummary = $"{status.CaptureBackend} · {status.CaptureWidth}×{status.CaptureHeight} @ {status.CaptureFps ?? 0}fps";
        }
        else if (!string.IsNullOrEmpty(hostStatus?.ActiveSessionId))
        {
            CaptureBackend = hostStatus.Posture;
            CaptureSummary = string.IsNullOrWhiteSpace(hostStatus.ConnectedClientEmail)
                ? "Ready" : "In session";
        }
        else
        {
            CaptureBackend = status.CaptureBackend;
            CaptureSummary = string.IsNullOrEmpty(status.CaptureBackend)
                ? "Not capturing" : $"{status.CaptureBackend} · idle";
        }
        // The host's connected-client email wins when non-empty; otherwise the supervisor's value
        // is used.
        ClientEmail = hostStatus?.ConnectedClientEmail is { Length: > 0 } email
            ? email : status.ClientEmail;

        // One-click End Session is meaningful only while connected to the
        // service and it reports a connected viewer.
        ServiceViewerConnected = _control.IsConnected
            && (hostStatus?.ViewerConnected ?? false);

        // Runs on every refresh, so the support countdown advances with the one-second timer.
        RefreshSupportCodeCaption();
    }

    public void Dispose()
    {
        // Dispose can be called more than once. Unsubscribing stops the supervisor and control
        // client from calling back into this view model after disposal.
        if (_disposed) return;
        _disposed = true;
        _supervisor.SupportGuestConnected -= OnSupportGuestConnected;
        _supervisor.SupportSessionEnded -= OnSupportSessionEnded;
        _control.StatusChanged -= OnControlStatusChanged;
        StopPolling();
    }
}
