using System.Diagnostics;

namespace Scry.Onboarding;

/// <summary>
/// The trial door's arming guard. A click counts as a choice only once the door has been
/// up for <see cref="ArmDelay"/> since it was last shown.
/// </summary>
public sealed class TrialDoorArming
{
    /// <summary>How long after the door is shown it becomes armed.</summary>
    public static readonly TimeSpan ArmDelay = TimeSpan.FromMilliseconds(1500);
    private readonly Func<TimeSpan> _now;
    private TimeSpan? _shownAt;
    private readonly object _gate = new();

    /// <param name="monotonicNow">Injectable for tests; defaults to the process's monotonic clock.</param>
    public TrialDoorArming(Func<TimeSpan>? monotonicNow = null) => _now = monotonicNow ?? MonotonicNow;

    /// <summary>Monotonic time since process start.</summary>
    internal static TimeSpan MonotonicNow() => Stopwatch.GetElapsedTime(0);

    /// <summary>Stamps the door's show. The door arms <see cref="ArmDelay"/> later.</summary>
    public void Shown()
    {
        // The lock keeps readers from seeing a torn timestamp.
        lock (_gate)
        {
            // Each new show restamps, so showing again starts the 1.5 second wait from zero.
            _shownAt = _now();
        }
    }

    /// <summary>How long the door has been up, or <c>null</c> when it has never been stamped.</summary>
    public TimeSpan? OnShowFor
    {
        get
        {
            TimeSpan shownAt;
            lock (_gate)
            {
                if (_shownAt is not { } ts)
                {
                    return null;
                }

                shownAt = ts;
            }

            // The clock is read outside the lock; only the stored stamp needs its protection.
            return _now() - shownAt;
        }
    }

    /// <summary>
    /// Whether the door has been up for at least <see cref="ArmDelay"/>, so that a click now
    /// is a choice.
    /// </summary>
    public bool IsArmed => OnShowFor is { } shown && shown >= ArmDelay;

    /// <summary>
    /// How long until the door is armed: <see cref="TimeSpan.Zero"/> once it is, and
    /// <see cref="ArmDelay"/> when it has never been shown.
    /// </summary>
    public TimeSpan UntilArmed => OnShowFor is { } shown
        ? (ArmDelay - shown is var left && left > TimeSpan.Zero ? left : TimeSpan.Zero)
        : ArmDelay;
}

/// <summary>
/// Coalesces presentation events. The first one admits, and any event inside the twin window
/// of the last admitted or presented one passes aside.
/// </summary>
public sealed class WindowReturn
{
    /// <summary>The default coalescing window: a second presentation event inside this of the last admitted one passes aside.</summary>
    public static readonly TimeSpan DefaultTwinWindow = TimeSpan.FromMilliseconds(750);
    private readonly long _twinWindowMs;
    private readonly Func<long> _nowMs;
    private long? _lastAdmittedMs;

    /// <param name="twinWindow">The coalescing window (defaults to 0.75s).</param>
    /// <param name="nowMs">Injectable monotonic clock in milliseconds; defaults to <see cref="Environment.TickCount64"/>.</param>
    public WindowReturn(TimeSpan? twinWindow = null, Func<long>? nowMs = null)
    {
        // Fractions of a millisecond in the window are dropped.
        _twinWindowMs = (long)(twinWindow ?? DefaultTwinWindow).TotalMilliseconds;
        _nowMs = nowMs ?? (static () => Environment.TickCount64);
    }

    /// <summary>Notes that a return was presented just now, so presentation events inside the twin window of it pass aside.</summary>
    public void Presented() => _lastAdmittedMs = _nowMs();

    /// <summary>Whether this presentation event should present: the first of a burst does (and starts it), one inside the window of it passes aside.</summary>
    public bool Admit()
    {
        var now = _nowMs();
        // A clock reading earlier than the last admit gives a negative gap and admits. With a 750
        // ms window, events 200 ms after an admit are refused and at 750 ms are admitted.
        if (_lastAdmittedMs is { } last && now - last is >= 0 and var gap && gap < _twinWindowMs)
        {
            return false;
        }

        // Only an admitted event moves the window, so a steady stream of refused events cannot
        // hold it shut.
        _lastAdmittedMs = now;
        return true;
    }
}
