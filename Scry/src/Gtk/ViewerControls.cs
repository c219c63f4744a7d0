using BravelyAccountGtk;
using Gdk;
using Gtk;
using ScryLinuxHost.Services;
using Scry.Client;
using Scry.Services;
using Scry.Views;

namespace Scry.Gtk;

/// <summary>
/// The viewer's own chrome: the quality, scale, display and resolution controls,
/// the fullscreen capsule, the click-to-show connection stats and the live remote
/// cursor. It is built once and persists its choices to the settings store.
/// </summary>
internal sealed class ViewerControls
{
    private const uint KeyRight = 65363;

    private readonly ClientSessionController _controller;
    private readonly ScryVideoView _video;
    private readonly InputForwarder _forwarder;
    private readonly GuiSettingsStore _store;
    private readonly AnalyticsService _analytics;
    private readonly Action<bool> _setFullscreen;
    private readonly Action _disconnect;
    private readonly Action _toggleMute;
    private readonly Action? _openQualitySettings;
    // Shows a refusal message from the resolution session; optional.
    private readonly Action<string>? _showNotice;

    private StreamQualitySettings _quality;
    private readonly ViewerDisplayPicker _picker = new();
    private readonly NativeFitThrottle _nativeFit = new();
    private readonly ConnectionStatsFormatter _stats = new();
    // Host output geometry, behind the viewer's Resolution control.
    private readonly HostResolutionSession _resolution;
    // Multi-monitor arrange: where the host's monitors sit. The Arrange Displays
    // window, while open, presents this session's layout and state.
    private readonly DisplayArrangeSession _arrange;
    private ArrangeDisplaysWindow? _arrangeWindow;

    private bool _connected;
    private bool _inputReady;
    private bool _fullscreen;
    private bool _statsOn;
    private bool _audioAvailable;
    private bool _muted;
    private uint _statsSource;
    private uint _pillSource;
    private uint _nativeFitSource;
    private uint _resolutionSource;

    // Capsule chrome: the windowed row and the fullscreen capsule.
    private readonly Button _displayButton;
    private readonly Button _displayArrow;
    private readonly Image _capsuleShield;
    private readonly Button _capsuleQuality;
    private readonly Button _capsuleDisplays;
    private readonly Button _capsuleDisplayList;
    private readonly Button _capsuleMove;
    private readonly Button _capsuleMute;
    private Widget? _capsuleSlotBeforeExit;

    private readonly Box _pill;
    private readonly Label _pillLabel;
    private readonly Box _statsPanel;
    private readonly Label[] _statsValues = new Label[7];

    // The LIVE cursor surface: blank while the host's software cursor is on screen,
    // the host's own shape (decoded from its PNG, hotspot-aligned) while the host
    // hid its own. Rebuilt only when the shape or the window scale changes.
    private Gdk.Cursor? _blankCursor;
    private Gdk.Cursor? _shapeCursor;
    private RemoteCursorShape? _shapeCursorShape;
    private double _shapeCursorScale;
    // Change-only writes: the applied Gdk.Cursor instance (null = default).
    private Gdk.Cursor? _appliedCursor;
    private bool _cursorApplied;

    public Button QualityButton { get; }
    public Button ScaleButton { get; }
    public Box DisplayPicker { get; }
    public Button MoveWindowButton { get; }
    public Image PlaneModeShield { get; }
    // The Resolution control, in the windowed chrome and the fullscreen capsule.
    public Button ResolutionButton { get; }
    public Button CapsuleResolutionButton { get; }
    /// <summary>The fullscreen capsule, shown only while fullscreen.</summary>
    public Box Capsule { get; }

    /// <summary>Adds a host's own entry to the fullscreen capsule, just before
    /// Exit, which stays the capsule's last buttons.</summary>
    public void AddToCapsuleBeforeExit(Widget widget)
    {
        // InsertChildAfter places the widget after the current slot, and the slot then moves to
        // it. Repeated calls therefore keep insertion order, and every added entry still lands
        // before Exit and Disconnect.
        Capsule.InsertChildAfter(widget, _capsuleSlotBeforeExit);
        _capsuleSlotBeforeExit = widget;
    }

