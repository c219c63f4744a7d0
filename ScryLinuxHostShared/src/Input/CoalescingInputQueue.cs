namespace ScryLinuxHost.Shared.Input;

/// <summary>
/// Single-producer/single-consumer queue for realtime input messages.
/// High-rate coalescible inputs replace the newest queued item when that
/// item is coalescible too, always retaining the freshest coordinate or
/// scroll vector. Discrete inputs (button edges, key events, clipboard
/// stamps) remain FIFO.
/// </summary>
public sealed class CoalescingInputQueue<T>
{
    private readonly Func<T, bool> _isCoalescible;
    private bool _completed;
    private readonly object _gate = new();
    private readonly LinkedList<T> _items = new();
    /// <summary>
    /// Max count 1 makes this a wakeup flag, not an item count. After each wake the consumer must
    /// loop TryDequeue until it returns false.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    public CoalescingInputQueue(Func<T, bool> isCoalescible)
    {
        _isCoalescible = isCoalescible;
    }

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _items.Count;
            }
        }
    }

    public void Enqueue(T item)
    {
        lock (_gate)
        {
            // Once completed, new items are dropped silently. Items already queued can still be
            // dequeued.
            if (_completed)
            {
                return;
            }

            var last = _items.Last;
            // Only the tail is replaced, so pointer input never merges across a discrete event.
            // Queuing move1, move2, click, move3 leaves [move2, click, move3].
            if (_isCoalescible(item) && last is not null && _isCoalescible(last.Value))
            {
                last.Value = item;
            }
            else
            {
                _items.AddLast(item);
            }
        }

        Signal();
    }

    public bool TryDequeue(out T? item)
    {
        lock (_gate)
        {
            var node = _items.First;
            if (node is not null)
            {
                item = node.Value;
                _items.RemoveFirst();
                return true;
            }
        }

        item = default;
        return false;
    }

    public void Wait(CancellationToken ct)
    {
        _signal.Wait(ct);
    }

    public Task WaitAsync(CancellationToken ct)
    {
        return _signal.WaitAsync(ct);
    }

    public void Complete()
    {
        lock (_gate)
        {
            if (_completed)
            {
                return;
            }

            _completed = true;
        }

        // Wakes a waiting consumer, which may then find the queue empty.
        Signal();
    }

    private void Signal()
    {
        try
        {
            // Two signallers can both see zero; the SemaphoreFullException catch absorbs the
            // loser.
            if (_signal.CurrentCount == 0)
            {
                _signal.Release();
            }
        }
        catch (SemaphoreFullException)
        {
            // A wakeup token is already pending; the consumer will drain the
            // full queue and re-enter the wait when needed.
        }
        catch (ObjectDisposedException)
        {
            // Tear-down path races the consumer; swallowing is safe.
        }
    }
}
