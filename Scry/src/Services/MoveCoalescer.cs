#if WINDOWS
namespace Scry.Services;

/// <summary>
/// Holds pointer moves to at most one per <see cref="Interval"/>: a move offered after the interval
/// goes at once, a quicker one is held (replacing any held one) until it is drained or flushed.
/// Times are the session's input clock.
/// </summary>
internal sealed class MoveCoalescer
{
    /// <summary>The shortest gap between two sent moves (about 120 per second).</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(8);

    private (double X, double Y)? _held;
    private TimeSpan? _lastSent;

    public bool HasPending => _held is not null;

    /// <summary>True when the move is due now (<paramref name="due"/> is it); false when it is held.</summary>
    public bool Offer(double x, double y, TimeSpan now, out (double X, double Y) due)
    {
        if (_held is null && (_lastSent is not { } last || now - last >= Interval))
        {
            _lastSent = now;
            due = (x, y);
            return true;
        }
        _held = (x, y);
        due = default;
        return false;
    }

    /// <summary>Takes the held move whatever its time (before a click or key, or a slot change).</summary>
    public bool TryFlush(TimeSpan now, out (double X, double Y) held)
    {
        held = _held ?? default;
        if (_held is null) return false;
        _held = null;
        _lastSent = now;
        return true;
    }

    /// <summary>Takes the held move once its interval has passed.</summary>
    public bool TryDrain(TimeSpan now, out (double X, double Y) held)
    {
        held = default;
        if (_held is null || (_lastSent is { } last && now - last < Interval)) return false;
        return TryFlush(now, out held);
    }

    public void Reset()
    {
        _held = null;
        _lastSent = null;
    }
}

/// <summary>
/// Remembers the last position sent on the unordered move lane, so an input that acts at the
/// pointer (button, scroll) can first repeat it on the ordered channel; a move sent on the ordered
/// channel makes that unnecessary.
/// </summary>
internal sealed class MoveLaneAnchor
{
    private (double X, double Y)? _laneOnly;

    /// <summary>Inputs the host applies at the pointer position.</summary>
    public static bool NeedsAnchor(string type) => type is "mouse-down" or "mouse-up" or "mouse-scroll";

    public void SentOnLane(double x, double y) => _laneOnly = (x, y);

    public void SentOrdered() => _laneOnly = null;

    /// <summary>The lane-only position, once.</summary>
    public bool TryTake(out (double X, double Y) position)
    {
        position = _laneOnly ?? default;
        if (_laneOnly is null) return false;
        _laneOnly = null;
        return true;
    }

    public void Reset() => _laneOnly = null;
}
#endif