    public ViewerControls(
        ClientSessionController controller,
        ScryVideoView video,
        InputForwarder forwarder,
        GuiSettingsStore store,
        AnalyticsService analytics,
        Action<bool> setFullscreen,
        Action disconnect,
        Action toggleMute,
        Action? openQualitySettings,
        Action<string>? showNotice = null)
    {
        _controller = controller;
        _video = video;
        _forwarder = forwarder;
        _store = store;
        _analytics = analytics;
        _setFullscreen = setFullscreen;
        _disconnect = disconnect;
        _toggleMute = toggleMute;
        _openQualitySettings = openQualitySettings;
        _showNotice = showNotice;

        InstallCss();

        // The chosen display is stored only when a settings store exists. The automatic choice
        // falls back to off without one.
        _resolution = new HostResolutionSession(
            send: value => _controller.SendHostDisplayRequest(value),
            readScreen: () => SessionScreen.Read(_video),
            store: store == null ? null : new HostDisplayChoiceFileStore(),
            automatic: () => HostResolutionAutomatic.Choice(store?.AutomaticResolution == true));
        _arrange = new DisplayArrangeSession(
            send: value => _controller.SendDisplayArrangeRequest(value),
            requestInventory: () => _controller.RequestDisplayInventory());
        _quality = LoadSaved();
        _video.SetScalingMode(_quality.ScalingMode);
        // The stats overlay is off unless the store says otherwise, and also when there is no
        // store.
        _statsOn = store?.ShowConnectionStats == true;

        QualityButton = Button.NewWithLabel(QualityLabel);
        QualityButton.AddCssClass("flat");
        QualityButton.OnClicked += (_, _) => ShowQualityMenu(QualityButton);

        ScaleButton = Button.NewWithLabel(ScaleLabel);
        ScaleButton.AddCssClass("flat");
        ScaleButton.TooltipText = "Viewer scaling";
        ScaleButton.OnClicked += (_, _) => ShowScaleMenu(ScaleButton);

        // One session, many displays: a button that cycles the offered displays
        // (single click) and an arrow beside it that opens the list.
        DisplayPicker = GtkUi.Box(Orientation.Horizontal, 0);
        DisplayPicker.AddCssClass("linked");
        _displayButton = Button.NewWithLabel("Displays");
        _displayButton.AddCssClass("flat");
        _displayButton.TooltipText = "Click to cycle displays · Click the arrow to pick one";
        _displayButton.OnClicked += (_, _) => CycleDisplay();
        DisplayPicker.Append(_displayButton);
        _displayArrow = A11y.IconButton("pan-down-symbolic", "Pick a display");
        _displayArrow.AddCssClass("flat");
        _displayArrow.OnClicked += (_, _) => ShowDisplayList(_displayArrow);
        DisplayPicker.Append(_displayArrow);

        MoveWindowButton = A11y.IconButton("go-next-symbolic", "Move Window to Next Display");
        MoveWindowButton.TooltipText = MoveTooltip;
        MoveWindowButton.AddCssClass("flat");
        MoveWindowButton.OnClicked += (_, _) => MoveWindow();

        // The Plane Mode toolbar shield in the windowed row; the capsule mirrors it.
        PlaneModeShield = Image.NewFromIconName("security-high-symbolic");
        A11y.Name(PlaneModeShield, PlaneModeShieldText);

        // The Resolution control: reads as a label and opens the resolution menu.
        ResolutionButton = Button.NewWithLabel("Resolution");
        ResolutionButton.AddCssClass("flat");
        ResolutionButton.OnClicked += (_, _) => ShowResolutionMenu(ResolutionButton);
        CapsuleResolutionButton = A11y.IconButton(ResolutionIcon, "Resolution");
        CapsuleResolutionButton.AddCssClass("flat");
        CapsuleResolutionButton.OnClicked += (_, _) => ShowResolutionMenu(CapsuleResolutionButton);

        // The compact fullscreen capsule, pinned to the top-right corner.
        Capsule = GtkUi.Box(Orientation.Horizontal, 2);
        Capsule.AddCssClass("scry-capsule");
        Capsule.Halign = Align.End;
        Capsule.Valign = Align.Start;
        Capsule.MarginTop = 12;
        Capsule.MarginEnd = 12;

        // The Plane Mode shield, always first in the capsule's row.
        _capsuleShield = Image.NewFromIconName("security-high-symbolic");
        A11y.Name(_capsuleShield, PlaneModeShieldText);
        _capsuleShield.MarginStart = 6;
        _capsuleShield.MarginEnd = 4;
        Capsule.Append(_capsuleShield);

        _capsuleQuality = A11y.IconButton("emblem-system-symbolic", QualityLabel);
        _capsuleQuality.OnClicked += (_, _) => ShowQualityMenu(_capsuleQuality);
        Capsule.Append(_capsuleQuality);

        // The display control — the same click-to-cycle and pan-down list pair as
        // the windowed row.
        _capsuleDisplays = A11y.IconButton("video-display-symbolic", "Displays");
        _capsuleDisplays.OnClicked += (_, _) => CycleDisplay();
        Capsule.Append(_capsuleDisplays);
        _capsuleDisplayList = A11y.IconButton("pan-down-symbolic", "Pick a display");
        _capsuleDisplayList.OnClicked += (_, _) => ShowDisplayList(_capsuleDisplayList);
        Capsule.Append(_capsuleDisplayList);

        _capsuleMove = A11y.IconButton("go-next-symbolic", "Move Window to Next Display");
        _capsuleMove.OnClicked += (_, _) => MoveWindow();
        Capsule.Append(_capsuleMove);

        // The speaker button, shown only when remote audio exists.
        _capsuleMute = A11y.IconButton("audio-volume-high-symbolic", "Mute remote audio");
        _capsuleMute.OnClicked += (_, _) => _toggleMute();
        Capsule.Append(_capsuleMute);
        _capsuleSlotBeforeExit = _capsuleMute;

        var exit = A11y.IconButton("view-restore-symbolic", "Exit full screen");
        exit.OnClicked += (_, _) => _setFullscreen(false);
        Capsule.Append(exit);

        var disconnectButton = A11y.IconButton("window-close-symbolic", "Disconnect");
        disconnectButton.AddCssClass("session-disconnect");
        disconnectButton.OnClicked += (_, _) => _disconnect();
        Capsule.Append(disconnectButton);
        foreach (var button in new[] { _capsuleQuality, _capsuleDisplays, _capsuleDisplayList, _capsuleMove, _capsuleMute, exit, disconnectButton })
        {
            button.AddCssClass("flat");
        }
        Capsule.Visible = false;

        _pill = GtkUi.Box(Orientation.Horizontal, 8);
        _pill.AddCssClass("scry-viewer-pill");
        _pill.Halign = Align.Center;
        _pill.Valign = Align.Start;
        _pill.MarginTop = 18;
        // The pill cannot take pointer events, so it never intercepts clicks meant for the video.
        _pill.SetCanTarget(false);
        _pillLabel = Label.New(string.Empty);
        _pill.Append(_pillLabel);
        _pill.Visible = false;

        // Connection stats overlay. Not focusable or hit-testable, so it never blocks
        // viewer input.
        _statsPanel = GtkUi.Box(Orientation.Vertical, 0);
        _statsPanel.AddCssClass("scry-stats");
        _statsPanel.Halign = Align.Start;
        _statsPanel.Valign = Align.Start;
        _statsPanel.MarginTop = 12;
        _statsPanel.MarginStart = 12;
        _statsPanel.SetCanTarget(false);
        _statsPanel.SetCanFocus(false);
        var statsGrid = Grid.New();
        statsGrid.SetColumnSpacing(16);
        statsGrid.SetRowSpacing(2);
        for (var index = 0; index < ConnectionStatsFormatter.Labels.Length; index++)
        {
            var label = Label.New(ConnectionStatsFormatter.Labels[index]);
            label.Xalign = 0;
            var value = Label.New("—");
            value.Xalign = 1;
            value.AddCssClass("scry-stats-value");
            statsGrid.Attach(label, 0, index, 1, 1);
            statsGrid.Attach(value, 1, index, 1, 1);
            _statsValues[index] = value;
        }
        _statsPanel.Append(statsGrid);
        A11y.SetLabel(_statsPanel, "Connection stats");
        _statsPanel.Visible = false;

        // Controller events arrive off the GUI thread (a receive task); every
        // touch of the widget tree hops back through the UI dispatcher.
        _controller.HostFeaturesChanged += () =>
        {
            var features = _controller.HostFeatures;
            var headless = _controller.HostHeadless;
            var platform = _controller.HostPlatform;
            // Features, headless and platform are captured on the receive thread before posting.
            // This keeps the posted work paired with one event's values, although the picker reads
            // HostFeatures again at run time.
            UiDispatcher.Post(() =>
            {
                _picker.HostFeatures = _controller.HostFeatures;
                _arrange.OnHostInfo(features, platform);
                SyncDisplays();
                _resolution.OnHostInfo(features, headless);
            });
        };
        _controller.HostDisplayStateReceived += state => UiDispatcher.Post(() => _resolution.OnState(state));
        _resolution.Changed += SyncResolution;
        _controller.DisplayArrangementChanged += layout => UiDispatcher.Post(() => _arrange.OnInventory(layout));
        _controller.DisplayArrangeStateReceived += state => UiDispatcher.Post(() => _arrange.OnState(state));
        _arrange.Changed += SyncDisplays;
        // This handler does not post to the UI dispatcher; it relies on the resolution session
        // raising Refused on the GUI thread.
        _resolution.Refused += message => _showNotice?.Invoke(message);
        _controller.DisplaySwitchFailed += message => UiDispatcher.Post(() =>
        {
            _picker.SwitchFailed(message, DateTime.UtcNow);
            SyncDisplays();
            ArmPillTicks();
        });
        _controller.MoveActiveWindowFailed += message => UiDispatcher.Post(() =>
        {
            _picker.MoveFailed(message, DateTime.UtcNow);
            SyncDisplays();
            ArmPillTicks();
        });
        _controller.StreamSettingsAckReceived += ack => UiDispatcher.Post(()
            => StreamQualityStatus.Shared.Set(StreamQualityStatus.Ack(
                _quality,
                ack.Accepted,
                ack.Notes,
                ack.MaxDimension,
                ack.Fps,
                ack.MaxBitrateBps,
                ack.H264Level)));
        _controller.RemoteCursorChanged += () => UiDispatcher.Post(UpdateCursor);
        // The forwarder's and the video's events run UpdateCursor directly, so they are taken as
        // already on the GUI thread.
        _forwarder.PointerChanged += _ => UpdateCursor();
        _video.Viewport.Changed += UpdateCursor;
        _video.FrameSizeChanged += () =>
        {
            UpdateCursor();
            EvaluateNativeFit();
        };
        // Layout-size and scale changes also move the content rect: re-evaluate
        // the Native Fit.
        _video.Surface.OnResize += (_, _) => EvaluateNativeFit();
        // GTK signals a scale-factor change as a property notify, not a resize, so it is filtered
        // by name here.
        _video.Surface.OnNotify += (_, args) =>
        {
            if (args.Pspec.GetName() == "scale-factor")
            {
                EvaluateNativeFit();
            }
        };

        // Send the saved settings up front.
        _controller.UpdateStreamSettings(_quality.SignalingPayload());
        SyncQualityWidgets();
        SyncDisplays();
        SyncShield();
        SyncAudioWidgets();
        SyncResolution();
    }

