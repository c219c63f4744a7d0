/*
 * Turns GTK pointer, click, scroll and pinch events on the video widget into host input messages
 * or into changes of the local zoom and pan. Attach registers the controllers, and their handlers
 * convert widget coordinates against the surface's current picture rect before passing them to
 * SendPointer, which goes to the session controller or to a test sink. Pressed buttons are tracked
 * so that a drag keeps reporting positions past the picture's edge. ReleaseHeldButtons, handed to
 * the keyboard forwarder, sends early mouse-ups and marks those buttons so that their real release
 * is dropped. Local zoom, pan and the edge-push timer all resend the pointer's position
 * afterwards, because the picture has moved under a pointer that stayed still.
 */
using Gdk;
using Gtk;
using Scry.Client;
using Scry.Core;
using Scry.Views;

namespace Scry.Services;

/// <summary>
/// Forwards pointer input from the video surface to the host as mouse-move /
/// mouse-down / mouse-up / mouse-scroll messages. Coordinates are normalised to the displayed
/// picture rect, so a click at pixel X maps to (X - content.X) / content.Width.
///
/// Output gating: until the surface has a frame, pointer input is not
/// forwarded into a phantom render.
///
/// Focus: a click on the surface doesn't move keyboard focus by itself, so
/// <c>GrabFocus()</c> is called on every press; a single click is enough to land
/// keystrokes on the surface.
/// </summary>
public sealed class InputForwarder : IDisposable
{
    private readonly ScryVideoView _surface;
    private readonly global::Gtk.Widget _input;
    private readonly ClientSessionController _controller;
    private readonly KeyboardForwarder _keyboard;
    /// <summary>
    /// Unlike LastPointer, this keeps the last position after the pointer leaves, so
    /// ReleaseHeldButtons still has a place to put its mouse-ups.
    /// </summary>
    private ScryPoint _lastPointer;
    private bool _attached;
    private bool _disposed;
    /// <summary>
    /// When set, this slot goes to SendInput as a separate argument, or is folded into the payload
    /// by SecondDisplay.WithSlot for the test sink.
    /// </summary>
    private readonly int? _slot;
    /// <summary>
    /// This is the GLib source id of the running edge-push timer, and zero means none is running;
    /// ArmEdgePush relies on this to avoid starting a second timer.
    /// </summary>
    private uint _edgePushSource;
    /// <summary>
    /// This holds the tick count of the previous edge-push step, so each step can scale its
    /// velocity by the real elapsed time.
    /// </summary>
    private long _edgePushLastTicks;
    private readonly HashSet<PointerButton> _heldButtons = new HashSet<PointerButton>();
    /// <summary>
    /// These are buttons already reported as released by ReleaseHeldButtons, so their physical
    /// release must not be forwarded a second time.
    /// </summary>
    private readonly HashSet<PointerButton> _releasedEarly = new HashSet<PointerButton>();
    /// <summary>
    /// Pinch scale is relative to the gesture's start, so each update multiplies this saved zoom
    /// rather than the current one; using the current zoom would compound the scale on every event.
    /// </summary>
    private double _pinchStartZoom = 1d;
    /// <summary>
    /// One tracker spans all scroll events of a touchpad gesture and is reset when the controller
    /// reports the scroll's end.
    /// </summary>
    private readonly TouchpadSwipe _swipe = new TouchpadSwipe();

    public InputForwarder(ScryVideoView surface, ClientSessionController controller, int? slot = null)
    {
        _slot = slot;
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _input = surface.Surface;
        // ReleaseHeldButtons reaches this class only through this callback to the keyboard
        // forwarder.
        _keyboard = new KeyboardForwarder(_input, _controller, ReleaseHeldButtons);
    }

    public KeyboardForwarder Keyboard => _keyboard;

