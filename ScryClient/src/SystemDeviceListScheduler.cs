using System;
using System.Threading;

namespace Scry.Client;

/// <summary>
/// <see cref="IDeviceListScheduler"/> over the system clock. Each
/// <see cref="After"/> is a one-shot <see cref="System.Threading.Timer"/> that
/// fires exactly once and disposes itself, so callers drive repetition (the
/// relay's alarm re-scheduling pattern, SPEC 3.3) by re-scheduling from within
/// the callback rather than holding a recurring timer.
/// </summary>
public sealed class SystemDeviceListScheduler : IDeviceListScheduler
{
    /// <summary>
    /// Shared by every client that takes the default; it holds no state, so one instance serves all
    /// callers.
    /// </summary>
    public static readonly SystemDeviceListScheduler Instance = new();

    public DateTimeOffset Now => DateTimeOffset.UtcNow;

    public IDisposable? After(TimeSpan delay, Action action)
    {
        // Negative delays are clamped so Timer, which rejects negatives other than infinite, fires
        // at once instead.
        var normalized = delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
        Timer? timer = null;
        // The period is infinite, so the callback runs once; the timer disposes itself in finally
        // after the action.
        timer = new Timer(_ =>
        {
            try { action(); }
            catch { /* Exceptions from scheduled work on a thread-pool timer must never propagate. */ }
            finally { timer?.Dispose(); }
        }, null, normalized, Timeout.InfiniteTimeSpan);
        // Disposing the returned handle before it fires cancels the callback; disposing after it
        // fired is harmless.
        return timer;
    }
}
