namespace Scry.Services;

using System;
using Scry.Shared.Displays;

/// <summary>
/// Tells the main and the second video stream apart by the mid on each frame.
/// The first frame on the first video line names the main mid when none is known;
/// the inventory names the second one. A frame with an unknown mid is dropped
/// while a second display is awaited, or while it carries the mid the host just
/// retired from the second display; any other becomes the new main mid.
/// </summary>
public sealed class SecondVideoRouter
{
    /// <summary>
    /// One lock guards every field, so a route decision and an inventory update never interleave.
    /// </summary>
    private readonly object _lock = new();
    private string _mainMid;
    private string _secondMid;
    private bool _awaitingSecondMid;
    private string _retiredMid;
    private TimeSpan _retiredAt;

    public enum Route
    {
        Main,
        Second,
        Drop,
    }

    public string MainMid
    {
        get
        {
            lock (_lock)
            {
                return _mainMid;
            }
        }
    }

    public string SecondMid
    {
        get
        {
            lock (_lock)
            {
                return _secondMid;
            }
        }
    }

    /// Installs the mid the host named for the second display. A replaced mid is
    /// kept as retired for a grace period.
    public void Update(string namedMid, bool awaiting, TimeSpan now)
    {
        lock (_lock)
        {
            // A mid is retired only when a different, non-null mid replaces it. Clearing the
            // second mid to null also retires the old one.
            if (_secondMid != null && _secondMid != namedMid)
            {
                _retiredMid = _secondMid;
                _retiredAt = now;
            }
            _secondMid = namedMid;
            // Only wait for a second mid while none is named.
            _awaitingSecondMid = awaiting && namedMid == null;
            // A mid named again as second stops counting as retired.
            if (namedMid != null && _retiredMid == namedMid)
            {
                _retiredMid = null;
            }
            // A mid now named as second no longer counts as the main one.
            if (namedMid != null && _mainMid == namedMid)
            {
                _mainMid = null;
            }
        }
    }

    public Route RouteFrame(string mid, bool firstVideoLine, TimeSpan now)
    {
        lock (_lock)
        {
            // This is checked before the main mid. While no second mid is named, a frame with a
            // null mid can still fall through to the main checks.
            if (_secondMid != null && mid == _secondMid)
            {
                return Route.Second;
            }
            if (mid == _mainMid)
            {
                return Route.Main;
            }
            // The first video line adopts its mid as main only while no main mid is known.
            if (_mainMid == null && firstVideoLine)
            {
                _mainMid = mid;
                return Route.Main;
            }
            // An unknown mid may be the second encoder's before the inventory names
            // it, or a retired second mid still in flight; neither is main video.
            if (_awaitingSecondMid || IsRetired(mid, now))
            {
                return Route.Drop;
            }
            // Any other unknown mid replaces the main mid. A host that swaps its main stream is
            // followed with no separate notice.
            _mainMid = mid;
            return Route.Main;
        }
    }

    private bool IsRetired(string mid, TimeSpan now)
    {
        // Worked example: a mid retired at 10s with a grace of G is dropped until 10s+G. From then
        // on it becomes the main mid like any unknown one.
        return _retiredMid != null && mid == _retiredMid && now - _retiredAt < SecondDisplay.RetiredGrace;
    }

    /// <summary>
    /// _retiredAt is left as is. With _retiredMid null, IsRetired is false whatever it holds.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _mainMid = null;
            _secondMid = null;
            _awaitingSecondMid = false;
            _retiredMid = null;
        }
    }
}