    public void Attach()
    {
        // A second call would add duplicate controllers, and every event would then be forwarded
        // twice.
        if (_attached || _disposed) return;
        _attached = true;
        _input.SetFocusable(true);

        var motion = global::Gtk.EventControllerMotion.New();
        motion.OnMotion += (_, e) => OnPointerMoved(e.X, e.Y);
        motion.OnLeave += (_, _) => OnPointerLeft();
        _input.AddController(motion);

        var zoom = global::Gtk.GestureZoom.New();
        zoom.OnBegin += (_, _) => _pinchStartZoom = _surface.Viewport.Zoom;
        zoom.OnScaleChanged += (sender, e) => OnPinch(sender, e.Scale);
        zoom.OnEnd += (_, _) => OnPinchEnded();
        _input.AddController(zoom);

        var click = global::Gtk.GestureClick.New();
        // Button 0 makes the gesture react to every mouse button, and ButtonOf then keeps only 1
        // to 3.
        click.SetButton(0);
        click.OnPressed += (sender, e) => OnPressed(sender, e.X, e.Y);
        click.OnReleased += (sender, e) => OnReleased(sender, e.X, e.Y);
        _input.AddController(click);

        var scroll = global::Gtk.EventControllerScroll.New(global::Gtk.EventControllerScrollFlags.BothAxes);
        scroll.OnScroll += (sender, e) =>
        {
            OnScroll(sender, e.Dx, e.Dy);
            // Returning true marks the scroll as handled, so it does not also scroll a parent
            // widget.
            return true;
        };
        scroll.OnScrollEnd += (_, _) => _swipe.End();
        _input.AddController(scroll);

        _keyboard.Attach();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // A running edge-push timer stops itself on its next tick, because its callback checks
        // _disposed.
        _heldButtons.Clear();
        _releasedEarly.Clear();
        _keyboard.Dispose();
    }

    /// <summary>Sends a mouse-up for every held button and remembers them, so their real release is swallowed.</summary>
    private void ReleaseHeldButtons()
    {
        if (_heldButtons.Count == 0) return;
        // If there is no frame or the picture rect is empty, no mouse-up is sent, but the buttons
        // still move to _releasedEarly below, so their later physical release is still dropped.
        if (IsFrameReady && TryNormalizeClamped(_lastPointer, CurrentContentRect(), out double x, out double y))
        {
            foreach (PointerButton button in _heldButtons)
                SendPointer("mouse-up", new { x, y, button = WireName(button) });
        }
        _releasedEarly.UnionWith(_heldButtons);
        _heldButtons.Clear();
    }

    /// <summary>
    /// Both frame dimensions stay zero until the surface has shown a frame, and every forwarding
    /// path checks this first.
    /// </summary>
    private bool IsFrameReady => _surface.FrameWidth > 0 && _surface.FrameHeight > 0;

    public static ScryRect ComputeContentRect(VideoScalingMode mode, double containerWidth, double containerHeight, int frameWidth, int frameHeight)
        => ViewportMath.Rect(mode, containerWidth, containerHeight, frameWidth, frameHeight, 1d, 1d, 0d, 0d, out _, out _);

    /// <summary>Normalises a pointer that lies on the visible part of the picture; anything outside is rejected.</summary>
    public static bool TryNormalizeStrict(ScryPoint pointer, ScryRect content, double containerWidth, double containerHeight, out double x, out double y)
    {
        x = 0d;
        y = 0d;
        // An empty picture rect gives no valid mapping, so the call reports failure with both
        // outputs set to zero.
        if (content.Width <= 0d || content.Height <= 0d) return false;

        // When zoomed, the picture rect can reach past the widget, so only its intersection with
        // the container accepts input.
        double left = Math.Max(content.X, 0d);
        double top = Math.Max(content.Y, 0d);
        double right = Math.Min(content.X + content.Width, containerWidth);
        double bottom = Math.Min(content.Y + content.Height, containerHeight);
        if (right <= left || bottom <= top) return false;
        // The edges count as inside. For example, with content X = -100, width 1000 and container
        // width 800, the accepted range is 0 to 800, and a pointer at 400 gives x = 500/1000 =
        // 0.5.
        if (pointer.X < left || pointer.X > right || pointer.Y < top || pointer.Y > bottom) return false;

        // This clamp only absorbs rounding at the edges, because the checks above already keep the
        // pointer on the picture.
        x = Math.Clamp((pointer.X - content.X) / content.Width, 0d, 1d);
        y = Math.Clamp((pointer.Y - content.Y) / content.Height, 0d, 1d);
        return true;
    }

