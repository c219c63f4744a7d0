using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Scry.Shared.FileTransfer;

namespace Scry.Host.Relay;

// The host's single place for relay-side availability + session state. Owns
// registration, the per-device presence WebSocket, and the
// WebRtcSessionCoordinator that turns incoming invites into a live
// AgentSessionTransport. Also hosts the support-session entry points.
//
// Lifecycle:
//   * StartAsync()     — register + open the presence WebSocket. Ignored while
//                        already running.
//   * StopAsync()      — close presence WebSocket, end any active session,
//                        deregister nothing. The device shows "Offline" at
//                        the relay until StartAsync runs again.
//   * Auto-restart     — when HostCredentialStore.CredentialUpdated fires the
//                        supervisor re-registers and reopens presence, so the
//                        host comes back online once a fresh token is available.
[SupportedOSPlatform("windows")]
public sealed partial class HostSupervisor : IAsyncDisposable, HostAdvertising.IAdvertiser
{
    // Device registration POST retries, with the delay BEFORE each retry. We
    // give up and fall back to the machine credential (when one is cached) once
    // the final attempt fails — a brief hiccup on network/wake must not strand
    // the PC offline until the next app restart.
    private const int RegistrationAttempts = 3;
    /// <summary>
    /// This array holds one delay fewer than RegistrationAttempts, because no delay follows the
    /// last attempt. RegistrationRetryDelays[attempt - 1] is only read while attempt &lt;
    /// RegistrationAttempts. With 3 attempts the sequence is: try, wait 2s, try, wait 5s, try, then
    /// give up. That adds about 7s of waiting on top of the request time.
    /// </summary>
    private static readonly TimeSpan[] RegistrationRetryDelays =
    {
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
    };

    public enum AvailabilityState
    {
        NotReady,
        Offline,
        Connecting,
        Online,
        SessionActive,
        Error,
    }

    private readonly ILogger<HostSupervisor> _log;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly IAgentManager _agentManager;
    private readonly HostCredentialStore _credentials;
    private readonly HostDeviceIdentity _identity;
    private readonly RelayClient _relay;
    private readonly ISecureAgentManager? _secureAgentManager;
    private WebRtcSessionCoordinator? _coordinator;
    private string? _currentSessionId;
    private bool _supportSessionActive;
    private bool _supportGuestConnected;
    // True once a viewer session has actually connected.
    private volatile bool _viewerConnected;
    // Starts Scry.exe in the user session for the in-session host bar — retries
    // while a viewer is connected, stops the moment the session ends.
    // Cancelled by the next session.
    private CancellationTokenSource? _appLaunchCts;
    // Relay client used to create support sessions.
    private readonly SupportSessionRelay _supportRelay = new();
    private readonly object _lifecycleLock = new();
    private RelayClient.PresenceState _presenceState;
    private AvailabilityState _availability;
    private string? _availabilityMessage;
    // Email of the Bravely Account on the active session's client, when they
    // consented to share it. null when there's no session or the relayed
    // identity had no email.
    private string? _connectedClientEmail;
    // The relay device id THIS host registered as, once registration succeeds.
    // null until registered.
    private string? _relayDeviceId;
    // Whether the live presence socket authenticated with an account bearer
    // (true) or the per-device machine credential (false). Drives the
    // re-registration decisions in OnCredentialUpdated.
    private bool _presenceUsedAccountCredential;
    // The account a live account-credential presence socket is advertising as,
    // captured alongside _presenceUsedAccountCredential. Lets OnCredentialUpdated
    // recognize a credential refresh for an account the supervisor is already
    // advertising, so it doesn't tear down and re-register that same account's
    // presence on every refresh. null when no account-credential socket is open.
    private string? _presenceAccountBaId;
    // Register-and-advertise is active: StartAsync was called and StopAsync has
    // not run since. Async continuations in the registration/invite chain
    // re-check this before (re)opening anything, since the host can turn
    // advertising off while those awaits are still in flight.
    private volatile bool _started;
    // When the active coordinator's transport reported Connected. Used to log
    // the session lifetime when it ends.
    private DateTime _sessionStartedAt;
    // Set by the control pipe's server: true while a LOCAL app/helper owns the
    // single-client control channel.
    private volatile bool _controlClientConnected;
    public bool ControlClientConnected
    {
        get => _controlClientConnected;
        set => _controlClientConnected = value;
    }
    // Applies to every session this host runs. Seeded to the default:
    // system audio on, microphone off.
    private readonly Scry.Shared.Ipc.HostAudioSwitchState _audioSwitches = new(true, false);

    public event Action? StatusChanged;

    public event Action<string>? UnexpectedSessionDeath;

    public event Action<string>? SupportSessionEnded;

