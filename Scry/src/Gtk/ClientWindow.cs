using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BravelyAccountGtk;
using Gdk;
using Gtk;
using Scry.Client;
using Scry.Services;
using Scry.ViewModels;
using FileDropTarget = Gtk.DropTarget;
using Scry.Views;
using ScryLinuxHost.Services;
using Application = Gtk.Application;

namespace Scry.Gtk;

/// <summary>
/// GTK window for a remote session — video rendering, session controls (quality, displays, scaling,
/// view-only lock, fullscreen), readiness overlay, and the device-list home state.
/// </summary>
internal sealed class ClientWindow : Window
{
    private readonly ClientSessionController _controller;
    private readonly InputForwarder _forwarder;
    private readonly Action? _onProRequired;
    private readonly GuiSettingsStore? _guiSettings;
    private readonly Action? _onUseDifferentAccount;
    private readonly Func<(string? userId, string? name)> _clientIdentityProvider;

    // Both modes live in ONE window; _paned switches between them — the device-list sidebar stays
    // in view during a remote session instead of being replaced wholesale.
    private readonly Paned _paned;
    private readonly ScryVideoView _video;
    private readonly Box _sessionView;          // the remote-session detail (the Paned's right half)
    private readonly FileTransferPanel _fileTransfer;
    // The VM still backs the device cards; the sidebar below is the live list UI.
    private readonly DeviceListViewModel _deviceVm;
    private readonly DeviceSidebar _deviceSidebar;
    private readonly Box _emptyState;            // the detail half when nothing is open
    private readonly Button _sidebarToggle;          // the ☰ home button
    private const int SidebarWidth = 280;
    private bool _hasActiveSession;

    // The three connect overlays (Connecting spinner / Couldn't-connect error / wrong-account).
    private readonly Label _targetLabel;
    private readonly Label _statusLabel;
    private readonly Button _audioMuteButton;
    private readonly Button _qualityButton;
    private readonly Button _displayButton;
    private readonly Button _scaleButton;
    private readonly Button _fullscreenButton;
    private readonly Box _connectingOverlay;
    private readonly Label _connectingDetail;
    private readonly Box _readinessOverlay;
    private readonly Box _errorOverlay;
    private readonly Label _errorDetail;
    private readonly Box _proRequiredOverlay;
    private readonly Label _proRequiredAccountLabel;
    private readonly Box _inputPendingPill;
    // Recovery + secure-desktop chrome — all overlaid on the video.
    private readonly Box _recoveryPill;
    private readonly Label _recoveryPillLabel;
    private readonly Box _secureDesktopBanner;
    private readonly Label _secureDesktopTitle;
    private bool _hasFirstFrame;
    private bool _userInitiatedDisconnect;
    private bool _wiredController;
    // Σ6f: the local clipboard watch is wired once per window lifetime.
    private bool _clipboardWatchWired;
    private bool _isFullscreen;
    private bool _sidebarVisible = true;
    private bool _sidebarRestore = true;
    private StreamQualityPreset _activePreset = StreamQualityPreset.Balanced;
    private bool _remoteAudioMuted;
    private IReadOnlyList<RemoteDisplay> _displays = Array.Empty<RemoteDisplay>();
    private int? _activeDisplayId;
    // The connect inputs of the CURRENT attempt — what the error overlay's "Try again" reconnects with.
    private string? _deviceTarget;
    private string? _devicePlatform;
    private string? _supportCode;
    private string _targetLabelText = string.Empty;

