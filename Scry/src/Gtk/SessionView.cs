/*
 * Hosts one remote session in the GTK window. The constructor builds the toolbar and the video
 * overlay stack, wires keyboard and file drops, and subscribes once to ClientSessionController
 * events. StartDeviceAsync and StartSupportAsync disconnect any live session, reset per-connect
 * state in ResetForConnect, then await the controller, and a generation counter drops results from
 * superseded starts. Controller events are posted to the UI thread, where OnStateChanged drives
 * the overlays, keyboard capture, second-display state and first-connection handling.
 * _userInitiatedDisconnect decides whether a Disconnected state shows the error card or only
 * status text. The second-display buttons, window and SecondDisplaySession are kept in step by
 * SyncSecondDisplay.
 */
using System.Runtime.CompilerServices;
using Bravely.AccountRelay.Abstractions;
using BravelyAccount.Ui;
using BravelyAccountGtk;
using Gtk;
using Scry.Client;
using Scry.Services;
using Scry.Views;
using RemoteDisplayModel = Scry.Client.RemoteDisplay;
using ShortcutCatalog = Scry.Services.SendKeysCatalog;
using ScryLinuxHost.Services;
using SdPolicy = Scry.Client.SecondDisplay;

namespace Scry.Gtk;

/// <summary>
/// GTK remote-session container. The video surface plus a toolbar live here, swapped against the
/// sidebar by the window. Owns a per-peer <see cref="ClientSessionController"/> and an
/// <see cref="InputForwarder"/> so each running session has its own control plane and peer
/// connection even though only one is visible at a time. Fullscreen is driven by the window: the
/// sidebar collapses and this view fills the display, with the toolbar hidden and exit controls
/// floating in corners.
/// </summary>
internal sealed partial class SessionView : Box
{
    // After the first decoded frame the celebration waits a short beat, then the card holds
    // before the offer appears.
    private static readonly TimeSpan CelebrationHold = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Together with CelebrationHold, the offer appears about 2.9 s after the first new frame is
    /// seen, plus polling and dispatch delay.
    /// </summary>
    private static readonly TimeSpan CelebrationCardHold = TimeSpan.FromMilliseconds(1900);

    /// <summary>
    /// Each view creates its own controller in the constructor and keeps it for its lifetime.
    /// </summary>
    private readonly ClientSessionController _controller;
    private readonly InputForwarder _forwarder;
    private readonly Action? _onProRequired;
    private readonly GuiSettingsStore? _guiSettings;
    private readonly Action? _onUseDifferentAccount;
    private readonly Func<(string Email, string Name)> _clientIdentityProvider;
    private readonly AnalyticsService? _analytics;
    /// <summary>
    /// Fixed at construction. When false, the celebration and the entitlement recheck never run
    /// past their first checks.
    /// </summary>
    private readonly bool _firstConnection;
    private readonly Func<string?>? _accountIdProvider;
    private readonly Func<EntitlementReadout>? _entitlementReadoutProvider;
    private readonly Action? _onShowOffer;
    private readonly Action? _onFirstConnectionShown;
    private readonly Func<bool>? _connectAllowedProvider;
    private readonly Window _dialogParent;
    private readonly Action? _onShowSession;
    private readonly Action? _onSessionEnded;
    private readonly Action<bool>? _onSetFullscreen;
    private readonly Action? _onToggleSidebar;

    private readonly ScryVideoView _video;
    private readonly FileTransferPanel _fileTransfer;
    /// <summary>
    /// Set at the end of ResetForConnect and cleared by EndSession. The background waits combine it
    /// with IsConnected to decide the session is still live.
    /// </summary>
    private bool _hasActiveSession;

    private readonly Button _sidebarToggle;
    private readonly Label _targetLabel;
    private readonly Label _statusLabel;
    private readonly Button _audioMuteButton;
    private readonly Button _fullscreenButton;
    private readonly Box _toolbar;
    private readonly ViewerControls _viewer;

    private readonly Box _connectingOverlay;
    private readonly Label _connectingDetail;
    private readonly Label _connectingTitle;
    /// <summary>
    /// Each start increments this. A start whose number no longer matches after the connect await
    /// discards its result.
    /// </summary>
    private int _startGeneration;
    /// <summary>
    /// Only ResetForConnect clears this, so connection_established is tracked once per connect even
    /// across reconnects.
    /// </summary>
    private bool _connectionEstablishedTracked;
    private readonly Box _readinessOverlay;
    private readonly Box _errorOverlay;
    private readonly Label _errorTitle;
    private readonly Label _errorDetail;
    private readonly Box _proRequiredOverlay;
    private readonly Label _proRequiredAccountLabel;
    private readonly Box _inputPendingPill;
    private readonly Box _recoveryPill;
    private readonly Label _recoveryPillLabel;
    private readonly Box _secureDesktopBanner;
    private readonly Label _secureDesktopTitle;
    private readonly Box _celebrationOverlay;
    private readonly Label _celebrationDetail;

