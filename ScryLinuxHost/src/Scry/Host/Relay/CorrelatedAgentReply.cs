namespace Scry.Host.Relay;

/// <summary>
/// One request to the agent at a time, waiting for the reply that carries the request's id as its
/// correlation id. The waiter is opened (<see cref="Begin"/>) before the request is sent; replies that
/// come while the id is not yet known are held and sorted out by <see cref="Bind"/>: the one with the
/// id completes the wait, the others are handed back as ordinary updates.
/// </summary>
public sealed class CorrelatedAgentReply<T> where T : class
{
    private readonly object _lock = new();
    private TaskCompletionSource<T>? _waiter;
    private string? _id;
    private readonly List<(string Id, T Body)> _early = [];

    /// <summary>Opens the wait; the task completes with the matching reply.</summary>
    public Task<T> Begin()
    {
        lock (_lock)
        {
            _waiter = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            _id = null;
            _early.Clear();
            return _waiter.Task;
        }
    }

    /// <summary>
    /// Sets the request's id. A held reply with that id completes the wait; the last held reply
    /// with another id comes back in <paramref name="early"/> (true) to be handled as an update.
    /// </summary>
    public bool Bind(string? correlationId, out T? early)
    {
        lock (_lock)
        {
            _id = correlationId;
            early = null;
            foreach (var (id, body) in _early)
            {
                if (id == correlationId) _waiter?.TrySetResult(body);
                else early = body;
            }
            _early.Clear();
            return early is not null;
        }
    }

    /// <summary>True when the reply belongs to the open request (it is then consumed here).</summary>
    public bool TryAccept(string? correlationId, T body)
    {
        if (correlationId is null) return false;
        lock (_lock)
        {
            if (_waiter is null || _waiter.Task.IsCompleted) return false;
            if (_id is null)
            {
                _early.Add((correlationId, body));
                return true;
            }
            return correlationId == _id && _waiter.TrySetResult(body);
        }
    }

    /// <summary>Closes the request; a reply still held (never bound) comes back in <paramref name="leftover"/>.</summary>
    public bool End(out T? leftover)
    {
        lock (_lock)
        {
            leftover = _early.Count > 0 ? _early[^1].Body : null;
            _early.Clear();
            _waiter = null;
            _id = null;
            return leftover is not null;
        }
    }
}
