namespace Scry.Gtk;

/// Schedules a single deferred redraw that fires once a condition is armed, re-checking on
/// wall-clock timeouts. Scheduling again cancels the pending timer.
internal sealed class DoorArmRedraw
{
    private readonly Func<uint, Func<bool>, uint> _addTimeout;
    private readonly Action<uint> _removeTimeout;
    private uint _source;

    public DoorArmRedraw() : this(
        (ms, tick) => GLib.Functions.TimeoutAdd(0, ms, new GLib.SourceFunc(() => tick())),
        id => GLib.Functions.SourceRemove(id))
    {
    }

    /// <summary>
    /// Lets the timer calls be swapped out so scheduling can run without a GLib main loop.
    /// </summary>
    internal DoorArmRedraw(Func<uint, Func<bool>, uint> addTimeout, Action<uint> removeTimeout)
    {
        _addTimeout = addTimeout;
        _removeTimeout = removeTimeout;
    }

    /// Schedules one redraw for the moment `armed()` turns true, waiting in slices given by
    /// `untilArmed()` so a moved deadline re-times a pending wait.
    public void Schedule(Func<bool> armed, Func<TimeSpan> untilArmed, Action redraw)
    {
        // Removes the pending timer first, so at most one timer and one redraw are ever pending
        // per instance.
        if (_source != 0)
        {
            _removeTimeout(_source);
        }

        _source = 0;
        Wait(armed, untilArmed, redraw);
    }

    private void Wait(Func<bool> armed, Func<TimeSpan> untilArmed, Action redraw)
    {
        // Each slice rereads untilArmed, so a deadline that moves while waiting is picked up on
        // the next tick.
        _source = _addTimeout(TimerMs(untilArmed()), () =>
        {
            // The id is cleared before the callback runs, because returning false ends this GLib
            // source. A later Schedule must not remove an id that is already gone.
            _source = 0;
            if (armed())
            {
                redraw();
            }
            else
            {
                Wait(armed, untilArmed, redraw);
            }

            return false;
        });
    }

    /// Milliseconds before the deadline, rounded up and floored at 1 so a deadline
    /// just behind us still fires within a tick.
    internal static uint TimerMs(TimeSpan wait) =>
        (uint)Math.Max(1, Math.Ceiling(wait.TotalMilliseconds));
}