    /// <summary>
    /// OnFirstFrame sets this. It is cleared on connect and on reconnect, and it gates the
    /// readiness overlay and the input-pending pill.
    /// </summary>
    private bool _hasFirstFrame;
    /// <summary>
    /// Set by every user-driven exit and by switching target, and cleared by ResetForConnect. While
    /// set, Disconnected only updates the status label and start results are ignored.
    /// </summary>
    private bool _userInitiatedDisconnect;
    /// <summary>
    /// Keeps WireController from subscribing to the controller twice.
    /// </summary>
    private bool _wiredController;
    private bool _clipboardWatchWired;
    private bool _isFullscreen;
    private bool _remoteAudioMuted;
    /// <summary>
    /// Remembered for Try again, along with the platform hint below.
    /// </summary>
    private string? _deviceTarget;
    private string? _devicePlatform;
    /// <summary>
    /// When set, Try again rejoins by code instead of reconnecting to _deviceTarget.
    /// </summary>
    private string? _supportCode;
    // Deferred entitlement recheck for the first connection. Null while none runs.
    private CancellationTokenSource? _unpaidSessionWatchdog;
    /// <summary>
    /// Set when the celebration is raised and cleared on connect. It blocks a second card and ends
    /// the recheck loop.
    /// </summary>
    private bool _offerRaisedForSession;

    // Fixed presentation hold (ms) for inline input-error notices.
    private const uint ResolutionNoticeMs = 4000;

    // Gate for reporting first decoded frames once, flipped atomically by whichever path
    // observes the first frame count change first.
    private int _firstFramesReported;

    private const string ErrorTitleDefault = "Session failed";
    internal const string SasFailedMessage = "Ctrl+Alt+Del couldn't be sent to this computer.";

    // System shortcuts and Send keys. The keyboard capture core lives in KeyboardForwarder;
    // this class only wires GTK pieces around it.
    private SendKeysMenuButton? _sendKeys;        // toolbar, shown while connected windowed
    /// <summary>
    /// The same wiring as the toolbar copy, so either menu drives the one shortcut policy.
    /// </summary>
    private SendKeysMenuButton? _capsuleSendKeys; // capsule, shown while fullscreen
    private SystemShortcutPolicy? _shortcutPolicy;
    private SystemShortcutInhibitor? _shortcutInhibitor;
    private bool _keysStreaming;
    /// <summary>
    /// Whether capture was last requested live. UpdateShortcutCapture uses it to release held keys
    /// when capture drops.
    /// </summary>
    private bool _captureLive;

    // Second display, controller side. The session owns state, policy and the viewport math;
    // the window below is only a renderer. The button lives here too, and a capsule copy stays
    // reachable while fullscreen hides this bar.
    private SecondDisplaySession _second = null!;
    private ToggleButton? _secondButton;
    private ToggleButton? _capsuleSecondButton;
    private SecondDisplayWindow? _secondWindow;

    /// <summary>The controller's viewer handle, test-only.</summary>
    internal SecondDisplaySession SecondDisplayForTest => _second;
    /// <summary>The open window, test-only.</summary>
    internal SecondDisplayWindow? SecondWindowForTest => _secondWindow;
    /// <summary>The toolbar toggle, test-only.</summary>
    internal ToggleButton? SecondButtonForTest => _secondButton;
    /// <summary>The capsule toggle, test-only.</summary>
    internal ToggleButton? CapsuleSecondButtonForTest => _capsuleSecondButton;
    /// <summary>
    /// True while SyncSecondDisplay writes button.Active, so the OnToggled events those writes
    /// raise are ignored.
    /// </summary>
    private bool _syncingSecond;
    /// <summary>
    /// The GLib source id of the tick timer. Zero means no timer is armed.
    /// </summary>
    private uint _secondTicks;
    // One icon for entry, window title, pill: shared with the window so they cannot drift.
    internal const string SecondDisplayIcon = "video-joined-displays-symbolic";
    // The first frame must clear the window before the host restricts capture: until then there is
    // no Connected state to show, and a stalled client must still be able to pull the host back.
    private bool _secondFramePosted;
    // The device title of the current connection, for the window header; set at each start,
    // refreshed by SetTargetLabel once the host reports a real name.
    private string _targetLabelText = string.Empty;

    /// <summary>
    /// The session gets the controller's request sender and a screen provider that yields null
    /// while no window is open.
    /// </summary>
    private void BuildSecondDisplay(Box toolbar)
    {
        _second = new SecondDisplaySession(_controller.SendSecondDisplayRequest,
                                           () => _secondWindow?.Screen());

        // Entry sits in the toolbar while it is present; the capsule copy covers fullscreen.
        _secondButton = new ToggleButton { Label = "Second display" };
        _secondButton.AddCssClass("flat");
        // Both buttons share OnSecondToggled, which reads the state of whichever one was toggled.
        _secondButton.OnToggled += (_, _) => OnSecondToggled(_secondButton);
        toolbar.Append(_secondButton);

        // The capsule is the fullscreen control surface.
        _capsuleSecondButton = new ToggleButton();
        _capsuleSecondButton.SetIconName(SecondDisplayIcon);
        _capsuleSecondButton.AddCssClass("flat");
        A11y.Name(_capsuleSecondButton, "Second display");
        _capsuleSecondButton.OnToggled += (_, _) => OnSecondToggled(_capsuleSecondButton);
        _viewer.AddToCapsuleBeforeExit(_capsuleSecondButton);

        _second.Changed += SyncSecondDisplay;
        // Session pills reuse the input notice, held for SdPolicy.PillDuration.
        _second.Pill += text => _inputNotice.Show(text, (uint)SdPolicy.PillDuration.TotalMilliseconds);
        _second.OpenCancelled += _controller.CancelSecondDisplayOpen;
        // A new open request resets the first-frame latch, so the next frame is reported again.
        _second.OpenSent += () => _secondFramePosted = false;

        _controller.HostFeaturesChanged += () =>
        {
            // Features are read on the raising thread, and that snapshot is posted with the
            // current UTC time.
            var features = _controller.HostFeatures;
            UiDispatcher.Post(() => _second.OnHostInfo(features, DateTime.UtcNow));
        };
        // The latest second-display inventory is cached and passed along with each
        // display-inventory event. ResetSecondDisplayForConnect returns it to None.
        _controller.SecondDisplayInventoryReceived += inv => UiDispatcher.Post(() => _lastSecondInventory = inv);
        _controller.DisplayInventoryChanged += (displays, activeId) =>
            UiDispatcher.Post(() => _second.OnInventory(displays, activeId, _lastSecondInventory));
        _controller.SecondDisplayStateReceived += state => UiDispatcher.Post(() => _second.OnState(state));
        _controller.SecondDisplaySwitchFailed += message => UiDispatcher.Post(() => _second.SwitchFailed(message));
        // Frames are passed to the window directly, and only the first-frame notice is posted to
        // the UI thread.
        _controller.SecondVideoFrameReceived += OnSecondVideoFrame;

        SyncSecondDisplay();
    }