    public HostSupervisor(
        IAgentManager agentManager,
        HostCredentialStore credentials,
        ILogger<HostSupervisor> log,
        ILoggerFactory? loggerFactory = null,
        ISecureAgentManager? secureAgentManager = null,
        Scry.Host.VirtualDisplay.IVirtualDisplayHost? virtualDisplays = null)
    {
        _agentManager = agentManager;
        _virtualDisplays = virtualDisplays;
        _credentials = credentials;
        _log = log;
        _loggerFactory = loggerFactory;
        _secureAgentManager = secureAgentManager;
        _identity = new HostDeviceIdentity();
        _relay = new RelayClient(RelayConstants.RelayBaseUrl, platform: RelayConstants.Platform, cache: _deviceCache,
            log: message => _log.LogDebug("{Relay}", message));
        Advertising = new HostAdvertising(this, HostAdvertising.DefaultOffMarkerPath, loggerFactory?.CreateLogger<HostAdvertising>());
        _relay.InviteReceived += OnInvite;
        _relay.PresenceStateChanged += OnPresenceStateChanged;
        _credentials.CredentialUpdated += OnCredentialUpdated;
    }

    // Flips capture of the host's audio at runtime, mid-session. Persists and
    // applies to the live coordinator; the next session is seeded from it.
    public Task SetHostAudioEnabledAsync(bool enabled)
    {
        // An unchanged value returns without logging and without touching the live coordinator.
        // When no session is live, only the stored switch changes.
        if (_audioSwitches.SystemAudio == enabled) return Task.CompletedTask;
        _audioSwitches.SystemAudio = enabled;
        _log.LogInformation("HostSupervisor: host audio enabled set to {Enabled} (sessionActive={Active})", enabled, _coordinator != null);
        return _coordinator?.SetHostAudioEnabledAsync(enabled) ?? Task.CompletedTask;
    }

    public bool HostAudioEnabled => _audioSwitches.SystemAudio;

    // Mirrors SetHostAudioEnabledAsync for the microphone. The current value
    // seeds the next session.
    public Task SetHostMicrophoneEnabledAsync(bool enabled)
    {
        // Same rule as the host-audio switch: an unchanged value is a no-op, and the stored value
        // seeds later sessions.
        if (_audioSwitches.Microphone == enabled) return Task.CompletedTask;
        _audioSwitches.Microphone = enabled;
        _log.LogInformation("HostSupervisor: share-microphone set to {Enabled} (sessionActive={Active})", enabled, _coordinator != null);
        return _coordinator?.SetHostMicrophoneEnabledAsync(enabled) ?? Task.CompletedTask;
    }

    public bool HostMicrophoneEnabled => _audioSwitches.Microphone;

    // Which display monitor is streamed (null = primary monitor). A change
    // applies to future sessions.
    private volatile string? _preferredDisplayDeviceName;
    private volatile string? _preferredDisplayUndelivered;
    private readonly Scry.Host.VirtualDisplay.IVirtualDisplayHost? _virtualDisplays;

    public void SetPreferredDisplay(string? deviceName)
    {
        var normalized = Scry.Shared.Displays.PreferredDisplay.Normalize(deviceName);
        // An explicit local choice always drops any queued viewer choice, even when the value is
        // unchanged and the method returns early.
        _preferredDisplayUndelivered = null;
        if (string.Equals(_preferredDisplayDeviceName, normalized, StringComparison.OrdinalIgnoreCase))
            return;
        _preferredDisplayDeviceName = normalized;
        _log.LogInformation("HostSupervisor: preferred display set to {Device} (applies to the next session)", normalized ?? "<primary>");
    }

    public string? PreferredDisplayDeviceName => _preferredDisplayDeviceName;

    public event Action<string?>? PreferredDisplayChangedByViewer;

    private void OnCoordinatorPreferredDisplayChanged(WebRtcSessionCoordinator coordinator, string? deviceName)
    {
        // Events from a coordinator that has been replaced or torn down are ignored. Only the live
        // session may change the saved display.
        if (!ReferenceEquals(coordinator, _coordinator))
            return;

        var normalized = Scry.Shared.Displays.PreferredDisplay.Normalize(deviceName);
        // A null (primary) choice from a viewer is ignored, so it never overwrites a saved
        // non-primary display.
        if (normalized is null)
            return;

        _preferredDisplayDeviceName = normalized;
        // The viewer's choice is also queued as undelivered until the local app acknowledges it
        // through MarkPreferredDisplayDelivered.
        _preferredDisplayUndelivered = normalized;
        _log.LogInformation("HostSupervisor: a viewer switched to {Device}; it is now the saved display", normalized);
        try { PreferredDisplayChangedByViewer?.Invoke(normalized); }
        catch (Exception ex) { _log.LogDebug(ex, "HostSupervisor: PreferredDisplayChangedByViewer subscriber threw"); }
    }

    public string? UndeliveredPreferredDisplay => _preferredDisplayUndelivered;

    // Clearing is tied to the exact device so a second viewer change still wins
    // without erasing another queued one by accident.
    public void MarkPreferredDisplayDelivered(string? deviceName)
    {
        // The queued value is cleared only when it matches the delivered device. If a viewer
        // queued a newer device in the meantime, that newer one stays pending.
        if (string.Equals(_preferredDisplayUndelivered, deviceName, StringComparison.OrdinalIgnoreCase))
            _preferredDisplayUndelivered = null;
    }

    public bool HasActiveSupportSession => _supportSessionActive;

