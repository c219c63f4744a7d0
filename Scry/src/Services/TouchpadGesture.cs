namespace Scry.Services;

/// <summary>
/// Turns touchpad contacts into pan and zoom for the remote picture: the surface-sized half of
/// gesture support, next to the contact channel that drives the cursor.
/// </summary>
/// <remarks>
/// Contact frames (TouchpadContactSource) say where each finger is and what fraction of the
/// surface it covers, but not which way it is moving, so a pan or a pinch cannot be recovered
/// from the contacts themselves. Raw contacts do not flow while the host offers Enhanced Pointer
/// Support, but the Windows gesture recognizer still runs inside the viewer and reports its verdict
/// through UiaGraphicRequestRaw: the contact Windows is already tracking with its verdict, plus the
/// running translate/scale/rotation while a gesture is in progress.
/// </remarks>
public sealed class TouchpadGesture
{
    /// <summary>Movement past this is the fingers moving, not lifting: the lift inside a double tap still carries a few pixels, and treating that as a pan would turn every double tap into a zoom. In window pixels, which on the host is what the Windows touchpad settings measure their moving finger threshold in.</summary>
    public const double Slop = 8;

    /// <summary>The tolerances used to read the raw report's transform rather than assume it moved: on transforms that round-trip through floating point an exact comparison is false about values that are equal, which would turn every rest report into a move.</summary>
    public const double ScaleEpsilon = 0.0001;

    /// <summary>
    /// Tolerance for the offsets, in the same units as the offsets themselves; it is absolute, not
    /// scaled the way ScaleEpsilon is in NearlyEqual.
    /// </summary>
    public const double OffsetEpsilon = 0.001;

    private double _lastScale = 1;
    private double _lastX;
    private double _lastY;
    private double _startScale = 1;
    /// <summary>
    /// Pending movement gathers only while Undecided and is zeroed whenever a gesture ends or turns
    /// into a pinch, so the next slop test starts from nothing.
    /// </summary>
    private double _pendingX;
    private double _pendingY;
    private readonly ITarget _target;

    /// <summary>What the recognizer last decided, whether or not it is acting on it: the pump and its idle window follow this, and the viewer logs the transitions.</summary>
    public Status LastStatus { get; private set; } = Status.Enabled;

    public TouchpadGesture(ITarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        _target = target;
    }
    /// <summary>
    /// Set once a running gesture has ended. After that, reports only update the last transform and
    /// never reach the target, until Running or Inertia comes again.
    /// </summary>
    private bool _ended;

    public Kind Current { get; private set; }

    /// <summary>
    /// True while the recognizer owns the touchpad's meaning, which holds through the inertia
    /// that follows a lift: that is still a gesture, and ending it there would hand back the click
    /// the host arms the moment contacts stop.
    /// </summary>
    public bool IsActive =>
        LastStatus is Status.Running or Status.Inertia;

    /// <summary>
    /// True while the remote picture no longer shows what it did when the recognizer started, so
    /// the viewer opens a pan and returns a zoom: a sub-slop pan leaves its offset behind and
    /// nothing else ever sends it back. The same transform with no gesture on it is a report the
    /// host repeats while rotating a finger, and counting that as a move would checkpoint every
    /// one of them and flood the mouse channel with offsets that cancel out.
    /// </summary>
    public bool TransformMoved =>
        !NearlyEqual(_lastScale, 1) ||
        Math.Abs(_lastX) > OffsetEpsilon ||
        Math.Abs(_lastY) > OffsetEpsilon;

    /// <returns>True when the transform should be returned; see TransformMoved.</returns>
    public bool OnStatusChanged(Status current, Status previous)
    {
        if (current == previous)
        {
            return false;
        }

        LastStatus = current;

        // Inertia counts as active, so a move from Inertia to a resting status still ends the
        // gesture and reports whether the transform moved.
        bool active = previous is Status.Running or Status.Inertia;
        if (current is Status.Running or Status.Inertia)
        {
            _ended = false;
            // inertia running on to a second use is still the first gesture, and closing it
            // would reopen the pan toward Initial the moment a second one began
            if (previous == Status.Inertia && current == Status.Running)
            {
                // Only the start scale is re-anchored. Without it, the scale left over from the
                // inertia would read as a pinch.
                _startScale = _lastScale;
            }
            // At Ready the element still reports the previous use's decay transform, which the
            // recognizer has taken no decision about. Reporting it as a pan anchors this gesture
            // off-center: the inertial pan keeps carrying the image after the fingers lift, and
            // this one appears to land where it ended.
            else if (!active)
            {
                _startScale = _lastScale;
            }
            return false;
        }

        // A resting status that follows another resting status changes no gesture state. Only the
        // change from active to rest closes one.
        if (!active)
        {
            return false;
        }

        EndGesture();
        _ended = true;
        // Only the end of a gesture ever asks the caller to return the transform. Transitions to
        // Running or Inertia always answer false.
        return TransformMoved;
    }