    private SecondDisplayInventory _lastSecondInventory = SecondDisplayInventory.None;

    private void OnSecondVideoFrame(byte[] bgra, int width, int height)
    {
        _secondWindow?.OnFrame(bgra, width, height);
        // Each frame after the first goes only to the window.
        if (_secondFramePosted) return;
        _secondFramePosted = true;
        // Latched, so the session learns about the first frame once per open.
        UiDispatcher.Post(() => _second.OnFrame());
    }

    private void OnSecondToggled(ToggleButton button)
    {
        if (_syncingSecond) return; // every correction re-enters through SyncSecondDisplay
        bool wants = button.Active;
        // The button already matches the session, so this is a sync echo rather than a user
        // request.
        if (wants == _second.IsOpen) return; // already there: a sync, not the user
        if (wants)
        {
            EnsureSecondWindow();
            // If the session refuses to open, the window just created is closed again.
            if (!_second.Open(DateTime.UtcNow)) CloseSecondWindow();
        }
        else _second.Close();
        // This runs after either branch, so both buttons reflect the session's actual result.
        SyncSecondDisplay();
    }

    private void EnsureSecondWindow()
    {
        if (_secondWindow is not null) return;
        // A fresh window needs its own first frame to be reported.
        _secondFramePosted = false; // a fresh window owes its own first frame
        var window = new SecondDisplayWindow(_controller, _second, () => _controller.TargetDisplayName,
                                             GetRoot() as Window);
        window.OnDestroy += (_, _) =>
        {
            // The field is cleared only if it still points to this window, so a newer window is
            // never forgotten. The sync then re-aligns buttons and window with the session.
            if (ReferenceEquals(_secondWindow, window)) _secondWindow = null;
            SyncSecondDisplay();
        };
        _secondWindow = window;
        window.Open();
    }

    private void CloseSecondWindow()
    {
        // The field is cleared before closing, so the destroy handler sees the window is no longer
        // current.
        var window = _secondWindow;
        _secondWindow = null;
        window?.CloseFromSession();
    }

    private void SyncSecondDisplay()
    {
        // The finally block clears the flag even if a widget setter throws, so later user toggles
        // are not silently ignored.
        _syncingSecond = true;
        try
        {
            bool available = _second.Available;
            string tip = SdPolicy.Tooltip(_controller.TargetDisplayName);
            foreach (var button in new[] { _secondButton, _capsuleSecondButton })
            {
                if (button is null) continue;
                button.Visible = available;
                // Setting Active raises OnToggled, which the flag above turns into a no-op.
                button.Active = _second.IsOpen;
                button.TooltipText = tip;
            }
        }
        finally { _syncingSecond = false; }

        // The window follows the session: it is created when the session is open and closed when
        // it is not.
        if (_second.IsOpen) EnsureSecondWindow();
        else if (_secondWindow is not null) CloseSecondWindow();
        _secondWindow?.Sync();
        // The main view is told which display the second window is showing, so it can leave that
        // display out.
        _viewer.SetExcludedDisplay(_second.ExcludedFromMain);
        ArmSecondTicks();
    }

    private void ArmSecondTicks()
    {
        // At most one timer runs, and only while the session asks for ticks.
        if (_secondTicks != 0 || !_second.NeedsTicks) return;
        // Ticks every 250 ms. Returning false removes the GLib source, and the id resets to 0 so a
        // later sync can arm a new one.
        _secondTicks = GLib.Functions.TimeoutAdd(0, 250, () =>
        {
            _second.Tick(DateTime.UtcNow);
            if (_second.NeedsTicks) return true;
            _secondTicks = 0;
            return false;
        });
    }

    private void ResetSecondDisplayForConnect()
    {
        _lastSecondInventory = SecondDisplayInventory.None;
        _second.Begin();
    }

    /// <summary>
    /// Connecting marks the second display as not connected and Disconnected ends it. Any other
    /// state is ignored.
    /// </summary>
    private void OnSecondDisplayConnection(SessionState state)
    {
        switch (state)
        {
            case SessionState.Connected: _second.SetConnected(true); break;
            case SessionState.Connecting: _second.SetConnected(false); break;
            case SessionState.Disconnected: _second.End(); break;
        }
    }

    /// <summary>
    /// Starts armed, so the first Connected after construction is handled.
    /// </summary>
    private bool _firstConnectionArmed = true;
    private readonly SessionNotice _inputNotice = new();