    private string QualityLabel => "Quality: " + StreamQualityPresets.DisplayName(_quality.Preset);
    private string ScaleLabel => "Scale: " + VideoScalingModes.Label(_video.ScalingMode);

    private void SyncQualityWidgets()
    {
        QualityButton.SetLabel(QualityLabel);
        QualityButton.TooltipText = "Stream quality: " + StreamQualityPresets.DisplayName(_quality.Preset);
        A11y.SetLabel(_capsuleQuality, QualityLabel);
        _capsuleQuality.TooltipText = QualityButton.TooltipText;
        ScaleButton.SetLabel(ScaleLabel);
    }

    // A new connect: the resolution session begins for the device, the arrange
    // session, picker, Native Fit throttle and stats start over, and the saved
    // quality settings are re-applied.
    public void ResetForConnect(string? deviceId = null)
    {
        _resolution.Begin(deviceId);
        // End is called, not a begin; the arrange session restarts from the host info and
        // inventory that arrive after connecting.
        _arrange.End();
        _picker.Reset();
        _nativeFit.Reset();
        _stats.Reset();
        _connected = false;
        _inputReady = false;
        // Re-read the file-backed settings: changes made in another viewer window
        // (or while this one is idle) apply to the next connection.
        var reloaded = LoadSaved();
        // Record equality: the settings are resent only when the stored value really changed.
        // Otherwise only a drifted render mode is restored.
        if (reloaded != _quality)
        {
            _quality = reloaded;
            _video.SetScalingMode(reloaded.ScalingMode);
            _controller.UpdateStreamSettings(reloaded.SignalingPayload());
        }
        else if (_video.ScalingMode != _quality.ScalingMode)
        {
            _video.SetScalingMode(_quality.ScalingMode);
        }

        SyncQualityWidgets();
        SyncDisplays();
        SyncShield();
        SyncStats();
        UpdateCursor();
    }

