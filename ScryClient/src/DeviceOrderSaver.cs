using System.Diagnostics.CodeAnalysis;

namespace Scry.Client;

/// <summary>The outcome of one order PUT.</summary>
/// <param name="Status">How the host answered, or that the request never completed.</param>
/// <param name="Order">The order the host reports it holds; <see langword="null"/> unless
/// <paramref name="Status"/> is <see cref="OrderSaveStatus.Saved"/>, and even then the
/// caller falls back to the sent order when it is missing.</param>
public readonly record struct OrderSaveResult(OrderSaveStatus Status, IReadOnlyList<string>? Order)
{
    public static OrderSaveResult Of(OrderSaveStatus status) => new(status, null);
}

/// <summary>
/// The device-list drag-reorder save: rows reorder instantly in the UI, the order is
/// debounced ~800 ms and PUT once, and a failed save keeps the dragged order under a
/// bounded background retry.
/// </summary>
/// <remarks>
/// Native order manager (device_list.rs). It owns only the dirty order, the
/// version counter, and the debounce/retry timers — the row data, dialog and network stay
/// with the caller. Every decision runs in lock steps: a superseded send exits without
/// firing <see cref="Saved"/> or <see cref="Failed"/>, and a failed settle that no longer
/// holds the dirty order under that version schedules nothing.
/// </remarks>
public sealed class DeviceOrderSaver : IDisposable
{
    /// <summary>The debounce window and the retry ladder (device_list.rs).</summary>
    public static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// Its length is the retry budget: three retries after the first send.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> RetryDelays = new[]
    {
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(8),
    };

    /// <summary>The native failure sentence (device_list.rs).</summary>
    public const string FailureText = "Couldn't save the new order. Check your connection.";

    private readonly IDeviceListScheduler _scheduler;
    private readonly Func<IReadOnlyList<string>, bool, Task<OrderSaveResult>> _put;
    private readonly object _gate = new();
    private List<string>? _dirty;
    private int _version;
    private IDisposable? _timer;
    private bool _disposed;

    /// <summary>
    /// <paramref name="put"/> PUTs the full order, renewing the token first when the bool
    /// is set. It should normalise every failure into a status rather than throw.
    /// </summary>
    public DeviceOrderSaver(
        IDeviceListScheduler scheduler,
        Func<IReadOnlyList<string>, bool, Task<OrderSaveResult>> put)
    {
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        _put = put ?? throw new ArgumentNullException(nameof(put));
    }

    /// <summary>The order the host has confirmed and the number of devices it covers, on
    /// final success — the host's own order wins, the caller forgets any saved order of its
    /// own for that email and reprojects.</summary>
    public event Action<IReadOnlyList<string>, int>? Saved;

    /// <summary>Fired once after the retry budget is exhausted — the caller shows
    /// <see cref="FailureText"/> and lets the 15 s poll settle the order.</summary>
    public event Action? Failed;

    /// <summary>The order waiting to be saved. Null when nothing is dirty.</summary>
    public IReadOnlyList<string>? DirtyOrder
    {
        get
        {
            lock (_gate)
            {
                return _dirty;
            }
        }
    }

    /// <summary>Whether an order has been dragged and not yet confirmed or cleared.</summary>
    public bool IsDirty
    {
        get
        {
            lock (_gate)
            {
                return _dirty is not null;
            }
        }
    }