    /// <summary>
    /// The interval between entitlement rechecks in StartDeferredProofRetry.
    /// </summary>
    private static readonly TimeSpan UnpaidSessionGrace = TimeSpan.FromSeconds(12);

    public SessionView(
        Window dialogParent,
        FileTransferPanel fileTransfer,
        Func<Task<string?>> tokenProvider,
        Func<(string Email, string Name)> clientIdentityProvider,
        bool planeModeEnabled,
        string relayBaseUrl,
        Action? onShowSession = null,
        Action? onSessionEnded = null,
        Action<bool>? onSetFullscreen = null,
        Action? onToggleSidebar = null,
        Action? onProRequired = null,
        ScryLinuxHost.Services.GuiSettingsStore? guiSettings = null,
        Action? onUseDifferentAccount = null,
        AnalyticsService? analytics = null,
        bool firstConnection = false,
        Func<string?>? accountIdProvider = null,
        Func<EntitlementReadout>? entitlementReadoutProvider = null,
        Action? onShowOffer = null,
        Func<bool>? connectAllowedProvider = null,
        Action? onFirstConnectionShown = null,
        Action? onOpenQualitySettings = null)
        : base(GtkUi.NoArgs)
    {
        // The base is constructed with no arguments and then configured as a vertical box that
        // fills its parent.
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;

        _dialogParent = dialogParent;
        _fileTransfer = fileTransfer;
        _onShowSession = onShowSession;
        _onSessionEnded = onSessionEnded;
        _onSetFullscreen = onSetFullscreen;
        _onToggleSidebar = onToggleSidebar;
        _onProRequired = onProRequired;
        _guiSettings = guiSettings;
        _onUseDifferentAccount = onUseDifferentAccount;
        _clientIdentityProvider = clientIdentityProvider;
        _analytics = analytics;
        _firstConnection = firstConnection;
        _accountIdProvider = accountIdProvider;
        _entitlementReadoutProvider = entitlementReadoutProvider;
        _onShowOffer = onShowOffer;
        _connectAllowedProvider = connectAllowedProvider;
        _onFirstConnectionShown = onFirstConnectionShown;

        _controller = new ClientSessionController(tokenProvider, clientIdentityProvider, relayBaseUrl, analytics);
        _controller.SetPlaneModeEnabled(planeModeEnabled);
        if (guiSettings is not null)
        {
            // The controller reads this provider, so plane mode is on when either the constructor
            // flag or the current settings value is on.
            _controller.SetPlaneModeProvider(() => planeModeEnabled || guiSettings.PlaneModeEnabled);
        }

        _video = new ScryVideoView();
        _forwarder = new InputForwarder(_video, _controller);
        // The viewer calls back into this view for fullscreen, disconnect, audio mute and notices.
        // Resolution notices are held for ResolutionNoticeMs.
        _viewer = new ViewerControls(_controller, _video, _forwarder, guiSettings, analytics,
            fullscreen => _onSetFullscreen?.Invoke(fullscreen),
            () => _ = OnDisconnectAsync(),
            ToggleRemoteAudioMute,
            onOpenQualitySettings,
            message => _inputNotice.Show(message, ResolutionNoticeMs));

        _toolbar = GtkUi.Box(Orientation.Horizontal, 8);
        _toolbar.AddCssClass("surface");
        _toolbar.MarginStart = 12;
        _toolbar.MarginEnd = 12;
        _toolbar.MarginTop = 8;
        _toolbar.MarginBottom = 8;

        _sidebarToggle = A11y.IconButton("view-list-symbolic", "Show or hide the device list");
        _sidebarToggle.AddCssClass("flat");
        _sidebarToggle.OnClicked += (_, _) => _onToggleSidebar?.Invoke();
        _toolbar.Append(_sidebarToggle);

        _targetLabel = Label.New(string.Empty);
        _targetLabel.AddCssClass("value");
        _toolbar.Append(_targetLabel);

        _toolbar.Append(_viewer.PlaneModeShield);

        _statusLabel = Label.New("Connecting…");
        _statusLabel.AddCssClass("muted");
        _statusLabel.Hexpand = true;
        _statusLabel.Halign = Align.Start;
        _toolbar.Append(_statusLabel);

        _audioMuteButton = A11y.IconButton("audio-volume-high-symbolic", "Mute remote audio");
        _audioMuteButton.AddCssClass("flat");
        // OnRemoteAudioActive reveals this button, and ResetForConnect hides it again.
        _audioMuteButton.Visible = false; // shown once the remote audio track starts arriving
        _audioMuteButton.OnClicked += (_, _) => ToggleRemoteAudioMute();
        _toolbar.Append(_audioMuteButton);

        _toolbar.Append(_viewer.QualityButton);
        _toolbar.Append(_viewer.ScaleButton);
        _toolbar.Append(_viewer.DisplayPicker);
        _toolbar.Append(_viewer.MoveWindowButton);
        // Controls that fullscreen would hide also get a capsule copy added before the capsule's
        // exit control.
        _toolbar.Append(BuildSendKeysButton());          // windowed toolbar copy
        _viewer.AddToCapsuleBeforeExit(BuildCapsuleSendKeysButton());
        _toolbar.Append(_viewer.ResolutionButton);
        _viewer.AddToCapsuleBeforeExit(_viewer.CapsuleResolutionButton);
        BuildSecondDisplay(_toolbar);

        _fullscreenButton = Button.NewWithLabel("Fullscreen");
        _fullscreenButton.AddCssClass("flat");
        _fullscreenButton.TooltipText = "Toggle fullscreen (F11 or Ctrl+Shift+F)";
        // This only asks the window for the opposite state. The window then calls
        // OnFullscreenChanged, which updates _isFullscreen.
        _fullscreenButton.OnClicked += (_, _) => _onSetFullscreen?.Invoke(!_isFullscreen);
        _toolbar.Append(_fullscreenButton);

        var disconnect = A11y.IconButton("window-close-symbolic", "Disconnect");
        disconnect.AddCssClass("flat");
        disconnect.AddCssClass("session-disconnect");
        disconnect.OnClicked += (_, _) => _ = OnDisconnectAsync();
        _toolbar.Append(disconnect);

        Append(_toolbar);

        var videoRow = GtkUi.Box(Orientation.Horizontal, 0);
        videoRow.Hexpand = true;
        videoRow.Vexpand = true;

        var videoOverlay = new Overlay { Hexpand = true, Vexpand = true };
        videoOverlay.SetChild(_video);
        (_connectingOverlay, _connectingTitle, _connectingDetail) = BuildConnectingOverlay();
        // Overlays added later draw above earlier ones. The celebration card is added last, so it
        // sits on top.
        videoOverlay.AddOverlay(_connectingOverlay);

        // Esc cancels a connect that is stuck on the "Connecting…" overlay, like its Cancel
        // button. Capture phase so it matches before focused widgets see the key.
        {
            var escapeKey = EventControllerKey.New();
            escapeKey.SetPropagationPhase(PropagationPhase.Capture);
            escapeKey.OnKeyPressed += (sender, e) =>
            {
                const uint keyvalEscape = 0xff1b;
                // Anything other than Escape while the connecting overlay shows returns false, so
                // the key keeps propagating.
                if (e.Keyval != keyvalEscape || !_connectingOverlay.Visible) return false;
                _ = OnBackAsync();
                // Returning true marks Escape as handled, so focused widgets never receive it.
                return true;
            };
            AddController(escapeKey);
        }

        _readinessOverlay = BuildSimpleOverlay("Waiting for the host's screen…");
        _readinessOverlay.Visible = false;
        videoOverlay.AddOverlay(_readinessOverlay);

        (_errorOverlay, _errorTitle, _errorDetail) = BuildErrorOverlay();
        _errorOverlay.Visible = false;
        videoOverlay.AddOverlay(_errorOverlay);

        (_proRequiredOverlay, _proRequiredAccountLabel) = BuildProRequiredOverlay();
        _proRequiredOverlay.Visible = false;
        videoOverlay.AddOverlay(_proRequiredOverlay);

        _inputPendingPill = BuildInputPendingPill();
        _inputPendingPill.Visible = false;
        videoOverlay.AddOverlay(_inputPendingPill);

        (_recoveryPill, _recoveryPillLabel) = BuildRecoveryPill();
        _recoveryPill.Visible = false;
        videoOverlay.AddOverlay(_recoveryPill);

        (_secureDesktopBanner, _secureDesktopTitle) = BuildSecureDesktopBanner();
        _secureDesktopBanner.Visible = false;
        videoOverlay.AddOverlay(_secureDesktopBanner);

        videoOverlay.AddOverlay(_inputNotice.Widget);
        // The viewer attaches its own layers above the notice and below the celebration card.
        _viewer.AttachOverlays(videoOverlay, this);

        (_celebrationOverlay, _celebrationDetail) = BuildCelebrationOverlay();
        _celebrationOverlay.Visible = false;
        videoOverlay.AddOverlay(_celebrationOverlay);
        videoRow.Append(videoOverlay);

        Append(videoRow);

        // The forwarder attaches to the video before WireKeyboard subscribes to its keyboard
        // events and builds the inhibitor on the same surface.
        _forwarder.Attach();
        WireKeyboard();
        // File transfer is bound to this controller, with the window as parent for its dialogs.
        _fileTransfer.Bind(_controller.FileTransfer, _dialogParent);
        _fileTransfer.EnableSendActions();

        // Drag-and-drop send: every existing file or directory path in the dropped text is
        // offered to the file transfer.
        try
        {
            // Drops are accepted as a plain string with the Copy action, and OnFilesDropped parses
            // the paths.
            var dropTarget = DropTarget.New(GObject.Type.String, Gdk.DragAction.Copy);
            dropTarget.OnDrop += OnFilesDropped;
            AddController(dropTarget);
        }
        catch
        {
            // Drag-and-drop may be unavailable; the Send button still works.
        }

        // Controller events are wired last, after every widget their handlers touch exists.
        WireController();
    }