    /// <summary>
    /// This is false whenever no support session is active, even if the guest flag was left set.
    /// </summary>
    public bool SupportGuestConnected => _supportSessionActive && _supportGuestConnected;

    // --- Support-session entry points ----------------------------------------

    /// <summary>
    /// Creates a support session via the caller's Bravely Account bearer and starts a
    /// coordinator for it. Returns the created session.
    /// </summary>
    public async Task<SupportSessionRelay.CreateSupportSessionResult> StartSupportSessionAsync(string idToken)
    {
        if (string.IsNullOrEmpty(idToken))
            throw new InvalidOperationException("A Bravely Account token is required to start a support session.");

        // Only one shared desktop at a time — tear down anything running first.
        await TearDownActiveSessionAsync(reason: "replaced").ConfigureAwait(false);

        var created = await _supportRelay.CreateSupportSessionAsync(idToken).ConfigureAwait(false);

        IAgentSessionTransport? transport = await _agentManager.EnsureAgentForActiveSessionAsync().ConfigureAwait(false);
        // The relay support session has already been created at this point. A null transport
        // throws after creation, and nothing here ends that relay session.
        if (transport is null)
        {
            _log.LogError(
                "StartSupportSession: AgentManager returned null transport for {SessionId} — no interactive session is active.",
                created.SessionId);
            throw new InvalidOperationException("Couldn't start sharing — no interactive desktop session is available.");
        }

        // The support coordinator uses the caller's token as captured. It is not refreshed through
        // the credential store.
        Func<Task<string?>> tokenProvider = () => Task.FromResult<string?>(idToken);

        var coordinator = new WebRtcSessionCoordinator(
            transport,
            tokenProvider,
            _loggerFactory?.CreateLogger<WebRtcSessionCoordinator>(),
            _secureAgentManager,
            _audioSwitches,
            preferredDisplayDeviceName: _preferredDisplayDeviceName,
            isSupportSession: true,
            virtualDisplays: _virtualDisplays);

        coordinator.StateChanged += (state, message) => OnCoordinatorStateChanged(coordinator, state, message);
        coordinator.ClientIdentityChanged += email => OnCoordinatorClientIdentityChanged(coordinator, email);
        coordinator.PreferredDisplayChangedByViewer += name =>
            OnCoordinatorPreferredDisplayChanged(coordinator, name);
        coordinator.UnexpectedSessionDeath += reason =>
        {
            if (!ReferenceEquals(coordinator, _coordinator))
                return;
            try { UnexpectedSessionDeath?.Invoke(reason); }
            catch (Exception ex) { _log.LogDebug(ex, "HostSupervisor: UnexpectedSessionDeath subscriber threw"); }
        };
        WireHostFileReceive(coordinator);

        // _coordinator must be set before StartAsync. Every coordinator event handler drops events
        // whose sender is not _coordinator, so state changes raised during StartAsync would
        // otherwise be ignored.
        _coordinator = coordinator;
        _currentSessionId = created.SessionId;
        _supportSessionActive = true;
        _supportGuestConnected = false;
        _viewerConnected = false;
        SetAvailability(AvailabilityState.SessionActive);

        await coordinator.StartAsync(created.SessionId).ConfigureAwait(false);
        // StartAsync can return with the coordinator in Error rather than throwing. In that case
        // the relay session already exists, so it is torn down before the error is surfaced to the
        // caller.
        if (coordinator.CurrentState == WebRtcSessionCoordinator.State.Error)
        {
            await TearDownActiveSessionAsync(reason: "signal_failed").ConfigureAwait(false);
            throw new InvalidOperationException(
                "Couldn't reach the Scry relay to host this session. Try again in a moment.");
        }

        _log.LogInformation("Support session {SessionId} started + signaling opened", created.SessionId);
        return created;
    }

    public async Task StopSupportSessionAsync(string reason = "stopped")
    {
        if (!_supportSessionActive)
        {
            _log.LogDebug("StopSupportSession ignored — no active support session");
            return;
        }
        _log.LogInformation("Stopping support session {SessionId} (reason={Reason})", _currentSessionId, reason);
        await TearDownActiveSessionAsync(reason).ConfigureAwait(false);
        NotifySupportEnded(reason);
    }

    private void WireHostFileReceive(WebRtcSessionCoordinator coordinator)
    {
        coordinator.HostFileReceiveSnapshotChanged += OnHostFileReceiveSnapshotChanged;
        // This is a delegate, so the coordinator reads the live control-pipe flag each time rather
        // than a copy.
        coordinator.UiReceiveClientConnected = () => _controlClientConnected;
    }

    private void UnwireHostFileReceive(WebRtcSessionCoordinator coordinator)
    {
        coordinator.HostFileReceiveSnapshotChanged -= OnHostFileReceiveSnapshotChanged;
        coordinator.UiReceiveClientConnected = null;
    }

    private void OnHostFileReceiveSnapshotChanged(IReadOnlyList<FileTransferService.TransferItem> items)
    {
        try { HostFileReceiveSnapshotChanged?.Invoke(items); }
        catch (Exception ex) { _log.LogDebug(ex, "HostSupervisor: HostFileReceiveSnapshotChanged subscriber threw"); }
    }

