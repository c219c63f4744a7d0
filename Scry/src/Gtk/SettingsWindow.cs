/*
 * Builds the settings window as a notebook of scrolled pages and keeps it in two-way sync with a
 * SettingsViewModel and, when one is passed, a MainWindowViewModel. User edits flow out through
 * widget notify and click handlers that set view-model properties or execute its commands.
 * View-model changes flow back through PropertyChanged, which posts SyncAll, or SyncSharing for
 * the host model, to UiDispatcher. The _suppress and _suppressShare flags are raised while those
 * sync methods push values into widgets, so handlers that check them do not echo the change back.
 * Because closing only hides the window, OnShow re-probes and re-subscribes on every show, and
 * OnHide detaches the host and plane-mode listeners.
 */
using Scry.Client;
using Scry.InstallTokens;
using Scry.ViewModels;
using BravelyAccountGtk; using Scry.Services;
using System.ComponentModel;
using Gdk;
using Gtk;
using ScryLinuxHost.Services;

namespace Scry.Gtk;

/// Settings — seven grouped pages in a notebook:
/// Account · Permissions · Device · Display · Quality · Updates · About.
///
/// Account holds account presence and the cross-app entry points — this device
/// sharing is on the Device page. The device name and pairing code stay with
/// the shared settings view model, now on a Device page of their own.
sealed class SettingsWindow : Window
{
    /// <summary>
    /// The settings view model that nearly every widget reads from and writes to; SyncAll copies
    /// its whole state back into the widgets.
    /// </summary>
    private readonly SettingsViewModel _vm;
    /// <summary>
    /// Optional main-window model behind the Device page's sharing card. When it is null that card
    /// is never built, and the sharing fields stay unassigned.
    /// </summary>
    private readonly MainWindowViewModel? _host;
    /// <summary>
    /// Held in a field so OnShow and OnHide can remove this exact delegate instance; a new lambda
    /// would not match on removal. Null whenever _host is null.
    /// </summary>
    private readonly PropertyChangedEventHandler? _hostChanged;
    /// <summary>
    /// Raised for the whole of SyncAll. Handlers that check it skip their write to the view model,
    /// so a value pushed in from the model is not written straight back to it.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// A separate guard for the share switch, because SyncSharing runs on its own schedule from
    /// host changes and must not disturb _suppress while SyncAll may be running.
    /// </summary>
    private bool _suppressShare;
    // Account
    private readonly Switch _shareSwitch;
    /// <summary>
    /// Assigned only inside the host branch of the constructor, so SyncSharing reaches them through
    /// null-conditional calls.
    /// </summary>
    private readonly Label _shareStateLabel, _sharePresenceLabel;
    /// <summary>
    /// Shown only while the host reports CanRestartHostService, and made insensitive while a
    /// restart is in progress.
    /// </summary>
    private readonly Button _restartHostButton;
    private readonly Label _captureSummaryLabel;
    private readonly Label _proStatus, _proDetail, _accountStatus;
    private readonly Button _unlockPro, _manage, _allApps, _manageAccount, _deleteAccount, _signOut;
    /// <summary>
    /// Inline confirmation card under the Sign out button. SyncAll shows it whenever the view
    /// model's IsConfirmingSignOut is true.
    /// </summary>
    private readonly Box _signOutConfirm;
    private readonly Button _confirmCancel, _confirmSignOut;
    private readonly Switch _autostart, _analytics;
    // Permissions
    private readonly DropDown _captureBackend;
    private readonly Label _captureBackendNote;
    private readonly Label _captureDot, _captureStatusLabel, _captureDetailLabel;
    private readonly Label _inputDot, _inputStatusLabel, _inputDetailLabel;
    private readonly Label _clipboardDot, _clipboardStatusLabel, _clipboardDetailLabel;
    private readonly Box _installCommandBox;
    private readonly Label _installCommandLabel;
    private readonly Button _installCommandCopy;
    // Device
    private readonly Entry _deviceName;
    private readonly Button _saveName;
    private readonly Label _pairingCodeLabel, _deviceIdLabel;
    /// <summary>
    /// Exists only when the view model reports SystemHostServiceSupported, so SyncAll checks for
    /// null before touching it.
    /// </summary>
    private readonly Switch? _systemService;
    /// <summary>
    /// Inline error line under the system-service toggle. It is visible only while
    /// SystemHostServiceMessage is non-empty.
    /// </summary>
    private Label? _systemServiceMessage;
    // Display
    private readonly Box _displayList;
    private readonly Label _displayNote;
    // Quality
    private readonly Box _qualityPresetList;
    private readonly QualitySettingsSection _qualityDetails;
    /// <summary>
    /// Notebook index of the Quality page. It stays -1 until that page is appended, which
    /// ShowQualityTab checks before switching.
    /// </summary>
    private int _qualityPage = -1;
    private readonly Notebook _notebook;
    // Quality — Network
    private readonly Switch _planeMode;
    // Quality — Session
    private readonly Switch _sendSystemShortcuts, _automaticResolution;
    private readonly Label _planeModeStatus;
    /// <summary>
    /// Stored so the same delegate can be removed from PlaneModeStatus.Shared.Changed in OnHide,
    /// and removed before re-adding in OnShow.
    /// </summary>
    private readonly Action _planeModeStatusChanged;
    /// <summary>
    /// Null unless an InstallTokensViewModel was passed; when present its visibility follows
    /// IsSignedIn.
    /// </summary>
    private readonly InstallTokensSection? _installTokens;
    // Updates
    private readonly Switch _beta;
    // Permissions — Audio
    private readonly Switch _shareMicrophone;
    private readonly Label _shareMicrophoneCaption;
    // Updates
    private readonly Label _updatesVersion;
    // About — Help & Diagnostics
    private readonly Switch _errorTelemetry;
    /// <summary>
    /// Prompt card shown when the view model's ShowOptOutNote is true, after the error-report
    /// toggle is switched off.
    /// </summary>
    private readonly Box _optOutNote;
    private readonly Box _euOptIn;
    /// <summary>
    /// Prompt card shown when the view model's ShowErrorTelemetryReask is true. Its two buttons
    /// record an explicit true or false choice.
    /// </summary>
    private readonly Box _errorTelemetryReask;
    private readonly Switch _autoDiagnostics, _verbose;
    private readonly Button _sendReport;
    /// <summary>
    /// Success card holding the diagnostic reference code, shown whenever DiagnosticCode is
    /// non-null.
    /// </summary>
    private readonly Box _diagCodeBox;
    private readonly Label _diagCode, _diagError;
    // About — top block
    private readonly Label _aboutVersion;

    // Palette readiness colours for the status dots.
    private const string ReadyColor = "#22C55E", NotReadyColor = "#FF9500";