    /// <summary>Normalises any pointer, clamping it onto the picture.</summary>
    public static bool TryNormalizeClamped(ScryPoint pointer, ScryRect content, out double x, out double y)
    {
        x = 0d;
        y = 0d;
        if (content.Width <= 0d || content.Height <= 0d) return false;
        // Nothing is rejected here: with content X = 0 and width 200, a pointer at -50 gives
        // -0.25, which clamps to 0.
        x = Math.Clamp((pointer.X - content.X) / content.Width, 0d, 1d);
        y = Math.Clamp((pointer.Y - content.Y) / content.Height, 0d, 1d);
        return true;
    }

    private ScryRect CurrentContentRect() => _surface.PictureRect();

    /// <summary>
    /// This is null while the pointer is outside the widget, and PointerChanged reports the same
    /// value.
    /// </summary>
    public ScryPoint? LastPointer { get; private set; }

    public event Action<ScryPoint?>? PointerChanged;

    public bool HasHeldButtons => _heldButtons.Count > 0;

    internal Action<string, object>? PointerSinkForTest { get; set; }

    private void SendPointer(string type, object payload)
    {
        var sink = PointerSinkForTest;
        if (sink != null)
        {
            // The test sink sees the slot inside the payload, while the controller path below
            // receives it as its own argument.
            sink(type, _slot is int slot ? SecondDisplay.WithSlot(payload, slot) : payload);
            return;
        }
        _controller.SendInput(type, payload, _slot);
    }

    private void OnPointerLeft()
    {
        LastPointer = null;
        PointerChanged?.Invoke(null);
    }

    private void OnPointerMoved(double px, double py)
    {
        // The position is stored and announced before the edge-push timer is armed, because
        // EdgeVelocity reads LastPointer.
        LastPointer = new ScryPoint(px, py);
        _lastPointer = LastPointer.Value;
        PointerChanged?.Invoke(LastPointer);
        ArmEdgePush();
        SendPointerMove(px, py);
    }

    private void SendPointerMove(double px, double py)
    {
        if (!IsFrameReady) return;
        var pointer = new ScryPoint(px, py);
        ScryRect content = CurrentContentRect();

        // While a button is held the drag keeps going past the picture's edge.
        if (_heldButtons.Count > 0)
        {
            if (TryNormalizeClamped(pointer, content, out double cx, out double cy))
                SendPointer("mouse-move", new { x = cx, y = cy });
            return;
        }

        // Without a held button, hovering over letterbox bars or off-picture areas sends nothing.
        if (TryNormalizeStrict(pointer, content, _surface.SurfaceWidth, _surface.SurfaceHeight, out double x, out double y))
            SendPointer("mouse-move", new { x, y });
    }

    private void OnPressed(global::Gtk.GestureClick gesture, double px, double py)
    {
        // Focus is taken before the frame check, so a click moves keyboard focus even before the
        // first frame.
        _input.GrabFocus();
        if (!IsFrameReady) return;

        PointerButton? button = ButtonOf(gesture.GetCurrentButton());
        if (button is null) return;

        var pointer = new ScryPoint(px, py);
        ScryRect content = CurrentContentRect();
        // A press outside the visible picture is dropped entirely and never enters _heldButtons,
        // so its release takes the strict path in OnReleased.
        if (!TryNormalizeStrict(pointer, content, _surface.SurfaceWidth, _surface.SurfaceHeight, out double x, out double y)) return;

        SendPointer("mouse-down", new { x, y, button = WireName(button.Value) });
        // A fresh press clears any stale early-release mark, so this press's own release will be
        // forwarded.
        _releasedEarly.Remove(button.Value);
        _heldButtons.Add(button.Value);
    }

    private void OnReleased(global::Gtk.GestureClick gesture, double px, double py)
    {
        PointerButton? button = ButtonOf(gesture.GetCurrentButton());
        if (button is null) return;

        var pointer = new ScryPoint(px, py);
        ScryRect content = CurrentContentRect();
        // An early-released button is checked first, so its physical release produces no second
        // mouse-up.
        if (_releasedEarly.Remove(button.Value)) return;

        // A release is not gated on IsFrameReady. A held button's release is clamped, so a drag
        // that ends outside the picture still delivers its mouse-up.
        if (_heldButtons.Remove(button.Value))
        {
            if (TryNormalizeClamped(pointer, content, out double cx, out double cy))
                SendPointer("mouse-up", new { x = cx, y = cy, button = WireName(button.Value) });
            return;
        }

        // A release with no matching held press is forwarded only when it lands on the visible
        // picture.
        if (TryNormalizeStrict(pointer, content, _surface.SurfaceWidth, _surface.SurfaceHeight, out double x, out double y))
            SendPointer("mouse-up", new { x, y, button = WireName(button.Value) });
    }