    private void WireController()
    {
        if (_wiredController) return;
        _wiredController = true;
        // Video frames go straight to the video view. The other handlers post to the UI thread
        // themselves.
        _controller.VideoFrameReceived += OnVideoFrame;

        _controller.StateChanged += OnStateChanged;
        _controller.FirstFrameReceived += OnFirstFrame;
        _controller.InputReadyChanged += OnInputReadyChanged;
        _controller.DisplayInventoryChanged += OnDisplayInventoryChanged;
        _controller.RemoteClipboardTextReceived += OnRemoteClipboardText;
        _controller.UnexpectedSessionDeath += OnUnexpectedSessionDeath;
        _controller.RecoveryPillTextChanged += OnRecoveryPillTextChanged;
        _controller.SecureDesktopStateChanged += OnSecureDesktopStateChanged;
        _controller.RemoteAudioActive += OnRemoteAudioActive;
    }

    /// <summary>
    /// Reveal the mute entry once the remote audio track starts arriving.
    /// </summary>
    private void OnRemoteAudioActive() => UiDispatcher.Post(() =>
    {
        _audioMuteButton.Visible = true;
        // Passes true for visibility, because audio has just become active.
        _viewer.SyncAudio(true, _remoteAudioMuted);
    });

    /// <summary>
    /// Every path that changes whether the host is audible comes through here (the toolbar button
    /// and the viewer controls), so the icons cannot disagree.
    /// </summary>
    private void ToggleRemoteAudioMute()
    {
        // The flag flips first, so the controller, icon, accessible name and viewer all read the
        // new value.
        _remoteAudioMuted = !_remoteAudioMuted;
        _controller.SetRemoteAudioMuted(_remoteAudioMuted);
        _audioMuteButton.SetIconName(_remoteAudioMuted ? "audio-volume-muted-symbolic" : "audio-volume-high-symbolic");
        A11y.Name(_audioMuteButton, _remoteAudioMuted ? "Unmute remote audio" : "Mute remote audio");
        _viewer.SyncAudio(_audioMuteButton.Visible, _remoteAudioMuted);
    }