    public void OnConnectedChanged(bool connected)
    {
        // These are edge checks, so repeated calls with the same state don't restart the status or
        // end the sessions twice.
        if (connected && !_connected)
        {
            // The session starts with the saved quality choice.
            StreamQualityStatus.Shared.Set(StreamQualityStatus.SessionStart(_quality));
        }

        if (!connected && _connected)
        {
            // Leaving connected ends the resolution and arrange sessions.
            _resolution.End();
            _arrange.End();
        }

        _connected = connected;
        SyncResolution();
        SyncDisplays();
        SyncShield();
        SyncStats();

        // A Native Fit preset re-anchors on the viewer's content size once connected.
        if (connected)
        {
            EvaluateNativeFit();
        }
    }

    public void OnInputReadyChanged(bool ready)
    {
        _inputReady = ready;
        SyncDisplays();
    }

    public void OnFirstFrame()
    {
        _controller.RequestDisplayInventory();
        EvaluateNativeFit();
    }

    public void OnDisplayInventory(IReadOnlyList<RemoteDisplay> displays, int? activeId)
    {
        _picker.ApplyInventory(displays, activeId);
        SyncDisplays();
    }

    public void SetFullscreen(bool on)
    {
        // Repeat calls with the same state are ignored, so analytics is tracked once per real
        // toggle.
        if (_fullscreen == on)
        {
            return;
        }

        _fullscreen = on;
        Capsule.Visible = on;
        _analytics?.Track("session_fullscreen_toggled", new Dictionary<string, object?> { ["enabled"] = on });
        // The content rect changes with chrome; re-evaluate the Native Fit when live.
        EvaluateNativeFit();
    }

    public void SyncAudio(bool available, bool muted)
    {
        _audioAvailable = available;
        _muted = muted;
        SyncAudioWidgets();
    }

    private void SyncAudioWidgets()
    {
        // No Mute affordance when the host has no remote audio to stop playing.
        _capsuleMute.Visible = _audioAvailable;
        _capsuleMute.SetIconName(_muted ? "audio-volume-muted-symbolic" : "audio-volume-high-symbolic");
        A11y.Name(_capsuleMute, _muted ? "Unmute remote audio" : "Mute remote audio");
    }

    // The Plane Mode shields: shown while a connection is live and the host holds
    // Plane Mode for this session.
    private void SyncShield()
    {
        var show = _connected && _controller.PlaneModeActiveForSession;
        PlaneModeShield.Visible = show;
        _capsuleShield.Visible = show;
    }

    /// <summary>Adds the overlays to the video's overlay and wires the window
    /// key: Ctrl+Alt+Right moves the active host window.</summary>
    public void AttachOverlays(Overlay overlay, Widget keyRoot)
    {
        overlay.AddOverlay(_statsPanel);
        overlay.AddOverlay(_pill);
        overlay.AddOverlay(Capsule);

        var key = EventControllerKey.New();
        // Capture phase sees the shortcut before the focused video widget forwards it to the host.
        // Returning true stops it there.
        key.SetPropagationPhase(PropagationPhase.Capture);
        key.OnKeyPressed += (_, args) =>
        {
            // Returning false lets the key go on to normal handling when Move is unavailable.
            if (!IsMoveShortcut(args.Keyval, args.State) || !MoveEnabled)
            {
                return false;
            }

            MoveWindow();
            return true;
        };
        keyRoot.AddController(key);
    }

    internal static bool IsMoveShortcut(uint keyval, ModifierType state)
        => keyval == KeyRight
           && (state & ModifierType.ControlMask) != 0
           && (state & ModifierType.AltMask) != 0
           && (state & ModifierType.ShiftMask) == 0;

    // The Move Window tooltip, naming the keyboard shortcut.
    public const string MoveTooltip = "Push the host's focused window to the next display (Ctrl+Alt+Right)";

    // The Plane Mode shield's accessible text.
    public const string PlaneModeShieldText = "Plane Mode is active for this session.";

    private StreamQualitySettings LoadSaved()
        => StreamQualitySettings.FromStored(_store?.StreamQualitySettingsJson, _store?.StreamQualityPreset);

    // The Quality menu: the presets first, then Stream Size, Frame Rate and
    // Viewer Scaling as submenus, Show Connection Stats as the checked toggle,
    // Quality Settings last.
    private void ShowQualityMenu(Widget anchor)
    {
        var menu = new ViewerMenu(anchor);
        var page = menu.Main;
        page.AddHeader("Preset");
        foreach (var preset in StreamQualityPresets.Selectable)
        {
            var value = preset;
            // The loop value is copied into a local before the lambda captures it, so each menu
            // item keeps its own preset.
            page.AddItem(StreamQualityPresets.DisplayName(preset), preset == _quality.Preset, () => Apply(_quality.WithPreset(value)));
        }

        page.AddSubmenu("Stream Size", submenu =>
        {
            foreach (var size in _quality.ResolutionOptions)
            {
                var value = size;
                submenu.AddItem(
                    $"{size}p long edge",
                    size == _quality.MaxDimension,
                    () => Apply(_quality.WithMaxDimension(value)));
            }
        });
        page.AddSubmenu("Frame Rate", submenu =>
        {
            foreach (var fps in StreamQualitySettings.FrameRateChoices)
            {
                submenu.AddItem($"{fps} fps", fps == _quality.Fps, () => Apply(_quality.WithFps(fps)));
            }
        });
        page.AddSubmenu("Viewer Scaling", submenu =>
        {
            AddScalingItems(submenu);
        });

        page.AddSeparator();
        page.AddToggle("Show Connection Stats", _statsOn, SetStats);
        page.AddSeparator();
        page.AddItem("Quality Settings…", false, OpenQualitySettings, _openQualitySettings != null);
        menu.Popup();
    }