    /// <summary>
    /// A rest report arrived with the picture back at Initial, which is not a gesture but is a
    /// place this channel's state must follow: the transform values are absent while at rest, so
    /// the next recognized pan would otherwise measure from the last position it saw and open with
    /// an offset nobody asked for.
    /// </summary>
    public void TransformWasReset()
    {
        _lastScale = 1;
        _lastX = 0;
        _lastY = 0;
        _startScale = 1;
    }

    /// <summary>
    /// The recognizer has decided about a gesture it did not report beginning: the first report
    /// after one attached mid-gesture still carries the previous use's decay transform, and
    /// anchoring on that is what opens the second gesture away from the center.
    /// </summary>
    public void OnContentUpdated(double scale, double offsetX, double offsetY)
    {
        // A zero, negative or non-finite report is dropped before it can become a divisor: the
        // zoom factor below divides by the last scale, so only positive finite scales may be
        // stored there.
        if (!double.IsFinite(scale) || scale <= 0 || !double.IsFinite(offsetX) || !double.IsFinite(offsetY))
        {
            return;
        }

        if (_ended)
        {
            // The lift itself, and the inertia after it: that movement is the fingers settling, not another gesture
            _lastScale = scale;
            _lastX = offsetX;
            _lastY = offsetY;
            return;
        }

        bool scaleChanged = !NearlyEqual(scale, _lastScale);
        double deltaX = offsetX - _lastX;
        double deltaY = offsetY - _lastY;
        // A report equal to the last one, within tolerance, is ignored so that repeated rest
        // reports change nothing.
        if (!scaleChanged && Math.Abs(deltaX) < OffsetEpsilon && Math.Abs(deltaY) < OffsetEpsilon)
        {
            return;
        }

        // Once the scale departs from where this gesture began it is a pinch whatever it did
        // before: a pinch under way still carries the pan it started as.
        if (Current == Kind.Pinch || !NearlyEqual(scale, _startScale))
        {
            // Entering a pinch discards any pan still held back, so a pinch never sends the
            // partial pan that came before it.
            if (Current != Kind.Pinch)
            {
                Current = Kind.Pinch;
                _pendingX = 0;
                _pendingY = 0;
            }
            // The factor is relative to the previous report, not to the start. For example, 1.0 to
            // 1.2 and then 1.2 to 1.5 sends 1.2 and then 1.25, and their product is 1.5.
            double factor = scale / _lastScale;
            _lastScale = scale;
            _lastX = offsetX;
            _lastY = offsetY;
            // A pinch that only shifts its offsets updates the anchor without calling Zoom, so the
            // offsets are never sent as a pan.
            if (scaleChanged)
            {
                _target.Zoom(factor);
            }
            return;
        }

        _lastScale = scale;
        _lastX = offsetX;
        _lastY = offsetY;

        switch (Current)
        {
            case Kind.Pan:
                _target.Pan(deltaX, deltaY);
                return;
            case Kind.Scroll:
                _target.Scroll(deltaX, deltaY);
                return;
            case Kind.None when !_target.CanPanAtAll():
                // A surface with nothing past its edge decides here rather than waiting out a
                // slop it cannot satisfy: a gesture that first shifted and then scrolled would
                // otherwise open the picture by the height of its own toolbar.
                Current = Kind.Scroll;
                _target.Scroll(deltaX, deltaY);
                return;
        }

        // Undecided: hold the movement until it has gone somewhere, so a tap's lift cannot decide
        // the gesture it closes on its way.
        Current = Kind.Undecided;
        _pendingX += deltaX;
        _pendingY += deltaY;
        // The check uses the straight-line length of the accumulated movement. For example, 6
        // across and 6 down is about 8.49, which is past the slop of 8 and decides the gesture.
        if (Math.Sqrt((_pendingX * _pendingX) + (_pendingY * _pendingY)) <= Slop)
        {
            return;
        }

        // The held movement is copied and cleared before it is sent, so the whole amount goes out
        // exactly once, either as a pan or as a scroll.
        double pendingX = _pendingX;
        double pendingY = _pendingY;
        _pendingX = 0;
        _pendingY = 0;

        // Room is measured against where the picture already is: past the content only along the
        // axis the gesture is actually moving along wins its pan, while a first move along any
        // other axis settles as what touchpads do there rather than moving the picture to a place
        // it has already been.
        if (_target.HasPanRoom(pendingX, pendingY))
        {
            Current = Kind.Pan;
            _target.Pan(pendingX, pendingY);
        }
        else
        {
            Current = Kind.Scroll;
            _target.Scroll(pendingX, pendingY);
        }
    }

