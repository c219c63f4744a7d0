using Microsoft.Extensions.Logging;

namespace Scry.Host.Relay;

/// <summary>
/// Bridges the existing <see cref="AgentManager"/> machinery to the
/// <see cref="ISignalingDataChannelSink"/> contract expected by
/// <see cref="SignalingPeer"/>.
///
/// <para>
/// Two responsibilities:
/// </para>
/// <list type="number">
///   <item>Translate <see cref="AgentSessionTransport"/> (the IPC-layer handle)
///         into <see cref="IAgentSessionTransport"/> (the signaling-layer
///         handle) and, on transport disconnect, clear the adapter back to null
///         so the signaling caller falls back to <c>data_channel_unavailable</c>
///         rather than trying to write to a dead channel.</item>
///   <item>Re-host the agent read loop. After <see cref="AgentManager"/>
///         authenticates, it stops reading; we start a read loop here that
///         decodes envelopes and fires the signaling event surface.</item>
/// </list>
/// </summary>
public sealed class AgentManagerAdapter : IAgentManager, ISecureAgentManager, IDisposable
{
    /// <summary>
    /// Every field below is guarded by _stateLock except _disposed, which the lifecycle handlers
    /// read without locking.
    /// </summary>
    private readonly AgentManager _inner;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<AgentManagerAdapter>? _log;
    private readonly object _stateLock = new();

    private AgentSessionTransportAdapter? _currentAdapter;
    /// <summary>
    /// -1 means no primary transport; OnTransportLost compares against this, so it must be reset
    /// together with _currentAdapter.
    /// </summary>
    private int _currentSessionId = -1;
    private bool _disposed;

    /// <summary>
    /// Per-session diagnostic-agent secure-desktop transports. Keyed
    /// by sessionId since multiple sessions can hold their own tokens at once.
    /// </summary>
    private readonly Dictionary<int, AgentSessionTransportAdapter> _secureAdapters = new();

    // Cached lock state per sessionId. Populated through ReportSessionLockState
    // so the deferred-start race has a synchronous answer instead of a pipe round-trip.
    private readonly HashSet<int> _lockedSessions = new();

    /// <summary>
    /// How long <see cref="EnsureAgentForActiveSessionAsync"/> waits for a newly
    /// launched agent's IPC link to authenticate before degrading to null. Must
    /// cover the agent's process start + IPC connect + Hello/Welcome handshake;
    /// generous enough to not fire on a legitimately slow box, short enough that
    /// a genuinely stuck handshake can't hang the capture.
    /// </summary>
    private static readonly TimeSpan TransportReadyTimeout = TimeSpan.FromSeconds(12);

    public AgentManagerAdapter(AgentManager inner, ILoggerFactory loggerFactory, ILogger<AgentManagerAdapter>? log = null)
    {
        _inner = inner;
        _loggerFactory = loggerFactory;
        _log = log;

        // These subscriptions are undone in Dispose; any new handler on _inner needs a matching
        // unsubscribe there.
        _inner.TransportEstablished += OnTransportEstablished;
        _inner.TransportLost += OnTransportLost;
        _inner.AgentCrashed += OnAgentCrashed;
    }

    public IAgentSessionTransport? CurrentTransport
    {
        get
        {
            lock (_stateLock) return _currentAdapter;
        }
    }

    public event Action<IAgentSessionTransport?>? TransportChanged;