    private void AddScalingItems(ViewerMenu.Page page)
    {
        foreach (var mode in VideoScalingModes.All)
        {
            page.AddItem(VideoScalingModes.Label(mode), mode == _video.ScalingMode, () => SetScaling(mode));
        }
    }

    private void OpenQualitySettings()
    {
        // Fullscreen is left first, so the settings window is not hidden behind the fullscreen
        // viewer.
        if (_fullscreen)
        {
            _setFullscreen(false);
        }

        _openQualitySettings?.Invoke();
    }

    private void Apply(StreamQualitySettings next)
    {
        var previous = _quality;
        // The settings are normalized before saving, so the store and the widgets always hold the
        // normalized form.
        _quality = next.Normalized();
        Save();
        // Viewer Scaling is render-only: it never resends signaling.
        if (_quality.ScalingMode != _video.ScalingMode)
        {
            _video.SetScalingMode(_quality.ScalingMode);
        }

        SyncQualityWidgets();
        StreamQualityStatus.Shared.Set(StreamQualityStatus.Saved(_quality));
        _analytics?.Track("stream_quality_changed", new Dictionary<string, object?>
        {
            ["preset"] = StreamQualityPresets.RawValue(_quality.Preset),
            ["max_dimension"] = _quality.MaxDimension,
            ["fps"] = _quality.Fps,
            ["scaling_mode"] = VideoScalingModes.WireValue(_quality.ScalingMode)
        });

        // A change limited to scaling is persisted and rendered above, but nothing is signalled to
        // the host.
        if (ScalingOnly(previous, _quality))
        {
            return;
        }

        // Any real change restarts the Native Fit throttle; a connected Native Fit
        // preset re-evaluates, everything else sends its payload at once.
        _nativeFit.Reset();
        if (_quality.Preset == StreamQualityPreset.NativeFit && _connected)
        {
            EvaluateNativeFit();
        }
        else
        {
            _controller.UpdateStreamSettings(_quality.SignalingPayload());
        }
    }

    // True when only Viewer Scaling changed (the render-only swap).
    internal static bool ScalingOnly(StreamQualitySettings a, StreamQualitySettings b)
        => a with { ScalingMode = b.ScalingMode } == b;

    private void Save()
    {
        if (_store == null)
        {
            return;
        }

        _store.StreamQualityPreset = StreamQualityPresets.RawValue(_quality.Preset);
        _store.StreamQualitySettingsJson = _quality.ToJson();
    }

    private void SetStats(bool on)
    {
        _statsOn = on;
        if (_store != null)
        {
            _store.ShowConnectionStats = on;
        }

        _analytics?.Track("stats_overlay_toggled", new Dictionary<string, object?> { ["enabled"] = on });
        _stats.Reset();
        SyncStats();
    }

    private void ShowScaleMenu(Widget anchor)
    {
        // Every mode occupies one checkable row.
        var menu = new ViewerMenu(anchor);
        AddScalingItems(menu.Main);

        // Zoom items follow the scaling modes; each is disabled at its limit.
        menu.Main.AddSeparator();
        Func<(double SurfaceWidth, double SurfaceHeight, int FrameWidth, int FrameHeight, double DeviceScale)> frame = () => (_video.SurfaceWidth, _video.SurfaceHeight, _video.FrameWidth, _video.FrameHeight, _video.DeviceScale);
        var viewport = _video.Viewport;
        menu.Main.AddItem("Zoom In", false, () =>
        {
            var (surfaceWidth, surfaceHeight, frameWidth, frameHeight, scale) = frame();
            viewport.ZoomTo(ViewportMath.NextZoomIn(viewport.Zoom), new ScryPoint(surfaceWidth / 2, surfaceHeight / 2), surfaceWidth, surfaceHeight, frameWidth, frameHeight, scale);
        }, enabled: viewport.Zoom < 4);
        menu.Main.AddItem("Zoom Out", false, () =>
        {
            var (surfaceWidth, surfaceHeight, frameWidth, frameHeight, scale) = frame();
            viewport.ZoomTo(ViewportMath.NextZoomOut(viewport.Zoom), new ScryPoint(surfaceWidth / 2, surfaceHeight / 2), surfaceWidth, surfaceHeight, frameWidth, frameHeight, scale);
        }, enabled: viewport.Zoom > 1);
        menu.Main.AddItem("Fit to screen", false, viewport.FitToScreen, viewport.CanFitToScreen);
        menu.Popup();
    }

    private void SetScaling(VideoScalingMode mode)
        => Apply(_quality.WithScaling(mode));

