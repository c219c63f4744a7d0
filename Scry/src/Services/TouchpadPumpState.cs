namespace Scry.Services;

/// <summary>
/// When to run the mouse channel's no-move checkpoint: while a gesture is in hand, and only
/// while something is actually touching the touchpad.
/// </summary>
/// <remarks>
/// Contacts are what turn it on, and on their own they would not turn it back off: a finger
/// straying past the surface stops reporting. The Windows recognizer's own verdicts bound the
/// first contact from both ends, and the only thing that outlasts the verdicts is the
/// recognizer's inertia, which is the picture still decelerating under the fingers that started it.
///
/// The idle window is the backstop for what no event says: the cable severed or the host
/// restarted while fingers were down, which ends every stream at once and names none of them.
/// </remarks>
public sealed class TouchpadPumpState
{
    /// <summary>
    /// Comfortably past any inter-contact silence the touchpad reports while a finger is down,
    /// and short enough that a touch stranded by a dead channel does not hold the pump for long.
    /// </summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMilliseconds(750);

    private bool _contact;
    private bool _active;
    private TimeSpan _lastReport;

    public bool Pumping { get; private set; }

    /// <summary>
    /// Whether an interaction is under way on the picture, and the position therefore must not
    /// be touched between checkpoints.
    /// </summary>
    public bool Interacting { get; private set; }

    public bool OwnsGesture => _contact && _active;

    /// <summary>
    /// A contact turns the pump on but not the gesture. OwnsGesture also needs Running or Inertia
    /// from StatusChanged.
    /// </summary>
    public void ContactTaken(TimeSpan now)
    {
        _contact = true;
        _lastReport = now;
        Pumping = true;
    }

    public void StatusChanged(TouchpadGesture.Status previous, TouchpadGesture.Status current, TimeSpan now)
    {
        // Every status report refreshes the idle window, even one that repeats the status, so a
        // gesture resting in one pose is not timed out.
        _lastReport = now;
        if (current == previous)
        {
            return;
        }

        bool wasActive = IsActive(previous);
        _active = IsActive(current);
        if (_active)
        {
            Pumping = true;
            return;
        }

        // Anything that is not a running gesture means the recognizer's own contact ended with
        // it; the idle window backstops the report that never comes.
        if (wasActive)
        {
            // Only a change from active to inactive stops the pump. Resting statuses that were
            // never active leave a contact-started pump to the idle timeout.
            Stop();
        }
    }

    /// <summary>
    /// An interaction beginning or ending on the picture: a beginning starts the pump, and an
    /// ending stops it unless a gesture is still running.
    /// </summary>
    public void Interaction(bool begin, TimeSpan now)
    {
        _lastReport = now;
        Interacting = begin;
        if (begin)
        {
            Pumping = true;
            return;
        }

        // A running gesture keeps the pump going past the end of the interaction; it stops
        // once the gesture itself ends or goes quiet.
        if (!_active)
        {
            // Only Pumping is cleared here; the contact flag stays set until Stop.
            Pumping = false;
        }
    }

    /// <summary>Any report at all, which is what keeps a gesture that has camped on one pose alive.</summary>
    public void Heard(TimeSpan now) => _lastReport = now;

    /// <summary>Call after each pump: the pump exists to chase pan clamping, which has not ended while a gesture still owns the surface.</summary>
    public void AfterUpdate(TimeSpan now)
    {
        // An active gesture is timed out here as well: a dead channel sends no report that ends
        // it, so only the idle window can.
        if (now - _lastReport > IdleTimeout)
        {
            _active = false;
            Stop();
        }
    }

    private void Stop()
    {
        // A gesture rejected rather than ended fires no closing report, so the interaction
        // lockout is dropped here too rather than held past every gesture.
        _contact = false;
        Interacting = false;
        Pumping = false;
    }

    private static bool IsActive(TouchpadGesture.Status status) =>
        status is TouchpadGesture.Status.Running or TouchpadGesture.Status.Inertia;
}