    public async Task<IAgentSessionTransport?> EnsureSecureAgentForSessionAsync(
        int sessionId, CancellationToken ct = default)
    {
        // Fast path: if we already have a live secure adapter for THIS exact
        // sessionId, reuse it. Cross-session reuse could hand a token
        // issued for session N to a connection now requesting session N+1
        // -- the agent's session binding would reject the mismatch, but
        // we don't even give it the chance.
        lock (_stateLock)
        {
            if (_secureAdapters.TryGetValue(sessionId, out var existing) &&
                existing.IsConnected)
            {
                return existing;
            }
        }

        // The lock is released across this await, so two callers for the same session can both get
        // here; the later one replaces the earlier adapter below.
        var transport = await _inner.EnsureSecureWorkerForSessionAsync(sessionId, ct)
            .ConfigureAwait(false);
        if (transport is null)
        {
            _log?.LogWarning(
                "EnsureSecureAgentForSessionAsync({SessionId}) returned no transport",
                sessionId);
            return null;
        }

        var adapter = new AgentSessionTransportAdapter(
            transport,
            _loggerFactory.CreateLogger<AgentSessionTransportAdapter>());

        // Auto-cleanup on transport disconnect: if the IPC link died, drop our
        // reference so the next caller gets a fresh worker rather than being
        // handed a disposed handle.
        adapter.OnDisconnected += reason =>
        {
            lock (_stateLock)
            {
                // The reference check matters: after a replacement, the old adapter's disconnect
                // still fires with the same sessionId.
                if (_secureAdapters.TryGetValue(sessionId, out var current) &&
                    ReferenceEquals(current, adapter))
                {
                    _secureAdapters.Remove(sessionId);
                }
            }
            _log?.LogInformation(
                "Secure transport lost for sessionId={SessionId}: {Reason}",
                sessionId, reason);
        };

        AgentSessionTransportAdapter? old = null;
        lock (_stateLock)
        {
            // The replaced adapter is taken out under the lock but disposed outside it, because
            // DisposeAsync awaits the read loop and must not run while the lock is held.
            if (_secureAdapters.TryGetValue(sessionId, out old))
            {
                _secureAdapters.Remove(sessionId);
            }
            _secureAdapters[sessionId] = adapter;
        }
        if (old is not null)
        {
            // Disposal is fire-and-forget so the caller gets the new adapter without waiting on
            // the old pipe's teardown.
            _ = Task.Run(async () =>
            {
                try { await old.DisposeAsync().ConfigureAwait(false); }
                catch { }
            });
        }

        // The read loop starts only after the adapter is in the map, so a disconnect raised by the
        // loop always finds its own entry to remove.
        adapter.StartReadLoop();
        _log?.LogInformation(
            "Secure transport adapter wrapped for sessionId={SessionId}", sessionId);
        return adapter;
    }

    public event Action<int>? SessionUnlocked;
    public event Action<int>? SessionLocked;

    public bool IsSessionLocked(int sessionId)
    {
        lock (_stateLock)
        {
            return _lockedSessions.Contains(sessionId);
        }
    }

    /// <summary>
    /// Pipe pump callback. Updates the local cache and
    /// fires SessionUnlocked/SessionLocked so subscribers can retry the
    /// deferred-start path when a session transitions to unlocked.
    /// </summary>
    public void ReportSessionLockState(int sessionId, bool locked)
    {
        _log?.LogInformation(
            "Session {SessionId} reported {State}",
            sessionId, locked ? "locked" : "unlocked");
        // The cache is updated before the events fire, so a SessionUnlocked subscriber that calls
        // IsSessionLocked already sees the new state.
        lock (_stateLock)
        {
            if (locked) _lockedSessions.Add(sessionId);
            else _lockedSessions.Remove(sessionId);
        }
        // One throwing subscriber stops the remaining subscribers for this call, but the exception
        // never reaches the pipe pump.
        try
        {
            if (locked) SessionLocked?.Invoke(sessionId);
            else SessionUnlocked?.Invoke(sessionId);
        }
        catch (Exception ex)
        {
            _log?.LogDebug(ex, "Session lock-state subscriber threw");
        }
    }

    public async Task StopSecureAgentForSessionAsync(
        int sessionId, CancellationToken ct = default)
    {
        // The entry is removed before the worker is stopped, so a concurrent
        // EnsureSecureAgentForSessionAsync cannot hand out the adapter that is being torn down.
        AgentSessionTransportAdapter? drop = null;
        lock (_stateLock)
        {
            if (_secureAdapters.TryGetValue(sessionId, out drop))
            {
                _secureAdapters.Remove(sessionId);
            }
        }
        await _inner.StopSecureWorkerForSessionAsync(sessionId, ct).ConfigureAwait(false);
        if (drop is not null)
        {
            try { await drop.DisposeAsync().ConfigureAwait(false); }
            catch { /* best-effort */ }
        }
    }

    public async Task<IAgentSessionTransport?> EnsureAgentForActiveSessionAsync(CancellationToken ct = default)
    {
        var resolvedSessionId = await _inner.EnsureAgentForActiveSessionAsync(ct)
            .ConfigureAwait(false);
        if (resolvedSessionId is null)
        {
            _log?.LogDebug("EnsureAgentForActiveSession: no interactive session");
            return null;
        }

        // "Active" can be already true while the agent it caused to launch is
        // still starting. Don't close early just because the session was
        // recorded: if the pipe/IPC handshake for this just-launched agent has
        // not yet landed CurrentTransport must be awaited until it
        // does, otherwise the capture falls through to no-encoder even
        // though this agent connects a moment later. If this session already
        // had a live agent, CurrentTransport is already set and returns before
        // waiting.
        var ready = new TaskCompletionSource<IAgentSessionTransport?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        void OnChanged(IAgentSessionTransport? t)
        {
            // Null notifications (transport lost) are ignored; only a live transport completes the
            // wait, and otherwise the timeout ends it.
            if (t is not null)
            {
                lock (_stateLock)
                {
                    if (_currentSessionId != resolvedSessionId.Value) return;
                }
                ready.TrySetResult(t);
            }
        }

        // The handler is subscribed before _currentAdapter is checked, so a transport established
        // between the check and the await is not missed.
        TransportChanged += OnChanged;
        try
        {
            lock (_stateLock)
            {
                if (_currentAdapter is { } existing && _currentSessionId == resolvedSessionId.Value)
                {
                    return existing;
                }
            }

            // The linked source ends the wait on either caller cancellation or the 12 s timeout;
            // both produce a null result rather than an exception.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TransportReadyTimeout);

            // The callback completes with null instead of cancelling, so cancellation by the
            // caller also returns null and does not throw.
            using var reg = timeoutCts.Token.Register(
                static s => ((TaskCompletionSource<IAgentSessionTransport?>)s!).TrySetResult(null),
                ready);

            var transport = await ready.Task.ConfigureAwait(false);
            if (transport is null)
            {
                _log?.LogWarning(
                    "EnsureAgentForActiveSession: agent launched for an active session but its transport handshake did not complete within {TimeoutSeconds}s.",
                    TransportReadyTimeout.TotalSeconds);
            }

            return transport;
        }
        finally
        {
            TransportChanged -= OnChanged;
        }
    }

