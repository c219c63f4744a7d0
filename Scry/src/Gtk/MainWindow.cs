/*
 * Builds and runs the main window. On the left of a horizontal Paned is a sidebar with the user's
 * devices, join and support-code controls, file transfer and diagnostics. On the right is a named
 * Stack that switches between the host status panel, a device detail pane and an attached session
 * view. A host strip sits above the Paned, and a toast floats over everything. Any property change
 * on the host view model posts SyncAll, and any change on the device view model or its Devices
 * collection posts SyncDevices, which goes on into SyncShell, the detail pane and the window
 * title. ShowSessionPane and ReturnToHostStatus set and clear _viewerSessionActive, which decides
 * key shortcuts, strip visibility, detail-pane switching and what happens on close.
 */
using BravelyAccountGtk;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gtk;
using Scry.Services;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Scry.Onboarding;
using Scry.ViewModels;
using Scry.Views;
using BravelyAccount.Offer;
using static Scry.Gtk.MainWindow;

namespace Scry.Gtk;

internal sealed class MainWindow : Window
{
    /// <summary>
    /// Sidebar position in pixels, used at startup and again each time a hidden sidebar is shown.
    /// </summary>
    private const int SidebarWidth = 340;

    /// <summary>
    /// Width request of the sidebar's scrolled area. The start child is not allowed to shrink, so
    /// this is effectively the narrowest the sidebar gets.
    /// </summary>
    private const int SidebarMinWidth = 160;

    /// <summary>
    /// BuildHostStatusPanel writes the same wording as literals, so a wording change has to be made
    /// there as well.
    /// </summary>
    internal const string PickADeviceTitle = "Pick a device";
    internal const string PickADeviceDetail = "Select a Mac, PC, or shared device from the sidebar to start a Scry session.";

    /// <summary>
    /// Invoked only after the strip's Copy button has put a non-blank pairing code on the clipboard
    /// without an exception.
    /// </summary>
    public Action? OnPairingCodeCopied { get; set; }
    private readonly MainWindowViewModel _vm;
    private readonly DeviceListViewModel _deviceVm;
    private readonly Action _onCopySupportCode;
    private readonly Func<string, Task<bool>>? _onEmailDownloadLink;
    private readonly Box _homeDeviceList;
    private readonly Label _homeDeviceLoading;
    private readonly Box _homeDeviceEmpty;
    private readonly Box _homeJoinForm;
    private readonly Entry _homeJoinEntry;
    private readonly Box _hostStatusPanel;
    private readonly Stack _hostStack;
    private readonly Box _hostIdleState;
    private readonly Box _hostStrip;
    private readonly Label _hostStripDot;
    private readonly Label _hostStripStatus;
    private readonly Label _hostStripDetail;
    private readonly Box _hostStripPairing;
    private readonly Label _hostStripCode;
    private readonly global::Gtk.Switch _hostStripSwitch;
    /// <summary>
    /// Set while SyncHostStrip moves the switch to match the view model. Without it, the switch's
    /// "active" notification would send a toggle command back to the view model.
    /// </summary>
    private bool _suppressHostStripSwitch;
    /// <summary>
    /// Read only once _statusAreaKnown is true. Until SetStatusAreaAvailable is first called, the
    /// host strip stays hidden whatever the sharing state.
    /// </summary>
    private bool _statusAreaAvailable;
    private bool _statusAreaKnown;
    /// <summary>
    /// Last colour written to the strip dot. Inline CSS is added only when the colour changes, not
    /// on every sync.
    /// </summary>
    private string? _hostStripDotColor;
    private readonly Box _hostConnectedState;
    private readonly Label _hostConnectedEmail;
    private readonly Button _startSupport;
    private readonly Label _supportError;
    private readonly Box _activeSupport;
    private readonly Label _supportJoinCode;
    private readonly Label _supportCodeCaption;
    private readonly Box _clipboardWarning;
    private readonly FileTransferPanel _fileTransfer;

    /// <summary>
    /// Holds the children named "host" and "device" from construction, plus "session" once
    /// AttachSessionView has run.
    /// </summary>
    private readonly Stack _rightStack;

    private readonly Box _sidebarShell;

    private readonly Paned _paned;

    /// <summary>
    /// Null until AttachSessionView. Every call on it uses ?. so session operations do nothing
    /// before a view is attached.
    /// </summary>
    private SessionView? _sessionView;

    /// <summary>
    /// True from ShowSessionPane until ReturnToHostStatus. This differs from HasViewerSession,
    /// which asks the session view whether it has a connected session.
    /// </summary>
    private bool _viewerSessionActive;

    private bool _isFullscreen;

    /// <summary>
    /// Captured on entering fullscreen. It is restored on leaving only if the sidebar was visible
    /// before and the saved value is positive.
    /// </summary>
    private int _sidebarPositionBeforeFullscreen;

    private readonly Box _sessionReadyToast;

    /// <summary>
    /// Raised by each ShowSessionReadyToast call. A hide timer only acts if no newer toast has been
    /// shown since it started.
    /// </summary>
    private int _toastGeneration;

    private readonly Overlay _rootOverlay;

    private readonly Widget _devicesSection;
    private readonly BravelyAccountGtk.BravelyTrialChip _trialChip;
    private readonly Box _trialChipRow;
    /// <summary>
    /// One-minute timer that refreshes the countdown and asks for a recheck. SetTrialChip starts
    /// and stops it; its Tick handler is attached in BuildTrialChipRow.
    /// </summary>
    private readonly BravelyAccountGtk.UiTimer _trialChipTimer = new()
    {
        Interval = TimeSpan.FromMinutes(1),
    };
    /// <summary>
    /// Records that the timer is running, so repeated SetTrialChip calls with a value don't call
    /// Start again.
    /// </summary>
    private bool _trialChipTicking;
    private DateTimeOffset? _trialExpiresAt;

    /// <summary>
    /// Cleared on every show, so OnCorridorShown fires at most once per presentation of the window.
    /// </summary>
    private bool _corridorShownThisPresentation;

    /// <summary>
    /// Seeded on show from HasOtherComputer. OnFirstDeviceAppeared therefore fires only when
    /// another computer appears while this flag is still false.
    /// </summary>
    private bool _sawADevice;

    private const string AppTitle = "Scry";

    /// <summary>
    /// This field and the other nullable shell fields below are assigned from helper methods called
    /// during construction (InitShell and the Build methods), not directly in the constructor body.
    /// </summary>
    private DeviceListRows? _deviceRows;

    private DeviceDetailPane? _detailPane;

    private CorridorCard.View? _corridor;

    private Box? _loadFailedBox;

    private Label? _listError;

    private JoinEntryController? _joinEntry;

    /// <summary>
    /// Previous corridor visibility, so the corridor card is reset to idle only when it goes from
    /// hidden to shown.
    /// </summary>
    private bool _corridorWasVisible;

    /// <summary>
    /// Previous hosting state, used by OnHostChangedForShell to act only on the change into
    /// hosting.
    /// </summary>
    private bool _wasHosting;

    /// <summary>
    /// Last error text handed to the screen-reader announcement, so the same message isn't
    /// announced again on every sync.
    /// </summary>
    private string? _lastAnnouncedError;

    /// <summary>
    /// Null for support-code sessions, so SyncSessionName never renames those.
    /// </summary>
    private string? _sessionDeviceId;

    private string? _sessionLabel;

    /// <summary>
    /// Starts true so that leaving fullscreen before any entry was recorded still shows the
    /// sidebar.
    /// </summary>
    private bool _sidebarVisibleBeforeFullscreen = true;