    private void EndGesture()
    {
        // The kind is read before it is reset, so the target hears PinchEnded and then
        // GestureEnded. An end with no gesture in hand calls neither.
        Kind ended = Current;
        Current = Kind.None;
        _pendingX = 0;
        _pendingY = 0;
        if (ended == Kind.Pinch)
        {
            _target.PinchEnded();
        }
        if (ended != Kind.None)
        {
            _target.GestureEnded();
        }
    }

    /// <summary>
    /// The tolerance is relative above a magnitude of 1 and absolute below it. For example, at
    /// scale 2 two values may differ by up to 0.0002 and still count as equal.
    /// </summary>
    private static bool NearlyEqual(double a, double b) =>
        Math.Abs(a - b) <= ScaleEpsilon * Math.Max(Math.Max(Math.Abs(a), Math.Abs(b)), 1);

    /// <summary>
    /// What the picture is taking the touchpad as, which only matters between two gestures: the
    /// inertia after a lift is already a decision about what those fingers mean.
    /// </summary>
    public enum Kind
    {
        /// <summary>No gesture in hand.</summary>
        None,

        /// <summary>The gesture has not moved far enough to be anything: holding the movement until it has gone somewhere.</summary>
        Undecided,

        Pinch,
        Pan,
        Scroll,
    }

    /// <summary>The recognizer's verdict, as reported by the host.</summary>
    /// <remarks>
    /// The decisions made on those reports cannot live in the host: where the picture has been
    /// panned to is known only over here, against the real surface.
    /// </remarks>
    public enum Status
    {
        Building,

        /// <summary>Away from the window, or the picture's backing is not in reach.</summary>
        Enabled,

        Disabled,

        /// <summary>Fingers down.</summary>
        Running,

        /// <summary>Released and decelerating.</summary>
        Inertia,

        Ready,

        Suspended,
    }

    /// <summary>The picture a gesture acts on: zoomed and panned, and told when nothing is.</summary>
    public interface ITarget
    {
        /// <summary>
        /// Whether the picture is being shown smaller than its backing, or has been panned off
        /// center: a gesture at rest has nothing to act on.
        /// </summary>
        bool CanPanAtAll();

        /// <summary>Whether the picture's content reaches past its edge along the movement's dominant axis.</summary>
        bool HasPanRoom(double dx, double dy);

        /// <summary>Dolly, anchored at the picture's center since the gesture's own position is not reported.</summary>
        void Zoom(double factor);

        /// <summary>By the movement itself, in the control's own units.</summary>
        void Pan(double dx, double dy);

        /// <summary>The host scrolls the application beneath the cursor, which is what two fingers over a touchpad mean there.</summary>
        void Scroll(double dx, double dy);

        /// <summary>The picture may be offered its own edges again, and will be once it is back at fit.</summary>
        void PinchEnded();

        /// <summary>
        /// The touchpad no longer means this, and whatever picks it up next will not be the cursor:
        /// fit the picture, so the cursor returns as the mapping it always was.
        /// </summary>
        void GestureEnded();
    }

    /// <summary>
    /// The switch an operator turns off when gestures get in the way.
    /// </summary>
    /// <remarks>
    /// The host applies the same name at launch. A host that never sees the variable reports
    /// contacts to a viewer deciding nothing with them. The switch is picked up on the next start,
    /// and a supervised session must not stop to take one.
    /// </remarks>
    public const string SwitchVariable = "SCRYHOST_TOUCHPAD_GESTURES";

    /// <summary>Whether the value turns the channel on: unset or empty means on.</summary>
    public static bool IsSwitchedOn(string? value)
    {
        string? trimmed = value?.Trim();
        // Trimming comes first, so a value of only spaces counts as empty and keeps the channel
        // on. Any text other than the listed off words also keeps it on.
        return string.IsNullOrEmpty(trimmed) ||
            (!trimmed.Equals("0", StringComparison.Ordinal) &&
             !trimmed.Equals("false", StringComparison.OrdinalIgnoreCase) &&
             !trimmed.Equals("off", StringComparison.OrdinalIgnoreCase) &&
             !trimmed.Equals("no", StringComparison.OrdinalIgnoreCase) &&
             !trimmed.Equals("disabled", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether a contact belongs to this channel: a touchpad whose session is actually alive, over
    /// a picture that has something to be worth catching.
    /// </summary>
    /// <remarks>
    /// A touchpad left alone after the session has gone would steal clicks and scrolls from the
    /// desktop for the rest of the process's life, and before the picture's first frame there is
    /// nothing to act on, so both are refused.
    /// </remarks>
    public static bool ShouldTakeContact(bool isTouchpad, bool frameReady, bool sessionLive, bool overPicture) =>
        isTouchpad && frameReady && sessionLive && overPicture;
}