    /// <summary>
    /// True during reconnects too, not only while streaming.
    /// </summary>
    public bool HasConnectedSession => _controller.IsConnected || _controller.IsReconnecting;

    public async Task StartDeviceAsync(string deviceId, string label, string? platform = null)
    {
        // ConfigureAwait(true) resumes on the UI context, so the widget updates in ResetForConnect
        // run on that thread.
        await DisconnectExistingForNewTargetAsync().ConfigureAwait(true);
        _deviceTarget = deviceId;
        _devicePlatform = platform;
        _supportCode = null;
        _targetLabelText = label;
        ResetForConnect(label);
        // The generation is taken after the reset, so any later start makes this one stale.
        int start = ++_startGeneration;

        var result = await _controller.ConnectAsync(deviceId, hostPlatformHint: platform);
        // Example: start 3 is still awaiting when the user begins start 4. When 3 finishes, 3 != 4
        // and its result is dropped. A Cancel during the connect also drops it.
        if (start != _startGeneration || _userInitiatedDisconnect) return;
        if (!result.Succeeded)
        {
            // A failure with no message gets generic retry text.
            ShowError(result.ErrorMessage ?? "Couldn't complete the connection. Try again.");
        }
    }

    private async Task DisconnectExistingForNewTargetAsync()
    {
        if (!_controller.IsConnected) return;
        // The flag keeps the old session's Disconnected from raising the error card.
        // ResetForConnect clears it again right after.
        _userInitiatedDisconnect = true;
        try
        {
            // The reason tells the controller this disconnect is a target switch.
            await _controller.DisconnectAsync("switch_target").ConfigureAwait(true);
        }
        catch
        {
        }
    }

    public async Task StartSupportAsync(string code, string label)
    {
        await DisconnectExistingForNewTargetAsync().ConfigureAwait(true);
        _supportCode = code;
        _deviceTarget = null;
        _devicePlatform = null;
        // A blank label falls back to "Remote session", which Try again reuses.
        _targetLabelText = string.IsNullOrWhiteSpace(label) ? "Remote session" : label;
        ResetForConnect(_targetLabelText);
        int start = ++_startGeneration;

        var result = await _controller.JoinSupportByCodeAsync(code);
        if (start != _startGeneration || _userInitiatedDisconnect) return;
        switch (result.Outcome)
        {
            case JoinSupportOutcome.Joined:
                break;
            // A plan-required outcome shows the plan overlay instead of the error card. Joined
            // needs nothing more, because state events drive the view.
            case JoinSupportOutcome.ProRequired:
                ShowProRequired();
                break;
            default:
                ShowError(result.Message ?? "Couldn't join the session.");
                break;
        }
    }

    public void FocusVideoSurface() => _video.Surface.GrabFocus();

    public void EndSession(string reason = "sign_out", bool wait = false)
    {
        // Does nothing when neither connected nor marked active.
        if (!_controller.IsConnected && !_hasActiveSession) return;
        _userInitiatedDisconnect = true;
        _hasActiveSession = false;
        // The recheck loop is stopped here, because _hasActiveSession is already false.
        StopUnpaidSessionWatchdog();
        try
        {
            var disconnecting = _controller.DisconnectAsync(reason);
            // With wait set, the call blocks for at most 1.5 s. Otherwise the disconnect continues
            // in the background.
            if (wait) disconnecting.Wait(TimeSpan.FromMilliseconds(1500));
        }
        catch
        {
        }
    }

    public void OnFullscreenChanged(bool on)
    {
        _isFullscreen = on;
        // File-transfer UI is suppressed while fullscreen, and keyboard capture policy is told the
        // new mode.
        _fileTransfer.SetSuppressed(on);
        _toolbar.Visible = !on;
        _viewer.SetFullscreen(on);
        OnFullscreenChangedForKeys(on);
        _fullscreenButton.SetLabel(on ? "Exit fullscreen" : "Fullscreen");
        _fullscreenButton.TooltipText = on ? "Exit fullscreen (F11 or Ctrl+Shift+F)" : "Toggle fullscreen (F11 or Ctrl+Shift+F)";
    }