    /// <summary>
    /// The construction order matters. The Build helpers assign fields that later helpers and
    /// InitShell read, and _rightStack must exist before InitShell adds the device pane to it.
    /// </summary>
    public MainWindow(Application app, MainWindowViewModel vm, DeviceListViewModel deviceVm, Action onCopySupportCode, Func<string, Task<bool>>? onEmailDownloadLink = null)
    {
        _vm = vm;
        _deviceVm = deviceVm;
        _onCopySupportCode = onCopySupportCode;
        _onEmailDownloadLink = onEmailDownloadLink;
        Application = app;
        Title = "Scry";
        // Closing hides the window instead of destroying it. The handler first ends any viewer
        // session, and returning false lets the default close (the hide) go ahead.
        SetHideOnClose(true);
        OnCloseRequest += delegate
        {
            // Either flag is enough, so a session the view still reports as connected is ended
            // even when the session pane isn't marked active.
            if (_viewerSessionActive || HasViewerSession)
            {
                EndViewerSession("window_closed");
            }

            return false;
        };
        SetIconName("scry");
        SetDefaultSize(1180, 720);
        ScrolledWindow scrolledWindow = new()
        {
            Hexpand = false,
            Vexpand = true,
            WidthRequest = SidebarMinWidth
        };
        // No horizontal scrolling, so wide content widens the sidebar instead of scrolling it
        // sideways.
        scrolledWindow.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        Box box = GtkUi.Box(Orientation.Vertical, 6);
        box.MarginStart = 14;
        box.MarginEnd = 14;
        box.MarginTop = 4;
        box.MarginBottom = 18;
        box.Append(SidebarSectionLabel("My devices", first: true));
        // Besides returning these widgets, BuildDevicesSection assigns _loadFailedBox, _listError,
        // _corridor and _joinEntry as side effects.
        var (devicesPanel, homeDeviceList, homeDeviceLoading, homeDeviceEmpty, homeJoinForm, homeJoinEntry) = BuildDevicesSection();
        _homeDeviceList = homeDeviceList;
        _homeDeviceLoading = homeDeviceLoading;
        _homeDeviceEmpty = homeDeviceEmpty;
        _homeJoinForm = homeJoinForm;
        _homeJoinEntry = homeJoinEntry;
        _devicesSection = devicesPanel;
        box.Append(devicesPanel);
        box.Append(SidebarSectionLabel("Trusted sharing"));
        Label label = Label.New("Trusted sharing arrives in a coming update.");
        label.AddCssClass("muted");
        label.Wrap = true;
        label.Halign = Align.Start;
        box.Append(label);
        box.Append(SidebarSectionLabel("Join a session"));
        var (joinSection, startSupport, supportError, activeSupport, supportJoinCode, supportCodeCaption) = BuildJoinSessionSection();
        _startSupport = startSupport;
        _supportError = supportError;
        _activeSupport = activeSupport;
        _supportJoinCode = supportJoinCode;
        _supportCodeCaption = supportCodeCaption;
        box.Append(joinSection);
        _clipboardWarning = BuildClipboardWarning();
        _clipboardWarning.MarginTop = 12;
        box.Append(_clipboardWarning);
        scrolledWindow.SetChild(box);
        _sidebarShell = GtkUi.Box(Orientation.Vertical);
        _sidebarShell.Hexpand = false;
        // The trial chip row is placed first in the sidebar and stays hidden until SetTrialChip
        // receives an expiry.
        var (trialChipRow, trialChip) = BuildTrialChipRow();
        _trialChipRow = trialChipRow;
        _trialChip = trialChip;
        _sidebarShell.Append(_trialChipRow);
        _sidebarShell.Append(BuildSidebarHeader());
        _sidebarShell.Append(scrolledWindow);
        Box sidebarFooter = GtkUi.Box(Orientation.Vertical);
        _fileTransfer = new FileTransferPanel();
        sidebarFooter.Append(_fileTransfer);
        sidebarFooter.Append(Separator.New(Orientation.Horizontal));
        sidebarFooter.Append(BuildDiagnosticsButton());
        _sidebarShell.Append(sidebarFooter);
        // The idle detail label that is returned is not kept. Only the two stack states and the
        // email label are updated later.
        var (hostStatusPanel, hostStack, hostIdleState, hostIdleDetail, hostConnectedState, hostConnectedEmail) = BuildHostStatusPanel();
        _hostStatusPanel = hostStatusPanel;
        _hostStack = hostStack;
        _hostIdleState = hostIdleState;
        _hostConnectedState = hostConnectedState;
        _hostConnectedEmail = hostConnectedEmail;
        var (strip, stripDot, stripStatus, stripDetail, stripPairing, stripCode, stripSwitch) = BuildHostStrip();
        _hostStrip = strip;
        _hostStripDot = stripDot;
        _hostStripStatus = stripStatus;
        _hostStripDetail = stripDetail;
        _hostStripPairing = stripPairing;
        _hostStripCode = stripCode;
        _hostStripSwitch = stripSwitch;
        _rightStack = Stack.New();
        _rightStack.Hexpand = true;
        _rightStack.Vexpand = true;
        _rightStack.AddNamed(_hostStatusPanel, "host");
        // InitShell adds the "device" pane to _rightStack, wires the device rows and hooks the
        // view models, so it must run after _rightStack is created.
        InitShell();
        _paned = global::Gtk.Paned.New(Orientation.Horizontal);
        _paned.Hexpand = true;
        _paned.Vexpand = true;
        _paned.WideHandle = true;
        _paned.SetStartChild(_sidebarShell);
        _paned.SetResizeStartChild(resize: false);
        _paned.SetShrinkStartChild(false);
        _paned.SetEndChild(_rightStack);
        _paned.SetResizeEndChild(resize: true);
        _paned.SetShrinkEndChild(true);
        // The start child neither resizes nor shrinks, so window resizes
        // go to the right-hand content.
        _paned.SetPosition(SidebarWidth);
        // The overlay carries the session-ready toast, and OnboardingOverlay exposes it so other
        // code can stack widgets over the whole window.
        _rootOverlay = new global::Gtk.Overlay
        {
            Hexpand = true,
            Vexpand = true
        };
        Box root = GtkUi.Box(Orientation.Vertical);
        root.Hexpand = true;
        root.Vexpand = true;
        // The strip sits above the Paned, so it spans the full width whether or not the sidebar is
        // shown.
        root.Append(_hostStrip);
        root.Append(_paned);
        _rootOverlay.SetChild(root);
        _sessionReadyToast = BuildSessionReadyToast();
        _sessionReadyToast.Visible = false;
        _rootOverlay.AddOverlay(_sessionReadyToast);
        SetChild(_rootOverlay);
        // Every presentation resets the one-shot corridor flag, reseeds the first-device flag,
        // makes sure host polling runs, and starts a device refresh without awaiting it.
        OnShow += delegate
        {
            _corridorShownThisPresentation = false;
            _sawADevice = _deviceVm.HasOtherComputer;
            _vm.EnsurePolling();
            _deviceVm.RefreshAsync();
        };
        _vm.PropertyChanged += OnVmChanged;
        // Property and collection changes both post the same full SyncDevices, so a burst of
        // changes queues one resync per change.
        _deviceVm.PropertyChanged += delegate
        {
            UiDispatcher.Post(SyncDevices);
        };
        _deviceVm.Devices.CollectionChanged += delegate
        {
            UiDispatcher.Post(SyncDevices);
        };
        // The first sync runs inline, so the window opens showing current state. _statusAreaKnown
        // is still false here, which keeps the host strip hidden.
        SyncAll();
        SyncDevices();

        // When the window becomes active, the trial chip owner is asked to recheck. The
        // focus-enter controller below takes the same route.
        OnNotify += (_, args) =>
        {
            if (args.Pspec.GetName() == "is-active" && IsActive)
            {
                OnTrialChipFocusRegained();
            }
        };
        EventControllerFocus windowFocus = EventControllerFocus.New();
        windowFocus.OnEnter += (_, _) => OnTrialChipFocusRegained();
        AddController(windowFocus);
        EventControllerKey viewerKeys = EventControllerKey.New();
        // Capture phase lets this controller see key presses before any focused child widget
        // handles them.
        viewerKeys.SetPropagationPhase(PropagationPhase.Capture);
        viewerKeys.OnKeyPressed += (_, args) =>
        {
            // The quit shortcut applies only outside a viewer session and the fullscreen shortcut
            // only inside one. Every other key is passed on.
            if (!_viewerSessionActive && IsQuitAccel(args.Keyval, args.State))
            {
                App.QuitApplication();
                return true;
            }

            if (_viewerSessionActive && IsFullscreenAccel(args.Keyval, args.State))
            {
                SetFullscreen(!_isFullscreen);
                return true;
            }

            return false;
        };
        AddController(viewerKeys);
        // Layout follows the window's actual "fullscreened" property rather than SetFullscreen
        // calls, so fullscreen changes made outside this class are handled the same way.
        OnNotify += (_, args) =>
        {
            if (args.Pspec.GetName() != "fullscreened")
            {
                return;
            }

            _isFullscreen = Fullscreened;
            if (_isFullscreen)
            {
                _sidebarShell.Visible = false;
            }
            else
            {
                // Brings back the sidebar visibility recorded by SetFullscreen. The position is
                // restored only when a positive one was saved.
                _sidebarShell.Visible = _sidebarVisibleBeforeFullscreen;
                if (_sidebarVisibleBeforeFullscreen && _sidebarPositionBeforeFullscreen > 0)
                {
                    _paned.SetPosition(_sidebarPositionBeforeFullscreen);
                }
            }

            _sessionView?.OnFullscreenChanged(_isFullscreen);
            // The strip's visibility depends on _isFullscreen, so it is resynced after every
            // change.
            SyncHostStrip();
        };
    }