    /// <param name="relayBaseUrl">Relay base URL for plane-mode session creation when DomainPlaneMode is on.</param>
    public ClientWindow(Application app, Func<Task<string?>> tokenProvider,
        Func<(string? userId, string? name)> clientIdentityProvider, bool planeModeEnabled, string? relayBaseUrl,
        Action? onProRequired = null, GuiSettingsStore? guiSettings = null, Action? onUseDifferentAccount = null,
        ScryLinuxHost.Services.AnalyticsService? analytics = null)
    {
        Application = app;
        Title = "Scry";
        SetHideOnClose(true);
        SetIconName("scry");
        SetDefaultSize(1120, 700);
        _onProRequired = onProRequired;
        _guiSettings = guiSettings;
        _onUseDifferentAccount = onUseDifferentAccount;
        _clientIdentityProvider = clientIdentityProvider;

        _controller = new ClientSessionController(tokenProvider, clientIdentityProvider, relayBaseUrl, analytics);
        _controller.SetPlaneModeEnabled(planeModeEnabled);

        _deviceVm = new DeviceListViewModel(
            tokenProvider,
            item => UiDispatcher.Post(() => _ = StartDeviceAsync(item.DeviceId, item.DisplayName, item.Platform)),
            code => UiDispatcher.Post(() => _ = StartSupportAsync(code, "Remote session")),
            relayBaseUrl: relayBaseUrl,
            track: analytics is null ? null : (evt, props) => analytics.Track(evt, props));

        // Restore the last quality preset before the first signaling payload (connect is async,
        // but set it while constructing rather than racing the first connect attempt).
        _activePreset = StreamQualityPresets.FromRawValue(guiSettings?.StreamQualityPreset);
        // The payload is pushed before any connect starts, so the first session already negotiates
        // the restored preset rather than the Balanced default.
        _controller.UpdateStreamSettings(StreamQualityPresets.SignalingPayload(_activePreset));

        // === Remote-session detail view (shown as the Paned's right half) ===
        var content = GtkUi.Box(Orientation.Vertical, 0);

        var controlBar = GtkUi.Box(Orientation.Horizontal, 8);
        controlBar.AddCssClass("surface");
        controlBar.MarginStart = 12;
        controlBar.MarginEnd = 12;
        controlBar.MarginTop = 8;
        controlBar.MarginBottom = 8;
        // Show the sidebar again during a session — the sidebar now lives in this window, so
        // collapsing it must not strand the user with no way back to the device list.
        _sidebarToggle = Button.NewFromIconName("view-list-symbolic");
        _sidebarToggle.AddCssClass("flat");
        _sidebarToggle.TooltipText = "Show or hide the device list";
        _sidebarToggle.OnClicked += (_, _) => ToggleSidebar();
        controlBar.Append(_sidebarToggle);
        _targetLabel = Label.New(string.Empty);
        _targetLabel.AddCssClass("value");
        controlBar.Append(_targetLabel);
        _statusLabel = Label.New("Connecting…");
        _statusLabel.AddCssClass("muted");
        _statusLabel.Hexpand = true;
        _statusLabel.Halign = Align.Start;
        controlBar.Append(_statusLabel);
        _audioMuteButton = Button.NewFromIconName("audio-volume-high-symbolic");
        _audioMuteButton.AddCssClass("flat");
        _audioMuteButton.TooltipText = "Mute remote audio";
        // The button stays hidden until the controller reports remote audio. It is hidden again on
        // every new connect.
        _audioMuteButton.Visible = false; // shown only once remote audio actually arrives
        _audioMuteButton.OnClicked += (_, _) => ToggleRemoteAudioMute();
        controlBar.Append(_audioMuteButton);
        _qualityButton = Button.NewWithLabel(StreamQualityPresets.DisplayName(_activePreset));
        _qualityButton.AddCssClass("flat");
        _qualityButton.TooltipText = "Stream quality";
        _qualityButton.OnClicked += (_, _) => ShowQualityMenu();
        controlBar.Append(_qualityButton);
        _displayButton = Button.NewWithLabel("Displays");
        _displayButton.AddCssClass("flat");
        _displayButton.SetSensitive(false);
        _displayButton.OnClicked += (_, _) => ShowDisplayMenu();
        controlBar.Append(_displayButton);
        _scaleButton = Button.NewWithLabel("Fit");
        _scaleButton.AddCssClass("flat");
        _scaleButton.OnClicked += (_, _) => CycleScale();
        controlBar.Append(_scaleButton);
        _fullscreenButton = Button.NewWithLabel("Fullscreen");
        _fullscreenButton.AddCssClass("flat");
        _fullscreenButton.TooltipText = "Toggle fullscreen (F11 or Ctrl+Shift+F)";
        _fullscreenButton.OnClicked += (_, _) => ToggleFullscreen();
        controlBar.Append(_fullscreenButton);
        var disconnectButton = Button.NewWithLabel("Disconnect");
        disconnectButton.AddCssClass("flat");
        disconnectButton.OnClicked += (_, _) => _ = OnDisconnectAsync();
        controlBar.Append(disconnectButton);
        content.Append(controlBar);

        // Video area: the surface, then the readiness + status overlays layered above it (a GTK4
        // Overlay — these are what DialogHost dialogs become on Linux).
        var videoRow = GtkUi.Box(Orientation.Horizontal, 0);
        videoRow.Hexpand = true;
        videoRow.Vexpand = true;
        var overlay = new Overlay { Hexpand = true, Vexpand = true };

        _video = new ScryVideoView();
        overlay.SetChild(_video);

        (_connectingOverlay, _connectingDetail) = BuildConnectingOverlay();
        overlay.AddOverlay(_connectingOverlay);

        _readinessOverlay = BuildSimpleOverlay("Waiting for the host's screen…");
        _readinessOverlay.Visible = false;
        overlay.AddOverlay(_readinessOverlay);

        (_errorOverlay, _errorDetail) = BuildErrorOverlay();
        _errorOverlay.Visible = false;
        overlay.AddOverlay(_errorOverlay);

        (_proRequiredOverlay, _proRequiredAccountLabel) = BuildProRequiredOverlay();
        _proRequiredOverlay.Visible = false;
        overlay.AddOverlay(_proRequiredOverlay);

        _inputPendingPill = BuildInputPendingPill();
        _inputPendingPill.Visible = false;
        overlay.AddOverlay(_inputPendingPill);

        // Reconnecting pill + Windows secure-desktop banner. Both overlaid on the video;
        // the banner tells the user why the video froze while UAC/lock runs on the host.
        (_recoveryPill, _recoveryPillLabel) = BuildRecoveryPill();
        _recoveryPill.Visible = false;
        overlay.AddOverlay(_recoveryPill);

        (_secureDesktopBanner, _secureDesktopTitle) = BuildSecureDesktopBanner();
        _secureDesktopBanner.Visible = false;
        overlay.AddOverlay(_secureDesktopBanner);

        videoRow.Append(overlay);

        _fileTransfer = new FileTransferPanel();
        _fileTransfer.AddCssClass("surface");
        videoRow.Append(_fileTransfer);

        content.Append(videoRow);
        content.Hexpand = true;
        content.Vexpand = true;
        _sessionView = content;

        // === The two halves of the window's Paned ===
        _emptyState = BuildEmptyState();
        _emptyState.Hexpand = true;
        _emptyState.Vexpand = true;

        // Detail column: one body = the empty detail OR the remote-session view.
        var detailColumn = GtkUi.Box(Orientation.Vertical, 0);
        detailColumn.Hexpand = true;
        detailColumn.Vexpand = true;
        detailColumn.Append(_emptyState);
        detailColumn.Append(_sessionView);
        _sessionView.Visible = false; // the Paned starts on the device list

        // This window IS the device-list window now (Mac's WindowGroup("Scry")): the sidebar
        // shows on launch, beside the session detail once a session opens.
        _deviceSidebar = new DeviceSidebar(_deviceVm, this);
        _paned = Paned.New(Orientation.Horizontal);
        _paned.Hexpand = true;
        _paned.Vexpand = true;
        _paned.WideHandle = true;
        _paned.SetStartChild(_deviceSidebar);
        // The sidebar keeps its width when the window resizes and cannot shrink below its minimum.
        // All extra space goes to the session view.
        _paned.SetResizeStartChild(false);
        _paned.SetShrinkStartChild(false);
        _paned.SetEndChild(detailColumn);
        _paned.SetResizeEndChild(true);
        _paned.SetShrinkEndChild(true);
        _paned.SetPosition(SidebarWidth);
        SetChild(_paned);

        _forwarder = new InputForwarder(_video, _controller);
        _forwarder.Attach();
        // File transfer — outbound picker + progress + quarantined receives.
        _fileTransfer.Bind(_controller.FileTransfer, this);
        _fileTransfer.EnableSendActions();
        try
        {
            // Σ7: a drop-target with a STRING accepted type delivers the dropped file/folder URI.
            var dropTarget = FileDropTarget.New(GObject.Type.String, Gdk.DragAction.Copy);
            dropTarget.OnDrop += OnFilesDropped;
            AddController(dropTarget);
        }
        catch
        {
            // Drop target unavailable on some WMs — the picker button remains the UI.
        }

        // Σ6g: session fullscreen, mirror of Windows F11/Ctrl+Shift+F — window-level key
        // controller in the capture phase so it sees the key before focused child widgets,
        // consuming the match only (everything else falls through untouched).
        var fullscreenKey = EventControllerKey.New();
        // In the capture phase the window sees the key before the video view's input forwarding.
        // Returning true consumes only the accelerator, so it is never sent to the host.
        fullscreenKey.SetPropagationPhase(PropagationPhase.Capture);
        fullscreenKey.OnKeyPressed += (_, e) =>
        {
            if (!IsFullscreenAccel(e.Keyval, e.State)) return false;
            ToggleFullscreen();
            return true;
        };
        AddController(fullscreenKey);

        WireController();
    }