    private void OnScroll(global::Gtk.EventControllerScroll scroll, double gtkDx, double gtkDy)
    {
        if (!IsFrameReady) return;

        // The direction is read by wrapping the current event's handle as a scroll event, and a
        // missing event reports null, which marks the read as incomplete.
        ScrollRead read = ReadScroll(scroll.GetUnit, scroll.GetCurrentEventState, () =>
        {
            Gdk.Event? evt = scroll.GetCurrentEvent();
            if (evt is null) return null;
            return new Gdk.ScrollEvent(evt.Handle).GetDirection();
        });

        // Zoom takes precedence over pan, and pan takes precedence over sending, so one event does
        // only one of these.
        ScrollAction action = Decide(gtkDx, gtkDy, read, HostPlatform(), _swipe, Environment.TickCount64, PanRoomNow());
        if (action.Zoom)
        {
            // Without a known pointer, the zoom anchors on the widget's centre.
            ScryPoint anchor = LastPointer ?? new ScryPoint(_surface.SurfaceWidth / 2d, _surface.SurfaceHeight / 2d);
            ZoomTo(ViewportMath.ZoomFromScroll(_surface.Viewport.Zoom, action.Dy), anchor);
            return;
        }
        if (action.Pan)
        {
            PanPicture(action.Dx, action.Dy);
            return;
        }
        if (!action.Sends) return;

        SendPointer("mouse-scroll", ScrollPayload(action));
    }

    private PanRoom PanRoomNow()
        => PanRoom.Of(_surface.Viewport, CurrentContentRect(), _surface.SurfaceWidth, _surface.SurfaceHeight);

    /// <summary>Routes a smooth (touchpad) scroll through the swipe tracker, which decides whether it pans locally or scrolls the remote.</summary>
    internal static ScrollAction SwipeFor(ScrollAction action, Gdk.ScrollDirection direction, TouchpadSwipe swipe, long nowMs, PanRoom room)
    {
        // Only smooth, non-zoom scrolls go through the swipe tracker; a discrete wheel step passes
        // straight through.
        if (action.Zoom || direction != Gdk.ScrollDirection.Smooth) return action;

        TouchpadSwipe.Step step = swipe.Next(action.Dx, action.Dy, nowMs, room.PanX, room.PanY, room.Mx, room.My);
        // Any other step kind becomes a zero, non-pan action, whose Sends is false, so the event
        // is consumed without effect.
        return step.Kind switch
        {
            TouchpadSwipe.Kind.Pan => new ScrollAction(false, step.Dx, step.Dy, true),
            TouchpadSwipe.Kind.Scroll => new ScrollAction(false, step.Dx, step.Dy, false),
            _ => new ScrollAction(false, 0d, 0d, false),
        };
    }

    private void PanPicture(double dx, double dy)
    {
        // When PanBy reports false, nothing else happens; otherwise the picture has moved under a
        // stationary pointer.
        if (!_surface.Viewport.PanBy(dx, dy, _surface.SurfaceWidth, _surface.SurfaceHeight, _surface.FrameWidth, _surface.FrameHeight, _surface.DeviceScale)) return;
        if (LastPointer is not ScryPoint pointer) return;

        SendPointerMove(pointer.X, pointer.Y);
        PointerChanged?.Invoke(pointer);
    }

    internal static ScrollAction ScrollFor(double gtkDx, double gtkDy, Gdk.ScrollUnit unit, Gdk.ScrollDirection direction, Gdk.ModifierType state, string hostPlatform)
    {
        (double dx, double dy) = ViewportMath.WireScroll(gtkDx, gtkDy, unit == Gdk.ScrollUnit.Wheel);
        // The zoom check uses the converted wire delta, which OnScroll then passes to
        // ZoomFromScroll.
        if (IsZoomModifier(state)) return new ScrollAction(true, dx, dy, false);

        (dx, dy) = ViewportMath.ShiftWheel(dx, dy, (state & Gdk.ModifierType.ShiftMask) != 0, direction != Gdk.ScrollDirection.Smooth, hostPlatform);
        return new ScrollAction(false, dx, dy, false);
    }