    // Native Fit adaptation: send a stream-settings payload whose capture matches
    // the viewer's visible content pixels. The throttle accepts a target once it
    // holds still; until then a one-shot timer re-checks when the pending target
    // becomes due.
    private void EvaluateNativeFit()
    {
        if (_quality.Preset != StreamQualityPreset.NativeFit || !_connected)
        {
            return;
        }

        var width = _video.SurfaceWidth;
        var height = _video.SurfaceHeight;
        // With no surface size or no frame yet, no meaningful target exists, so nothing is
        // offered.
        if (width <= 0 || height <= 0 || _video.FrameWidth <= 0)
        {
            return;
        }

        // The viewer's content points across the video's visible image under the
        // selected Viewer Scaling — the rect the operator actually sees.
        var scale = _video.DeviceScale;
        var rect = ViewportMath.Rect(_video.ScalingMode, width, height, _video.FrameWidth, _video.FrameHeight, scale, 1, 0, 0, out _, out _);
        var visible = ViewportMath.Visible(rect, width, height);
        // The visible content size is in points, so multiplying by the device scale gives physical
        // pixels. For example, a visible 1280×720 pt at scale 2 gives a target of 2560 before
        // normalization.
        var target = StreamQualitySettings.NormalizedViewerLongEdge((int)Math.Ceiling(Math.Max(visible.Width, visible.Height) * scale));
        var now = DateTime.UtcNow;
        // Offer returns a target only once it has held still. Otherwise a single timer is armed at
        // a time; _nativeFitSource is checked here and cleared inside the callback.
        if (_nativeFit.Offer(target, now) is { } accepted)
        {
            SendNativeFit(accepted);
        }
        else if (_nativeFitSource == 0 && _nativeFit.Pending != null)
        {
            // The wait is rounded up and kept at least 1 ms, so a zero or sub-millisecond wait
            // still yields a real timeout.
            var wait = (uint)Math.Max(1, Math.Ceiling(_nativeFit.WaitFor(now).TotalMilliseconds));
            _nativeFitSource = GLib.Functions.TimeoutAdd(0, wait, () =>
            {
                _nativeFitSource = 0;
                // The preset and connection are re-checked because either may have changed while
                // the timer waited. Due returns a target only if one is still pending and due.
                if (_quality.Preset == StreamQualityPreset.NativeFit && _connected
                    && _nativeFit.Due(DateTime.UtcNow) is { } due)
                {
                    SendNativeFit(due);
                }

                // One-shot: the timer ends itself, and a later EvaluateNativeFit arms a new one if
                // needed.
                return false;
            });
        }
    }

    // The matched payload: capture at the accepted edge, send it and report the
    // matched stream in the quality status.
    private void SendNativeFit(int target)
    {
        var receiving = _quality.NativeFitRuntime(target);
        _controller.UpdateStreamSettings(receiving.SignalingPayload());
        StreamQualityStatus.Shared.Set(StreamQualityStatus.NativeFitMatched(receiving));
    }

    private bool PickerShown => _picker.ShowsPicker(_connected && _inputReady);
    private bool ArrangeShown => _connected && _inputReady && _arrange.Available;
    private bool MoveEnabled => _picker.ShowsMove(_connected && _inputReady);

    // The single-click face: the next display in the shared cycle order.
    private void CycleDisplay()
    {
        if (_picker.NextForCycle() is not { } id)
        {
            return;
        }

        SwitchTo(id);
    }

    private void SwitchTo(int id)
    {
        // Only one switch is in flight at a time; clicks during a switch are dropped.
        if (_picker.Switching)
        {
            return;
        }

        _controller.SwitchToDisplay(id);
        _picker.BeginSwitch(DateTime.UtcNow);
        SyncDisplays();
        ArmPillTicks();
    }

    private void MoveWindow()
    {
        if (!MoveEnabled)
        {
            return;
        }

        _controller.MoveActiveWindowToNextDisplay();
    }

    // The pan-down list: every display, Move Window and Arrange displays.
    private void ShowDisplayList(Widget anchor)
    {
        var picker = PickerShown;
        if (!picker && !ArrangeShown)
        {
            return;
        }

        var menu = new ViewerMenu(anchor);
        foreach (var display in _picker.Displays)
        {
            var id = display.Id;
            if (!_picker.Offers(display))
            {
                // A display shown by another window is listed but disabled, not hidden, so the
                // list still names every display.
                menu.Main.AddItem(ViewerDisplayPicker.RowText(display), false, () => { }, enabled: false, detail: "In the other window");
                continue;
            }

            menu.Main.AddItem(ViewerDisplayPicker.RowText(display), display.Id == _picker.ActiveId, () => SwitchTo(id), enabled: picker && !_picker.Switching);
        }

        if (MoveEnabled)
        {
            menu.Main.AddSeparator();
            menu.Main.AddItem("Move Window to Next Display", false, MoveWindow);
        }

        // Arranging opens its own window from the list.
        if (ArrangeShown)
        {
            menu.Main.AddSeparator();
            menu.Main.AddItem("Arrange displays…", false, () => OpenArrange(anchor));
        }

        menu.Popup();
    }

    // The Arrange Displays window: one per connection — a second invocation
    // presents the open one.
    private void OpenArrange(Widget anchor)
    {
        // Checked again here because the menu item can outlive the state it was built in.
        if (!ArrangeShown)
        {
            return;
        }

        if (_arrangeWindow is { } open)
        {
            open.Present();
            return;
        }

        // The arrange window needs a top-level parent; an anchor not yet rooted in a Window opens
        // nothing.
        if (anchor.GetRoot() is not Window parent)
        {
            return;
        }

        var window = new ArrangeDisplaysWindow(parent, _arrange, () => _picker.ActiveId, () => _picker.ExcludedId);
        window.OnCloseRequest += (_, _) =>
        {
            // The reference is cleared only if it is still this window, so a newer window's
            // reference survives an older close.
            if (ReferenceEquals(_arrangeWindow, window))
            {
                _arrangeWindow = null;
            }

            // Returning false lets GTK go on and close the window.
            return false;
        };
        _arrangeWindow = window;
        window.Present();
    }

    // Test seams: the open arrange window and the session behind it.
    internal ArrangeDisplaysWindow? ArrangeWindowForTest => _arrangeWindow;
    internal DisplayArrangeSession ArrangeForTest => _arrange;

    // A display another viewer window shows is excluded from this window's picker.
    public void SetExcludedDisplay(int? displayId)
    {
        // An unchanged exclusion returns early and skips the widget resync.
        if (_picker.ExcludedId == displayId)
        {
            return;
        }

        _picker.ExcludedId = displayId;
        SyncDisplays();
    }