    internal static string ConnectingTitle(string? label) => Scry.Client.SessionStrings.ConnectingTitle(label);

    public void SetTargetLabel(string label)
    {
        // Blank labels are ignored, so an empty host name never replaces the current one.
        if (string.IsNullOrWhiteSpace(label)) return;
        _targetLabelText = label;
        _targetLabel.SetText(label);
        // The controller name feeds the second-display tooltip and window header.
        _controller.TargetDisplayName = label;
    }

    /// <summary>
    /// Clears every per-connect flag and layer before _hasActiveSession goes true. _onShowSession
    /// runs after the connecting overlay is already visible.
    /// </summary>
    private void ResetForConnect(string label)
    {
        _hasFirstFrame = false;
        _userInitiatedDisconnect = false;
        _viewer.ResetForConnect(_deviceTarget);
        // Also drops the cached second-display inventory from the previous connect.
        ResetSecondDisplayForConnect();
        _targetLabel.SetText(label);
        _controller.TargetDisplayName = label;
        ShowConnecting("Setting up a secure session…");
        _inputPendingPill.Visible = false;
        _recoveryPill.Visible = false;
        _secureDesktopBanner.Visible = false;
        _celebrationOverlay.Visible = false;
        ResetKeysForConnect();
        // These three reset the first-connection state, so the next Connected is handled from
        // scratch.
        _firstConnectionArmed = true;
        _connectionEstablishedTracked = false;
        _offerRaisedForSession = false;
        // Stops any recheck left over from the previous target.
        StopUnpaidSessionWatchdog();
        _remoteAudioMuted = false;
        // The controller is unmuted too, so a mute carried over from the last session cannot hide
        // the new host's audio.
        _controller.SetRemoteAudioMuted(false);
        _audioMuteButton.Visible = false;
        _audioMuteButton.SetIconName("audio-volume-high-symbolic");
        A11y.Name(_audioMuteButton, "Mute remote audio");
        _viewer.SyncAudio(false, false);
        _hasActiveSession = true;
        _onShowSession?.Invoke();
        // Wired only once. Later connects return early.
        EnsureLocalClipboardWatch();
    }

    private void ShowConnecting(string detail)
    {
        // The title comes from the controller each time, so it reflects the current target or
        // reconnect.
        _connectingTitle.SetText(_controller.ConnectingTitle);
        _connectingDetail.SetText(detail);
        _connectingOverlay.Visible = true;
        _readinessOverlay.Visible = false;
        _errorOverlay.Visible = false;
        _proRequiredOverlay.Visible = false;
        _inputPendingPill.Visible = false;
        _statusLabel.SetText("Connecting…");
    }

    private void ShowConnected()
    {
        _connectingOverlay.Visible = false;
        _errorOverlay.Visible = false;
        _proRequiredOverlay.Visible = false;
        _statusLabel.SetText("Connected");
        // The readiness text stays until the first frame arrives.
        _readinessOverlay.Visible = !_hasFirstFrame;
    }

    internal ClientSessionController ControllerForTest => _controller;
    internal SessionNotice NoticeForTest => _inputNotice;
    internal ViewerControls ViewerForTest => _viewer;
    internal Box ToolbarForTest => _toolbar;
    internal ScryVideoView VideoForTest => _video;
    internal InputForwarder ForwarderForTest => _forwarder;

    internal void ShowConnectedForTest()
    {
        // Marks a frame as seen, so ShowConnected hides the readiness overlay.
        _hasFirstFrame = true;
        _viewer.OnConnectedChanged(true);
        ShowConnected();
    }

    private void OnVideoFrame(byte[] bgra, int width, int height) => _video.OnVideoFrame(bgra, width, height);

    private void OnStateChanged(SessionState state) => UiDispatcher.Post(() =>
    {
        // Keyboard and second-display state update first, before any overlay changes for this
        // state.
        OnStateChangedForKeys(state);
        OnSecondDisplayConnection(state);
        switch (state)
        {
            case SessionState.Connecting:
                _viewer.OnConnectedChanged(false);
                if (_controller.IsReconnecting)
                {
                    // A reconnect re-arms the first frame and connected handling, so
                    // HandleConnectedIfNeeded runs again on the next Connected.
                    _hasFirstFrame = false;
                    _firstConnectionArmed = true;
                }
                ShowConnecting("Setting up a secure session…");
                break;
            case SessionState.Connected:
                _viewer.OnConnectedChanged(true);
                ShowConnected();
                HandleConnectedIfNeeded();
                break;
            case SessionState.Disconnected:
                _viewer.OnConnectedChanged(false);
                // Every disconnect leaves fullscreen, so the error card or device list is
                // reachable.
                _onSetFullscreen?.Invoke(false);
                if (!_userInitiatedDisconnect)
                {
                    // An unexpected drop shows the error card, using the controller's title and
                    // message when it has them.
                    ShowError(_controller.LastError ?? "Connection lost.", _controller.FailureCardTitle);
                    break;
                }
                // A user-initiated end only updates the status text, adding the last error if
                // there was one.
                _statusLabel.SetText(_controller.LastError != null ? "Disconnected: " + _controller.LastError : "Disconnected");
                break;
        }
    });

    private void OnFirstFrame() => UiDispatcher.Post(() =>
    {
        _hasFirstFrame = true;
        _viewer.OnFirstFrame();
        _readinessOverlay.Visible = false;
        // The input-pending pill appears only if input is still not ready when the first frame
        // lands.
        _inputPendingPill.Visible = !_controller.IsInputReady;
    });