    /// <summary>Reads the scroll event's details; a failed or partial read is reported as incomplete.</summary>
    internal static ScrollRead ReadScroll(Func<Gdk.ScrollUnit> readUnit, Func<Gdk.ModifierType> readState, Func<Gdk.ScrollDirection?> readDirection)
    {
        // These defaults let the catch block report whatever was read before a failure.
        Gdk.ScrollUnit unit = Gdk.ScrollUnit.Wheel;
        Gdk.ModifierType state = 0;
        try
        {
            unit = readUnit();
            state = readState();
            // A missing direction gives Smooth as a placeholder, with Complete set to false.
            Gdk.ScrollDirection? direction = readDirection();
            return direction is Gdk.ScrollDirection dir
                ? new ScrollRead(unit, dir, state, true)
                : new ScrollRead(unit, Gdk.ScrollDirection.Smooth, state, false);
        }
        catch
        {
            return new ScrollRead(unit, Gdk.ScrollDirection.Smooth, state, false);
        }
    }

    internal static ScrollAction Decide(double gtkDx, double gtkDy, ScrollRead read, string hostPlatform, TouchpadSwipe swipe, long nowMs, PanRoom room)
    {
        ScrollAction action = ScrollFor(gtkDx, gtkDy, read.Unit, read.Direction, read.State, hostPlatform);
        // An incomplete read skips the swipe tracker, so an event of uncertain kind never pans
        // locally; it either zooms or goes to the host as a plain scroll.
        if (!read.Complete) return action;
        return SwipeFor(action, read.Direction, swipe, nowMs, room);
    }

    internal static object ScrollPayload(ScrollAction action) => new { dx = action.Dx, dy = action.Dy };

    internal Func<string>? HostPlatformForTest { get; set; }

    private string HostPlatform()
    {
        var platform = HostPlatformForTest;
        // A test hook, when set, replaces the platform reported by the controller.
        return platform == null ? _controller.HostPlatform : platform();
    }

    /// <summary>Ctrl+Alt under the wheel zooms the local view instead of scrolling the remote.</summary>
    internal static bool IsZoomModifier(Gdk.ModifierType state)
        => (state & Gdk.ModifierType.ControlMask) != 0 && (state & Gdk.ModifierType.AltMask) != 0;

    private void OnPinch(global::Gtk.GestureZoom gesture, double scale)
    {
        ScryPoint anchor;
        // The anchor is the centre of the touch points' bounding box when GTK can supply one.
        if (gesture.GetBoundingBoxCenter(out double cx, out double cy))
            anchor = new ScryPoint(cx, cy);
        else
            anchor = LastPointer ?? new ScryPoint(_surface.SurfaceWidth / 2d, _surface.SurfaceHeight / 2d);
        // For example, a start zoom of 2 with a gesture scale of 1.5 sets the zoom to 3.
        ZoomTo(_pinchStartZoom * scale, anchor);
    }

    private void OnPinchEnded()
    {
        double zoom = _surface.Viewport.Zoom;
        // If snapping would change the final zoom, the view is reset to fit the screen rather than
        // set to the snapped value.
        if (ViewportMath.SnapOnEnd(zoom) != zoom)
            _surface.Viewport.FitToScreen();
    }

    private void ZoomTo(double zoom, ScryPoint anchor)
    {
        _surface.Viewport.ZoomTo(zoom, anchor, _surface.SurfaceWidth, _surface.SurfaceHeight, _surface.FrameWidth, _surface.FrameHeight, _surface.DeviceScale);
        // Zooming can leave the pointer against a view edge, so the edge push may need to start.
        ArmEdgePush();
    }