    private void SyncDisplays()
    {
        var picker = PickerShown;
        var arrange = ArrangeShown;
        var shown = picker || arrange;
        DisplayPicker.Visible = shown;
        _displayButton.SetLabel(_picker.Label);
        _displayButton.SetSensitive(picker && !_picker.Switching);
        _capsuleDisplays.Visible = shown;
        _capsuleDisplayList.Visible = shown;
        _capsuleDisplays.SetSensitive(picker && !_picker.Switching);
        A11y.SetLabel(_capsuleDisplays, _picker.Label);
        _capsuleDisplays.TooltipText = "Click to cycle displays · Click the arrow to pick one";
        var move = MoveEnabled;
        MoveWindowButton.Visible = move;
        _capsuleMove.Visible = move;
        _pillLabel.SetText(_picker.Pill ?? string.Empty);
        // The pill is shown only while connected, even if the picker still holds a message.
        _pill.Visible = _picker.Pill != null && _connected;
    }

    // The pill and the failed-switch recovery need clock evaluations with no
    // frame in between: keep a short timer only while one is due.
    private void ArmPillTicks()
    {
        // At most one pill timer runs at a time, and only while the picker asks for ticks.
        if (_pillSource != 0 || !_picker.NeedsTicks)
        {
            return;
        }

        // The timer runs every 250 ms, redraws only when Tick reports a change, and removes itself
        // once no ticks are needed.
        _pillSource = GLib.Functions.TimeoutAdd(0, 250, () =>
        {
            if (_picker.Tick(DateTime.UtcNow))
            {
                SyncDisplays();
            }

            if (_picker.NeedsTicks)
            {
                return true;
            }

            _pillSource = 0;
            return false;
        });
    }

    // -- Host output resolution ----------------------------------------------

    // Test seam: the resolution session.
    internal HostResolutionSession ResolutionForTest => _resolution;

    private bool ResolutionShown => _connected && _resolution.Available;

    private void SyncResolution()
    {
        var shown = ResolutionShown;
        ResolutionButton.Visible = shown;
        CapsuleResolutionButton.Visible = shown;
        var title = HostResolution.Title(_controller.TargetDisplayName);
        ResolutionButton.TooltipText = title;
        CapsuleResolutionButton.TooltipText = title;
        SyncResolutionTicks();
    }

    private void ShowResolutionMenu(Widget anchor)
    {
        // Anchored to the button that was pressed: the control exists in the
        // header bar (windowed) and the fullscreen capsule alike.
        if (!ResolutionShown)
        {
            // The menu is not built while disconnected or when the host offers no resolution
            // control, even if a stale button is clicked.
            return;
        }

        var menu = new ViewerMenu(anchor);
        var current = _resolution.Checked;
        foreach (var choice in HostResolution.Choices)
        {
            menu.Main.AddItem(
                HostResolution.Label(choice),
                current == choice,
                () => _resolution.Choose(choice),
                detail: choice == ResolutionChoice.Match ? _resolution.ScreenLabel : null);
        }

        // The text the checkmark alone can't say: what the monitor already is.
        if (_resolution.NowText is { } now)
        {
            menu.Main.AddSeparator();
            menu.Main.AddNote(now);
        }

        menu.Popup();
    }

    private void SyncResolutionTicks()
    {
        // The 500 ms screen poll runs while Matched Monitor is desired, so moving
        // the viewer's window across monitors is noticed.
        var arm = ResolutionShown && _resolution.Desired == ResolutionChoice.Match;
        if (!arm)
        {
            // Disarming removes a live source at once, so no extra tick runs after Matched Monitor
            // is left.
            if (_resolutionSource != 0)
            {
                GLib.Functions.SourceRemove(_resolutionSource);
            }

            _resolutionSource = 0;
            return;
        }

        if (_resolutionSource != 0)
        {
            return;
        }

        _resolutionSource = GLib.Functions.TimeoutAdd(0, 500, () =>
        {
            // The callback checks the same condition again and stops itself. This covers state
            // changes that no SyncResolution call observed.
            if (!ResolutionShown || _resolution.Desired != ResolutionChoice.Match)
            {
                _resolutionSource = 0;
                return false;
            }

            _resolution.ScreenTick(DateTime.UtcNow);
            return true;
        });
    }

    // Click-to-show overlay: off by default, refreshed every two seconds while
    // shown (and sampled immediately on open), and disconnected-safe.
    private void SyncStats()
    {
        var show = _statsOn && _connected;
        _statsPanel.Visible = show;
        // An already running timer is not doubled. When the panel is hidden, the timer notices on
        // its next tick and stops itself.
        if (!show || _statsSource != 0)
        {
            return;
        }

        // The first sample is taken right away, so the panel does not show dashes for two seconds.
        SampleStats();
        _statsSource = GLib.Functions.TimeoutAdd(0, 2000, () =>
        {
            if (!_statsOn || !_connected)
            {
                _statsSource = 0;
                return false;
            }

            SampleStats();
            return true;
        });
    }

    private void SampleStats()
    {
        var snapshot = _controller.ReadStatsCounters(_video.FrameWidth, _video.FrameHeight);
        var rows = _stats.Update(snapshot);
        // Both bounds are checked, so a formatter returning more or fewer rows than the seven
        // labels cannot index past either array.
        for (var index = 0; index < rows.Length && index < _statsValues.Length; index++)
        {
            _statsValues[index].SetText(rows[index]);
        }
    }

    // -- The live cursor ------------------------------------------------------