    public event Action<IReadOnlyList<FileTransferService.TransferItem>>? HostFileReceiveSnapshotChanged;

    public IReadOnlyList<FileTransferService.TransferItem> GetHostFileReceiveSnapshot()
        => _coordinator?.SnapshotHostFileReceive() ?? Array.Empty<FileTransferService.TransferItem>();

    public void ResolveHostFileReceive(string fileId, string? savePath, string? declineReason)
    {
        var c = _coordinator;
        if (c is null) { _log.LogDebug("ResolveHostFileReceive({FileId}) ignored — no active session", fileId); return; }
        c.ResolveHostFileReceive(fileId, savePath, declineReason);
    }

    public void CancelHostFileReceive(string fileId, string? reason)
    {
        var c = _coordinator;
        if (c is null) { _log.LogDebug("CancelHostFileReceive({FileId}) ignored — no active session", fileId); return; }
        c.CancelHostFileReceive(fileId, reason);
    }

    public void DismissHostFileReceive(string fileId)
    {
        var c = _coordinator;
        if (c is null) { _log.LogDebug("DismissHostFileReceive({FileId}) ignored — no active session", fileId); return; }
        c.DismissHostFileReceive(fileId);
    }

    private async Task TearDownActiveSessionAsync(string reason, bool notifySupportEnded = false)
    {
        // Every session field is cleared before awaiting EndAsync. State events raised by the
        // coordinator while it ends then fail the ReferenceEquals check and cannot overwrite the
        // cleared state.
        var coord = _coordinator;
        var wasSupport = _supportSessionActive;
        _coordinator = null;
        _currentSessionId = null;
        _supportSessionActive = false;
        _supportGuestConnected = false;
        _viewerConnected = false;
        _connectedClientEmail = null;
        if (coord != null)
        {
            UnwireHostFileReceive(coord);
            try { await coord.EndAsync().ConfigureAwait(false); }
            catch (Exception ex) { _log.LogDebug(ex, "Coordinator EndAsync threw during teardown ({Reason})", reason); }
        }
        // Once no session id is set, availability is derived from presence again, for example
        // Online when the socket is connected.
        SyncAvailabilityFromPresence();
        if (notifySupportEnded && wasSupport)
            NotifySupportEnded(reason);
    }

    private void NotifySupportEnded(string reason)
    {
        try { SupportSessionEnded?.Invoke(reason); }
        catch (Exception ex) { _log.LogDebug(ex, "HostSupervisor: SupportSessionEnded subscriber threw"); }
    }


    // A fresh account or device credential arrived. Re-drive registration so a
    // host that registered while signed out comes online without an app restart.
    private void OnCredentialUpdated()
    {
        if (!_started)
        {
            _log.LogDebug("HostSupervisor: credential arrived but supervisor not started -- ignoring");
            return;
        }
        // For the account this supervisor already publishes presence as, the open
        // socket keeps working, so a plain token refresh does not re-register. A
        // DIFFERENT account re-registers so the PC appears for the new account.
        var snap = _credentials.GetSnapshot();
        var liveBaId = snap.AccountHandoffBaId;
        // A blank live account id never counts as the same account, so it always falls through to
        // re-registration.
        var sameAccount = !string.IsNullOrWhiteSpace(liveBaId) && string.Equals(liveBaId, _presenceAccountBaId, StringComparison.Ordinal);
        // There are four cases. Same account connected: keep the socket. Different account
        // connected: re-register. Machine credential connected: re-register as the account. Not
        // connected: retry registration.
        if ((_presenceState == RelayClient.PresenceState.Connected && _presenceUsedAccountCredential) && sameAccount)
        {
            _log.LogDebug("HostSupervisor: credential refresh for the account already advertising -- no re-register");
            return;
        }
        if (_presenceState == RelayClient.PresenceState.Connected && _presenceUsedAccountCredential)
        {
            _log.LogInformation("HostSupervisor: a different Bravely Account signed in while this PC was advertising -- re-registering so the PC appears for the new account");
            _ = RegisterAndOpenPresenceAsync();
            return;
        }
        // Advertising on the device credential and an account appeared -> re-register.
        if (_presenceState == RelayClient.PresenceState.Connected)
        {
            _log.LogInformation("HostSupervisor: account session arrived while advertising on the machine credential -- re-registering");
            _ = RegisterAndOpenPresenceAsync();
            return;
        }
        _log.LogInformation("HostSupervisor: helper credential arrived (presence={State}) -- retrying relay registration", _presenceState);
        _ = RegisterAndOpenPresenceAsync();
    }

    /// <summary>
    /// True while a viewer session is genuinely in progress: a viewer connected
    /// and this host has an active session.
    /// </summary>
    public bool ViewerConnected => _viewerConnected && _currentSessionId != null;
    // Which class of session is connected, while one is: "own" for a regular
    // session, "support" for a support session. null when no session is live.
    public string? SessionKind => ViewerConnected ? (_supportSessionActive ? "support" : "own") : null;

    // Starts Scry.exe in the active user session when a viewer connects.
    // Null when not wired.
    public Func<bool>? UserAppLauncher { get; set; }