    /// <summary>Starts the timer that pans the zoomed picture while the pointer pushes against the view's edge.</summary>
    private void ArmEdgePush()
    {
        // At most one timer runs at a time, and none starts before a frame exists.
        if (_edgePushSource != 0 || !IsFrameReady) return;

        (double vx, double vy) = EdgeVelocity();
        if (vx == 0d && vy == 0d) return;

        _edgePushLastTicks = Environment.TickCount64;
        // The callback runs every 16 ms at priority 200 (GLib's default idle priority) and keeps
        // running until a step reports no further movement.
        _edgePushSource = GLib.Functions.TimeoutAdd(200, 16, () =>
        {
            if (_disposed || !EdgePushStep())
            {
                // The id is cleared before the timer stops, so a later ArmEdgePush can start a new
                // one.
                _edgePushSource = 0;
                return false;
            }
            return true;
        });
    }

    private (double, double) EdgeVelocity()
    {
        // If the pointer has left the widget, there is no push.
        if (LastPointer is not ScryPoint pointer) return (0d, 0d);

        double width = _surface.SurfaceWidth;
        double height = _surface.SurfaceHeight;
        ScryRect content = CurrentContentRect();
        (double mx, double my) = ViewportMath.PanLimits(width, height, content.Width, content.Height);
        ViewportState view = _surface.Viewport;
        return ViewportMath.EdgePushVelocity(pointer, width, height, view.PanX, view.PanY, mx, my);
    }

    private bool EdgePushStep()
    {
        (double vx, double vy) = EdgeVelocity();
        if (vx == 0d && vy == 0d) return false;

        long now = Environment.TickCount64;
        // Elapsed time is clamped to between 1 and 50 ms, so a stalled main loop cannot make the
        // picture jump. At a velocity of 600 px/s and 16 ms elapsed, the pan is 9.6 px.
        double seconds = Math.Clamp((now - _edgePushLastTicks) / 1000d, 0.001, 0.05);
        _edgePushLastTicks = now;
        if (!_surface.Viewport.PanBy(vx * seconds, vy * seconds, _surface.SurfaceWidth, _surface.SurfaceHeight, _surface.FrameWidth, _surface.FrameHeight, _surface.DeviceScale))
            return false;

        // As with a manual pan, the host gets the pointer's new spot on the moved picture.
        if (LastPointer is ScryPoint pointer)
        {
            SendPointerMove(pointer.X, pointer.Y);
            PointerChanged?.Invoke(pointer);
        }
        return true;
    }

    /// <summary>
    /// GTK numbers the buttons 1 for left, 2 for middle and 3 for right; all other buttons are
    /// ignored.
    /// </summary>
    private static PointerButton? ButtonOf(uint gtkButton) => gtkButton switch
    {
        1 => PointerButton.Left,
        2 => PointerButton.Middle,
        3 => PointerButton.Right,
        _ => null,
    };

    /// <summary>
    /// Left, and any unexpected value, is sent as "left".
    /// </summary>
    internal static string WireName(PointerButton button) => button switch
    {
        PointerButton.Right => "right",
        PointerButton.Middle => "middle",
        _ => "left",
    };

    /// <summary>What a scroll event does: zoom the local view, pan the local picture, or send a delta to the host.</summary>
    internal readonly record struct ScrollAction(bool Zoom, double Dx, double Dy, bool Pan = false)
    {
        // Only a plain, non-zero delta is sent to the host.
        public bool Sends => !Zoom && !Pan && (Dx != 0 || Dy != 0);
    }

    /// <summary>The picture's current pan and how far it may pan on each axis.</summary>
    internal readonly record struct PanRoom(double PanX, double PanY, double Mx, double My)
    {
        /// <summary>
        /// This takes a snapshot of the current pan and its limits, for the swipe tracker to decide
        /// between panning and scrolling.
        /// </summary>
        public static PanRoom Of(ViewportState view, ScryRect picture, double w, double h)
        {
            (double mx, double my) = ViewportMath.PanLimits(w, h, picture.Width, picture.Height);
            return new PanRoom(view.PanX, view.PanY, mx, my);
        }
    }

    /// <summary>The details read from a scroll event; <c>Complete</c> is false when the direction couldn't be read.</summary>
    internal readonly record struct ScrollRead(Gdk.ScrollUnit Unit, Gdk.ScrollDirection Direction, Gdk.ModifierType State, bool Complete);

    /// <summary>
    /// These values do not follow GTK's button numbers, and ButtonOf does the conversion.
    /// </summary>
    public enum PointerButton
    {
        Left = 0,
        Right = 1,
        Middle = 2,
    }
}
