namespace ScryLinuxHost.Shared.Input;

using System;

/// <summary>
/// Converts macOS pixel scroll deltas into standard 120-unit wheel steps
/// (the protocol's scroll "notch"), carrying sub-notch remainder across
/// events so slow, small scrolls still accumulate into real wheel clicks
/// instead of being silently dropped. Pure math with no I/O -- the caller
/// passes a monotonic clock timestamp.
/// </summary>
public sealed class ScrollRemainder
{
    /// <summary>One wheel notch = 120 scroll units (WHEEL_DELTA convention).</summary>
    public const double Notch = 120.0;
    /// <summary>Cap on steps emitted per axis per call, regardless of input size.</summary>
    public const int MaxSteps = 8;
    /// <summary>After this much inactivity the remainder resets so scrolling far away doesn't lurch.</summary>
    public const long IdleResetMs = 500;

    /// <summary>
    /// long.MinValue marks "no event yet", so the first call never counts as idle and never resets
    /// the accumulators.
    /// </summary>
    private long _lastMs = long.MinValue;
    private double _accX;
    private double _accY;

    /// <summary>
    /// Adds a pixel delta to the accumulators and returns the whole wheel
    /// steps to emit on each axis (positive = scroll down/right, negative =
    /// up/left, matching the protocol's scroll convention).
    /// </summary>
    public (int StepsX, int StepsY) Add(double dx, double dy, long nowMs)
    {
        // Only a gap strictly longer than 500 ms resets; a gap of exactly 500 ms keeps the carried
        // remainder.
        if (_lastMs != long.MinValue && nowMs - _lastMs > IdleResetMs)
        {
            _accX = 0;
            _accY = 0;
        }
        _lastMs = nowMs;

        var stepsX = Step(ref _accX, dx);
        var stepsY = Step(ref _accY, dy);
        return (stepsX, stepsY);
    }

    private static int Step(ref double acc, double delta)
    {
        acc += delta;
        // Truncation rounds toward zero, so the remainder keeps the sign of the input: -250 emits
        // -2 and carries -10.
        var emit = (int)Math.Truncate(acc / Notch);
        emit = Math.Clamp(emit, -MaxSteps, MaxSteps);
        // Subtracting only what was emitted keeps the sub-notch part; 170 emits 1 and carries 50
        // to the next event.
        acc -= emit * Notch;

        // If still clamped (input was so large remainder is >= a full notch),
        // drop the excess rather than carrying it into the next event.
        if (Math.Abs(acc) >= Notch)
        {
            // This caps the carried remainder just under a notch: 1200 emits 8, leaves 240 and is
            // cut to 119, so no extra step follows.
            acc = Math.Sign(acc) * 119.0;
        }
        return emit;
    }
}