    // --- privates ---------------------------------------------------

    private void OnTransportEstablished(int sessionId, AgentSessionTransport transport)
    {
        // This check runs without the lock, so a notification that races with Dispose can still
        // install an adapter after teardown.
        if (_disposed) return;

        var adapter = new AgentSessionTransportAdapter(
            transport,
            _loggerFactory.CreateLogger<AgentSessionTransportAdapter>());

        IAgentSessionTransport? old;
        lock (_stateLock)
        {
            old = _currentAdapter;
            // Last established wins: the primary slot holds one session's transport, and a new one
            // for any session displaces the previous one.
            _currentAdapter = adapter;
            _currentSessionId = sessionId;
        }

        _log?.LogInformation(
            "Transport adapter wrapped for sessionId={SessionId}",
            sessionId);

        if (old is AgentSessionTransportAdapter priorAdapter)
        {
            _ = Task.Run(async () =>
            {
                try { await priorAdapter.DisposeAsync().ConfigureAwait(false); }
                catch { /* best-effort */ }
            });
        }

        // Subscribers are notified before the read loop starts, so they can attach frame handlers
        // without missing the first envelopes.
        try
        {
            // Subscribers run on the same control lane that produced this
            // notification. Let event handlers schedule heavy work instead of
            // running it inline here.
            TransportChanged?.Invoke(adapter);
        }
        catch
        {
            // subscriber misbehavior shouldn't break the read loop
        }

        adapter.StartReadLoop();
    }

    private void OnTransportLost(int sessionId)
    {
        if (_disposed) return;
        AgentSessionTransportAdapter? dropped = null;
        lock (_stateLock)
        {
            // A loss report for a session that has since been replaced is ignored, so a stale
            // notification never clears the newer transport.
            if (_currentSessionId == sessionId)
            {
                dropped = _currentAdapter;
                _currentAdapter = null;
                _currentSessionId = -1;
            }
        }

        if (dropped is not null)
        {
            _log?.LogInformation("Transport lost for sessionId={SessionId}", sessionId);
            // Subscribers hear null before disposal begins, so they stop writing before the
            // channel closes.
            try { TransportChanged?.Invoke(null); } catch { }
            _ = Task.Run(async () =>
            {
                try { await dropped.DisposeAsync().ConfigureAwait(false); }
                catch { /* best-effort */ }
            });
        }
    }

    private void OnAgentCrashed(object? sender, AgentCrashedEventArgs args)
    {
        // A crash is handled the same way as a lost link; if the link is also reported lost, the
        // second call is a no-op because the slot is already cleared.
        OnTransportLost(args.SessionId);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Not atomic; Dispose assumes a single caller.
        _disposed = true;

        _inner.TransportEstablished -= OnTransportEstablished;
        _inner.TransportLost -= OnTransportLost;
        _inner.AgentCrashed -= OnAgentCrashed;

        AgentSessionTransportAdapter? current;
        AgentSessionTransportAdapter[] secure;
        lock (_stateLock)
        {
            current = _currentAdapter;
            _currentAdapter = null;
            _currentSessionId = -1;
            secure = _secureAdapters.Values.ToArray();
            _secureAdapters.Clear();
        }

        // Best-effort synchronous tear-down; the agent is short-lived and the
        // host is usually shutting down anyway.
        if (current is not null)
        {
            // Each wait is capped at 2 s, so in the worst case shutdown blocks for 2 s times one
            // plus the number of secure adapters.
            try { current.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2)); }
            catch { }
        }
        foreach (var adapter in secure)
        {
            try { adapter.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2)); }
            catch { }
        }
    }
}