    /// <summary>
    /// The first call always applies, even with false, because it marks the status area as known.
    /// After that, calls that repeat the current value are ignored.
    /// </summary>
    public void SetStatusAreaAvailable(bool available)
    {
        if (_statusAreaKnown && _statusAreaAvailable == available)
        {
            return;
        }

        _statusAreaKnown = true;
        _statusAreaAvailable = available;
        SyncHostStrip();
    }

    /// <summary>
    /// Snapshot of host presence used by the strip. A support guest counts as connected only while
    /// a support session is active.
    /// </summary>
    public HostQuickStatus QuickStatus => HostQuickStatus.From(_vm.PresenceState, _vm.PresenceMessage, _vm.IsSharing, _vm.PairingCode, _vm.ClientEmail, _vm.SupportSessionActive && _vm.SupportGuestConnected, _vm.ServiceViewerConnected);

    /// <summary>
    /// Returns false for a blank code or when the clipboard call throws. The window's own display
    /// is preferred over the default one.
    /// </summary>
    public bool CopyPairingCode()
    {
        string text = _vm.PairingCode;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        try
        {
            (GetDisplay() ?? Gdk.Display.GetDefault())?.GetClipboard().SetText(text);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only Shift, Control, Alt, Super and Meta are compared, so lock and button bits in the state
    /// don't block a match. Keyval 65480 needs none of those modifiers. Keyval 70 or 102 needs
    /// exactly Control plus Shift, so Control+Shift+Alt with 70 returns false.
    /// </summary>
    private static bool IsFullscreenAccel(uint keyval, Gdk.ModifierType state)
    {
        Gdk.ModifierType modifierType = state & (Gdk.ModifierType.ShiftMask | Gdk.ModifierType.ControlMask | Gdk.ModifierType.AltMask | Gdk.ModifierType.SuperMask | Gdk.ModifierType.MetaMask);
        if (keyval == 65480)
        {
            return modifierType == 0;
        }

        if ((keyval == 70 || keyval == 102) && modifierType == (Gdk.ModifierType.ShiftMask | Gdk.ModifierType.ControlMask))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// After the same masking, keyval 81 or 113 matches only with Control alone. For example,
    /// Control+Shift with 113 returns false.
    /// </summary>
    private static bool IsQuitAccel(uint keyval, Gdk.ModifierType state)
    {
        Gdk.ModifierType modifierType = state & (Gdk.ModifierType.ShiftMask | Gdk.ModifierType.ControlMask | Gdk.ModifierType.AltMask | Gdk.ModifierType.SuperMask | Gdk.ModifierType.MetaMask);
        if (keyval == 81 || keyval == 113)
        {
            return modifierType == Gdk.ModifierType.ControlMask;
        }

        return false;
    }

    public FileTransferPanel FileTransfer => _fileTransfer;

    public MainWindowViewModel HostViewModel => _vm;

    /// <summary>
    /// Must be called before ShowSessionPane or the Start*Session methods can have any effect.
    /// </summary>
    public void AttachSessionView(SessionView view)
    {
        _sessionView = view;
        _rightStack.AddNamed(view, "session");
    }

    public bool HasViewerSession => _sessionView?.HasConnectedSession ?? false;

    /// <summary>
    /// Brings the window forward and sets the title, then starts the connection without awaiting
    /// it. Showing the session pane is left to ShowSessionPane.
    /// </summary>
    public void StartDeviceSession(string deviceId, string label, string platform)
    {
        Present();
        NameSession(deviceId, label);
        _sessionView?.StartDeviceAsync(deviceId, label, platform);
    }

    /// <summary>
    /// Passes a null device id, so later device renames never change this session's title.
    /// </summary>
    public void StartSupportSession(string code, string label)
    {
        Present();
        NameSession(null, label);
        _sessionView?.StartSupportAsync(code, label);
    }

    /// <summary>
    /// Does nothing until a child named "session" exists. The flag is set before SyncHostStrip so
    /// the strip sees the session as active. Focusing is posted so it runs after the stack switch
    /// has been handled.
    /// </summary>
    public void ShowSessionPane()
    {
        Widget? child = _rightStack.GetChildByName("session");
        if (child == null)
        {
            return;
        }

        _viewerSessionActive = true;
        SyncHostStrip();
        _rightStack.SetVisibleChild(child);
        Present();
        UiDispatcher.Post(delegate
        {
            _sessionView?.FocusVideoSurface();
        });
    }

    /// <summary>
    /// Clears the session flag first, because SyncDetailPane at the end returns early while it is
    /// set. SyncDetailPane may then replace the host panel with the device pane if a device is
    /// still selected.
    /// </summary>
    public void ReturnToHostStatus()
    {
        _viewerSessionActive = false;
        if (_isFullscreen)
        {
            SetFullscreen(on: false);
        }

        if (!_sidebarShell.Visible)
        {
            _sidebarShell.Visible = true;
            // A sidebar hidden by the user or by fullscreen comes back at the default width, not
            // at its earlier width.
            _paned.SetPosition(SidebarWidth);
        }

        _rightStack.SetVisibleChild(_hostStatusPanel);
        SyncHostStrip();
        NameSession(null, null);
        SyncDetailPane();
    }

    /// <summary>
    /// The close handler passes "window_closed". Other callers get "sign_out" unless they say
    /// otherwise, and wait is passed straight through to the session view.
    /// </summary>
    public void EndViewerSession(string reason = "sign_out", bool wait = false)
    {
        _sessionView?.EndSession(reason, wait);
        ReturnToHostStatus();
    }

    /// <summary>
    /// Does nothing if the window is already in the requested state. Entering records the sidebar
    /// state for later restoring. All layout changes and _isFullscreen itself are updated by the
    /// "fullscreened" notify handler.
    /// </summary>
    public void SetFullscreen(bool on)
    {
        if (_isFullscreen != on)
        {
            if (on)
            {
                _sidebarVisibleBeforeFullscreen = _sidebarShell.Visible;
                _sidebarPositionBeforeFullscreen = _paned.Position;
                Fullscreen();
            }
            else
            {
                Unfullscreen();
            }
        }
    }

    /// <summary>
    /// Each time the sidebar is shown again, its width is reset to SidebarWidth, discarding any
    /// width the user dragged to.
    /// </summary>
    public void ToggleSidebar()
    {
        bool showSidebar = !_sidebarShell.Visible;
        _sidebarShell.Visible = showSidebar;
        if (showSidebar)
        {
            _paned.SetPosition(SidebarWidth);
        }
    }

    /// <summary>
    /// Runs the same command as the sidebar's "Get a code for someone to join…" button.
    /// </summary>
    public void RequestSupportCode()
    {
        _vm.StartSupportSessionCommand.Execute(null);
    }

    /// <summary>
    /// Each call restarts a three-second window. For example, calls at t=0 and t=2 take generations
    /// 1 and 2. The first timer fires at t=3, sees 2 and leaves the toast up; the second hides it
    /// at t=5.
    /// </summary>
    public void ShowSessionReadyToast()
    {
        int generation = ++_toastGeneration;
        _sessionReadyToast.Visible = true;
        Task.Run(async delegate
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            // The wait happens off the UI path, and the hide is posted back through UiDispatcher
            // before the widget is touched.
            UiDispatcher.Post(delegate
            {
                if (_toastGeneration == generation)
                {
                    _sessionReadyToast.Visible = false;
                }
            });
        });
    }

    /// <summary>
    /// Anchored at the bottom-right corner. CanTarget is false so the toast never takes pointer
    /// input meant for the content underneath.
    /// </summary>
    private static Box BuildSessionReadyToast()
    {
        Box box = GtkUi.Box(Orientation.Horizontal, 10);
        box.AddCssClass("card");
        box.Halign = Align.End;
        box.Valign = Align.End;
        box.MarginEnd = 14;
        box.MarginBottom = 14;
        box.CanTarget = false;
        Box content = GtkUi.Box(Orientation.Horizontal, 10);
        content.MarginStart = 14;
        content.MarginEnd = 14;
        content.MarginTop = 10;
        content.MarginBottom = 10;
        Label label = Label.New("✓");
        GtkUi.AddInlineCss(label, "label { color: #34C759; }");
        content.Append(label);
        Label message = Label.New("Your session is ready.");
        message.AddCssClass("value");
        content.Append(message);
        box.Append(content);
        return box;
    }

    /// <summary>
    /// The settings button expands to fill the row, which pushes the refresh button to the far end.
    /// </summary>
    private Widget BuildSidebarHeader()
    {
        Box box = GtkUi.Box(Orientation.Horizontal, 6);
        box.MarginStart = 10;
        box.MarginEnd = 10;
        box.MarginTop = 10;
        box.MarginBottom = 6;
        Button button = Button.New();
        button.AddCssClass("flat");
        button.Hexpand = true;
        button.Halign = Align.Start;
        button.SetTooltipText("Settings");
        Box settingsContent = GtkUi.Box(Orientation.Horizontal, 6);
        settingsContent.Append(Image.NewFromIconName("emblem-system-symbolic"));
        Label label = Label.New("Settings");
        label.Halign = Align.Start;
        settingsContent.Append(label);
        button.SetChild(settingsContent);
        button.OnClicked += delegate
        {
            _vm.OpenSettingsCommand.Execute(null);
        };
        box.Append(button);
        Button refreshButton = A11y.IconButton("view-refresh-symbolic", "Refresh devices");
        refreshButton.AddCssClass("flat");
        refreshButton.Valign = Align.Center;
        refreshButton.OnClicked += delegate
        {
            _deviceVm.RefreshCommand.Execute(null);
        };
        box.Append(refreshButton);
        return box;
    }

    /// <summary>
    /// The first section label gets a top margin of 4 instead of 18 so it sits close to the header.
    /// </summary>
    private static Widget SidebarSectionLabel(string text, bool first = false)
    {
        Widget widget = Label.New(text);
        widget.AddCssClass("sidebar-section");
        widget.Halign = Align.Start;
        widget.MarginTop = (first ? 4 : 18);
        widget.MarginBottom = 2;
        return widget;
    }

    /// <summary>
    /// While a report is being sent, the button is disabled and its caption replaced. The finally
    /// block restores both even if sending throws.
    /// </summary>
    private Widget BuildDiagnosticsButton()
    {
        Button button = Button.New();
        button.AddCssClass("flat");
        button.Halign = Align.Start;
        button.MarginStart = 8;
        button.MarginEnd = 8;
        button.MarginTop = 6;
        button.MarginBottom = 8;
        A11y.SetLabel(button, "Send Diagnostic Report");
        Box box = GtkUi.Box(Orientation.Horizontal, 8);
        Label label = Label.New("🐞");
        label.Valign = Align.Center;
        box.Append(label);
        Label captionLabel = Label.New("Send Diagnostic Report");
        captionLabel.Wrap = true;
        captionLabel.Halign = Align.Start;
        box.Append(captionLabel);
        button.SetChild(box);
        button.OnClicked += async delegate
        {
            button.SetSensitive(false);
            captionLabel.SetText("Sending…");
            try
            {
                await App.SendDiagnosticReportInteractiveAsync(this);
            }
            finally
            {
                captionLabel.SetText("Send Diagnostic Report");
                button.SetSensitive(true);
            }
        };
        return button;
    }

    /// <summary>
    /// Returns a stack with an idle child and a connected child. SyncAll chooses between them and
    /// fills the connected email label.
    /// </summary>
    private (Box panel, Stack stack, Box idleState, Label idleDetail, Box connectedState, Label connectedEmail) BuildHostStatusPanel()
    {
        Box outer = GtkUi.Box(Orientation.Vertical);
        outer.Hexpand = true;
        outer.Vexpand = true;
        outer.AddCssClass("scry-backdrop");
        GtkUi.AddInlineCss(outer, ScryUi.BackdropGradientCss("box.scry-backdrop"));
        Stack stack = Stack.New();
        stack.Hexpand = true;
        stack.Vexpand = true;
        Box idleState = CenteredColumn(out Box idleColumn);
        Image image = Image.NewFromIconName("computer-symbolic");
        image.SetPixelSize(48);
        image.Halign = Align.Center;
        GtkUi.AddInlineCss(image, "image { color: #A78BFA; }");
        idleColumn.Append(image);
        Label label = Label.New("Pick a device");
        label.AddCssClass("h2");
        label.Halign = Align.Center;
        idleColumn.Append(label);
        Label idleDetail = Label.New("Select a Mac, PC, or shared device from the sidebar to start a Scry session.");
        idleDetail.AddCssClass("muted");
        idleDetail.Wrap = true;
        idleDetail.MaxWidthChars = 46;
        idleDetail.Justify = Justification.Center;
        idleDetail.Halign = Align.Center;
        idleColumn.Append(idleDetail);
        Box connectedState = CenteredColumn(out Box connectedColumn);
        Label connectedDot = Label.New("●");
        GtkUi.AddInlineCss(connectedDot, "label { color: #34C759; font-size: 28px; }");
        connectedDot.Halign = Align.Center;
        connectedColumn.Append(connectedDot);
        Label connectedTitle = Label.New("Someone is connected");
        connectedTitle.AddCssClass("h2");
        connectedTitle.Halign = Align.Center;
        connectedColumn.Append(connectedTitle);
        Label connectedEmail = Label.New(string.Empty);
        connectedEmail.AddCssClass("value");
        connectedEmail.Halign = Align.Center;
        connectedColumn.Append(connectedEmail);
        Label connectedNote = Label.New("This machine is being viewed or controlled.");
        connectedNote.AddCssClass("muted");
        connectedNote.Halign = Align.Center;
        connectedColumn.Append(connectedNote);
        Button button = Button.NewWithLabel("End session");
        button.Halign = Align.Center;
        button.MarginTop = 8;
        GtkUi.AddInlineCss(button, "button { background-image: none; background-color: transparent; border: 1px solid #FF3B30; color: #FF3B30; border-radius: 8px; padding: 4px 14px; }");
        button.OnClicked += delegate
        {
            // Ends the session hosted on this machine, not a viewer session started from this
            // window.
            _vm.EndHostedSession();
        };
        connectedColumn.Append(button);
        stack.AddChild(idleState);
        stack.AddChild(connectedState);
        stack.SetVisibleChild(idleState);
        outer.Append(stack);
        return (outer, stack, idleState, idleDetail, connectedState, connectedEmail);
    }

    /// <summary>
    /// The strip starts hidden. SyncHostStrip alone decides its visibility and fills the status,
    /// detail, pairing code and switch.
    /// </summary>
    private (Box strip, Label dot, Label status, Label detail, Box pairingRow, Label pairingCode, global::Gtk.Switch share) BuildHostStrip()
    {
        Box box = GtkUi.Box(Orientation.Vertical);
        box.Hexpand = true;
        box.Visible = false;
        box.AddCssClass("scry-host-strip");
        GtkUi.AddInlineCss(box, "box.scry-host-strip { background-color: #18181B; }");
        Box stripRow = GtkUi.Box(Orientation.Horizontal, 16);
        stripRow.MarginStart = 14;
        stripRow.MarginEnd = 14;
        stripRow.MarginTop = 8;
        stripRow.MarginBottom = 8;
        Box statusGroup = GtkUi.Box(Orientation.Horizontal, 8);
        statusGroup.Hexpand = true;
        Label label = Label.New("●");
        label.Valign = Align.Start;
        statusGroup.Append(label);
        Box statusLines = GtkUi.Box(Orientation.Vertical, 2);
        statusLines.Hexpand = true;
        Label status = Label.New(string.Empty);
        status.AddCssClass("value");
        status.Halign = Align.Start;
        status.Wrap = true;
        status.Xalign = 0f;
        statusLines.Append(status);
        Label detail = Label.New(string.Empty);
        detail.AddCssClass("muted");
        detail.Halign = Align.Start;
        detail.Wrap = true;
        detail.Xalign = 0f;
        detail.Visible = false;
        statusLines.Append(detail);
        statusGroup.Append(statusLines);
        stripRow.Append(statusGroup);
        Box pairingRow = GtkUi.Box(Orientation.Horizontal, 8);
        pairingRow.Valign = Align.Center;
        Label pairingCaption = Label.New("Pairing code");
        pairingCaption.AddCssClass("muted");
        pairingRow.Append(pairingCaption);
        Label pairingCode = Label.New(string.Empty);
        pairingCode.AddCssClass("code-mono");
        pairingCode.Selectable = true;
        pairingRow.Append(pairingCode);
        Button button = Button.NewWithLabel("Copy");
        button.AddCssClass("flat");
        button.SetTooltipText("Copy pairing code");
        button.OnClicked += delegate
        {
            if (CopyPairingCode())
            {
                OnPairingCodeCopied?.Invoke();
            }
        };
        pairingRow.Append(button);
        stripRow.Append(pairingRow);
        Box shareRow = GtkUi.Box(Orientation.Horizontal, 8);
        shareRow.Valign = Align.Center;
        Label shareCaption = Label.New("Share this machine");
        shareCaption.AddCssClass("value");
        shareRow.Append(shareCaption);
        global::Gtk.Switch share = global::Gtk.Switch.New();
        share.Valign = Align.Center;
        share.SetTooltipText("Make this machine reachable from your other devices.");
        // Sends the new switch state when the user flips it. Changes made by SyncHostStrip are
        // filtered out by the suppress flag.
        share.OnNotify += delegate (GObject.Object _, GObject.Object.NotifySignalArgs e)
        {
            if (e.Pspec.GetName() == "active" && !_suppressHostStripSwitch)
            {
                _vm.ToggleSharingCommand.Execute(share.Active);
            }
        };
        shareRow.Append(share);
        stripRow.Append(shareRow);
        box.Append(stripRow);
        box.Append(Separator.New(Orientation.Horizontal));
        return (box, label, status, detail, pairingRow, pairingCode, share);
    }

    /// <summary>
    /// Chooses between three colours. Not sharing gives the first. Sharing with a status line that
    /// isn't exactly "Sharing this machine" (compared ordinally, so case counts) gives the second.
    /// Sharing with exactly that line gives the third.
    /// </summary>
    internal static string HostStripDotColor(bool sharing, string statusLine)
    {
        if (!sharing)
        {
            return "#8E8E93";
        }

        if (!string.Equals(statusLine, "Sharing this machine", StringComparison.Ordinal))
        {
            return "#FF9500";
        }

        return "#34C759";
    }

    /// <summary>
    /// Returns early when the strip is hidden, so its labels keep stale text until it is next shown
    /// and synced.
    /// </summary>
    private void SyncHostStrip()
    {
        HostQuickStatus hostQuickStatus = QuickStatus;
        _hostStrip.Visible = _statusAreaKnown && HostQuickStatus.ShouldShowInWindow(_statusAreaAvailable, _viewerSessionActive, _isFullscreen, hostQuickStatus.Sharing, hostQuickStatus.Detail);
        if (!_hostStrip.Visible)
        {
            return;
        }

        // The connected line, when present, takes the place of the status line.
        _hostStripStatus.SetText(hostQuickStatus.ConnectedLine ?? hostQuickStatus.StatusLine);
        // The detail line appears only while not sharing and only if there is text. For example,
        // sharing=true with a detail set keeps it hidden.
        bool visible = !hostQuickStatus.Sharing && !string.IsNullOrEmpty(hostQuickStatus.Detail);
        _hostStripDetail.Visible = visible;
        if (visible)
        {
            _hostStripDetail.SetText(hostQuickStatus.Detail);
        }

        string dotColor = HostStripDotColor(hostQuickStatus.Sharing, hostQuickStatus.StatusLine);
        if (dotColor != _hostStripDotColor)
        {
            _hostStripDotColor = dotColor;
            GtkUi.AddInlineCss(_hostStripDot, "label { color: " + dotColor + "; }");
        }

        // PairingCode is read through Length, so the snapshot must give a non-null string. An
        // empty string hides the pairing row.
        _hostStripPairing.Visible = hostQuickStatus.PairingCode.Length > 0;
        _hostStripCode.SetText(hostQuickStatus.PairingCode);
        // The switch is moved only when it differs from the view model, inside the suppress
        // window, so the change is not sent back as a toggle.
        if (_hostStripSwitch.Active != hostQuickStatus.Sharing)
        {
            _suppressHostStripSwitch = true;
            _hostStripSwitch.SetActive(hostQuickStatus.Sharing);
            _suppressHostStripSwitch = false;
        }
    }

    /// <summary>
    /// Returns an outer box that fills its parent. The caller fills the inner column handed out
    /// through column, which stays centred in both directions.
    /// </summary>
    private static Box CenteredColumn(out Box column)
    {
        Box box = GtkUi.Box(Orientation.Vertical);
        box.Hexpand = true;
        box.Vexpand = true;
        box.Halign = Align.Fill;
        box.Valign = Align.Fill;
        column = GtkUi.Box(Orientation.Vertical, 12);
        column.Halign = Align.Center;
        column.Vexpand = true;
        column.Valign = Align.Center;
        box.Append(column);
        return box;
    }

    /// <summary>
    /// Children in order: loading label, device rows, load-failure and error messages, the corridor
    /// card (returned as "empty") and the join form. The loading label, corridor and join form
    /// start hidden.
    /// </summary>
    private (Box panel, Box deviceList, Label loading, Box empty, Box joinForm, Entry joinEntry) BuildDevicesSection()
    {
        Box box = GtkUi.Box(Orientation.Vertical, 6);
        Label label = Label.New("Loading your computers…");
        label.AddCssClass("muted");
        label.Halign = Align.Start;
        label.Wrap = true;
        label.Visible = false;
        box.Append(label);
        Box deviceList = GtkUi.Box(Orientation.Vertical, 2);
        box.Append(deviceList);
        box.Append(BuildListMessages());
        Box corridor = BuildCorridor();
        corridor.Visible = false;
        box.Append(corridor);
        Box joinForm = GtkUi.Box(Orientation.Vertical, 8);
        joinForm.MarginTop = 8;
        joinForm.Visible = false;
        Label joinHint = Label.New("Connect to someone else's machine with a code they share.");
        joinHint.AddCssClass("muted");
        joinHint.Wrap = true;
        joinHint.Halign = Align.Start;
        joinForm.Append(joinHint);
        Entry joinEntry = new();
        joinEntry.SetPlaceholderText("Enter code (e.g. ABCD-2345)");
        joinEntry.Hexpand = true;
        joinEntry.WidthChars = 8;
        joinForm.Append(joinEntry);
        Button button = Button.NewWithLabel("Join");
        button.AddCssClass("cta-default");
        joinForm.Append(button);
        // The controller takes over the entry and Join button. SyncShell and RevealJoinCodeEntry
        // reach it through _joinEntry.
        WireJoinEntry(joinForm, joinEntry, button);
        box.Append(joinForm);
        return (box, deviceList, label, corridor, joinForm, joinEntry);
    }

    /// <summary>
    /// Removes the device only if the destructive confirmation returns true.
    /// </summary>
    private async Task ConfirmAndRemoveDeviceAsync(HostDeviceItem item)
    {
        if (await ConfirmDialog.ShowAsync(this, DeviceListViewModel.RemoveTitle(item.DisplayName), "It won't be reachable from this list until it re-registers.", "Remove", destructive: true))
        {
            await _deviceVm.RemoveDeviceAsync(item);
        }
    }

    private void RebuildHomeDevices()
    {
        _deviceRows?.Rebuild();
    }

    /// <summary>
    /// Copies loading, corridor and join-form visibility from the device view model, then runs
    /// SyncShell, fires one-shot callbacks and rebuilds the rows on every call.
    /// </summary>
    private void SyncDevices()
    {
        _homeDeviceLoading.Visible = _deviceVm.IsLoading;
        bool showCorridor = _deviceVm.ShowCorridor;
        _homeDeviceEmpty.Visible = showCorridor;
        _homeJoinForm.Visible = _deviceVm.IsPairingCodeEntryVisible;
        SyncShell(showCorridor);
        // Fires OnCorridorShown once per presentation, the first time the corridor is visible
        // after a show.
        if (showCorridor && !_corridorShownThisPresentation)
        {
            _corridorShownThisPresentation = true;
            OnCorridorShown?.Invoke();
        }
        // Fires once, when another computer first appears after the flag was seeded on show.
        if (_deviceVm.HasOtherComputer && !_sawADevice)
        {
            _sawADevice = true;
            OnFirstDeviceAppeared?.Invoke();
        }

        RebuildHomeDevices();
    }

    public Action? OnCorridorShown { get; set; }

    public Action? OnFirstDeviceAppeared { get; set; }

    /// <summary>
    /// Exposes the root overlay so other code can add widgets over the whole window.
    /// </summary>
    public global::Gtk.Overlay OnboardingOverlay => _rootOverlay;

    /// <summary>
    /// The devices panel widget, exposed for code that needs to point at the device list.
    /// </summary>
    public Widget DeviceListAnchor => _devicesSection;

    public event Action? TrialChipSeeOffersRequested;

    /// <summary>
    /// Called with Resumed when the window regains focus while the chip is visible, and with Ticked
    /// on every timer tick.
    /// </summary>
    public Action<TrialChipCheck>? TrialChipRecheckRequested { get; set; }

    /// <summary>
    /// Null hides the chip row and stops the timer. A value updates the countdown at once and
    /// starts the timer if it isn't already running, so a second call with a new expiry just
    /// updates the countdown.
    /// </summary>
    public void SetTrialChip(DateTimeOffset? expiresAt)
    {
        _trialExpiresAt = expiresAt;
        bool show = expiresAt.HasValue;
        _trialChipRow.Visible = show;
        if (!show)
        {
            _trialChipTicking = false;
            _trialChipTimer.Stop();
            return;
        }

        TickTrialChip();
        if (!_trialChipTicking)
        {
            _trialChipTicking = true;
            _trialChipTimer.Start();
        }
    }

    /// <summary>
    /// Null is ignored. Screens whose Source matches the chip's current screens are not reassigned.
    /// </summary>
    public void SetTrialChipScreens(ResolvedOfferScreens screens)
    {
        if (screens == null)
        {
            return;
        }

        ResolvedOfferScreens existing = _trialChip.Screens;
        if (existing != null && existing.Source == screens.Source)
        {
            return;
        }

        _trialChip.Screens = screens;
    }
    /// <summary>
    /// Asks for a recheck only while the chip row is visible.
    /// </summary>
    private void OnTrialChipFocusRegained()
    {
        if (_trialChipRow.Visible)
        {
            TrialChipRecheckRequested?.Invoke(TrialChipCheck.Resumed);
        }
    }

    /// <summary>
    /// The remaining time is clamped at zero. An expiry 90 seconds in the past shows as zero, not
    /// negative.
    /// </summary>
    private void TickTrialChip()
    {
        if (!_trialExpiresAt.HasValue)
        {
            return;
        }

        TimeSpan remaining = _trialExpiresAt.Value - DateTimeOffset.UtcNow;
        _trialChip.UpdateRemaining(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
    }

    /// <summary>
    /// Updates the countdown first, then asks the owner for a Ticked recheck.
    /// </summary>
    private void OnTrialChipTick()
    {
        TickTrialChip();
        TrialChipRecheckRequested?.Invoke(TrialChipCheck.Ticked);
    }

    /// <summary>
    /// Also attaches the timer's Tick handler, so this runs once, from the constructor. The row
    /// starts hidden.
    /// </summary>
    private (Box row, BravelyAccountGtk.BravelyTrialChip chip) BuildTrialChipRow()
    {
        Box box = GtkUi.Box(Orientation.Vertical, 0);
        box.MarginStart = 14;
        box.MarginEnd = 14;
        box.MarginTop = 10;
        box.Visible = false;
        BravelyAccountGtk.BravelyTrialChip newChip = new BravelyAccountGtk.BravelyTrialChip(OfferTheme.For("scry"));
        newChip.SeeOffersRequested += delegate
        {
            TrialChipSeeOffersRequested?.Invoke();
        };
        _trialChipTimer.Tick += OnTrialChipTick;
        box.Append(newChip);
        return (box, newChip);
    }

    /// <summary>
    /// Makes the sidebar visible if needed and asks the view model to show the entry. It also shows
    /// the form directly, so focus can move before the next SyncDevices.
    /// </summary>
    public void RevealJoinCodeEntry()
    {
        if (!_sidebarShell.Visible)
        {
            _sidebarShell.Visible = true;
            _paned.SetPosition(SidebarWidth);
        }

        if (!_deviceVm.IsPairingCodeEntryVisible)
        {
            _deviceVm.ShowPairingCodeEntryCommand.Execute(null);
        }

        _homeJoinForm.Visible = true;
        _homeJoinEntry.GrabFocus();
    }

    /// <summary>
    /// Returns the start button, error label, active-support box, join-code label and caption label
    /// for SyncAll to update. The waiting label and trust warning are static.
    /// </summary>
    private (Box section, Button startSupport, Label error, Box activeSupport, Label joinCode, Label noClaimsCaption) BuildJoinSessionSection()
    {
        Box box = GtkUi.Box(Orientation.Vertical, 2);
        Button button = SidebarRowButton("Join someone with a code…", "dialog-password-symbolic");
        button.OnClicked += delegate
        {
            // Only asks the view model to show the entry. The form appears when SyncDevices reads
            // IsPairingCodeEntryVisible.
            _deviceVm.ShowPairingCodeEntryCommand.Execute(null);
        };
        box.Append(button);
        Button startSupport = SidebarRowButton("Get a code for someone to join…", "avatar-default-symbolic");
        startSupport.OnClicked += delegate
        {
            _vm.StartSupportSessionCommand.Execute(null);
        };
        box.Append(startSupport);
        Label sessionPasswordError = Label.New(string.Empty);
        sessionPasswordError.AddCssClass("error-text");
        sessionPasswordError.Wrap = true;
        sessionPasswordError.Halign = Align.Start;
        sessionPasswordError.MarginTop = 6;
        sessionPasswordError.Visible = false;
        box.Append(sessionPasswordError);
        Box activeSupport = GtkUi.Box(Orientation.Vertical, 10);
        activeSupport.MarginTop = 10;
        activeSupport.Visible = false;
        Label label = Label.New("Share this code");
        label.AddCssClass("muted");
        label.Halign = Align.Start;
        activeSupport.Append(label);
        Label joinCode = Label.New(string.Empty);
        joinCode.AddCssClass("code-mono");
        joinCode.Halign = Align.Start;
        activeSupport.Append(joinCode);
        Label trustWarning = Label.New("Giving this code gives permission to another user to connect for the next 15 minutes. DO NOT GIVE TO SOMEONE YOU DON'T TRUST. WHEN IN DOUBT, DON'T PROCEED.");
        trustWarning.AddCssClass("value");
        GtkUi.AddInlineCss(trustWarning, "label { color: #FF9500; }");
        trustWarning.Wrap = true;
        trustWarning.Halign = Align.Start;
        activeSupport.Append(trustWarning);
        Label noClaimsCaption = Label.New(string.Empty);
        noClaimsCaption.AddCssClass("muted");
        noClaimsCaption.Wrap = true;
        noClaimsCaption.Halign = Align.Start;
        activeSupport.Append(noClaimsCaption);
        Label waitingLabel = Label.New("Waiting for someone to join…");
        waitingLabel.AddCssClass("muted");
        waitingLabel.Halign = Align.Start;
        activeSupport.Append(waitingLabel);
        Box supportActions = GtkUi.Box(Orientation.Horizontal, 8);
        Button copyCodeButton = Button.NewWithLabel("Copy code");
        copyCodeButton.AddCssClass("flat");
        copyCodeButton.OnClicked += delegate
        {
            _onCopySupportCode();
        };
        supportActions.Append(copyCodeButton);
        Button stopButton = Button.NewWithLabel("Stop");
        stopButton.AddCssClass("flat");
        stopButton.OnClicked += delegate
        {
            _vm.StopSupportSessionCommand.Execute(null);
        };
        supportActions.Append(stopButton);
        activeSupport.Append(supportActions);
        box.Append(activeSupport);
        return (box, startSupport, sessionPasswordError, activeSupport, joinCode, noClaimsCaption);
    }

    /// <summary>
    /// Builds a flat, full-width button with an icon and a wrapping, left-aligned label.
    /// </summary>
    private static Button SidebarRowButton(string text, string iconName)
    {
        Button button = Button.New();
        button.AddCssClass("flat");
        button.Halign = Align.Fill;
        Box box = GtkUi.Box(Orientation.Horizontal, 10);
        box.MarginTop = 2;
        box.MarginBottom = 2;
        Image image = Image.NewFromIconName(iconName);
        image.Valign = Align.Center;
        box.Append(image);
        Label label = Label.New(text);
        label.Wrap = true;
        label.Halign = Align.Start;
        label.Hexpand = true;
        label.Xalign = 0f;
        box.Append(label);
        button.SetChild(box);
        return button;
    }

    /// <summary>
    /// Hidden at first. SyncAll shows it while ClipboardSyncUnavailable is true, and its button
    /// opens settings.
    /// </summary>
    private Box BuildClipboardWarning()
    {
        Box box = GtkUi.Box(Orientation.Vertical, 4);
        box.AddCssClass("card");
        box.Visible = false;
        Box content = GtkUi.Box(Orientation.Vertical, 4);
        content.MarginStart = 12;
        content.MarginEnd = 12;
        content.MarginTop = 18;
        content.MarginBottom = 18;
        Label label = Label.New("⚠  Clipboard sync unavailable");
        label.AddCssClass("value");
        label.Halign = Align.Start;
        label.Wrap = true;
        content.Append(label);
        Label explanation = Label.New("Copy and paste with your other devices needs one more step on this machine.");
        explanation.AddCssClass("muted");
        explanation.Wrap = true;
        explanation.Halign = Align.Start;
        content.Append(explanation);
        Button button = Button.NewWithLabel("Set it up");
        button.AddCssClass("flat");
        button.Halign = Align.Start;
        button.OnClicked += delegate
        {
            _vm.OpenSettingsCommand.Execute(null);
        };
        content.Append(button);
        box.Append(content);
        return box;
    }

    /// <summary>
    /// Every host property change, whatever its name, posts a full SyncAll.
    /// </summary>
    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        UiDispatcher.Post(SyncAll);
    }

    /// <summary>
    /// Copies host view model state into the sidebar support controls, clipboard warning and host
    /// panel, then resyncs the strip.
    /// </summary>
    private void SyncAll()
    {
        _startSupport.Visible = !_vm.SupportSessionActive;
        _startSupport.SetSensitive(!_vm.IsStartingSupport);
        _supportError.Visible = _vm.HasSupportError;
        _supportError.SetText(_vm.SupportError ?? string.Empty);
        // The code box shows only while a support session waits for its guest. Once the guest
        // connects, it hides and the host panel switches to its connected state.
        _activeSupport.Visible = _vm.SupportSessionActive && !_vm.SupportGuestConnected;
        _supportJoinCode.SetText(_vm.SupportJoinCode);
        _supportCodeCaption.SetText(_vm.SupportCodeCaption);
        _clipboardWarning.Visible = _vm.ClipboardSyncUnavailable;
        // Any of three sources counts as connected: a connected client, a service viewer, or a
        // support guest in an active support session.
        bool connected = _vm.HasConnectedClient || _vm.ServiceViewerConnected || (_vm.SupportSessionActive && _vm.SupportGuestConnected);
        _hostStack.SetVisibleChild(connected ? _hostConnectedState : _hostIdleState);
        if (connected)
        {
            // A blank client email shows the word "Connected" instead.
            _hostConnectedEmail.SetText(string.IsNullOrWhiteSpace(_vm.ClientEmail) ? "Connected" : _vm.ClientEmail!);
        }
        SyncHostStrip();
    }

    public Action? OnSeePlans { get; set; }

    public Func<bool>? ShouldOfferPlans { get; set; }

    /// <summary>
    /// Creates the device detail pane with three callbacks: connect to the selected device, check
    /// it again, and clear the selection. It also wires the device rows and gives the device view
    /// model hooks into this window.
    /// </summary>
    private void InitShell()
    {
        _detailPane = new DeviceDetailPane(delegate
        {
            // ConnectAsync is started without awaiting it, and any result is discarded.
            _ = _deviceVm.ConnectAsync(_deviceVm.SelectedDevice);
        }, delegate
        {
            HostDeviceItem selectedDevice = _deviceVm.SelectedDevice;
            if (selectedDevice != null)
            {
                _deviceVm.CheckAgainAsync(selectedDevice);
            }
        }, delegate
        {
            _deviceVm.SelectedDevice = null;
        });
        _rightStack.AddNamed(_detailPane, "device");
        _deviceRows = new DeviceListRows(_homeDeviceList, _deviceVm, OpenRenameDialog, delegate (HostDeviceItem d)
        {
            _ = ConfirmAndRemoveDeviceAsync(d);
        }, SyncDetailPane);
        // Lets the device view model ask whether a viewer session is currently shown, through a
        // delegate that reads the flag when called.
        _deviceVm.IsSessionLive = () => _viewerSessionActive;
        _deviceVm.UiPost = UiDispatcher.Post;
        // A second "is-active" handler, which tells the device view model the window regained
        // focus.
        OnNotify += (_, args) =>
        {
            if (args.Pspec.GetName() == "is-active" && IsActive)
            {
                _deviceVm.OnWindowFocused();
            }
        };
        // A second subscriber on the host view model, alongside OnVmChanged, used only for
        // selection handling.
        _vm.PropertyChanged += OnHostChangedForShell;
    }

    /// <summary>
    /// On the change into hosting, and only when not viewing, the device selection is cleared,
    /// which lets SyncDetailPane leave the device pane for the host panel. Unlike SyncAll, a
    /// service viewer alone doesn't count as hosting here.
    /// </summary>
    private void OnHostChangedForShell(object? sender, PropertyChangedEventArgs e)
    {
        UiDispatcher.Post(delegate
        {
            bool isHosting = _vm.HasConnectedClient || (_vm.SupportSessionActive && _vm.SupportGuestConnected);
            if (isHosting && !_wasHosting && !_viewerSessionActive)
            {
                _deviceVm.SelectedDevice = null;
            }

            _wasHosting = isHosting;
        });
    }

    /// <summary>
    /// Does nothing during a viewer session, so the session pane is never replaced. With no
    /// selection, it returns to the host panel only if the device pane is the one showing.
    /// </summary>
    private void SyncDetailPane()
    {
        if (_detailPane == null || _viewerSessionActive)
        {
            return;
        }

        HostDeviceItem selectedDevice = _deviceVm.SelectedDevice;
        if (selectedDevice == null)
        {
            if (_rightStack.GetVisibleChild() == _detailPane)
            {
                _rightStack.SetVisibleChild(_hostStatusPanel);
            }
        }
        else
        {
            // The pane shows its checking state only when the view model's checking id matches the
            // selected device exactly (ordinal comparison).
            bool checking = string.Equals(_deviceVm.CheckingDeviceId, selectedDevice.DeviceId, StringComparison.Ordinal);
            _detailPane.SetDevice(selectedDevice, checking);
            _rightStack.SetVisibleChild(_detailPane);
        }
    }

    /// <summary>
    /// A label "Office PC" gives the title "Office PC - Scry". A null or blank label gives "Scry".
    /// </summary>
    private void NameSession(string? deviceId, string? label)
    {
        _sessionDeviceId = deviceId;
        _sessionLabel = label;
        Title = (string.IsNullOrWhiteSpace(label) ? "Scry" : (label + " - Scry"));
    }

    /// <summary>
    /// Keeps the title and the session view's label in step when the device being viewed is
    /// renamed. Support sessions, and times when no session is shown, are skipped.
    /// </summary>
    private void SyncSessionName()
    {
        if (!_viewerSessionActive || _sessionDeviceId == null)
        {
            return;
        }

        HostDeviceItem hostDeviceItem = _deviceVm.Devices.FirstOrDefault((HostDeviceItem d) => string.Equals(d.DeviceId, _sessionDeviceId, StringComparison.Ordinal));
        // Renames only when the device is still in the list and its display name has actually
        // changed.
        if (hostDeviceItem != null && !(hostDeviceItem.DisplayName == _sessionLabel))
        {
            NameSession(_sessionDeviceId, hostDeviceItem.DisplayName);
            _sessionView?.SetTargetLabel(hostDeviceItem.DisplayName);
        }
    }

    /// <summary>
    /// Assigns _loadFailedBox and _listError, which SyncShell updates. Both start hidden.
    /// </summary>
    private Widget BuildListMessages()
    {
        Box box = GtkUi.Box(Orientation.Vertical, 6);
        _loadFailedBox = GtkUi.Box(Orientation.Vertical, 4);
        _loadFailedBox.Visible = false;
        Label label = Label.New("Couldn't load your computers");
        label.AddCssClass("value");
        label.Wrap = true;
        label.Halign = Align.Start;
        _loadFailedBox.Append(label);
        Label loadFailedDetail = Label.New("Check your connection and try again.");
        loadFailedDetail.AddCssClass("muted");
        loadFailedDetail.Wrap = true;
        loadFailedDetail.Halign = Align.Start;
        _loadFailedBox.Append(loadFailedDetail);
        Button button = Button.NewWithLabel("Try again");
        button.AddCssClass("flat");
        button.AddCssClass("accent");
        button.Halign = Align.Start;
        button.OnClicked += delegate
        {
            _deviceVm.RefreshCommand.Execute(null);
        };
        _loadFailedBox.Append(button);
        box.Append(_loadFailedBox);
        _listError = Label.New(string.Empty);
        _listError.AddCssClass("error-text");
        _listError.Wrap = true;
        _listError.Halign = Align.Start;
        _listError.Visible = false;
        box.Append(_listError);
        return box;
    }

    /// <summary>
    /// Assigns _corridor. Its See-plans action goes to OnSeePlans, and the email handler may be
    /// null.
    /// </summary>
    private Box BuildCorridor()
    {
        _corridor = CorridorCard.Create(_onEmailDownloadLink, delegate
        {
            OnSeePlans?.Invoke();
        });
        return _corridor.Root;
    }

    /// <summary>
    /// Updates the list messages, corridor and join entry from the device view model, then the
    /// detail pane and the session title.
    /// </summary>
    private void SyncShell(bool corridorVisible)
    {
        if (_loadFailedBox != null)
        {
            // The load-failure box appears only when loading failed and there are no devices to
            // show instead.
            _loadFailedBox.Visible = _deviceVm.LoadFailed && !_deviceVm.HasDevices;
        }

        if (_listError != null)
        {
            string errorMessage = _deviceVm.ErrorMessage;
            _listError.Visible = !string.IsNullOrEmpty(errorMessage);
            _listError.SetText(errorMessage ?? string.Empty);
            // Announces only new, non-empty messages. A message that clears and then comes back is
            // announced again, because the cleared value is recorded too.
            if (!string.IsNullOrEmpty(errorMessage) && errorMessage != _lastAnnouncedError)
            {
                A11y.Announce(_listError, errorMessage);
            }

            _lastAnnouncedError = errorMessage;
        }

        if (_corridor != null)
        {
            if (corridorVisible && !_corridorWasVisible)
            {
                // Resets the corridor card to idle only when it goes from hidden to shown.
                _corridor.ResetToIdle();
            }

            _corridorWasVisible = corridorVisible;
            bool seePlansVisible;
            // If ShouldOfferPlans is missing or throws, the See-plans control is hidden.
            try
            {
                seePlansVisible = ShouldOfferPlans?.Invoke() ?? false;
            }
            catch
            {
                seePlansVisible = false;
            }

            _corridor.SetSeePlansVisible(seePlansVisible);
        }

        _joinEntry?.Sync();
        SyncDetailPane();
        SyncSessionName();
    }

    /// <summary>
    /// The dialog gets the hostname and current label. Saving goes through RenameDeviceAsync for
    /// this item.
    /// </summary>
    private void OpenRenameDialog(HostDeviceItem item)
    {
        RenameDeviceDialog renameDeviceDialog = new(this, item.Hostname, item.Label, (string newLabel) => _deviceVm.RenameDeviceAsync(item, newLabel));
        renameDeviceDialog.Present();
    }

    private void WireJoinEntry(Box form, Entry entry, Button submit)
    {
        _joinEntry = new JoinEntryController(form, entry, submit, _deviceVm);
    }

    /// <summary>
    /// Reveals and focuses the entry, then hands the text to the join controller to fill in.
    /// </summary>
    public void RevealJoinCodeEntry(string prefill)
    {
        RevealJoinCodeEntry();
        _joinEntry?.Prefill(prefill);
    }
}
