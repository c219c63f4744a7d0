/*
 * Shows one remote display's video in its own window, with a toolbar for the display name, a
 * display picker and a full-screen toggle; in full screen the toolbar is hidden and a small
 * capsule in the top-right corner takes its place. All displayed state comes from the
 * SecondDisplaySession: Sync reads its name, status, phase and picker flags into the widgets, and
 * OnFrame passes frames to the video view. The target monitor is chosen once, in the constructor,
 * and Open moves the window there. A close started by the user notifies the session, while
 * CloseFromSession tears the window down without notifying it back.
 */
using System;
using System.Collections.Generic;
using Gtk;
using Scry.Client;
using Scry.Services;
using Scry.Views;
using static BravelyAccountGtk.GtkUi;

namespace Scry.Gtk;

/// <summary>The viewer's "Displays" window.</summary>
internal sealed class SecondDisplayWindow : Window
{
    /// <summary>The monitor chosen at open; null without a monitor to cycle.</summary>
    public MonitorRect? Target { get; }

    /// <summary>
    /// Read-only accessors for tests that return the private widgets themselves and change nothing.
    /// </summary>
    internal ScryVideoView VideoForTest => _video;
    internal InputForwarder ForwarderForTest => _forwarder;
    internal Box ToolbarForTest => _toolbar;
    internal Label StatusLabelForTest => _statusLabel;
    internal Button TryAgainForTest => _tryAgain;
    internal Box PickerForTest => _picker;
    internal Button FullScreenButtonForTest => _fullScreenButton;

    /// <summary>The display to open on, from a reading of it. Pure.</summary>
    internal static MonitorRect? PickTarget(IReadOnlyList<MonitorRect> monitors, MonitorRect? main)
    {
        // With fewer than two monitors there is nothing to move to, so Open only presents a
        // windowed preview.
        if (monitors.Count < 2)
        {
            return null;
        }

        // If the main window's monitor is unknown, the second entry is used: for [A, B, C] that is
        // B.
        if (main is not { } m)
        {
            return monitors[1];
        }

        // Returns the first monitor not in the same place as the main window's: with main = A and
        // [A, B], this is B.
        foreach (var r in monitors)
        {
            if (!r.SamePlace(m))
            {
                return r;
            }
        }

        // Reached only when every monitor sits in the same place as the main one.
        return null;
    }

    private readonly ClientSessionController _controller;
    private readonly SecondDisplaySession _session;
    private readonly Func<string> _deviceName;
    private readonly ScryVideoView _video;
    private readonly InputForwarder _forwarder;
    private readonly Box _toolbar;
    private readonly Label _nameLabel;
    private readonly Box _picker;
    private readonly Button _pickerButton;
    private readonly Button _pickerArrow;
    private readonly Button _fullScreenButton;
    private readonly Box _status;
    private readonly Label _statusLabel;
    private readonly Spinner _spinner;
    private readonly Button _tryAgain;
    private readonly Box _capsule;
    private readonly Button _capsulePicker;

    /// <summary>
    /// Set once by CloseFromSession and never cleared; it stops the close-request handler from
    /// calling _session.Close.
    /// </summary>
    private bool _closingFromSession;
    /// <summary>
    /// True only while the close-request handler runs, so a CloseFromSession reached from
    /// _session.Close returns without destroying the window a second time.
    /// </summary>
    private bool _inCloseRequest;
    /// <summary>
    /// Mirrors the window's real fullscreened state. It is updated only from the property
    /// notification, so the toolbar button toggles from what the window actually is.
    /// </summary>
    private bool _fullscreen;