    // Per pointer position: blank while the host's software cursor is on screen,
    // the host's own shape after the host hid its own — leaving the picture
    // restores the default cursor through the same change-only path. Called on
    // the GUI thread throughout.
    private void UpdateCursor()
    {
        Gdk.Cursor? cursor = null;
        if (_forwarder.LastPointer is { } point && _video.FrameWidth > 0)
        {
            var surfaceWidth = _video.SurfaceWidth;
            var surfaceHeight = _video.SurfaceHeight;
            // The cursor is decided only inside the drawn picture. Outside it, or with no frame or
            // pointer yet, the cursor stays null, which restores the default.
            var picture = _video.PictureRect();
            if (ViewportMath.IsInside(point, picture, surfaceWidth, surfaceHeight))
            {
                // This window's video scale: host frame px per window content point.
                var shape = _controller.RemoteCursor.Current;
                switch (RemoteCursorCache.Decide(hostCursor: _controller.HostPointerInVideo, hasShape: shape != null, drawing: _controller.RemoteCursor.Visible))
                {
                    case CursorDrawing.Hidden:
                        // The blank cursor is created once and reused, so its instance stays
                        // stable for the change-only check.
                        cursor = _blankCursor ??= Gdk.Cursor.NewFromName("none", null);
                        break;
                    case CursorDrawing.Shape:
                        // The scale k is the on-screen picture width over the host frame width.
                        // For example, a 1920 px frame drawn 960 points wide gives k = 0.5, so a
                        // 32 px host cursor becomes 16 px.
                        cursor = ShapeCursor(shape!, picture.Width / _video.FrameWidth);
                        break;
                    default:
                        break;
                }
            }
        }

        // Change-only write. The first call always applies, even when the decision is null,
        // because _cursorApplied starts false. After that, only a different Gdk.Cursor instance
        // reaches SetCursor. The blank and shape cursors are cached, so an unchanged decision
        // yields the same instance and is skipped.
        if (_cursorApplied && ReferenceEquals(cursor, _appliedCursor))
        {
            return;
        }

        _appliedCursor = cursor;
        _cursorApplied = true;
        try
        {
            // SetCursor is wrapped in try/catch so a failure leaves the previous cursor in place
            // and never throws into event handlers.
            _video.Surface.SetCursor(cursor);
        }
        catch
        {
            // A theme or widget without cursor support: the OS default stays.
        }
    }

    // The shape texture, decoded/scaled/encoded once per shape + scale pair.
    private Gdk.Cursor? ShapeCursor(RemoteCursorShape shape, double k)
    {
        // The cached cursor is reused only for the same shape instance and a scale within 0.001.
        // Small float jitter in the picture rect would otherwise re-encode the PNG on every
        // pointer move.
        if (_shapeCursor != null
            && ReferenceEquals(_shapeCursorShape, shape)
            && System.Math.Abs(_shapeCursorScale - k) < 0.001)
        {
            return _shapeCursor;
        }

        try
        {
            using var full = SkiaSharp.SKBitmap.Decode(shape.Png);
            if (full == null || full.Width <= 0 || full.Height <= 0)
            {
                return null;
            }

            // Scaled by the video scale, clamped to 1..256 pixels per side.
            var cw = System.Math.Clamp((int)System.Math.Round(full.Width * k), 1, 256);
            var ch = System.Math.Clamp((int)System.Math.Round(full.Height * k), 1, 256);
            byte[] png;
            // At unchanged size the host's PNG bytes are handed to GDK as they are, which skips a
            // Skia re-encode.
            if (cw == full.Width && ch == full.Height)
            {
                png = shape.Png;
            }
            else
            {
                using var scaled = full.Resize(new SkiaSharp.SKImageInfo(cw, ch, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul), new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear, SkiaSharp.SKMipmapMode.None));
                if (scaled == null)
                {
                    return null;
                }

                using var image = SkiaSharp.SKImage.FromBitmap(scaled);
                using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                png = data.ToArray();
            }

            var texture = Gdk.Texture.NewFromBytes(GLib.Bytes.New(png));
            // The hotspot is scaled with the image and clamped inside it. For example, a hotspot x
            // of 10 on a 32 px cursor scaled to 16 px gives 5. The clamp keeps rounding from
            // pushing it to cw or beyond.
            var hotX = System.Math.Clamp((int)System.Math.Round(shape.HotspotX * cw / (double)full.Width), 0, cw - 1);
            var hotY = System.Math.Clamp((int)System.Math.Round(shape.HotspotY * ch / (double)full.Height), 0, ch - 1);
            _shapeCursor = Gdk.Cursor.NewFromTexture(texture, hotX, hotY, null);
            _shapeCursorShape = shape;
            _shapeCursorScale = k;
            return _shapeCursor;
        }
        catch
        {
            return null;
        }
    }

    // The capsule's Resolution icon.
    internal const string ResolutionIcon = "zoom-fit-best-symbolic";

    private static CssProvider? _css;
    private const string Css = """
        .scry-stats { background-color: rgba(0,0,0,0.6); color: white; border-radius: 10px; padding: 8px 12px; font-size: 0.85em; }
        .scry-stats label { color: white; }
        .scry-stats-value { font-family: monospace; font-feature-settings: "tnum"; }
        .scry-capsule { background-color: rgba(20,20,24,0.85); border-radius: 999px; padding: 2px 6px; }
        .scry-capsule button, .scry-capsule image { color: white; }
        .scry-viewer-pill { background-color: rgba(0,0,0,0.55); color: white; border-radius: 999px; padding: 4px 12px; font-size: 0.9em; }
        .scry-viewer-pill label { color: white; }
    """;

    private static void InstallCss()
    {
        // The CSS is installed once per process through a static field. If no display exists yet,
        // it is retried on the next construction.
        if (_css != null)
        {
            return;
        }

        try
        {
            var display = Gdk.Display.GetDefault();
            if (display == null)
            {
                return;
            }

            var provider = CssProvider.New();
            // LoadFromData takes a byte length, so the UTF-8 byte count is passed, not the char
            // count.
            provider.LoadFromData(Css, System.Text.Encoding.UTF8.GetByteCount(Css));
            // Priority 601 sits one above application priority, so these classes win over the
            // app's own application-level CSS.
            StyleContext.AddProviderForDisplay(display, provider, 601); // GTK_STYLE_PROVIDER_PRIORITY_APPLICATION + 1
            _css = provider;
        }
        catch
        {
            // Missing provider just leaves the widgets unstyled.
        }
    }
}