    private void WireController()
    {
        // The handlers are subscribed at most once per window, since a second subscription would
        // deliver every controller event twice.
        if (_wiredController) return;
        _wiredController = true;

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

    private void OnRemoteAudioActive()
    {
        UiDispatcher.Post(() => _audioMuteButton.Visible = true);
    }

    private void ToggleRemoteAudioMute()
    {
        _remoteAudioMuted = !_remoteAudioMuted;
        _controller.SetRemoteAudioMuted(_remoteAudioMuted);
        _audioMuteButton.SetIconName(_remoteAudioMuted ? "audio-volume-muted-symbolic" : "audio-volume-high-symbolic");
        _audioMuteButton.TooltipText = _remoteAudioMuted ? "Unmute" : "Mute remote audio";
    }

    public bool HasConnectedSession => _controller.IsConnected;

    /// <summary>Starts a session against a host device and shows it on this window; the device list
    /// becomes this window's sidebar (the Mac App-window shape), never a separate window.</summary>
    public async Task StartDeviceAsync(string deviceId, string label, string? platform = null)
    {
        // The connect inputs are stored before connecting so "Try again" can repeat this attempt.
        // _supportCode is cleared so the retry picks the device path.
        _deviceTarget = deviceId;
        _devicePlatform = platform;
        _supportCode = null;
        _targetLabelText = label;
        ResetForConnect(label);
        var result = await _controller.ConnectAsync(deviceId, hostPlatformHint: platform);
        if (!result.Succeeded)
            ShowError(result.ErrorMessage ?? "Connection failed.");
    }

    /// <summary>Joins a support session by its short join code (SDK-6a) and shows it on this window.</summary>
    public async Task StartSupportAsync(string code, string label)
    {
        // The device inputs are cleared so that OnTryAgainAsync, which checks the support code
        // first, retries the code join.
        _supportCode = code;
        _deviceTarget = null;
        _devicePlatform = null;
        // A blank label falls back to a generic title, and that same text is reused on retry.
        _targetLabelText = string.IsNullOrWhiteSpace(label) ? "Remote session" : label;
        ResetForConnect(_targetLabelText);
        var result = await _controller.JoinSupportByCodeAsync(code);
        switch (result.Outcome)
        {
            case JoinSupportOutcome.Succeeded:
                break;
            case JoinSupportOutcome.SeatNotHeld:
                // The SDK-15 shaped error on the connect screen, not a silent downgrade.
                ShowProRequired();
                break;
            default:
                ShowError(result.Message ?? "Couldn't join the session.");
                break;
        }
    }

    /// <summary>Present this window on the device-list home state (B1: the sidebar is part of
    /// this window, so presenting it IS the device-list window), refreshing the list so
    /// support-expiry / before-connect input_policy changes show without a restart.</summary>
    /// <param name="revealJoinCode">Launched for the request-support flow (`--request-support`): land on
    /// "Connect with a code" with the entry field open and ready — the sidebar is the UX, never shunted
    /// to a separate window.</param>
    public void PresentWithDeviceList(bool revealJoinCode = false)
    {
        SetSidebarVisible(true);
        // An active or in-progress session keeps its view. Only the sidebar is re-shown.
        if (!_hasActiveSession)
            ShowEmptyDetail();
        Present();
        _deviceSidebar.Refresh();
        if (revealJoinCode)
            _deviceSidebar.RevealJoinCodeEntry();
    }

    /// <summary>Back to the device-list home inside this window (after disconnect / back).</summary>
    private void ShowDeviceListState()
    {
        // The session flag is cleared first so later PresentWithDeviceList calls show the empty
        // state.
        _hasActiveSession = false;
        ShowEmptyDetail();
        SetSidebarVisible(true); // back to home: the device list reclaims the left column
        _deviceSidebar.Refresh();
        Present();
    }

    private void ShowSessionDetail()
    {
        _emptyState.Visible = false;
        _sessionView.Visible = true;
    }

    private void ShowEmptyDetail()
    {
        _sessionView.Visible = false;
        _emptyState.Visible = true;
    }

    private void ToggleSidebar() => SetSidebarVisible(!_sidebarVisible);

    private void SetSidebarVisible(bool visible)
    {
        _sidebarVisible = visible;
        _deviceSidebar.Visible = visible;
        // The width is re-applied on show, because the Paned position can drift while its start
        // child is hidden.
        if (visible) _paned.SetPosition(SidebarWidth); // restore width after a fullscreen hide
    }

    private Box BuildEmptyState()
    {
        var center = GtkUi.Box(Orientation.Vertical, 12);
        center.Halign = Align.Fill;
        center.Valign = Align.Fill;
        GtkUi.AddInlineCss(center, "box { background-color: #0A0A0B; }");
        var stack = GtkUi.Box(Orientation.Vertical, 12);
        stack.Halign = Align.Center;
        stack.Valign = Align.Center;
        var glyph = Image.NewFromIconName("computer-symbolic");
        glyph.SetPixelSize(48);
        glyph.Halign = Align.Center;
        GtkUi.AddInlineCss(glyph, "image { color: #A78BFA; }");
        stack.Append(glyph);
        var title = Label.New("Pick a device");
        title.AddCssClass("h2");
        title.Halign = Align.Center;
        stack.Append(title);
        var caption = Label.New("Select a Mac, PC, or shared device from the sidebar to start a Scry session.");
        caption.AddCssClass("muted");
        caption.Wrap = true;
        caption.MaxWidthChars = 46;
        caption.Justify = Justification.Center;
        caption.Halign = Align.Center;
        stack.Append(caption);
        center.Append(stack);
        return center;
    }

    private void ResetForConnect(string label)
    {
        // Per-attempt state is reset before the new connect. This stops stale displays, pills, the
        // audio mute or a leftover first-frame flag from the previous session from leaking into
        // this one.
        _hasFirstFrame = false;
        _userInitiatedDisconnect = false;
        _displays = Array.Empty<RemoteDisplay>();
        _activeDisplayId = null;
        _targetLabel.SetText(label);
        ShowConnecting("Negotiating with the host.");
        _displayButton.SetSensitive(false);
        _displayButton.SetLabel("Displays");
        _inputPendingPill.Visible = false;
        _recoveryPill.Visible = false;
        _secureDesktopBanner.Visible = false;
        _remoteAudioMuted = false;
        // The controller's mute is reset along with the button, so a new session never starts
        // silently muted while the icon shows unmuted.
        _controller.SetRemoteAudioMuted(false);
        _audioMuteButton.Visible = false;
        _audioMuteButton.SetIconName("audio-volume-high-symbolic");
        _audioMuteButton.TooltipText = "Mute remote audio";
        // This marks the session active before it connects, so PresentWithDeviceList keeps the
        // session view instead of swapping in the empty state mid-attempt.
        _hasActiveSession = true;
        ShowSessionDetail();
        Present();
        // The clipboard watch is wired here rather than in the constructor, because GetDisplay may
        // have no result before the window is presented.
        EnsureLocalClipboardWatch();
    }

    private void ShowConnecting(string detail)
    {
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
        // First-frame-correct: if backend frames beat the Connected state, go straight to live.
        _readinessOverlay.Visible = !_hasFirstFrame;
    }

    private void ShowError(string message)
    {
        _connectingOverlay.Visible = false;
        _readinessOverlay.Visible = false;
        _proRequiredOverlay.Visible = false;
        _inputPendingPill.Visible = false;
        _errorDetail.SetText(message);
        _errorOverlay.Visible = true;
        _statusLabel.SetText("Disconnected");
    }

    /// <summary>The wrong-account overlay: names the signed-in account plainly so no diagnostic is
    /// needed to understand the dead end. Its "See Plans" jumps to the portal; "Back to devices"
    /// reclaims this window.</summary>
    private void ShowProRequired()
    {
        // A blank or missing identity falls back to generic wording rather than printing "Signed
        // in as " with nothing after it.
        var email = (TryGetSignedInEmail() ?? string.Empty).Trim();
        _proRequiredAccountLabel.SetText("Signed in as " + (email.Length > 0 ? email : "this Bravely Account"));
        _connectingOverlay.Visible = false;
        _readinessOverlay.Visible = false;
        _errorOverlay.Visible = false;
        _inputPendingPill.Visible = false;
        _proRequiredOverlay.Visible = true;
        _statusLabel.SetText("Disconnected");
    }

    private string? TryGetSignedInEmail()
    {
        // Any exception from the identity provider is treated as unknown, so building the overlay
        // never throws.
        try { return _clientIdentityProvider?.Invoke().userId; }
        catch { return null; }
    }

    private void OnVideoFrame(byte[] bgra, int width, int height) => _video.OnVideoFrame(bgra, width, height);

    private void OnStateChanged(SessionState state)
    {
        // Controller callbacks may arrive off the GLib main thread; widget updates are posted
        // through the dispatcher.
        UiDispatcher.Post(() =>
        {
            switch (state)
            {
                case SessionState.Connecting:
                    // A Connecting state that arrives after a failure must not hide the error
                    // overlay, because that would cover the message and its Try again button with
                    // a spinner.
                    if (!_errorOverlay.Visible) ShowConnecting("Negotiating with the host.");
                    break;
                case SessionState.Connected:
                    ShowConnected();
                    break;
                case SessionState.Disconnected:
                    // Σ6g: a session that ends leaves fullscreen, restoring the window.
                    SetSessionFullscreen(false);
                    // A dead-after-connect session (backend died mid-session): surface the
                    // classified reason on the error overlay instead of an idle desktop. The
                    // user's own disconnects only update the status text.
                    if (_controller.LastError != null && !_userInitiatedDisconnect)
                        ShowError(_controller.LastError);
                    else
                        _statusLabel.SetText(_controller.LastError != null
                            ? $"Disconnected: {_controller.LastError}" : "Disconnected");
                    break;
            }
        });
    }

    private void OnFirstFrame()
    {
        UiDispatcher.Post(() =>
        {
            _hasFirstFrame = true;
            _readinessOverlay.Visible = false;
            // The input pill only shows once video is live. Before the first frame, the readiness
            // overlay already covers the view, and OnInputReadyChanged applies the same
            // first-frame rule.
            _inputPendingPill.Visible = !_controller.IsInputReady;
        });
    }

    private void OnInputReadyChanged(bool ready)
    {
        UiDispatcher.Post(() =>
        {
            // Switching displays needs input readiness and at least two displays.
            // OnDisplayInventoryChanged applies the same rule, so either event can enable the
            // button, whichever comes last.
            _displayButton.SetSensitive(ready && _displays.Count > 1);
            _inputPendingPill.Visible = _hasFirstFrame && !ready;
        });
    }

    private void OnDisplayInventoryChanged(IReadOnlyList<RemoteDisplay> displays, int? activeId)
    {
        UiDispatcher.Post(() =>
        {
            _displays = displays;
            _activeDisplayId = activeId;
            _displayButton.SetSensitive(_controller.IsInputReady && displays.Count > 1);
            var active = displays.FirstOrDefault(d => d.Id == activeId);
            // If the active id matches no entry, or the entry has no name, the button falls back
            // to "Displays".
            _displayButton.SetLabel(string.IsNullOrEmpty(active?.Name) ? "Displays" : active!.Name);
        });
    }

    private void OnRemoteClipboardText(string text)
    {
        UiDispatcher.Post(() =>
        {
            // Σ6f remote→local leg: install the host's clipboard text on this window's display.
            try
            {
                // If there is no display, the null-conditional skips the write. Other failures are
                // swallowed in the catch below.
                GetDisplay()?.GetClipboard().SetText(text);
            }
            catch
            {
                // Clipboard unavailable (no display / no clipboard owner) — skip silently.
            }
        });
    }

    /// <summary>
    /// Σ6f local→remote leg: watch the window's clipboard (once per window lifetime) and forward
    /// copies through the <see cref="ClientSessionController.SendLocalClipboardText"/> seam.
    /// The clipboard is the one of the display this window lives on.
    /// </summary>
    private void EnsureLocalClipboardWatch()
    {
        // The flag is set only after a clipboard is found. If no display exists yet, a later
        // connect retries the wiring instead of giving up for good.
        if (_clipboardWatchWired) return;
        var clipboard = GetDisplay()?.GetClipboard();
        if (clipboard is null) return;
        _clipboardWatchWired = true;
        // The handler discards the task. ForwardLocalClipboardAsync catches its own failures, so
        // nothing escapes unobserved.
        clipboard.OnChanged += (cb, _args) => _ = ForwardLocalClipboardAsync(cb);
    }

    /// <summary>Σ6f: read the new clipboard text and hand it to the controller.</summary>
    private async Task ForwardLocalClipboardAsync(Gdk.Clipboard clipboard)
    {
        try
        {
            var text = await clipboard.ReadTextAsync();
            // An empty read covers both non-text content and an empty clipboard. Neither case is
            // forwarded.
            if (string.IsNullOrEmpty(text)) return; // non-text clipboard content — nothing to forward
            // Only the length is logged, never the clipboard text itself.
            DiagnosticLogBuffer.Shared.Add("debug", "clipboard", $"client local clipboard changed -> forward to host: len={text.Length}");
            _controller.SendLocalClipboardText(text);
        }
        catch (Exception ex)
        {
            // Clipboard unreadable (no owner / compositor race) — the watch stays wired for the
            // next change.
            DiagnosticLogBuffer.Shared.Add("debug", "clipboard", $"client local clipboard read failed: {ex.GetType().Name}");
        }
    }

    private void OnRecoveryPillTextChanged(string text)
    {
        UiDispatcher.Post(() =>
        {
            if (string.IsNullOrEmpty(text))
            {
                _recoveryPill.Visible = false;
                return;
            }
            _recoveryPillLabel.SetText(text);
            _recoveryPill.Visible = true;
        });
    }

    private void OnSecureDesktopStateChanged(bool active, string? kind)
    {
        UiDispatcher.Post(() =>
        {
            if (!active)
            {
                _secureDesktopBanner.Visible = false;
                return;
            }
            _secureDesktopTitle.SetText(SecureDesktopBannerCopy.TitleFor(kind));
            _secureDesktopBanner.Visible = true;
        });
    }

    private void OnUnexpectedSessionDeath(string terminateReason)
    {
        // Intentionally a no-op.
    }

    private void ShowDisplayMenu()
    {
        // This guards against opening the menu with a single display, or none, even if the button
        // were somehow clicked while sensitive.
        if (_displays.Count < 2) return;

        var popover = Popover.New();
        var menu = GtkUi.Box(Orientation.Vertical, 2);
        menu.MarginStart = 6;
        menu.MarginEnd = 6;
        menu.MarginTop = 6;
        menu.MarginBottom = 6;
        foreach (var display in _displays)
        {
            var marker = display.Id == _activeDisplayId ? "  ✓" : string.Empty;
            var item = Button.NewWithLabel($"{display.Name} ({display.Width}×{display.Height}){marker}");
            item.AddCssClass("flat");
            // The id is copied into a local, so each button's handler switches to its own display.
            var id = display.Id;
            item.OnClicked += (_, _) =>
            {
                _controller.SwitchToDisplay(id);
                popover.Popdown();
            };
            menu.Append(item);
        }
        popover.SetChild(menu);
        popover.SetParent(_displayButton);
        popover.Popup();
    }

    private void CycleScale()
    {
        // Scaling cycles Fit → Fill → Actual → Fit. Any unknown mode restarts at Fit.
        var next = _video.ScalingMode switch
        {
            VideoScalingMode.Fit => VideoScalingMode.Fill,
            VideoScalingMode.Fill => VideoScalingMode.ActualSize,
            _ => VideoScalingMode.Fit,
        };
        _video.SetScalingMode(next);
        _scaleButton.SetLabel(next switch
        {
            VideoScalingMode.Fill => "Fill",
            VideoScalingMode.ActualSize => "Actual",
            _ => "Fit",
        });
    }

    private void ShowQualityMenu()
    {
        var popover = Popover.New();
        var menu = GtkUi.Box(Orientation.Vertical, 2);
        menu.MarginStart = 6;
        menu.MarginEnd = 6;
        menu.MarginTop = 6;
        menu.MarginBottom = 6;
        foreach (var preset in StreamQualityPresets.Selectable)
        {
            var marker = preset == _activePreset ? "  ✓" : string.Empty;
            var item = Button.NewWithLabel(StreamQualityPresets.DisplayName(preset) + marker);
            item.AddCssClass("flat");
            // The preset is copied per iteration, so each button applies its own preset.
            var chosen = preset;
            item.OnClicked += (_, _) =>
            {
                ApplyQualityPreset(chosen);
                popover.Popdown();
            };
            menu.Append(item);
        }
        popover.SetChild(menu);
        popover.SetParent(_qualityButton);
        popover.Popup();
    }

    private void ApplyQualityPreset(StreamQualityPreset preset)
    {
        _activePreset = preset;
        _qualityButton.SetLabel(StreamQualityPresets.DisplayName(preset));
        // With no settings store, the choice applies only to this window's lifetime and is not
        // persisted.
        if (_guiSettings != null)
            _guiSettings.StreamQualityPreset = StreamQualityPresets.RawValue(preset);
        _controller.UpdateStreamSettings(StreamQualityPresets.SignalingPayload(preset));
    }

    /// <summary>Fullscreen accelerators: F11 (bare) or Ctrl+Shift+F, mirroring Windows+Mac.</summary>
    private static bool IsFullscreenAccel(uint keyval, ModifierType state)
    {
        // Only these modifiers count. Any other state bit, such as Caps Lock or mouse button
        // masks, is ignored, so those never stop an accelerator from matching.
        const ModifierType relevant = ModifierType.ControlMask | ModifierType.ShiftMask
            | ModifierType.AltMask | ModifierType.SuperMask | ModifierType.MetaMask;
        var mods = state & relevant;
        // The bare F11 match requires no modifier at all, so Shift+F11 or Ctrl+F11 falls through
        // to the remote host untouched. Lock-key bits such as Caps Lock are masked out above, so
        // they never block the match.
        if (keyval == 65480u) return mods == 0; // GDK_KEY_F11
        // Both keyvals are checked because Shift turns the f keyval into F, and with Caps Lock
        // either case can arrive. The modifiers must be exactly Ctrl+Shift, so Ctrl+Alt+Shift+F is
        // not taken.
        return (keyval == 70u || keyval == 102u) && mods == (ModifierType.ControlMask | ModifierType.ShiftMask);
    }

    private void ToggleFullscreen() => SetSessionFullscreen(!_isFullscreen);

    private void SetSessionFullscreen(bool on)
    {
        // This early return keeps the saved sidebar state intact. Without it, a repeated "on" call
        // would overwrite _sidebarRestore with the already-hidden state, and exiting fullscreen
        // would then leave the sidebar hidden.
        if (_isFullscreen == on) return;
        _isFullscreen = on;
        // Fullscreen hides the management chrome (sidebar + file panel) for the session's
        // duration only, restoring both on exit.
        if (on)
        {
            // The sidebar state is captured before it is hidden, so leaving fullscreen restores
            // whatever the user had. If the sidebar was collapsed before entering fullscreen, it
            // stays collapsed afterwards.
            _sidebarRestore = _sidebarVisible;
            SetSidebarVisible(false);
        }
        else
        {
            SetSidebarVisible(_sidebarRestore);
        }
        _fileTransfer.SetSuppressed(on);
        _fullscreenButton.SetLabel(on ? "Exit fullscreen" : "Fullscreen");
        _fullscreenButton.TooltipText = on
            ? "Exit fullscreen (F11 or Ctrl+Shift+F)"
            : "Toggle fullscreen (F11 or Ctrl+Shift+F)";
        if (on) Fullscreen();
        else Unfullscreen();
    }

    /// <summary>
    /// Σ7 drop target — accepts the dragged item's URI as a plain string, resolves it to a local
    /// path, and offers each existing file or folder through the controller's transfer seam.
    /// Refuses the drop when file transfer isn't enabled.
    /// </summary>
    private bool OnFilesDropped(FileDropTarget sender, FileDropTarget.DropSignalArgs args)
    {
        // The drop is refused when file transfer is disabled, so the drag source sees a rejected
        // drop rather than a silent no-op.
        if (!_controller.FileTransfer.IsEnabled) return false; // drop-to-directly-refuse rule (Σ7)
        string? data;
        // Reading a non-string value throws here, and that is treated as a refused drop.
        try { data = args.Value.GetString(); }
        catch { return false; }
        if (string.IsNullOrWhiteSpace(data)) return false;

        var offered = false;
        // The drop payload may hold several URIs separated by CR and/or LF. Splitting on both
        // yields empty entries for CRLF pairs, and those are skipped below.
        foreach (var line in data.Split('\n', '\r'))
        {
            var candidate = line.Trim();
            if (candidate.Length == 0) continue;
            // Drags usually carry file URIs; a bare path is also tolerated (some WMs/apps).
            var path = candidate;
            // A file URI is converted to a local path, which decodes percent-escapes such as %20.
            // Non-file URIs, like http links, stay as raw strings and fail the existence check.
            if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri) && uri.IsFile)
                path = uri.LocalPath;
            // Only paths that exist locally are offered. The drop counts as accepted when at least
            // one offer succeeds, and a drop where none succeed returns false.
            if (File.Exists(path) || Directory.Exists(path))
            {
                if (_controller.FileTransfer.OfferFile(path))
                    offered = true;
            }
        }
        return offered;
    }


    private async Task OnDisconnectAsync()
    {
        // An explicit user disconnect: leave the session view (back to the device list).
        _userInitiatedDisconnect = true;
        // The flag is set before awaiting the disconnect, so the Disconnected state that arrives
        // during the await only updates the status text.
        await _controller.DisconnectAsync("user_disconnect");
        ShowDeviceListState();
    }

    private async Task OnBackAsync()
    {
        // "Back": leave a started/attempted session for the device list.
        _userInitiatedDisconnect = true;
        // Fullscreen is left before tearing down. The Disconnected handler would also do this, but
        // only later and asynchronously through the dispatcher.
        SetSessionFullscreen(false); // leaving fullscreen restores the window first
        await _controller.DisconnectAsync("back_button");
        ShowDeviceListState();
    }

    private async Task OnTryAgainAsync()
    {
        // Reconnect with the inputs of this attempt; lands right back in the connecting view.
        if (_supportCode != null) await StartSupportAsync(_supportCode, _targetLabelText);
        else if (_deviceTarget != null) await StartDeviceAsync(_deviceTarget, _targetLabelText, _devicePlatform);
    }

    /// <summary>Overlay shown while the connection is establishing.</summary>
    private (Box Overlay, Label Detail) BuildConnectingOverlay()
    {
        var overlay = CenteredScrim(out var column);
        var heading = Label.New("Connecting");
        heading.AddCssClass("h2");
        column.Append(heading);
        var spinner = Spinner.New();
        spinner.WidthRequest = 28;
        spinner.HeightRequest = 28;
        spinner.Start();
        column.Append(spinner);
        var detail = Label.New("Negotiating with the host.");
        detail.AddCssClass("muted");
        column.Append(detail);
        return (overlay, detail);
    }

    private Box BuildSimpleOverlay(string text)
    {
        var overlay = CenteredScrim(out var column);
        var label = Label.New(text);
        label.AddCssClass("value");
        column.Append(label);
        return overlay;
    }

    private (Box Overlay, Label Detail) BuildErrorOverlay()
    {
        var overlay = CenteredScrim(out var column);
        var heading = Label.New("Couldn't connect");
        heading.AddCssClass("h2");
        column.Append(heading);
        var detail = Label.New(string.Empty);
        detail.AddCssClass("muted");
        detail.Wrap = true;
        detail.Justify = Justification.Center;
        column.Append(detail);
        var actions = GtkUi.Box(Orientation.Horizontal, 8);
        actions.Halign = Align.Center;
        var tryAgain = Button.NewWithLabel("Try again");
        tryAgain.AddCssClass("cta-default");
        // The returned task is discarded, so the click handler does not wait for the reconnect.
        tryAgain.OnClicked += (_, _) => OnTryAgainAsync();
        actions.Append(tryAgain);
        var back = Button.NewWithLabel("Back to devices");
        back.AddCssClass("flat");
        back.OnClicked += (_, _) => OnBackAsync();
        actions.Append(back);
        column.Append(actions);
        return (overlay, detail);
    }

    /// <summary>Overlay shown when the signed-in account's seat re-check denies the SDK-9c join
    /// (SDK-15's distinct pro_required): plain names first, diagnostics out of the main path.</summary>
    private (Box Overlay, Label AccountLabel) BuildProRequiredOverlay()
    {
        var overlay = CenteredScrim(out var column);
        var who = Label.New(string.Empty); // "Signed in as …" — refreshed per show
        who.AddCssClass("muted");
        column.Append(who);
        var heading = Label.New("This account has no active Scry plan");
        heading.AddCssClass("h2");
        heading.Wrap = true;
        heading.Justify = Justification.Center;
        column.Append(heading);
        // Escape hatches for the dead end: sign out / switch account, and see plans.
        var actions = GtkUi.Box(Orientation.Horizontal, 8);
        actions.Halign = Align.Center;
        if (_onUseDifferentAccount != null)
        {
            var diffAccount = Button.NewWithLabel("Use a different account");
            diffAccount.AddCssClass("flat");
            diffAccount.OnClicked += (_, _) =>
            {
                // The flag is set before the window hides so the pending teardown does not raise
                // the error overlay.
                _userInitiatedDisconnect = true;
                overlay.Visible = false;
                Hide();
                _onUseDifferentAccount();
            };
            actions.Append(diffAccount);
        }
        if (_onProRequired != null)
        {
            var seePlans = Button.NewWithLabel("See Plans");
            seePlans.AddCssClass("cta-loud");
            seePlans.OnClicked += (_, _) =>
            {
                _userInitiatedDisconnect = true;
                overlay.Visible = false;
                Hide();
                _onProRequired();
            };
            actions.Append(seePlans);
        }
        column.Append(actions);
        var back = Button.NewWithLabel("Back to devices");
        back.AddCssClass("flat");
        back.Halign = Align.Center;
        back.OnClicked += (_, _) => OnBackAsync();
        column.Append(back);
        return (overlay, who);
    }

    private Box BuildInputPendingPill()
    {
        var pill = GtkUi.Box(Orientation.Horizontal, 0);
        pill.AddCssClass("pill");
        pill.Halign = Align.Center;
        pill.Valign = Align.Start;
        pill.MarginTop = 12;
        pill.Append(Label.New("Connecting input…"));
        return pill;
    }

    private (Box Pill, Label Label) BuildRecoveryPill()
    {
        var pill = GtkUi.Box(Orientation.Horizontal, 8);
        pill.AddCssClass("pill");
        pill.Halign = Align.Center;
        pill.Valign = Align.Start;
        pill.MarginTop = 12;
        var spinner = Spinner.New();
        spinner.WidthRequest = 14;
        spinner.HeightRequest = 14;
        spinner.Start();
        pill.Append(spinner);
        var label = Label.New("Recovering session…");
        pill.Append(label);
        return (pill, label);
    }

    private (Box Card, Label Title) BuildSecureDesktopBanner()
    {
        var card = GtkUi.Box(Orientation.Horizontal, 14);
        card.AddCssClass("card");
        card.Halign = Align.Center;
        card.Valign = Align.Start;
        card.MarginTop = 24;
        var inner = GtkUi.Box(Orientation.Horizontal, 14);
        inner.MarginStart = 16;
        inner.MarginEnd = 16;
        inner.MarginTop = 12;
        inner.MarginBottom = 12;
        var lockGlyph = Label.New("🔒");
        lockGlyph.Valign = Align.Start;
        inner.Append(lockGlyph);
        var texts = GtkUi.Box(Orientation.Vertical, 4);
        var title = Label.New(SecureDesktopBannerCopy.TitleFor(null));
        title.AddCssClass("value");
        title.Halign = Align.Start;
        texts.Append(title);
        var body = Label.New("The video freezes here, but your keyboard is still reaching the host. Type your password — your input IS going through. Press Ctrl+Alt+Del if you need to bring up the credential prompt.");
        body.AddCssClass("muted");
        body.Wrap = true;
        body.MaxWidthChars = 52;
        body.Halign = Align.Start;
        texts.Append(body);
        inner.Append(texts);
        var cad = Button.NewWithLabel("Ctrl+Alt+Del");
        cad.AddCssClass("cta-default");
        cad.Valign = Align.Center;
        cad.TooltipText = "Send Ctrl+Alt+Del to the remote machine";
        cad.OnClicked += (_, _) => _controller.SendCtrlAltDel();
        inner.Append(cad);
        card.Append(inner);
        return (card, title);
    }

    /// <summary>A full-window scrim with an inset, centered column.</summary>
    private static Box CenteredScrim(out Box column)
    {
        var scrim = GtkUi.Box(Orientation.Vertical, 0);
        scrim.Hexpand = true;
        scrim.Vexpand = true;
        scrim.Halign = Align.Fill;
        scrim.Valign = Align.Fill;
        GtkUi.AddInlineCss(scrim, "box { background-color: #0A0A0B; }");
        column = GtkUi.Box(Orientation.Vertical, 12);
        column.Halign = Align.Center;
        column.Valign = Align.Center;
        scrim.Append(column);
        return scrim;
    }
}