    public SecondDisplayWindow(
        ClientSessionController controller,
        SecondDisplaySession session,
        Func<string> deviceName,
        Window? mainWindow)
        : base(NoArgs)
    {
        _controller = controller;
        _session = session;
        _deviceName = deviceName;

        SetDefaultSize(1280, 800);
        if (mainWindow is not null)
        {
            // Borrows the main window's icon.
            SetIconName(mainWindow.GetIconName());
        }

        var root = Box(Orientation.Vertical, 0);

        _toolbar = Box(Orientation.Horizontal, 8);
        _toolbar.AddCssClass("surface");
        _toolbar.MarginStart = 12;
        _toolbar.MarginEnd = 12;
        _toolbar.MarginTop = 8;
        _toolbar.MarginBottom = 8;
        _nameLabel = Label.New(string.Empty);
        _nameLabel.AddCssClass("value");
        _nameLabel.Hexpand = true;
        _nameLabel.Halign = Align.Start;
        _nameLabel.Ellipsize = Pango.EllipsizeMode.End;
        _toolbar.Append(_nameLabel);

        _picker = Box(Orientation.Horizontal, 0);
        _picker.AddCssClass("linked");
        _pickerButton = Button.NewWithLabel("Displays");
        _pickerButton.AddCssClass("flat");
        _pickerButton.TooltipText = "Click to cycle displays · Click the arrow to pick one";
        _pickerButton.OnClicked += delegate { Cycle(); };
        _picker.Append(_pickerButton);
        _pickerArrow = A11y.IconButton("pan-down-symbolic", "Pick a display");
        _pickerArrow.AddCssClass("flat");
        _pickerArrow.OnClicked += delegate { ShowList(_pickerArrow); };
        _picker.Append(_pickerArrow);
        _toolbar.Append(_picker);

        _fullScreenButton = Button.NewWithLabel("Full screen");
        _fullScreenButton.AddCssClass("flat");
        _fullScreenButton.OnClicked += delegate { SetFullScreen(!_fullscreen); };
        _toolbar.Append(_fullScreenButton);

        root.Append(_toolbar);

        var stack = new Overlay { Hexpand = true, Vexpand = true };
        _video = new ScryVideoView();
        stack.SetChild(_video);

        _status = SessionView.CenteredScrim(out var statusColumn);
        _spinner = Spinner.New();
        _spinner.SetSizeRequest(32, 32);
        statusColumn.Append(_spinner);
        _statusLabel = Label.New(string.Empty);
        _statusLabel.AddCssClass("value");
        _statusLabel.Wrap = true;
        _statusLabel.Justify = Justification.Center;
        _statusLabel.MaxWidthChars = 48;
        statusColumn.Append(_statusLabel);
        _tryAgain = Button.NewWithLabel("Try again");
        _tryAgain.AddCssClass("cta-default");
        _tryAgain.Halign = Align.Center;
        _tryAgain.OnClicked += delegate { _session.Retry(DateTime.UtcNow); };
        statusColumn.Append(_tryAgain);
        stack.AddOverlay(_status);

        _capsule = Box(Orientation.Horizontal, 2);
        _capsule.AddCssClass("scry-capsule");
        _capsule.Halign = Align.End;
        _capsule.Valign = Align.Start;
        _capsule.MarginTop = 12;
        _capsule.MarginEnd = 12;
        _capsulePicker = A11y.IconButton("video-display-symbolic", "Displays");
        _capsulePicker.AddCssClass("flat");
        _capsulePicker.OnClicked += delegate { ShowList(_capsulePicker); };
        _capsule.Append(_capsulePicker);
        var exitCapsule = A11y.IconButton("view-restore-symbolic", "Exit full screen");
        exitCapsule.AddCssClass("flat");
        exitCapsule.OnClicked += delegate { SetFullScreen(false); };
        _capsule.Append(exitCapsule);
        // The capsule stays hidden until OnFullScreenChanged reports full screen.
        _capsule.Visible = false;
        stack.AddOverlay(_capsule);

        root.Append(stack);
        SetChild(root);

        // Routes input from the video view to the controller; the Escape chord is the keyboard way
        // out of full screen.
        _forwarder = new InputForwarder(_video, controller, 2);
        _forwarder.Attach();
        _forwarder.Keyboard.EscapeChordPressed += delegate { SetFullScreen(false); };

        // Input is released when the window loses focus.
        OnNotify += (_, e) =>
        {
            // When the window stops being active, every held key is released.
            if (e.Pspec.GetName() == "is-active" && !IsActive)
            {
                ReleaseInput();
            }

            // Driven by the property rather than by the buttons, so toolbar and capsule also
            // follow full-screen changes made outside this class.
            if (e.Pspec.GetName() == "fullscreened")
            {
                OnFullScreenChanged(Fullscreened);
            }
        };

        // Input is released first. The flag then covers _session.Close, so a CloseFromSession
        // triggered by it returns early, and finally clears the flag even if Close throws.
        OnCloseRequest += delegate
        {
            ReleaseInput();
            _inCloseRequest = true;
            try
            {
                if (!_closingFromSession)
                {
                    _session.Close();
                }
            }
            finally
            {
                _inCloseRequest = false;
            }

            // Default handler destroys.
            return false;
        };

        // Resolved once, at open.
        var monitors = SessionScreen.Monitors();
        // Null without a main window, which makes PickTarget fall back to the second monitor.
        MonitorRect? main = mainWindow is not null ? SessionScreen.MonitorOf(mainWindow) : null;
        // Fixed for the window's lifetime; later monitor changes do not move it.
        Target = PickTarget(monitors, main);

        Sync();
    }

    /// <summary>The window's stream size, falling back to the target monitor's.</summary>
    public ClientScreen? Screen()
    {
        // An unmapped window has no stream size yet, so the target monitor's screen is used
        // instead, or null if there is no target.
        if (!GetMapped())
        {
            return Target?.Screen; // preview before mapping
        }

        return SessionScreen.Read(_video) ?? Target?.Screen;
    }