    // Safety net for the host bar: while a viewer remains connected, keep trying
    // to bring up Scry.exe in the interactive session as long as no control pipe
    // has attached.
    private static readonly TimeSpan UserAppRetryInterval = TimeSpan.FromSeconds(15);
    private void StartUserAppWhileControlled()
    {
        var launcher = UserAppLauncher;
        if (launcher is null)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        // Swapping in the new source and cancelling the previous one keeps at most one retry loop
        // running. A second Connected-triggered start stops the earlier loop.
        var previous = Interlocked.Exchange(ref _appLaunchCts, cts);
        try { previous?.Cancel(); } catch { }

        _ = Task.Run(async () =>
        {
            try
            {
                var attempts = 0;
                // _viewerConnected is re-read on every pass. The loop exits at the next 15s wake
                // after the viewer leaves, or at once when cancelled.
                while (!cts.IsCancellationRequested && _viewerConnected)
                {
                    // While a local client holds the control pipe, no launch is attempted, but the
                    // loop keeps running. It will try again if the pipe is later released while
                    // the viewer is still connected.
                    if (!_controlClientConnected)
                    {
                        bool accepted;
                        try { accepted = launcher(); }
                        catch (Exception ex)
                        {
                            _log.LogDebug(ex, "HostSupervisor: starting Scry.exe for the host bar threw");
                            accepted = false;
                        }
                        // Only the first attempt logs at Information; retries every 15s log at
                        // Debug.
                        _log.Log(
                            attempts++ == 0 ? LogLevel.Information : LogLevel.Debug,
                            "HostSupervisor: a viewer is connected and no app holds the control pipe; start Scry.exe in the background {Result}",
                            accepted ? "requested" : "not possible right now");
                    }

                    // Cancellation ends the wait by throwing OperationCanceledException, which the
                    // catch below swallows as a normal exit.
                    await Task.Delay(UserAppRetryInterval, cts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "HostSupervisor: host-bar app loop exited");
            }
        });
    }

    /// <summary>End the current session from the host's own app.</summary>
    public async Task<bool> EndActiveSessionAsync()
    {
        var coord = _coordinator;
        if (coord is null || _currentSessionId is null)
        {
            _log.LogDebug("EndActiveSession ignored — no active session");
            return false;
        }
        _log.LogInformation("Ending session {SessionId} from the host (kind={Kind})", _currentSessionId, _supportSessionActive ? "support" : "own");
        await coord.EndFromHostAsync().ConfigureAwait(false);
        return true;
    }

    public HostAdvertising Advertising { get; }

    public bool IsRunning => _started;

    public AvailabilityState Availability => _availability;

    /// <summary>Email of the signed-in Bravely Account on the active session's
    /// client, when they consented to share it; <c>null</c> when no such session is live.</summary>
    public string? ConnectedClientEmail => _connectedClientEmail;

    public string? ActiveSessionId => _currentSessionId;

    public bool HasActiveSession => _currentSessionId != null;

    // Display + wire identity for this machine (see HostDeviceIdentity).
    public string DeviceName => _identity.DeviceName;

    /// <summary>
    /// The relay device id this host registered as, or null until registration
    /// succeeds.
    /// </summary>
    public string? RelayDeviceId => _relayDeviceId;

    /// <summary>
    /// NotReady, Offline and Error show the stored message when there is one. Connecting, Online
    /// and SessionActive always use fixed labels.
    /// </summary>
    public string StatusLabel => _availability switch
    {
        AvailabilityState.NotReady => _availabilityMessage ?? "Sign in required",
        AvailabilityState.Offline => _availabilityMessage ?? "Offline",
        AvailabilityState.Connecting => "Connecting",
        AvailabilityState.Online => "Online",
        AvailabilityState.SessionActive => "Session active",
        AvailabilityState.Error => _availabilityMessage ?? "Error",
        _ => "Offline",
    };

    public Task StartAsync()
    {
        // Claim _started atomically with the registration chain: two concurrent
        // StartAsync calls must not both run RegisterAndOpenPresenceAsync, and a
        // concurrent StopAsync must see _started=true to know there is something
        // to tear down.
        lock (_lifecycleLock)
        {
            if (_started)
            {
                _log.LogDebug("HostSupervisor.StartAsync called while already running -- ignoring");
                return Task.CompletedTask;
            }
            _started = true;
        }
        // Re-read the identity at advertise time, not construction time.
        _identity.Load();
        _log.LogInformation(
            "HostSupervisor starting (deviceName={DeviceName}, localDeviceId={LocalDeviceId})",
            _identity.DeviceName, _identity.LocalDeviceId);
        SetAvailability(AvailabilityState.Connecting);
        _ = RegisterAndOpenPresenceAsync();
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        bool wasSupport;
        WebRtcSessionCoordinator? coordToEnd;
        lock (_lifecycleLock)
        {
            if (!_started)
            {
                return;
            }

            // Stop advertising first and claim the live session for teardown.
            // _started goes false so a registration that is already in flight
            // cannot open presence or spawn a session after this point (see the
            // re-checks in OpenPresenceWith/HandleInviteAsync).
            _started = false;
            _presenceUsedAccountCredential = false;
            _presenceAccountBaId = null;
            _relay.ClosePresence();
            coordToEnd = _coordinator;
            wasSupport = _supportSessionActive;
            _coordinator = null;
            _currentSessionId = null;
            _supportSessionActive = false;
            _supportGuestConnected = false;
            _viewerConnected = false;
            _connectedClientEmail = null;
        }
        if (coordToEnd != null)
        {
            UnwireHostFileReceive(coordToEnd);
            try { await coordToEnd.EndAsync(true).ConfigureAwait(false); }
            catch (Exception ex) { _log.LogDebug(ex, "Coordinator EndAsync threw during HostSupervisor.StopAsync"); }
        }
        if (_virtualDisplays is not null)
        {
            try { await _virtualDisplays.RemoveAsync("host stopped").ConfigureAwait(false); }
            catch (Exception ex) { _log.LogDebug(ex, "Removing the second display during HostSupervisor.StopAsync threw"); }
        }
        // The state is set directly here, so ReconnectIfDesiredAsync and
        // SyncAvailabilityFromPresence see Disconnected after a stop.
        _presenceState = RelayClient.PresenceState.Disconnected;
        SetAvailability(AvailabilityState.Offline, "Offline");
        // This is raised outside the lock and after the coordinator has ended, so subscribers
        // cannot re-enter the lock mid-stop.
        if (wasSupport)
            NotifySupportEnded("stopped");
    }

    /// <summary>
    /// Starts the supervisor when it is not running; otherwise, if the presence link
    /// is disconnected or in error, registers and reopens it.
    /// </summary>
    public Task ReconnectIfDesiredAsync()
    {
        if (!_started)
        {
            return StartAsync();
        }

        // Only Disconnected or Error reopens. Connecting and Connected are left alone so a second
        // registration chain is not started over a live attempt.
        if (_presenceState == RelayClient.PresenceState.Disconnected || _presenceState == RelayClient.PresenceState.Error)
        {
            _log.LogInformation("HostSupervisor.ReconnectIfDesired: presence state {State} -- re-opening", _presenceState);
            _ = RegisterAndOpenPresenceAsync();
        }
        return Task.CompletedTask;
    }

    // Resolve a Bravely Account bearer and register the device, then open the
    // presence WebSocket. Falls back to the cached machine credential when there
    // is no account session or registration fails.
    private async Task RegisterAndOpenPresenceAsync()
    {
        _log.LogDebug("Fetching Bravely Account credential for relay registration");
        var token = await _credentials.GetIdTokenAsync().ConfigureAwait(false);
        // The account this registration is made for.
        var registeringBaId = _credentials.GetSnapshot().AccountHandoffBaId;

        // No account session, but a device credential already cached -> open
        // presence on the device-credential path.
        var cachedDevice = _deviceCache.TryLoad();
        // With no account token, a cached machine credential keeps the PC reachable. Without one,
        // the host waits in NotReady until CredentialUpdated re-drives registration.
        if (string.IsNullOrEmpty(token))
        {
            if (cachedDevice != null)
            {
                _log.LogInformation("HostSupervisor: no account session cached — advertising with the machine credential (relay deviceId={DeviceId}). Registration will re-run when a sign-in handoff arrives.", cachedDevice.DeviceId);
                _presenceAccountBaId = null;
                OpenPresenceWith(cachedDevice.DeviceId, cachedDevice, usedAccountCredential: false);
                return;
            }
            _log.LogWarning("HostSupervisor: no service-scoped bearer token available and no machine credential cached — relay registration deferred. Host stays in 'registered but signed-out' state. See HostCredentialStore. Will retry automatically when HostCredentialStore.CredentialUpdated fires.");
            SetAvailability(AvailabilityState.NotReady, "Waiting for sign-in handoff");
            return;
        }
        string? deviceId = null;
        Exception? registrationFailure = null;
        for (var attempt = 1; attempt <= RegistrationAttempts; attempt++)
        {
            try
            {
                deviceId = (await _relay.RegisterDeviceIfNeededAsync(_identity.LocalDeviceId, _identity.DeviceName, token).ConfigureAwait(false)).DeviceId;
                registrationFailure = null;
                break;
            }
            catch (RelayClient.RelayError ex) when (ex.Status == 401 || ex.Status == 403)
            {
                registrationFailure = ex;
                break;
            }
            catch (Exception ex)
            {
                registrationFailure = ex;
                // On the last attempt there is no delay to index, so the loop breaks before
                // logging or sleeping.
                if (attempt == RegistrationAttempts) break;
                _log.LogWarning(ex, "HostSupervisor: device registration attempt {Attempt}/{Total} failed — retrying", attempt, RegistrationAttempts);
                try { await Task.Delay(RegistrationRetryDelays[attempt - 1]).ConfigureAwait(false); } catch { }
            }
        }
        // A null deviceId with no exception is also treated as a failure, so presence never opens
        // without a relay device id.
        if (registrationFailure != null || deviceId is null)
        {
            var fallbackDevice = _deviceCache.TryLoad();
            if (fallbackDevice != null)
            {
                _log.LogWarning(registrationFailure, "HostSupervisor: device registration failed — falling back to the machine credential (relay deviceId={DeviceId}) so the host stays reachable.", fallbackDevice.DeviceId);
                _presenceAccountBaId = null;
                OpenPresenceWith(fallbackDevice.DeviceId, fallbackDevice, usedAccountCredential: false);
                return;
            }
            _log.LogError(registrationFailure, "HostSupervisor: device registration failed");
            SetAvailability(AvailabilityState.Error, "Device registration failed");
            return;
        }

        _log.LogInformation("HostSupervisor: registered as relay deviceId={DeviceId} -- opening presence WS", deviceId);
        // The account id is recorded only on the account-credential path. Both machine-credential
        // paths clear it, so OnCredentialUpdated's same-account shortcut never matches a
        // device-credential socket.
        _presenceAccountBaId = registeringBaId;
        OpenPresenceWith(deviceId, _deviceCache.TryLoad(), usedAccountCredential: true);
    }

    // Open the per-device presence WebSocket and record the resolved relay device +
    // auth mode. Called by RegisterAndOpenPresenceAsync on the successful
    // registration path and on the machine-credential paths.
    private void OpenPresenceWith(string deviceId, CachedDevice? deviceCredential, bool usedAccountCredential)
    {
        lock (_lifecycleLock)
        {
            // StopAsync can run while a registration is in flight: it sets
            // _started=false. Re-check here, inside the same lock StopAsync holds,
            // so a registration that completes after the host turned advertising
            // off cannot reopen presence.
            if (!_started)
            {
                _log.LogInformation("HostSupervisor: not opening presence; advertising was turned off while registering");
                return;
            }
            _relayDeviceId = deviceId;
            _presenceUsedAccountCredential = usedAccountCredential;
            // This passes the token getter as a delegate, not a token value, so presence can fetch
            // the current token each time it needs one.
            _deviceCredential = deviceCredential is { IsUsable: true } d ? RelayCredential.ForDevice(d.DeviceId, d.RegistrationToken) : null;
            _relay.OpenPresence(deviceId, _identity.DeviceName, PresenceCredentialAsync);
        }
    }

    private void OnInvite(string sessionId)
    {
        _log.LogInformation("HostSupervisor: session invite received {SessionId}", sessionId);
        // Detached continuation: never block the invite socket's receive loop behind
        // agent-transport bring-up.
        _ = HandleInviteAsync(sessionId);
    }

    private async Task HandleInviteAsync(string sessionId)
    {
        try
        {
            // This early check avoids bringing up the agent transport for an invite that will be
            // dropped anyway. The check inside the lock below is the one that decides.
            if (!_started)
            {
                _log.LogInformation("HostSupervisor: invite {SessionId} ignored; not advertising", sessionId);
                return;
            }
            IAgentSessionTransport? transport = await _agentManager.EnsureAgentForActiveSessionAsync().ConfigureAwait(false);
            if (transport is null)
            {
                _log.LogError("HostSupervisor: AgentManager returned null transport for session {SessionId} — either no interactive session is active, or HelperLauncher has not landed yet.", sessionId);
                return;
            }
            // This runs before the lock because it awaits. notifySupportEnded is true, so a
            // support session displaced by an incoming invite still raises SupportSessionEnded.
            await TearDownActiveSessionAsync(reason: "replaced", notifySupportEnded: true).ConfigureAwait(false);

            WebRtcSessionCoordinator coordinator;
            lock (_lifecycleLock)
            {
                // StopAsync can run while the agent bring-up above is in flight: it
                // sets _started=false. Re-check before adopting the new invite —
                // otherwise a coordinator spun up here becomes the live session on a
                // host that has turned advertising off.
                if (!_started)
                {
                    _log.LogInformation("HostSupervisor: invite {SessionId} dropped; advertising was turned off while it was set up", sessionId);
                    return;
                }
                _currentSessionId = sessionId;
                // Availability flips to SessionActive before the coordinator exists. If
                // construction or StartAsync throws, the catch below clears the session id and
                // recomputes availability.
                SetAvailability(AvailabilityState.SessionActive);

                coordinator = new WebRtcSessionCoordinator(
                    transport,
                    _credentials.GetIdTokenAsync,
                    _loggerFactory?.CreateLogger<WebRtcSessionCoordinator>(),
                    _secureAgentManager,
                    _audioSwitches,
                    _deviceCredential,
                    _preferredDisplayDeviceName,
                    virtualDisplays: _virtualDisplays);
                coordinator.StateChanged += (state, message) => OnCoordinatorStateChanged(coordinator, state, message);
                coordinator.ClientIdentityChanged += email => OnCoordinatorClientIdentityChanged(coordinator, email);
                coordinator.PreferredDisplayChangedByViewer += name =>
                    OnCoordinatorPreferredDisplayChanged(coordinator, name);
                coordinator.UnexpectedSessionDeath += reason =>
                {
                    if (!ReferenceEquals(coordinator, _coordinator))
                        return;
                    try { UnexpectedSessionDeath?.Invoke(reason); }
                    catch (Exception ex) { _log.LogDebug(ex, "HostSupervisor: UnexpectedSessionDeath subscriber threw"); }
                };
                WireHostFileReceive(coordinator);

                _coordinator = coordinator;
            }
            await coordinator.StartAsync(sessionId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "HostSupervisor: HandleInviteAsync failed for session {SessionId}", sessionId);
            // Clearing the session id lets SyncAvailabilityFromPresence fall back to the presence
            // state instead of staying on SessionActive.
            _currentSessionId = null;
            SyncAvailabilityFromPresence();
        }
    }

    private void OnCoordinatorStateChanged(WebRtcSessionCoordinator coordinator, WebRtcSessionCoordinator.State state, string? message)
    {
        if (!ReferenceEquals(coordinator, _coordinator))
        {
            return;
        }

        var sessionId = _currentSessionId;
        if (sessionId is null)
        {
            return;
        }

        if (state == WebRtcSessionCoordinator.State.Connected)
        {
            _sessionStartedAt = DateTime.UtcNow;
            // Only the first Connected of a session raises StatusChanged and starts the host-bar
            // loop. A repeated Connected only re-stamps the start time.
            if (!_viewerConnected)
            {
                _viewerConnected = true;
                StatusChanged?.Invoke();
                // A viewer is in: bring up the host bar app.
                StartUserAppWhileControlled();
            }
            // The guest flag is set once per support session. It is reset only by teardown, an end
            // or error, or a new session.
            if (_supportSessionActive && !_supportGuestConnected)
            {
                _supportGuestConnected = true;
                StatusChanged?.Invoke();
            }
            SetAvailability(AvailabilityState.SessionActive);
        }
        else if (state == WebRtcSessionCoordinator.State.Ended || state == WebRtcSessionCoordinator.State.Error)
        {
            var heldFor = (DateTime.UtcNow - _sessionStartedAt).TotalSeconds;
            _log.LogInformation(
                "HostSupervisor: session {SessionId} ended after {Seconds:F1}s (state={State}, reason={Reason})",
                sessionId, heldFor, state, message ?? "ended");

            var wasSupport = _supportSessionActive;
            _currentSessionId = null;
            _connectedClientEmail = null;
            _supportSessionActive = false;
            _supportGuestConnected = false;
            _viewerConnected = false;
            // An Error that carries a message is shown as is. An Error without a message, or a
            // normal end, falls back to the presence-derived availability.
            if (state == WebRtcSessionCoordinator.State.Error && !string.IsNullOrWhiteSpace(message))
            {
                SetAvailability(AvailabilityState.Error, message);
            }
            else
            {
                SyncAvailabilityFromPresence();
            }
            // SupportSessionEnded is raised after availability is updated, so subscribers observe
            // the post-session state.
            if (wasSupport)
                NotifySupportEnded(state == WebRtcSessionCoordinator.State.Error ? "error" : "ended");
        }
    }


    private void OnCoordinatorClientIdentityChanged(WebRtcSessionCoordinator coordinator, string? email)
    {
        if (!ReferenceEquals(coordinator, _coordinator))
        {
            return;
        }
        // A blank or whitespace email is stored as null, so ConnectedClientEmail is either a
        // usable string or null.
        _connectedClientEmail = string.IsNullOrWhiteSpace(email) ? null : email;
        // Re-render the connection display immediately instead of waiting for the next poll.
        StatusChanged?.Invoke();
    }

    private void OnPresenceStateChanged(RelayClient.PresenceState state, string? message)
    {
        _presenceState = state;
        // A presence error with a message surfaces that message. Without one,
        // SyncAvailabilityFromPresence reports "Relay unavailable".
        if (state == RelayClient.PresenceState.Error && !string.IsNullOrWhiteSpace(message))
        {
            SetAvailability(AvailabilityState.Error, message);
            return;
        }

        SyncAvailabilityFromPresence();
    }

    private void SetAvailability(AvailabilityState next, string? message = null)
    {
        // A repeated identical state and message is dropped, so StatusChanged fires only on a real
        // change.
        if (_availability == next && string.Equals(_availabilityMessage, message, StringComparison.Ordinal))
        {
            return;
        }
        _availability = next;
        _availabilityMessage = message;
        StatusChanged?.Invoke();
    }

    private void SyncAvailabilityFromPresence()
    {
        // An active session always wins over presence, even while the presence socket is
        // reconnecting.
        if (_currentSessionId != null)
        {
            SetAvailability(AvailabilityState.SessionActive);
            return;
        }

        switch (_presenceState)
        {
            case RelayClient.PresenceState.Connected:
                SetAvailability(AvailabilityState.Online);
                break;
            case RelayClient.PresenceState.Connecting:
                SetAvailability(AvailabilityState.Connecting);
                break;
            case RelayClient.PresenceState.Error:
                SetAvailability(AvailabilityState.Error, "Relay unavailable");
                break;
            default:
                SetAvailability(AvailabilityState.Offline, "Offline");
                break;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Handlers are unsubscribed before stopping, so an invite or presence change that arrives
        // during StopAsync cannot start a session or change availability.
        _relay.InviteReceived -= OnInvite;
        _relay.PresenceStateChanged -= OnPresenceStateChanged;
        await StopAsync().ConfigureAwait(false);
    }
}