    private void OnInputReadyChanged(bool ready) => UiDispatcher.Post(() =>
    {
        _viewer.OnInputReadyChanged(ready);
        // The input pill needs a first frame and stays hidden while the recovery pill is showing.
        _inputPendingPill.Visible = _hasFirstFrame && !ready && !_recoveryPill.Visible;
    });

    private void OnDisplayInventoryChanged(IReadOnlyList<RemoteDisplayModel> displays, int? activeId) =>
        UiDispatcher.Post(() => _viewer.OnDisplayInventory(displays, activeId));

    private void OnRemoteClipboardText(string text) => UiDispatcher.Post(() =>
    {
        try
        {
            // Host clipboard text goes to the local display clipboard. A missing display or a
            // failure is ignored.
            GetDisplay()?.GetClipboard().SetText(text);
        }
        catch
        {
        }
    });

    private void EnsureLocalClipboardWatch()
    {
        if (_clipboardWatchWired) return;
        var clipboard = GetDisplay()?.GetClipboard();
        if (clipboard is null) return;
        // Marked wired only after a clipboard is found, so a later connect can try again.
        _clipboardWatchWired = true;
        // Every local clipboard change is forwarded as text, and the returned task is discarded.
        clipboard.OnChanged += (cb, args) => _ = ForwardLocalClipboardAsync(cb);
    }

    private async Task ForwardLocalClipboardAsync(Gdk.Clipboard clipboard)
    {
        try
        {
            var text = await clipboard.ReadTextAsync();
            // Empty or non-text contents are not forwarded.
            if (string.IsNullOrEmpty(text)) return;
            // Only the length is logged, never the text itself.
            DiagnosticLogBuffer.Shared.Add("debug", "clipboard", $"client local clipboard changed -> forward to host: len={text.Length}", null);
            _controller.SendLocalClipboardText(text);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("debug", "clipboard", "client local clipboard read failed: " + ex.GetType().Name, null);
        }
    }

    private void OnRecoveryPillTextChanged(string text) => UiDispatcher.Post(() =>
    {
        // Empty text means recovery ended. The input pill comes back only if a frame was seen, the
        // session is connected and input is not ready.
        if (string.IsNullOrEmpty(text))
        {
            _recoveryPill.Visible = false;
            _inputPendingPill.Visible = _hasFirstFrame && _controller.IsConnected && !_controller.IsInputReady;
            return;
        }
        _recoveryPillLabel.SetText(text);
        _recoveryPill.Visible = true;
        // The recovery pill replaces the input pill while it shows.
        _inputPendingPill.Visible = false;
    });

    private void OnSecureDesktopStateChanged(bool active, string kind) => UiDispatcher.Post(() =>
    {
        if (!SecureDesktopBannerCopy.ShowsBanner(active, kind))
        {
            _secureDesktopBanner.Visible = false;
            // When the banner goes away, fresh display inventory is requested from the host.
            _controller.RequestDisplayInventory();
            return;
        }
        _secureDesktopTitle.SetText(SecureDesktopBannerCopy.TitleFor(kind));
        _secureDesktopBanner.Visible = true;
    });

    private void OnUnexpectedSessionDeath(string terminateReason)
    {
    }

    private bool OnFilesDropped(DropTarget sender, DropTarget.DropSignalArgs args)
    {
        // Returning false refuses the drop when file transfer is off.
        if (!_controller.FileTransfer.IsEnabled) return false;
        string? text;
        try
        {
            text = args.Value.GetString();
        }
        catch
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(text)) return false;

        bool offered = false;
        foreach (var line in text.Split('\n', '\r'))
        {
            var entry = line.Trim();
            if (entry.Length == 0) continue;
            var path = entry;
            if (Uri.TryCreate(entry, UriKind.Absolute, out var uri) && uri.IsFile)
            {
                path = uri.LocalPath;
            }
            // Only existing files or directories are offered. The drop reports success if at least
            // one offer was accepted.
            if ((File.Exists(path) || Directory.Exists(path)) && _controller.FileTransfer.OfferFile(path))
            {
                offered = true;
            }
        }
        return offered;
    }

    private async Task OnDisconnectAsync()
    {
        // The flag is set before awaiting, so the Disconnected state raised during the await shows
        // no error card.
        _userInitiatedDisconnect = true;
        await _controller.DisconnectAsync("user_disconnect");
        _onSessionEnded?.Invoke();
    }

    private async Task OnBackAsync()
    {
        _userInitiatedDisconnect = true;
        // Back also leaves fullscreen before disconnecting, unlike the toolbar disconnect.
        _onSetFullscreen?.Invoke(false);
        await _controller.DisconnectAsync("back_button");
        _onSessionEnded?.Invoke();
    }

    private async Task OnTryAgainAsync()
    {
        // Only an explicit false blocks the retry and opens the plan flow. A missing provider lets
        // it proceed.
        if (_connectAllowedProvider?.Invoke() == false)
        {
            _onProRequired?.Invoke();
            return;
        }
        // A support code takes precedence over a device target. With neither set, nothing happens.
        if (_supportCode is { } code)
        {
            await StartSupportAsync(code, _targetLabelText);
        }
        else if (_deviceTarget is { } deviceId)
        {
            await StartDeviceAsync(deviceId, _targetLabelText, _devicePlatform);
        }
    }
}