    /// <summary>Show on the monitor picked at open; a single display is a windowed preview.</summary>
    public void Open()
    {
        Present();
        // No target means Open just shows the window at its default size.
        if (Target is not { } target)
        {
            return;
        }

        // Polls every 50 ms, up to 40 ticks (about 2 s). It waits for mapping, then retries the
        // move until it succeeds or tries reaches 40, and then maximizes anyway. If the window is
        // never mapped, the timer stops at tick 40 without maximizing.
        var tries = 0;
        GLib.Functions.TimeoutAdd(0, 50, () =>
        {
            tries++;
            if (!GetMapped())
            {
                return tries < 40;
            }

            // The 32-pixel offset from the target's origin puts the window inside that monitor
            // before it is maximized there.
            if (!DesktopWindowPlacement.TryMoveTo(this, target.X + 32, target.Y + 32) && tries < 40)
            {
                return true;
            }

            Maximize();
            return false;
        });
    }

    /// <summary>A close the session asked for — owes no second close notice.</summary>
    public void CloseFromSession()
    {
        // Repeated calls do nothing.
        if (_closingFromSession)
        {
            return;
        }

        _closingFromSession = true;
        if (_inCloseRequest)
        {
            // Inside the close-request handler, which returns false so the default handler
            // destroys the window.
            return; // the close IS the notice
        }

        ReleaseInput();
        Destroy();
    }

    public void OnFrame(byte[] bgra, int width, int height)
        => _video.OnVideoFrame(bgra, width, height);

    public void Sync()
    {
        var name = _session.DisplayName;
        SetTitle(SecondDisplay.Title(_deviceName(), name));
        _nameLabel.SetText(name);

        // The status overlay shows only while the session has status text. The Failed phase swaps
        // the spinner for Try again.
        var status = _session.StatusText;
        _status.Visible = status is not null;
        _statusLabel.SetText(status ?? string.Empty);
        var failed = _session.Phase == SecondDisplayPhase.Failed;
        _tryAgain.Visible = failed;
        _spinner.Visible = !failed;
        // The spinner runs only while a status is shown and the phase is not Failed, so it never
        // spins hidden or beside Try again.
        if (status is not null && !failed)
        {
            _spinner.Start();
        }
        else
        {
            _spinner.Stop();
        }

        // The picker can be clicked only while it is shown and no switch is in progress; during a
        // switch its label reads "Switching…" instead of the name.
        var ready = _session.PickerShown && !_session.Switching;
        _picker.Visible = _session.PickerShown;
        _pickerButton.SetSensitive(ready);
        _pickerArrow.SetSensitive(ready);
        _pickerButton.SetLabel(_session.Switching ? "Switching…" : name);
        _capsulePicker.Visible = _session.PickerShown;
        _capsulePicker.SetSensitive(ready);
    }

    private void Cycle()
    {
        // NextForCycle may return nothing, in which case the click has no effect.
        if (_session.NextForCycle() is { } id)
        {
            _session.SwitchTo(id, DateTime.UtcNow);
        }
    }

    private void ShowList(Widget anchor)
    {
        // Also guards the capsule's picker, which stays clickable only through the same flag.
        if (!_session.PickerShown)
        {
            return;
        }

        var menu = new ViewerMenu(anchor);
        foreach (var (display, name, isMain) in _session.PickerRows())
        {
            var id = display.Id;
            // For example "Office (1920×1080)", built from the row's name and the display's size.
            var label = $"{name} ({display.Width}×{display.Height})";
            // The main display is listed but does nothing when picked, marked as shown in the
            // other window. Other rows are checked when they are the current second display and
            // disabled while a switch runs.
            if (isMain)
            {
                menu.Main.AddItem(label, false, () => { }, false, "In the other window");
            }
            else
            {
                menu.Main.AddItem(label, id == _session.SecondDisplayId, () => _session.SwitchTo(id, DateTime.UtcNow), !_session.Switching, null);
            }
        }

        menu.Popup();
    }

    /// <summary>
    /// Only asks the window to change; OnFullScreenChanged updates the UI once the fullscreened
    /// notification arrives.
    /// </summary>
    private void SetFullScreen(bool on)
    {
        if (on)
        {
            Fullscreen();
        }
        else
        {
            Unfullscreen();
        }
    }

    private void OnFullScreenChanged(bool on)
    {
        _fullscreen = on;
        _toolbar.Visible = !on;
        _capsule.Visible = on;
        _fullScreenButton.SetLabel(on ? "Exit full screen" : "Full screen");
    }

    private void ReleaseInput()
    {
        // Called on focus loss, on close and from CloseFromSession; any exception is swallowed so
        // closing still goes ahead.
        try
        {
            _forwarder.Keyboard.ReleaseAll();
        }
        catch
        {
            /* GTK unmapping is asynchronous */
        }
    }
}