    /// <summary>
    /// Mark an order dirty and (re)wait out <see cref="Debounce"/>. Resubmitting before the
    /// wait ends restarts it and abandons whatever earlier attempt was waiting or retrying
    /// (the latest order wins, device_list.rs). Synchronous — returning means the
    /// state changes and the timer are done; the actual PUT runs off the thread that fired
    /// this when the debounce elapses.
    /// </summary>
    public void Submit(IReadOnlyList<string> fullOrder)
    {
        ArgumentNullException.ThrowIfNull(fullOrder);
        int version;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // The order is copied, so later changes by the caller do not reach the pending save.
            _dirty = [.. fullOrder];
            // Each submit bumps the version, so a timer or in-flight send from an earlier submit
            // fails its version check and exits.
            version = unchecked(++_version);
            // Disposing the old timer restarts the debounce and drops any pending retry.
            _timer?.Dispose();
            _timer = _scheduler.After(Debounce, () => _ = SendAsync(version, 0));
        }
    }

    /// <summary>Drop the dirty order and its pending work without firing anything — the
    /// caller has confirmed the host's order independently (the saved poll that finally
    /// shows the dragged order, device_list.rs).</summary>
    public void ClearDirty()
    {
        lock (_gate)
        {
            _dirty = null;
            // The version bump also stops a send already in flight from firing Saved or Failed.
            unchecked { _version++; }
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>Cancel pending work: the retry loop must not keep probing the host after
    /// the window closes, and a stale timer callback's version can never match again.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _dirty = null;
            // Bumped even after disposal, so a callback captured before this can never match.
            _version++;
            _timer?.Dispose();
            _timer = null;
        }
    }

    private async Task SendAsync(int version, int retry)
    {
        List<string> order;
        lock (_gate)
        {
            // A callback that lost the race against Submit, ClearDirty or Dispose does nothing.
            if (_disposed || version != _version || _dirty is null)
            {
                return;
            }

            // The timer that called this has fired, so it is forgotten rather than disposed.
            _timer = null;
            // The send works on a copy, so the settled event reports exactly what was sent.
            order = [.. _dirty];
        }

        var result = await PutOnceAsync(order, renewToken: false).ConfigureAwait(false);
        // Only one renewed-token retry happens here; a second Unauthorized falls into the normal
        // retry ladder.
        if (result.Status is OrderSaveStatus.Unauthorized)
        {
            // An unauthorized answer gets one more try with a renewed token
            // (the outer `while` on Rust device_list.rs).
            result = await PutOnceAsync(order, renewToken: true).ConfigureAwait(false);
        }

        bool thisSend, give_up;
        IReadOnlyList<string> settled;
        // Settle under the save version as a lock step — a superseded send or an abandoned
        // save exits with no event and no timer (native save epoch/abandon, main.rs).
        lock (_gate)
        {
            // The version is rechecked after the await: a newer submit during the PUT wins and
            // this result is discarded.
            if (_disposed || version != _version)
            {
                return;
            }

            if (result.Status is OrderSaveStatus.Saved)
            {
                // A success with no order from the host settles on the order that was sent.
                settled = result.Order ?? order;
                _dirty = null;
                thisSend = true;
                give_up = false;
            }
            else if (result.Status is OrderSaveStatus.NotAvailable || retry >= RetryDelays.Count)
            {
                settled = order;
                thisSend = false;
                give_up = true;
            }
            else
            {
                settled = order;
                thisSend = false;
                give_up = false;
                var next = retry + 1;
                _timer?.Dispose();
                // Retry n waits RetryDelays[n], so the sends come at 0, +2, +4 and +8 s after the
                // debounce.
                _timer = _scheduler.After(RetryDelays[retry], () => _ = SendAsync(version, next));
            }
        }

        // Events fire outside the lock: a self-gated callback's whole point is that a late
        // one is harmless — and an event must never hold this lock back past the UI.
        if (thisSend)
        {
            try
            {
                Saved?.Invoke(settled, order.Count);
            }
            catch
            {
                // A UI consumer's failure must not leave the saver unable to settle.
            }
        }

        if (give_up)
        {
            try
            {
                Failed?.Invoke();
            }
            catch
            {
                // Same contract as Saved.
            }
        }
    }

    private async Task<OrderSaveResult> PutOnceAsync(IReadOnlyList<string> order, bool renewToken)
    {
        try
        {
            // Both synchronous throws and faulted tasks are caught here.
            return await _put(order, renewToken).ConfigureAwait(false);
        }
        catch
        {
            // A send site's contract is to normalise failures into a status, never to
            // throw — but a crash here would strand the dirty order forever, so a
            // violation records as a transient failure and enters the retry machinery.
            return OrderSaveResult.Of(OrderSaveStatus.Failed);
        }
    }
}