    /// <summary>
    /// Builds every page in tab order, wires each control to the view model, then subscribes to
    /// PropertyChanged and runs SyncAll once so the widgets start out matching the model. Pages are
    /// appended in order, so their indices are Account 0, Permissions 1, Device 2, Display 3,
    /// Quality 4, Updates 5 and About 6.
    /// </summary>
    public SettingsWindow(Application app, SettingsViewModel vm, MainWindowViewModel? host = null,
                          InstallTokensViewModel? installTokens = null)
    {
        _vm = vm;
        _host = host;
        Application = app;
        Title = "Scry Settings";
        // Closing hides the window rather than destroying it, so the same instance is reused, and
        // the OnShow and OnHide handlers below run on every reopen and close.
        SetHideOnClose(true);
        SetIconName("scry");
        SetDefaultSize(640, 760);

        // Kept in a field as well as in a local, because ShowQualityTab switches pages after
        // construction.
        var notebook = _notebook = Notebook.New();

        // ─── Account ─────────────────────────────────────────────────────────
        var account = Page();

        // Top row — section title + a Pro pill on the right.
        var topRow = GtkUi.Box(Orientation.Horizontal, 8);
        var accountTitle = SectionLabel("Account");
        accountTitle.Hexpand = true;
        topRow.Append(accountTitle);
        // Placeholder text; SyncAll overwrites it with ProStatusLabel.
        _proStatus = Label.New("Inactive");
        _proStatus.AddCssClass("accent");
        topRow.Append(_proStatus);
        account.Append(topRow);

        // Starts empty and is filled from ProStatusDetail in SyncAll.
        _proDetail = Hint(string.Empty);
        account.Append(_proDetail);

        var bravelyAccountSection = GtkUi.Box(Orientation.Vertical, 2);
        bravelyAccountSection.Append(SectionLabel("Bravely Account"));
        _accountStatus = Label.New("Not signed in");
        _accountStatus.AddCssClass("value");
        _accountStatus.Halign = Align.Start;
        bravelyAccountSection.Append(_accountStatus);
        account.Append(bravelyAccountSection);

        var actions = GtkUi.Box(Orientation.Vertical, 8);
        // All account buttons start hidden. SyncAll shows them from IsSignedIn and IsPro, so a
        // signed-out user sees none of them.
        _unlockPro = SettingsAction("Unlock Scry Pro", opensWebPage: false, loud: true);
        _unlockPro.Visible = false;
        _unlockPro.OnClicked += (_, _) => _vm.OpenUnlockProCommand.Execute(null);
        actions.Append(_unlockPro);
        _manage = SettingsAction("Manage Subscription");
        _manage.Visible = false;
        _manage.OnClicked += (_, _) => _vm.OpenManageSubscriptionCommand.Execute(null);
        actions.Append(_manage);
        _allApps = SettingsAction("View all Bravely apps");
        _allApps.Visible = false;
        _allApps.OnClicked += (_, _) => _vm.OpenAccountHubCommand.Execute(null);
        actions.Append(_allApps);
        _manageAccount = SettingsAction("Manage account", opensWebPage: true);
        _manageAccount.Visible = false;
        _manageAccount.OnClicked += (_, _) => _vm.OpenManageAccountCommand.Execute(null);
        actions.Append(_manageAccount);
        _deleteAccount = SettingsAction("Delete account", opensWebPage: true);
        _deleteAccount.Visible = false;
        _deleteAccount.OnClicked += (_, _) => _vm.OpenDeleteAccountCommand.Execute(null);
        actions.Append(_deleteAccount);
        // Sign out — styled as a plain action; clicking it reveals an inline confirmation card.
        _signOut = SettingsAction("Sign out");
        _signOut.Visible = false;
        // Only asks the view model to start confirming. The actual sign-out runs from the confirm
        // card's second button.
        _signOut.OnClicked += (_, _) => _vm.RequestSignOutCommand.Execute(null);
        actions.Append(_signOut);
        // Inline sign-out confirmation — hidden until requested.
        _signOutConfirm = GtkUi.Box(Orientation.Vertical, 10);
        // Built hidden; SyncAll drives its visibility from IsConfirmingSignOut.
        _signOutConfirm.AddCssClass("card");
        _signOutConfirm.Visible = false;
        var confirmInner = GtkUi.Box(Orientation.Vertical, 10);
        confirmInner.MarginStart = 14; confirmInner.MarginEnd = 14; confirmInner.MarginTop = 14; confirmInner.MarginBottom = 14;
        var confirmText = Label.New("Sign out and clear this machine's registration? You'll need to sign in again to share or reach your devices.");
        confirmText.AddCssClass("muted");
        confirmText.Wrap = true;
        confirmText.Halign = Align.Start;
        confirmInner.Append(confirmText);
        var confirmRow = GtkUi.Box(Orientation.Horizontal, 8);
        _confirmCancel = SettingsAction("Cancel");
        // Cancel and confirm both go through view-model commands. SyncAll disables both while
        // IsSigningOut is true, so a second click cannot start another sign-out.
        _confirmCancel.OnClicked += (_, _) => _vm.CancelSignOutCommand.Execute(null);
        confirmRow.Append(_confirmCancel);
        _confirmSignOut = SettingsAction("Sign out");
        _confirmSignOut.OnClicked += (_, _) => _vm.ConfirmSignOutCommand.Execute(null);
        confirmRow.Append(_confirmSignOut);
        confirmInner.Append(confirmRow);
        _signOutConfirm.Append(confirmInner);
        actions.Append(_signOutConfirm);
        account.Append(actions);

        // The install-tokens section is optional and is shown only to signed-in users.
        if (installTokens != null)
        {
            // The window is passed as a factory rather than a value, so the section gets the live
            // window each time it asks for it.
            _installTokens = new InstallTokensSection(installTokens, () => this);
            _installTokens.Visible = _vm.IsSignedIn;
            account.Append(_installTokens);
        }

        // The autostart toggle executes a command with the new state, where most other toggles
        // assign a view-model property directly.
        account.Append(ToggleRow("Launch Scry at login", "Keep this machine reachable without launching Scry by hand.", _vm.AutostartEnabled, out _autostart,
            v => _vm.ToggleAutostartCommand.Execute(v)));

        // Optional: register a system service so this machine is reachable outside a
        // login session (at the login screen, while logged out) and survives reboots
        // without anyone logging in. Entirely opt-in and hidden where unsupported.
        // The toggle is disabled while the apply is in flight, and a failure surfaces
        // inline below it.
        if (_vm.SystemHostServiceSupported)
        {
            // Starts from SystemHostServiceInstalled. SyncAll later disables the switch while
            // SystemHostServiceBusy is true and pushes the installed state back into it.
            account.Append(ToggleRow(
                "System host service",
                "Reach this machine at the login screen and while you're logged out. Asks for your password once.",
                _vm.SystemHostServiceInstalled, out var sys,
                v => _vm.ToggleSystemHostServiceCommand.Execute(v)));
            // Captured through a local out variable because it is assigned conditionally inside
            // this branch.
            _systemService = sys;

            // Begins empty and hidden; SyncAll fills it from SystemHostServiceMessage and shows it
            // only when that text is non-empty.
            _systemServiceMessage = Label.New(string.Empty);
            _systemServiceMessage.AddCssClass("error-text");
            _systemServiceMessage.Halign = Align.Start;
            _systemServiceMessage.Wrap = true;
            _systemServiceMessage.Visible = false;
            account.Append(_systemServiceMessage);
        }

        // The _suppress check stops SyncAll from writing AnalyticsEnabled back while it syncs the
        // switch.
        account.Append(ToggleRow("Share anonymous usage analytics", "Anonymous feature-usage counts help us improve Scry. Never your screen, your files, or anything from your remote sessions.", _vm.AnalyticsEnabled, out _analytics,
            v => { if (!_suppress) _vm.AnalyticsEnabled = v; }));

        notebook.AppendPage(Scroll(account), TabHeader("avatar-default-symbolic", "Account"));

        // ─── Permissions ─────────────────────────────────────────────────────
        var perms = Page();

        // Capture backend — which platform capture path to prefer.
        var backendSection = GtkUi.Box(Orientation.Vertical, 6);
        backendSection.Append(SectionLabel("Capture backend"));
        // The item order must match BackendIndex and BackendLabel: Automatic at 0, X11 at 1,
        // Wayland at 2.
        _captureBackend = DropDown.NewFromStrings(new[] { "Automatic", "X11", "Wayland" });
        A11y.SetLabel(_captureBackend, "Capture backend");
        // For example, a stored backend of "Wayland" maps to index 2. Any unrecognised string maps
        // to 0, Automatic.
        _captureBackend.SetSelected((uint)BackendIndex(_vm.SelectedCaptureBackend));
        // GTK raises notify for every property change on the dropdown, so only the "selected"
        // property is acted on.
        _captureBackend.OnNotify += (_, e) =>
        {
            // The _suppress check skips the write while SyncAll is aligning the selection to the
            // model.
            if (e.Pspec.GetName() != "selected" || _suppress) return;
            _vm.SelectedCaptureBackend = BackendLabel((int)_captureBackend.GetSelected());
            // Re-runs the readiness probe at once, because a backend change can change which
            // features are ready.
            RefreshCaptureReadinessUi();
        };
        backendSection.Append(_captureBackend);
        _captureBackendNote = Hint(_vm.CaptureBackendNote);
        backendSection.Append(_captureBackendNote);
        perms.Append(backendSection);

        var readinessSection = GtkUi.Box(Orientation.Vertical, 10);
        readinessSection.Append(SectionLabel("Screen & remote control"));
        (Widget captureRow, _captureDot, _captureStatusLabel, _captureDetailLabel) = ReadinessRow("Screen capture");
        (Widget inputRow, _inputDot, _inputStatusLabel, _inputDetailLabel) = ReadinessRow("Remote control");
        (Widget clipboardRow, _clipboardDot, _clipboardStatusLabel, _clipboardDetailLabel) = ReadinessRow("Clipboard sharing");
        readinessSection.Append(captureRow);
        readinessSection.Append(inputRow);
        readinessSection.Append(clipboardRow);
        (_installCommandBox, _installCommandLabel, _installCommandCopy) = BuildInstallCommandRow();
        // The install-command row starts hidden; RefreshCaptureReadinessUi shows it only while the
        // view model has an install command.
        readinessSection.Append(_installCommandBox);
        // Re-runs the readiness probe on demand, for example after the user has run the install
        // command in a terminal.
        var refreshCaptureButton = SettingsAction("Refresh");
        refreshCaptureButton.OnClicked += (_, _) => RefreshCaptureReadinessUi();
        readinessSection.Append(refreshCaptureButton);
        perms.Append(readinessSection);

        var audioSection = GtkUi.Box(Orientation.Vertical, 6);
        audioSection.Append(SectionLabel("Audio"));
        // Uses the overload that also returns the caption label, so SyncAll can update
        // ShareHostMicrophoneCaption in place.
        audioSection.Append(ToggleRow(
            "Share this computer's microphone",
            _vm.ShareHostMicrophoneCaption,
            _vm.ShareHostMicrophone, out _shareMicrophone,
            v => { if (!_suppress) _vm.ShareHostMicrophone = v; },
            out _shareMicrophoneCaption));
        perms.Append(audioSection);

        notebook.AppendPage(Scroll(perms), TabHeader("security-high-symbolic", "Permissions"));

        // ─── Device ──────────────────────────────────────────────────────────
        // This machine's sharing + capture state, the device identity (name,
        // pairing code, device id).
        var device = Page();

        // The sharing card is built only when a main-window model is available.
        if (_host != null)
        {
            // Sharing card. Projects the `MainWindowViewModel`'s sharing state and
            // drives its toggle/restart commands.
            var sharingSection = GtkUi.Box(Orientation.Vertical, 6);
            sharingSection.Append(SectionLabel("Sharing"));
            sharingSection.Append(ToggleRow(
                "Share this machine", "Make this machine reachable from your other devices.",
                _host.IsSharing, out var shareSwitch,
                v => { if (!_suppressShare) _host.ToggleSharingCommand.Execute(v); }));
            // Stored for SyncSharing, which corrects the switch whenever the host's IsSharing
            // changes.
            _shareSwitch = shareSwitch;

            var stateRow = GtkUi.Box(Orientation.Horizontal, 8);
            // The dot is always drawn in the same green; the sharing state is carried by the two
            // labels beside it.
            var stateDotLabel = Label.New("●");
            GtkUi.AddInlineCss(stateDotLabel, "label { color: #34C759; }");
            stateDotLabel.Valign = Align.Start;
            stateRow.Append(stateDotLabel);
            var stateText = GtkUi.Box(Orientation.Vertical, 2);
            stateText.Hexpand = true;
            // Both labels are seeded from the host here and refreshed by SyncSharing; a null
            // PresenceMessage shows as empty text.
            _shareStateLabel = Label.New(_host.PresenceState);
            _shareStateLabel.AddCssClass("value");
            _shareStateLabel.Halign = Align.Start;
            _shareStateLabel.Wrap = true;
            stateText.Append(_shareStateLabel);
            _sharePresenceLabel = Label.New(_host.PresenceMessage ?? string.Empty);
            _sharePresenceLabel.AddCssClass("muted");
            _sharePresenceLabel.Halign = Align.Start;
            _sharePresenceLabel.Wrap = true;
            stateText.Append(_sharePresenceLabel);
            stateRow.Append(stateText);
            sharingSection.Append(stateRow);

            _restartHostButton = SettingsAction("Restart host service");
            // Hidden at first; SyncSharing sets visibility from CanRestartHostService.
            _restartHostButton.Visible = false;
            _restartHostButton.OnClicked += (_, _) => _host.RestartHostServiceCommand.Execute(null);
            sharingSection.Append(_restartHostButton);

            sharingSection.Append(SectionLabel("Capture"));
            _captureSummaryLabel = Label.New(_host.CaptureSummary);
            _captureSummaryLabel.AddCssClass("muted");
            _captureSummaryLabel.Halign = Align.Start;
            _captureSummaryLabel.Wrap = true;
            sharingSection.Append(_captureSummaryLabel);

            device.Append(sharingSection);

            // Host property changes are posted to UiDispatcher rather than applied inline.
            // Subscription happens in OnShow, not here.
            _hostChanged = (_, _) => UiDispatcher.Post(SyncSharing);
            // An initial sync so the card matches the host before the window is first shown.
            SyncSharing();
        }

        var deviceNameSection = GtkUi.Box(Orientation.Vertical, 6);
        deviceNameSection.Append(SectionLabel("Device name"));
        var nameRow = GtkUi.Box(Orientation.Horizontal, 8);
        // Edits go straight into the view model's DeviceName; only the Save button commits them
        // through SaveDeviceNameCommand.
        _deviceName = new Entry { Hexpand = true };
        _deviceName.SetPlaceholderText("This machine");
        A11y.SetLabel(_deviceName, "Device name");
        _deviceName.SetText(_vm.DeviceName);
        // Only the "text" notify counts, and the _suppress check stops SyncAll's SetText from
        // being echoed back as a user edit.
        _deviceName.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "text" && !_suppress) _vm.DeviceName = _deviceName.GetText();
        };
        nameRow.Append(_deviceName);
        _saveName = SettingsAction("Save");
        // SyncAll leaves this button enabled only while DeviceNameDirty is true.
        _saveName.OnClicked += (_, _) => _vm.SaveDeviceNameCommand.Execute(null);
        nameRow.Append(_saveName);
        deviceNameSection.Append(nameRow);
        deviceNameSection.Append(Hint("The name your other devices see in the device list."));
        device.Append(deviceNameSection);

        var pairingSection = GtkUi.Box(Orientation.Vertical, 10);
        pairingSection.Append(SectionLabel("Pairing code"));
        var pairingRow = GtkUi.Box(Orientation.Horizontal, 8);
        _pairingCodeLabel = Label.New(_vm.PairingCode);
        _pairingCodeLabel.AddCssClass("code-mono");
        _pairingCodeLabel.Halign = Align.Start;
        _pairingCodeLabel.Hexpand = true;
        _pairingCodeLabel.Selectable = true;
        pairingRow.Append(_pairingCodeLabel);
        var copyPairingCode = SettingsAction("Copy");
        copyPairingCode.OnClicked += (_, _) =>
        {
            // GetDisplay may return null, in which case nothing is copied. Any clipboard exception
            // is swallowed, so a failed copy leaves no trace in the UI.
            try { GetDisplay()?.GetClipboard().SetText(_vm.PairingCode); } catch { }
        };
        pairingRow.Append(copyPairingCode);
        pairingSection.Append(pairingRow);
        pairingSection.Append(Hint("Share the pairing code with your Scry clients."));
        pairingSection.Append(SectionLabel("Device ID"));
        // Selectable so the id can be copied by hand, since there is no copy button for it.
        _deviceIdLabel = Label.New(_vm.DeviceId);
        _deviceIdLabel.AddCssClass("muted");
        _deviceIdLabel.Halign = Align.Start;
        _deviceIdLabel.Selectable = true;
        pairingSection.Append(_deviceIdLabel);
        device.Append(pairingSection);

        notebook.AppendPage(Scroll(device), TabHeader("computer-symbolic", "Device"));

        // ─── Display ─────────────────────────────────────────────────────────
        // Which monitor Scry streams from.
        var displayPage = Page();
        displayPage.Append(SectionLabel("Which display does Scry stream?"));
        // Filled by RebuildDisplayList, both here at the end of the constructor and on each show.
        _displayList = GtkUi.Box(Orientation.Vertical, 4);
        displayPage.Append(_displayList);
        var refreshDisplays = SettingsAction("Refresh displays");
        // Rebuilds from the view model's current DisplayOptions, which may have changed since the
        // window was shown.
        refreshDisplays.OnClicked += (_, _) => RebuildDisplayList();
        displayPage.Append(refreshDisplays);
        _displayNote = Hint("Changes apply to the next session.");
        displayPage.Append(_displayNote);
        notebook.AppendPage(Scroll(displayPage), TabHeader("video-display-symbolic", "Display"));

        // ─── Quality ─────────────────────────────────────────────────────────
        var quality = Page();
        quality.Append(SectionLabel("Preset"));
        _qualityPresetList = GtkUi.Box(Orientation.Vertical, 4);
        quality.Append(_qualityPresetList);
        // The section gets RebuildQualityPresetList as a callback, so changes made inside it can
        // redraw the preset dots above.
        _qualityDetails = new QualitySettingsSection(_vm, RebuildQualityPresetList);
        // Called after _qualityDetails is assigned, so its Sync runs on this first build too.
        RebuildQualityPresetList();
        quality.Append(_qualityDetails.Root);

        var networkSection = GtkUi.Box(Orientation.Vertical, 6);
        networkSection.Append(SectionLabel("Network"));
        networkSection.Append(ToggleRow(
            "Plane Mode",
            "Helps Scry connect on networks that block normal connections, like hotels, offices, or airplane Wi-Fi. Turn this on if Scry can't connect. Connections may be slightly slower.",
            _vm.PlaneModeEnabled, out _planeMode,
            v => { if (!_suppress) _vm.PlaneModeEnabled = v; }));
        // TextOr takes the view model's flag, and SyncPlaneModeStatus repeats the same call
        // whenever the shared status changes.
        _planeModeStatus = Hint(PlaneModeStatus.Shared.TextOr(_vm.PlaneModeEnabled));
        networkSection.Append(_planeModeStatus);
        // Change notifications are posted to UiDispatcher and not applied inline, matching how
        // view-model changes reach SyncAll.
        _planeModeStatusChanged = () => UiDispatcher.Post(SyncPlaneModeStatus);
        quality.Append(networkSection);

        var sessionSection = GtkUi.Box(Orientation.Vertical, 6);
        sessionSection.Append(SectionLabel("Session"));
        sessionSection.Append(ToggleRow(
            "Automatic resolution",
            HostResolutionAutomatic.Caption,
            _vm.AutomaticResolution, out _automaticResolution,
            v => { if (!_suppress) _vm.AutomaticResolution = v; }));
        sessionSection.Append(ToggleRow(
            "Send system shortcuts",
            "While this session has focus, shortcuts like Alt+Tab and Super go to the remote computer. Always on in full screen. Ctrl+Alt+Shift+Esc gives them back.",
            _vm.SendSystemShortcuts, out _sendSystemShortcuts,
            v => { if (!_suppress) _vm.SendSystemShortcuts = v; }));
        quality.Append(sessionSection);

        // AppendPage returns the new page's index; this is the fifth page, so _qualityPage becomes
        // 4.
        _qualityPage = notebook.AppendPage(Scroll(quality), TabHeader("preferences-system-symbolic", "Quality"));

        // ─── Updates ─────────────────────────────────────────────────────────
        var about = Page();

        // Updates page
        about.Append(SectionLabel("Updates"));
        // Despite the local name, this page is the Updates tab; the About tab is the helpDiag page
        // below.
        var updateBtnRow = GtkUi.Box(Orientation.Horizontal, 8);
        var checkForUpdates = SettingsAction("Check for updates");
        checkForUpdates.OnClicked += (_, _) => _vm.CheckForUpdatesCommand.Execute(null);
        updateBtnRow.Append(checkForUpdates);
        about.Append(updateBtnRow);
        var updateStatusRow = GtkUi.Box(Orientation.Horizontal, 8);
        updateStatusRow.Append(GtkUi.LeadLabel("Version", true));
        _updatesVersion = Label.New(_vm.Version);
        _updatesVersion.AddCssClass("muted");
        updateStatusRow.Append(_updatesVersion);
        about.Append(updateStatusRow);

        var betaSection = GtkUi.Box(Orientation.Vertical, 6);
        betaSection.Append(SectionLabel("Early access"));
        betaSection.Append(ToggleRow("Install beta updates", "Get pre-release builds early. Applies after a restart.", _vm.BetaUpdates, out _beta,
            v => { if (!_suppress) _vm.BetaUpdates = v; }));
        about.Append(betaSection);

        notebook.AppendPage(Scroll(about), TabHeader("software-update-available-symbolic", "Updates"));

        // ─── About · Help & Diagnostics ──────────────────────────────────────
        var helpDiag = Page();

        // Identity block — app icon + name + tagline. The icon is omitted if it
        // can't be loaded.
        var icon = new Image
        {
            Halign = Align.Center,
        };
        icon.SetPixelSize(64);
        // Loading can return null. The image is then kept in the tree but hidden, so the rest of
        // the layout is unchanged.
        var iconPaintable = ScryUi.LoadAppIcon();
        if (iconPaintable != null)
        {
            icon.SetFromPaintable(iconPaintable);
        }
        icon.Visible = iconPaintable != null;
        helpDiag.Append(icon);

        var name = Label.New("scry");
        name.AddCssClass("h1");
        name.Halign = Align.Center;
        helpDiag.Append(name);

        var tagline = Label.New("Personal remote desktop for your own Macs and PCs. Control your machines from anywhere.");
        tagline.AddCssClass("muted");
        tagline.Wrap = true;
        tagline.Justify = Justification.Center;
        tagline.Halign = Align.Center;
        helpDiag.Append(tagline);

        // Also reset by SyncAll, with the same "Version " prefix, whenever the view model changes.
        _aboutVersion = Label.New("Version " + _vm.Version);
        _aboutVersion.AddCssClass("muted");
        _aboutVersion.Halign = Align.Center;
        helpDiag.Append(_aboutVersion);

        helpDiag.Append(Divider());
        helpDiag.Append(SectionLabel("Help & Diagnostics"));
        helpDiag.Append(ToggleRow(
            "Send anonymous error reports automatically",
            "When something goes wrong, a brief technical summary is sent automatically to help us fix it faster. It includes only error types, app version, and OS version — never the contents of your remote sessions, your account details, or any personal information.",
            _vm.ErrorTelemetryEnabled, out _errorTelemetry,
            v => { if (!_suppress) _vm.ErrorTelemetryEnabled = v; }));
        var privacyButton = SettingsAction("Learn what's included in these reports");
        privacyButton.OnClicked += (_, _) => _vm.OpenPrivacyLinkCommand.Execute(null);
        helpDiag.Append(privacyButton);
        // All three prompt cards start hidden inside BuildPromptCard. SyncAll shows each from its
        // own view-model flag, so more than one can be visible at a time.
        _optOutNote = BuildPromptCard(
            "Before you turn this off",
            "These reports are fully anonymous and help us make Scry better for everyone — at no cost to you. No personal information or account details are ever included.",
            "Keep sending reports", () => _vm.KeepErrorTelemetryEnabledCommand.Execute(null),
            "Turn off anyway", () => _vm.ConfirmErrorTelemetryOptOutCommand.Execute(null));
        helpDiag.Append(_optOutNote);
        // Both buttons run the same command, and only the argument decides whether reports are
        // turned on (true) or kept off (false).
        _errorTelemetryReask = BuildPromptCard(
            "Send anonymous error reports automatically?",
            "Scry couldn't read the choice you made on this computer, so reports are off until you choose again.",
            "Turn on", () => _vm.RecordErrorTelemetryChoiceCommand.Execute(true),
            "Keep off", () => _vm.RecordErrorTelemetryChoiceCommand.Execute(false));
        helpDiag.Append(_errorTelemetryReask);
        _euOptIn = BuildPromptCard(
            "Help improve Scry with anonymous error reports?",
            "We never collect personal information, Scry contents, or your identity — only error types, app version, and OS version. You can turn this off at any time in Settings.",
            "Enable", () => _vm.ConfirmEuOptInCommand.Execute(null),
            "Not now", () => _vm.DismissEuOptInCommand.Execute(null));
        helpDiag.Append(_euOptIn);
        helpDiag.Append(ToggleRow(
            "Send diagnostic reports automatically",
            "When an unexpected issue occurs, Scry can send a diagnostic report automatically. The manual Send Diagnostic Report button below always works regardless of this setting.",
            _vm.DiagnosticsEnabled, out _autoDiagnostics,
            v => { if (!_suppress) _vm.DiagnosticsEnabled = v; }));
        helpDiag.Append(ToggleRow(
            "Verbose diagnostics", "Captures additional detail to help diagnose issues. Automatically turns off after 24 hours.",
            _vm.VerboseDiagnostics, out _verbose,
            v => { if (!_suppress) _vm.VerboseDiagnostics = v; }));
        helpDiag.Append(Hint("Send a diagnostic report to help us fix an issue. We'll give you a reference code to share with support."));
        // SyncAll disables this button while IsSendingDiagnostics is true, so a second report
        // cannot be started mid-send.
        _sendReport = SettingsAction("Send Diagnostic Report");
        _sendReport.OnClicked += (_, _) => _vm.SendDiagnosticReportCommand.Execute(null);
        helpDiag.Append(_sendReport);

        // Diagnostic-report outcome: a "Report sent. Reference code" success
        // pill that reveals on send completion, and a red inline error message
        // that replaces it on failure.
        _diagCodeBox = GtkUi.Box(Orientation.Vertical, 2);
        // Visibility comes from DiagnosticCode being non-null, checked separately from the error
        // label's own null check in SyncAll.
        _diagCodeBox.AddCssClass("card");
        _diagCodeBox.Visible = false;
        var diagOuter = GtkUi.Box(Orientation.Vertical, 2);
        diagOuter.MarginStart = 12; diagOuter.MarginEnd = 12; diagOuter.MarginTop = 12; diagOuter.MarginBottom = 12;
        var diagHeader = Label.New("Report sent. Reference code:");
        diagHeader.AddCssClass("ok-text");
        diagHeader.Halign = Align.Start;
        diagOuter.Append(diagHeader);
        _diagCode = Label.New(string.Empty);
        _diagCode.AddCssClass("accent");
        _diagCode.Halign = Align.Start;
        _diagCode.Selectable = true;
        diagOuter.Append(_diagCode);
        _diagCodeBox.Append(diagOuter);
        helpDiag.Append(_diagCodeBox);
        // Shown only while DiagnosticError is non-null; its text is cleared to empty when the
        // error is null.
        _diagError = Label.New(string.Empty);
        _diagError.AddCssClass("error-text");
        _diagError.Wrap = true;
        _diagError.Halign = Align.Start;
        _diagError.Visible = false;
        helpDiag.Append(_diagError);

        helpDiag.Append(Divider());
        var quit = SettingsAction("Quit Scry");
        // Quits the whole application rather than just hiding this window.
        quit.OnClicked += (_, _) => App.QuitApplication();
        helpDiag.Append(quit);

        helpDiag.Append(Divider());
        helpDiag.Append(BuildLegalFooter());

        notebook.AppendPage(Scroll(helpDiag), TabHeader("help-about-symbolic", "About"));

        // Page 0 is the Account tab. Its install-token list is refreshed on arrival, but only for
        // a signed-in user with the section present.
        notebook.OnSwitchPage += (_, e) =>
        {
            if (e.PageNum == 0 && _installTokens != null && _vm.IsSignedIn)
            {
                _installTokens.Refresh();
            }
        };

        // The notebook fills the window height; without this the pages would not grow with the
        // window.
        notebook.Vexpand = true;
        var notebookChrome = GtkUi.Box(Orientation.Vertical, 0);
        notebookChrome.Append(notebook);
        SetChild(notebookChrome);
        // Subscribed once for the window's lifetime, unlike the host and plane-mode listeners that
        // are attached and detached on each show and hide.
        _vm.PropertyChanged += OnVmChanged;
        // Runs every time the hidden window is shown again, so the state it probes is fresh for
        // each opening.
        OnShow += (_, _) =>
        {
            // The task is not awaited here, so any plan change reaches the window only if the view
            // model raises PropertyChanged later.
            _vm.RefreshPlanAsync();
            _vm.RefreshHostMicrophoneState();
            // Covers the case where the window reopens already on the Account tab, where
            // OnSwitchPage would not fire.
            if (_installTokens != null && _vm.IsSignedIn && notebook.GetCurrentPage() == 0)
            {
                _installTokens.Refresh();
            }
            RefreshCaptureReadinessUi();
            RebuildDisplayList();
            // Removing before adding keeps exactly one subscription across repeated shows;
            // removing a handler that is not attached does nothing.
            if (_host != null && _hostChanged != null)
            {
                // Removing the same _hostChanged instance is what makes this work; a fresh lambda
                // would never match.
                _host.PropertyChanged -= _hostChanged;
                _host.PropertyChanged += _hostChanged;
            }
            SyncSharing();
            // Same remove-then-add pattern for the shared plane-mode status, so shows never stack
            // duplicate handlers.
            PlaneModeStatus.Shared.Changed -= _planeModeStatusChanged;
            PlaneModeStatus.Shared.Changed += _planeModeStatusChanged;
            SyncPlaneModeStatus();
            RebuildQualityPresetList();
            // Paired with SetVisible(false) in OnHide, so the quality section knows when the
            // window is on screen.
            _qualityDetails.SetVisible(true);
        };
        OnHide += (_, _) =>
        {
            // Detaching while hidden means host changes no longer post SyncSharing; OnShow catches
            // up with an explicit SyncSharing call.
            if (_host != null && _hostChanged != null) _host.PropertyChanged -= _hostChanged;
            PlaneModeStatus.Shared.Changed -= _planeModeStatusChanged;
            _qualityDetails.SetVisible(false);
        };
        // Fills the Display page and then runs a full sync once, before the window is shown for
        // the first time.
        RebuildDisplayList();
        SyncAll();
    }

    /// Switches the notebook to the Quality page.
    public void ShowQualityTab()
    {
        // Does nothing if the Quality page has not been appended yet, which is when _qualityPage
        // still holds -1.
        if (_qualityPage >= 0)
        {
            _notebook.SetCurrentPage(_qualityPage);
        }
    }

    /// <summary>
    /// Same computation as the initial hint text, rerun when the shared status changes or the
    /// window is shown.
    /// </summary>
    private void SyncPlaneModeStatus() => _planeModeStatus.SetText(PlaneModeStatus.Shared.TextOr(_vm.PlaneModeEnabled));

    /// <summary>
    /// Copies the host model's sharing, presence, capture and restart state into the sharing card.
    /// It does nothing when no host was supplied.
    /// </summary>
    private void SyncSharing()
    {
        if (_host == null) return;
        // The switch is written only when it differs from IsSharing, and _suppressShare blocks the
        // notify handler so correcting the switch does not execute ToggleSharingCommand.
        if (_shareSwitch != null && _shareSwitch.Active != _host.IsSharing)
        {
            _suppressShare = true;
            _shareSwitch.SetActive(_host.IsSharing);
            _suppressShare = false;
        }
        // Null-conditional calls cover the unassigned labels; with a host present they are always
        // built.
        _shareStateLabel?.SetText(_host.PresenceState);
        _sharePresenceLabel?.SetText(_host.PresenceMessage ?? string.Empty);
        _captureSummaryLabel?.SetText(_host.CaptureSummary);
        // For example, CanRestartHostService true while IsRestartingHostService is true leaves the
        // button visible but insensitive.
        if (_restartHostButton != null)
        {
            _restartHostButton.Visible = _host.CanRestartHostService;
            _restartHostButton.SetSensitive(!_host.IsRestartingHostService);
        }
    }

    // ── small builders ───────────────────────────────────────────────────────

    /// Muted links to the legal pages and support, shown at the bottom of the
    /// About page.
    private Widget BuildLegalFooter()
    {
        // Three link buttons separated by muted dots, centred at the bottom of the About page.
        var row = GtkUi.Box(Orientation.Horizontal, 4);
        row.Halign = Align.Center;
        row.MarginTop = 6;
        row.MarginBottom = 10;
        row.Append(FooterLink("Privacy Policy", () => _vm.OpenPrivacyPolicyCommand.Execute(null)));
        row.Append(FooterDot());
        row.Append(FooterLink("Terms of Service", () => _vm.OpenTermsOfServiceCommand.Execute(null)));
        row.Append(FooterDot());
        row.Append(FooterLink("Support", () => _vm.OpenSupportCommand.Execute(null)));
        return row;
    }

    /// <summary>
    /// A plain label button that just runs the supplied action on click; styling comes from the
    /// settings-footer-link CSS class.
    /// </summary>
    private static Button FooterLink(string label, Action onClick)
    {
        var b = Button.NewWithLabel(label);
        b.AddCssClass("settings-footer-link");
        b.OnClicked += (_, _) => onClick();
        return b;
    }

    private static Label FooterDot() { var d = Label.New("·"); d.AddCssClass("muted"); return d; }

    /// <summary>
    /// Tab label widget: an icon stacked above its text, both centred.
    /// </summary>
    private static Widget TabHeader(string iconName, string label)
    {
        var column = GtkUi.Box(Orientation.Vertical, 2);
        column.Halign = Align.Center;

        var icon = Image.NewFromIconName(iconName);
        icon.Halign = Align.Center;
        column.Append(icon);

        var text = Label.New(label);
        text.Halign = Align.Center;
        column.Append(text);
        return column;
    }

    /// Styled settings-panel action: secondary card treatment by default
    /// (`.cta-ghost`), `loud` for obtrusive account actions like Unlock Scry Pro.
    /// Every action reads as a real button in resting state.
    internal static Button SettingsAction(string label, bool opensWebPage = false, bool loud = false)
    {
        // Builds a button whose child is a Box holding a Label, plus an optional chevron.
        // SetActionLabel depends on this exact layout to find the title label.
        var b = Button.New();
        b.AddCssClass(loud ? "cta-loud" : "cta-ghost");
        b.AddCssClass("settings-control");
        b.Halign = Align.Start;
        b.Valign = Align.Center;

        var row = GtkUi.Box(Orientation.Horizontal, 8);
        row.Valign = Align.Center;
        var title = Label.New(label);
        title.Halign = Align.Start;
        row.Append(title);
        // Buttons flagged opensWebPage get a trailing chevron icon after the title.
        if (opensWebPage)
        {
            var chevron = Image.NewFromIconName("go-next-symbolic");
            chevron.SetPixelSize(16);
            chevron.AddCssClass("settings-control-chevron");
            row.Append(chevron);
        }
        b.SetChild(row);
        return b;
    }

    /// Swap a `SettingsAction` button's label text without rebuilding it (so GTK
    /// keeps the button alive and the user's click/focus isn't lost).
    internal static void SetActionLabel(Button button, string text)
    {
        // Walks the button's first child, expecting the Box built by SettingsAction, and that
        // box's first child, the title Label, then replaces only the text.
        if (button.GetFirstChild() is Box row && row.GetFirstChild() is Label title)
        {
            title.SetText(text);
            return;
        }

        // Fallback for buttons not built by SettingsAction: sets the button's own label instead.
        button.SetLabel(text);
    }

    /// One readiness row in the Permissions page: a leading colour dot, the
    /// feature name, "Ready" or "Not set up" on the right, and the explanation
    /// underneath.
    private static (Widget Root, Label Dot, Label Status, Label Detail) ReadinessRow(string title)
    {
        // The label fields are returned separately so callers can update them later through
        // SyncReadinessRow without searching the widget tree.
        var outer = GtkUi.Box(Orientation.Vertical, 2);

        var top = GtkUi.Box(Orientation.Horizontal, 8);
        var dot = Label.New("●");
        top.Append(dot);
        var titleLabel = Label.New(title);
        titleLabel.AddCssClass("value");
        top.Append(titleLabel);
        // Status and detail start empty; the first SyncAll or refresh fills them.
        var status = Label.New(string.Empty);
        status.AddCssClass("muted");
        status.Hexpand = true;
        status.Halign = Align.End;
        top.Append(status);
        outer.Append(top);

        var detail = Label.New(string.Empty);
        detail.AddCssClass("muted");
        detail.Wrap = true;
        detail.Halign = Align.Start;
        outer.Append(detail);

        return (outer, dot, status, detail);
    }

    /// Re-probes readiness against the current backend selection and refreshes
    /// the readiness rows and the install-command box.
    private void RefreshCaptureReadinessUi()
    {
        // The command runs first so that the Ready flags, detail strings and install command read
        // below are current.
        _vm.RefreshCaptureReadinessCommand.Execute(null);
        SyncReadinessRow(_captureDot, _captureStatusLabel, _captureDetailLabel, _vm.CaptureReady, _vm.CaptureDetail);
        SyncReadinessRow(_inputDot, _inputStatusLabel, _inputDetailLabel, _vm.InputReady, _vm.InputDetail);
        SyncReadinessRow(_clipboardDot, _clipboardStatusLabel, _clipboardDetailLabel, _vm.ClipboardReady, _vm.ClipboardDetail);
        // The row's visibility tracks HasInstallCommand, while its text falls back to empty when
        // InstallCommand is null.
        _installCommandBox.Visible = _vm.HasInstallCommand;
        _installCommandLabel.SetText(_vm.InstallCommand ?? string.Empty);
        // Deselect the command text so the row is never left looking mysteriously highlighted.
        _installCommandLabel.SelectRegion(0, 0);
        // Puts the copy button back to "Copy" after an earlier click changed it to "Copied".
        SetActionLabel(_installCommandCopy, "Copy");
    }

    /// The copyable install-command row inside the readiness card, shown only
    /// while the view model has an install command, with an inline copy button.
    private (Box Root, Label Text, Button CopyButton) BuildInstallCommandRow()
    {
        // Returns the row's root, its text label and its copy button, so RefreshCaptureReadinessUi
        // can update them in place.
        var root = GtkUi.Box(Orientation.Vertical, 6);
        // Hidden until RefreshCaptureReadinessUi finds an install command.
        root.Visible = false;

        var hint = Label.New("To set these up, run this in a terminal, then click Refresh:");
        hint.AddCssClass("muted");
        hint.Wrap = true;
        hint.Halign = Align.Start;
        root.Append(hint);

        var row = GtkUi.Box(Orientation.Horizontal, 8);
        var text = Label.New(string.Empty);
        text.Selectable = true;
        text.Wrap = true;
        text.Halign = Align.Start;
        text.Hexpand = true;
        GtkUi.AddInlineCss(text, "label { font-family: monospace; font-size: 12px; padding: 8px 10px; background-color: rgba(0,0,0,0.35); border-radius: 6px; }");
        row.Append(text);

        var copy = SettingsAction("Copy");
        // "Copied" is set inside the try, after SetText returns, so the label changes only when no
        // exception was thrown.
        copy.OnClicked += (_, _) =>
        {
            try
            {
                // Copies the view model's current command, not the label's text; a null command
                // copies an empty string.
                GetDisplay()?.GetClipboard().SetText(_vm.InstallCommand ?? string.Empty);
                SetActionLabel(copy, "Copied");
            }
            catch { }
        };
        row.Append(copy);

        root.Append(row);
        return (root, text, copy);
    }

    /// <summary>
    /// Sets one readiness row: the dot colour, the status word and the detail text. It is called
    /// from both RefreshCaptureReadinessUi and SyncAll.
    /// </summary>
    private static void SyncReadinessRow(Label dot, Label status, Label detail, bool ready, string detailText)
    {
        // Colour from the palette (Linux has no system named `.success`/`.warning`).
        var dotCss = "label { color: " + (ready ? ReadyColor : NotReadyColor) + "; }";
        // Applied on every sync, so the dot flips between the ready and not-ready colours whenever
        // the flag changes.
        GtkUi.AddInlineCss(dot, dotCss);
        status.SetText(ready ? "Ready" : "Not set up");
        detail.SetText(detailText);
    }

    private void RebuildDisplayList()
    {
        // Removes the old rows first, so each call rebuilds the list from scratch instead of
        // appending to it.
        ClearChildren(_displayList);
        var options = _vm.DisplayOptions;
        // With no options, a single muted placeholder line is shown in place of any rows.
        if (options.Count == 0)
        {
            var none = Label.New("No displays detected yet.");
            none.AddCssClass("muted");
            none.Halign = Align.Start;
            _displayList.Append(none);
            return;
        }

        // One row per option, in the order the view model lists them.
        foreach (var option in options)
        {
            _displayList.Append(BuildDisplayRow(option));
        }
    }

    private Widget BuildDisplayRow(DisplayInfo option)
    {
        // A row counts as selected when its id is the chosen one, or when nothing is chosen and it
        // is the default. For example, with a whole-screen option and a primary monitor and no
        // selection, only the whole-screen row gets the filled dot.
        var selected = _vm.SelectedDisplayId == option.Id
            || (_vm.SelectedDisplayId == null && IsDefaultDisplaySelection(option));
        var row = GtkUi.Box(Orientation.Horizontal, 10);

        var dot = Label.New(selected ? "●" : "○");
        // Only the selected dot gets the accent colour; the others keep the default label colour.
        if (selected) GtkUi.AddInlineCss(dot, "label { color: #A78BFA; }");
        row.Append(dot);

        var labelBox = GtkUi.Box(Orientation.Vertical, 2);
        labelBox.Hexpand = true;
        var name = Label.New(option.Name);
        name.AddCssClass("value");
        name.Halign = Align.Start;
        labelBox.Append(name);
        var detail = Label.New($"{option.Width} × {option.Height}");
        detail.AddCssClass("muted");
        detail.Halign = Align.Start;
        labelBox.Append(detail);
        row.Append(labelBox);

        if (option.IsPrimary)
        {
            var main = Label.New("Main");
            main.AddCssClass("pill");
            row.Append(main);
        }

        // Without display switching the row is returned bare, so it shows the options but cannot
        // be clicked.
        if (!_vm.SupportsDisplaySwitching)
        {
            return row;
        }

        // Wrapping the row in a button makes the whole row the click target.
        var button = Button.New();
        button.AddCssClass("cta-ghost");
        button.AddCssClass("settings-control");
        button.Hexpand = true;
        button.Halign = Align.Fill;
        button.SetChild(row);
        // The id is copied to a local so the handler keeps this option's id after the rebuild
        // replaces the row.
        var id = option.Id;
        // Selecting rebuilds the whole list so the filled dot moves to the clicked row.
        button.OnClicked += (_, _) =>
        {
            _vm.SelectedDisplayId = id;
            RebuildDisplayList();
        };
        return button;
    }

    private bool IsDefaultDisplaySelection(DisplayInfo option)
    {
        // A whole-screen option is always a default candidate.
        if (option.IsWholeScreen)
        {
            return true;
        }

        // The primary display becomes the default only when no option is whole-screen. For
        // example, with two monitors and no whole-screen entry, the primary one is the default.
        return !_vm.DisplayOptions.Any(d => d.IsWholeScreen) && option.IsPrimary;
    }

    private void RebuildQualityPresetList()
    {
        // Rebuilt from scratch each time, with one button per selectable preset.
        ClearChildren(_qualityPresetList);
        foreach (var preset in StreamQualityPresets.Selectable)
        {
            _qualityPresetList.Append(BuildQualityPresetRow(preset));
        }

        // Null-conditional because this can run before _qualityDetails is assigned. It keeps the
        // detail section in step with the chosen preset.
        _qualityDetails?.Sync();
    }

    private Widget BuildQualityPresetRow(StreamQualityPreset preset)
    {
        // The preset's raw value is what the view model stores in SelectedQualityPreset.
        var raw = StreamQualityPresets.RawValue(preset);
        // The comparison ignores case, so a stored "balanced" still matches a raw value of
        // "Balanced".
        var selected = string.Equals(_vm.SelectedQualityPreset, raw, StringComparison.OrdinalIgnoreCase);
        var row = GtkUi.Box(Orientation.Horizontal, 10);

        var dot = Label.New(selected ? "●" : "○");
        if (selected) GtkUi.AddInlineCss(dot, "label { color: #A78BFA; }");
        row.Append(dot);

        var labelBox = GtkUi.Box(Orientation.Vertical, 2);
        labelBox.Hexpand = true;
        var name = Label.New(StreamQualityPresets.DisplayName(preset));
        name.AddCssClass("value");
        name.Halign = Align.Start;
        labelBox.Append(name);
        var detail = Label.New(QualityPresetDetail(preset));
        detail.AddCssClass("muted");
        detail.Wrap = true;
        detail.Halign = Align.Start;
        labelBox.Append(detail);
        row.Append(labelBox);

        var button = Button.New();
        button.AddCssClass("cta-ghost");
        button.AddCssClass("settings-control");
        button.Hexpand = true;
        button.Halign = Align.Fill;
        button.SetChild(row);
        // Applies the preset's full settings, then rebuilds so the selection dot and the detail
        // section both update.
        button.OnClicked += (_, _) =>
        {
            _vm.SetQualitySettings(StreamQualitySettings.For(preset));
            RebuildQualityPresetList();
        };
        return button;
    }

    /// <summary>
    /// Passes straight through to StreamQualityPresets.Detail.
    /// </summary>
    private static string QualityPresetDetail(StreamQualityPreset preset) => StreamQualityPresets.Detail(preset);

    private static void ClearChildren(Box container)
    {
        // Reads the next sibling before removing each child, because the removed child is no
        // longer linked to the rest of the container.
        var child = container.GetFirstChild();
        while (child != null)
        {
            var next = child.GetNextSibling();
            container.Remove(child);
            child = next;
        }
    }

    /// A page is a padded vertical stack of sections.
    private static Box Page()
    {
        // Vertical stack with 16-pixel spacing and a 22-pixel margin on every side.
        var box = GtkUi.Box(Orientation.Vertical, 16);
        box.MarginStart = 22; box.MarginEnd = 22; box.MarginTop = 22; box.MarginBottom = 22;
        return box;
    }

    private static Widget Scroll(Widget child)
    {
        // Each page sits in its own scroller that fills the notebook, so tall pages scroll instead
        // of stretching the window.
        var scroll = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroll.SetChild(child);
        return scroll;
    }

    private static Label SectionLabel(string text)
    {
        var l = Label.New(text);
        l.AddCssClass("h2");
        l.Halign = Align.Start;
        return l;
    }

    private static Label Hint(string text)
    {
        var l = Label.New(text);
        l.AddCssClass("muted");
        l.Wrap = true;
        l.Halign = Align.Start;
        return l;
    }

    private static Widget Divider()
    {
        // A one-pixel-high empty box with 8-pixel margins above and below, painted with a faint
        // translucent background to act as a rule.
        Widget w = GtkUi.Box(Orientation.Horizontal, 0);
        w.HeightRequest = 1;
        w.MarginTop = 8;
        w.MarginBottom = 8;
        GtkUi.AddInlineCss(w, "box { background-color: rgba(255,255,255,0.08); }");
        return w;
    }

    /// A label + description on the left, a toggle on the right.
    private static Widget ToggleRow(string title, string detail, bool initial, out Switch toggle, Action<bool> onToggle)
        => ToggleRow(title, detail, initial, out toggle, onToggle, out _);

    /// <summary>
    /// Returns the row widget and hands back the switch and its caption label through out
    /// parameters, so callers can keep them for SyncAll.
    /// </summary>
    private static Widget ToggleRow(string title, string detail, bool initial, out Switch toggle, Action<bool> onToggle, out Label detailLabel)
    {
        var row = GtkUi.Box(Orientation.Horizontal, 10);
        var text = GtkUi.Box(Orientation.Vertical, 2);
        text.Hexpand = true;
        var titleLabel = Label.New(title);
        titleLabel.AddCssClass("value");
        titleLabel.Halign = Align.Start;
        text.Append(titleLabel);
        var detailText = Label.New(detail);
        detailText.AddCssClass("muted");
        detailText.Wrap = true;
        detailText.Halign = Align.Start;
        text.Append(detailText);
        row.Append(text);
        // The switch's accessible label is the row's title, since the switch has no visible text
        // of its own.
        var sw = Switch.New();
        sw.Valign = Align.Center;
        A11y.SetLabel(sw, title);
        // The initial state is set before the notify handler is attached, so seeding the switch
        // does not call onToggle.
        sw.SetActive(initial);
        // Fires only for the "active" property and passes the new state; any suppression is left
        // to the onToggle supplied by the caller.
        sw.OnNotify += (_, e) => { if (e.Pspec.GetName() == "active") onToggle(sw.Active); };
        row.Append(sw);
        toggle = sw;
        detailLabel = detailText;
        return row;
    }

    /// A small confirm-style card with a title, a muted body, and a primary + secondary action row.
    private static Box BuildPromptCard(string title, string body, string primaryLabel, Action onPrimary, string secondaryLabel, Action onSecondary)
    {
        // A generic two-button card. The primary action gets the loud style and the secondary the
        // default ghost style.
        var card = GtkUi.Box(Orientation.Vertical, 10);
        card.AddCssClass("card");
        // Every prompt card is created hidden, leaving its visibility entirely to SyncAll.
        card.Visible = false;
        var inner = GtkUi.Box(Orientation.Vertical, 10);
        inner.MarginStart = 14; inner.MarginEnd = 14; inner.MarginTop = 14; inner.MarginBottom = 14;

        var titleLabel = Label.New(title);
        titleLabel.AddCssClass("value");
        titleLabel.Halign = Align.Start;
        inner.Append(titleLabel);
        var bodyLabel = Label.New(body);
        bodyLabel.AddCssClass("muted");
        bodyLabel.Wrap = true;
        bodyLabel.Halign = Align.Start;
        inner.Append(bodyLabel);

        var row = GtkUi.Box(Orientation.Horizontal, 8);
        var primary = SettingsAction(primaryLabel, loud: true);
        primary.OnClicked += (_, _) => onPrimary();
        row.Append(primary);
        var secondary = SettingsAction(secondaryLabel);
        secondary.OnClicked += (_, _) => onSecondary();
        row.Append(secondary);
        inner.Append(row);

        card.Append(inner);
        return card;
    }

    /// <summary>
    /// Maps a backend name to its dropdown index; the match is exact and case-sensitive, so
    /// "wayland" would give 0.
    /// </summary>
    private static int BackendIndex(string label) => label switch { "X11" => 1, "Wayland" => 2, _ => 0 };
    /// <summary>
    /// The inverse mapping, with any index other than 1 or 2 falling back to "Automatic".
    /// </summary>
    private static string BackendLabel(int index) => index switch { 1 => "X11", 2 => "Wayland", _ => "Automatic" };

    // ── sync ─────────────────────────────────────────────────────────────────
    private void OnVmChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(SyncAll);

    /// <summary>
    /// Pushes every view-model value into its widget. Most switches and the backend dropdown are
    /// written only when they differ, and _suppress keeps the notify handlers that check it from
    /// writing the values back.
    /// </summary>
    private void SyncAll()
    {
        _suppress = true;
        // The try/finally makes sure _suppress is cleared even if a property getter throws,
        // otherwise later user edits would be dropped.
        try
        {
            // Permissions
            if ((int)_captureBackend.GetSelected() != BackendIndex(_vm.SelectedCaptureBackend))
                _captureBackend.SetSelected((uint)BackendIndex(_vm.SelectedCaptureBackend));
            // The backend note, the readiness rows and the labels below are set without comparing,
            // because setting the same text again changes nothing the user can see.
            _captureBackendNote.SetText(_vm.CaptureBackendNote);
            SyncReadinessRow(_captureDot, _captureStatusLabel, _captureDetailLabel, _vm.CaptureReady, _vm.CaptureDetail);
            SyncReadinessRow(_inputDot, _inputStatusLabel, _inputDetailLabel, _vm.InputReady, _vm.InputDetail);
            SyncReadinessRow(_clipboardDot, _clipboardStatusLabel, _clipboardDetailLabel, _vm.ClipboardReady, _vm.ClipboardDetail);
            // Device
            if (_deviceName.GetText() != _vm.DeviceName) _deviceName.SetText(_vm.DeviceName);
            // Save is enabled only while the name differs from the stored one.
            _saveName.SetSensitive(_vm.DeviceNameDirty);
            _pairingCodeLabel.SetText(_vm.PairingCode);
            _deviceIdLabel.SetText(_vm.DeviceId);
            if (_systemService != null)
            {
                // Brings the switch back in line with the installed state, for example after a
                // failed apply leaves SystemHostServiceInstalled false.
                if (_systemService.Active != _vm.SystemHostServiceInstalled) _systemService.SetActive(_vm.SystemHostServiceInstalled);
                // The switch is disabled while the service change is still being applied.
                _systemService.SetSensitive(!_vm.SystemHostServiceBusy);
            }
            if (_systemServiceMessage != null)
            {
                _systemServiceMessage.SetText(_vm.SystemHostServiceMessage ?? string.Empty);
                // The message line is shown only for a non-empty message, so null and empty both
                // hide it.
                _systemServiceMessage.Visible = !string.IsNullOrEmpty(_vm.SystemHostServiceMessage);
            }
            // Quality
            if (_planeMode.Active != _vm.PlaneModeEnabled) _planeMode.SetActive(_vm.PlaneModeEnabled);
            if (_sendSystemShortcuts.Active != _vm.SendSystemShortcuts) _sendSystemShortcuts.SetActive(_vm.SendSystemShortcuts);
            if (_automaticResolution.Active != _vm.AutomaticResolution) _automaticResolution.SetActive(_vm.AutomaticResolution);
            // Audio
            if (_shareMicrophone.Active != _vm.ShareHostMicrophone) _shareMicrophone.SetActive(_vm.ShareHostMicrophone);
            _shareMicrophoneCaption.SetText(_vm.ShareHostMicrophoneCaption);
            // Updates & About
            if (_beta.Active != _vm.BetaUpdates) _beta.SetActive(_vm.BetaUpdates);
            _updatesVersion.SetText(_vm.Version);
            _aboutVersion.SetText("Version " + _vm.Version);
            if (_errorTelemetry.Active != _vm.ErrorTelemetryEnabled) _errorTelemetry.SetActive(_vm.ErrorTelemetryEnabled);
            // The three telemetry prompt cards follow independent flags, so any combination of
            // them can be visible.
            _optOutNote.Visible = _vm.ShowOptOutNote;
            _euOptIn.Visible = _vm.ShowEuOptInPrompt;
            _errorTelemetryReask.Visible = _vm.ShowErrorTelemetryReask;
            if (_autoDiagnostics.Active != _vm.DiagnosticsEnabled) _autoDiagnostics.SetActive(_vm.DiagnosticsEnabled);
            if (_verbose.Active != _vm.VerboseDiagnostics) _verbose.SetActive(_vm.VerboseDiagnostics);
            _sendReport.SetSensitive(!_vm.IsSendingDiagnostics);
            // Visibility and text are driven by the same nullable value; a null code hides the box
            // and clears the label.
            _diagCodeBox.Visible = _vm.DiagnosticCode != null;
            _diagCode.SetText(_vm.DiagnosticCode ?? string.Empty);
            _diagError.Visible = _vm.DiagnosticError != null;
            _diagError.SetText(_vm.DiagnosticError ?? string.Empty);
            // Account
            _proStatus.SetText(_vm.ProStatusLabel);
            _proDetail.SetText(_vm.ProStatusDetail);
            _accountStatus.SetText(_vm.AccountStatusDetail);
            // Unlock shows only for signed-in non-Pro users, Manage Subscription for any Pro user,
            // and the remaining account actions for any signed-in user.
            _unlockPro.Visible = _vm.IsSignedIn && !_vm.IsPro;
            _manage.Visible = _vm.IsPro;
            _allApps.Visible = _vm.IsSignedIn;
            _manageAccount.Visible = _vm.IsSignedIn;
            _deleteAccount.Visible = _vm.IsSignedIn;
            _signOut.Visible = _vm.IsSignedIn;
            // The install-tokens section follows sign-in state, matching the initial value set in
            // the constructor.
            if (_installTokens != null) _installTokens.Visible = _vm.IsSignedIn;
            _signOutConfirm.Visible = _vm.IsConfirmingSignOut;
            // Both confirm-card buttons are disabled together while IsSigningOut is true.
            _confirmCancel.SetSensitive(!_vm.IsSigningOut);
            _confirmSignOut.SetSensitive(!_vm.IsSigningOut);
            if (_autostart.Active != _vm.AutostartEnabled) _autostart.SetActive(_vm.AutostartEnabled);
            if (_analytics.Active != _vm.AnalyticsEnabled) _analytics.SetActive(_vm.AnalyticsEnabled);
        }
        finally { _suppress = false; }
    }
}
