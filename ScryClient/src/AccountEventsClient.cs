using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Scry.Client;

/// <summary>
/// The host's authenticated account events WebSocket (SPEC 3.7): connect with a
/// short-life token as a query parameter, reconnect with ~2^n + jitter backoff
/// capped at 64s, send a text <c>{"type":"ping"}</c> heartbeat every 45s, and
/// coalesce every push-worthy inbound event into ONE <see cref="DevicesChanged"/>
/// within <see cref="CoalesceWindow"/>. The host additionally raises
/// <see cref="DevicesChangedDetail"/> with the parsed reason/deviceId.
///
/// Reconnect cadence is diagnostics input only (SPEC 16.6 S6-7/S9-3): the host
/// re-mints a fresh token and re-opens the socket, but must not modify
/// capture, encoding, or session behavior from this client's state.
///
/// Token rotation: the provider is asked for a cached token at every
/// (re)connect; after <see cref="FailuresBeforeForcedToken"/> consecutive
/// failures the next attempt forces fresh (SPEC 16.6 S9-3). At most ONE
/// forced mint per <see cref="ForcedTokenCooldown"/> is sent; sub-threshold
/// failures reuse the cache as before. A transport failure after the forced
/// mint still closes the socket and the next attempt falls back to the cached
/// mint behavior above — the client does not retry the forced mint per
/// failure, and never loops while the relay is unreachable.
/// </summary>
public sealed class AccountEventsClient : IDisposable
{
    /// <summary>
    /// Every devices_changed notice restarts this window, so a burst with gaps under 300 ms yields
    /// one DevicesChanged, 300 ms after the last notice.
    /// </summary>
    public static readonly TimeSpan CoalesceWindow = TimeSpan.FromMilliseconds(300);
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(45);

    /// <summary>Minimum spacing between forced-fresh mints (SPEC 16.6 S12-4).</summary>
    public static readonly TimeSpan ForcedTokenCooldown = TimeSpan.FromSeconds(300);

    /// <summary>Consecutive failures before the next attempt forces fresh.</summary>
    public const int FailuresBeforeForcedToken = 2;

    private readonly string _relayBaseUrl;
    private readonly Func<IAccountEventsSocket> _socketFactory;
    private readonly IDeviceListScheduler _scheduler;
    private readonly Func<double> _jitter;
    /// <summary>
    /// Guards all mutable fields below; events and socket I/O run outside it so handlers and awaits
    /// never hold the lock.
    /// </summary>
    private readonly object _gate = new();

    private Func<bool, Task<string>>? _tokenProvider;
    private IAccountEventsSocket? _socket;
    private CancellationTokenSource? _socketCts;
    private IDisposable? _reconnectTimer;
    private IDisposable? _heartbeatTimer;
    private IDisposable? _coalesceTimer;
    /// <summary>
    /// Capped at 6 by ScheduleReconnect, which matches the clamp in ReconnectDelay.
    /// </summary>
    private int _reconnectAttempt;
    private int _consecutiveFailures;
    /// <summary>
    /// Null means no forced mint since the last ready greeting, so the next threshold breach may
    /// force at once.
    /// </summary>
    private DateTimeOffset? _lastForcedTokenAt;

    /// <summary>
    /// Incremented by <see cref="Stop"/>; every connect/receive path checks the
    /// captured value so a superseded session can never fire
    /// <see cref="DevicesChanged"/> or reconnect (SPEC 16.6 S9-3).
    /// </summary>
    private int _generation;

    public event Action? DevicesChanged;
    public event Action<string?, string?>? DevicesChangedDetail;

    public AccountEventsClient(
        string? relayBaseUrl = null,
        Func<IAccountEventsSocket>? socketFactory = null,
        IDeviceListScheduler? scheduler = null,
        Func<double>? jitter = null)
    {
        _relayBaseUrl = (relayBaseUrl ?? "https://scry-relay.example").TrimEnd('/');
        _socketFactory = socketFactory ?? (() => new WebSocketAccountEventsSocket());
        _scheduler = scheduler ?? SystemDeviceListScheduler.Instance;
        _jitter = jitter ?? (() => Random.Shared.NextDouble());
    }

    public bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                return _tokenProvider is not null;
            }
        }
    }

    /// <summary>
    /// Begin connecting; <paramref name="tokenProvider"/> is asked for the token
    /// at every (re)connect attempt with the force flag set after repeated
    /// failures. Safe to call while not stopped (supersedes the prior loop).
    /// </summary>
    public void Start(Func<bool, Task<string>> tokenProvider)
    {
        ArgumentNullException.ThrowIfNull(tokenProvider);

        // Stop bumps the generation first, so callbacks from any earlier loop see a mismatch and
        // drop out before the new provider is installed.
        Stop();
        lock (_gate)
        {
            _tokenProvider = tokenProvider;
            _reconnectAttempt = 0;
            _consecutiveFailures = 0;
        }

        Connect();
    }

    /// <summary>
    /// Stop connecting and cancel every timer. Never disposes the provider.
    /// Safe from any thread (SPEC 16.6 S9-3).
    /// </summary>
    public void Stop()
    {
        IAccountEventsSocket? socket;
        CancellationTokenSource? cts;
        lock (_gate)
        {
            // Bumped under the lock before anything is torn down, so an async path that checks
            // afterwards sees the mismatch.
            _generation++;
            _reconnectTimer?.Dispose();
            _reconnectTimer = null;
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
            _coalesceTimer?.Dispose();
            _coalesceTimer = null;
            socket = _socket;
            _socket = null;
            cts = _socketCts;
            _socketCts = null;
            _tokenProvider = null;
        }

        // Cancel and Dispose run outside the lock; the socket's Dispose aborts the transport, and
        // the pending receive then fails into SocketEnded, which returns because _socket is
        // already null.
        try { cts?.Cancel(); } catch { /* Best effort. */ }
        try { socket?.Dispose(); } catch { /* Best effort. */ }
        cts?.Dispose();
    }

    public void Dispose() => Stop();

    public static Uri EventsUrl(string relayBaseUrl, string token)
    {
        var baseText = relayBaseUrl.TrimEnd('/');
        var wsBase = baseText.StartsWith("https", StringComparison.OrdinalIgnoreCase)
            ? "wss" + baseText["https".Length..]
            : "ws" + baseText["http".Length..];
        // The token is escaped because it travels in the query string.
        return new Uri($"{wsBase}/v1/account/events?token={Uri.EscapeDataString(token)}");
    }

    public static TimeSpan ReconnectDelay(int attempt, double jitter)
    {
        // Attempts below 1 are treated as 1 and above 6 as 6. Attempt 1 waits 2 s plus jitter;
        // attempt 6 waits 64 s plus jitter, so the longest wait is under 65 s.
        var step = Math.Clamp(attempt, 1, 6);
        return TimeSpan.FromSeconds(Math.Pow(2, step) + Math.Clamp(jitter, 0, 1));
    }

    private void Connect()
    {
        Func<bool, Task<string>> provider;
        bool forceFresh;
        int expected;
        lock (_gate)
        {
            if (_tokenProvider is null)
            {
                return;
            }

            // Any heartbeat left from the previous socket is cancelled before a new socket is
            // opened.
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;

            // With the cooldown at 300 s, a second forced mint within five minutes of the first is
            // downgraded to a cached request, even if failures keep rising.
            var cooldownElapsed = _lastForcedTokenAt is null
                || _scheduler.Now - _lastForcedTokenAt.Value >= ForcedTokenCooldown;
            forceFresh = _consecutiveFailures >= FailuresBeforeForcedToken && cooldownElapsed;
            if (forceFresh)
            {
                // The forced time is recorded when the decision is made, not when the mint
                // succeeds, so a failing forced mint still uses up the cooldown.
                _lastForcedTokenAt = _scheduler.Now;
            }

            provider = _tokenProvider;
            expected = _generation;
        }

        // Fire and forget: ConnectAsync catches its own failures and routes them to a reconnect.
        _ = ConnectAsync(provider, forceFresh, expected);
    }

    private async Task ConnectAsync(Func<bool, Task<string>> provider, bool forceFresh, int expected)
    {
        string token;
        try
        {
            token = await provider(forceFresh).ConfigureAwait(false);
        }
        catch
        {
            lock (_gate)
            {
                if (_generation != expected)
                {
                    return;
                }

                // A throwing provider counts toward the forced-mint threshold just like a
                // transport failure.
                _consecutiveFailures++;
            }

            ScheduleReconnect(expected);
            return;
        }

        lock (_gate)
        {
            if (_generation != expected)
            {
                return;
            }
        }

        // An empty token reschedules without adding to the failure count, so it never triggers a
        // forced mint on its own.
        if (string.IsNullOrEmpty(token))
        {
            ScheduleReconnect(expected);
            return;
        }

        var cts = new CancellationTokenSource();
        IAccountEventsSocket socket;
        try
        {
            socket = _socketFactory();
        }
        catch
        {
            cts.Dispose();
            NoteFailure(expected);
            return;
        }

        lock (_gate)
        {
            // Stop/restart during the suspension window: an orphan socket from a
            // stale generation must not be assigned (it would leak and could later
            // deliver DevicesChanged for the superseded session).
            if (_generation != expected)
            {
                cts.Dispose();
                try { socket.Dispose(); } catch { /* Best effort. */ }
                return;
            }
            _socket = socket;
            _socketCts = cts;
        }

        try
        {
            await socket.ConnectAsync(EventsUrl(_relayBaseUrl, token), cts.Token).ConfigureAwait(false);
        }
        catch
        {
            // A failed connect is handled like a dropped socket: it counts one failure and
            // schedules a reconnect.
            SocketEnded(socket, expected);
            return;
        }

        lock (_gate)
        {
            // Stop or a newer socket may have replaced this one while connect was pending; in that
            // case heartbeats and receives must not start.
            if (_generation != expected || !ReferenceEquals(_socket, socket))
            {
                return;
            }
        }

        ScheduleHeartbeat(socket, expected);
        try
        {
            while (true)
            {
                // Null means the peer sent a close frame. This leads to the same reconnect as an
                // error, and it also counts as a failure.
                var text = await socket.ReceiveAsync(cts.Token).ConfigureAwait(false);
                if (text is null)
                {
                    break;
                }

                Handle(text, expected);
            }
        }
        catch
        {
            SocketEnded(socket, expected);
            return;
        }

        SocketEnded(socket, expected);
    }

    private void SocketEnded(IAccountEventsSocket socket, int expected)
    {
        CancellationTokenSource? cts = null;
        lock (_gate)
        {
            // Only the current socket of the current generation may count a failure. A duplicate
            // end report (heartbeat and receive both failing) finds _socket already cleared and
            // returns.
            if (_generation != expected || !ReferenceEquals(_socket, socket))
            {
                return;
            }

            _socket = null;
            cts = _socketCts;
            _socketCts = null;
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
            // A clean close after a ready greeting still adds one here. The streak is only reset
            // by the next ready, not by the close.
            _consecutiveFailures++;
        }

        try { cts?.Cancel(); } catch { /* Best effort. */ }
        try { socket.Dispose(); } catch { /* Best effort. */ }
        cts?.Dispose();

        ScheduleReconnect(expected);
    }

    private void NoteFailure(int expected)
    {
        lock (_gate)
        {
            if (_generation != expected)
            {
                return;
            }

            _consecutiveFailures++;
        }

        ScheduleReconnect(expected);
    }

    private void Handle(string text, int expected)
    {
        string? type = null;
        string? reason = null;
        string? deviceId = null;
        string? eventName = null;
        try
        {
            // Frames that are malformed, non-object or of unknown type are ignored silently and do
            // not affect the failure state.
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            type = ReadString(root, "type");
            eventName = ReadString(root, "event");
            reason = ReadString(root, "reason");
            deviceId = ReadString(root, "deviceId");
        }
        catch
        {
            return;
        }

        switch (type)
        {
            case "system" when eventName == "ready":
                // The relay greets every accepted stream (a fresh socket or a
                // supersede), so a stable connection — not a merely-open one —
                // is the signal that clears the failure streak; otherwise every
                // supersede loop (SPEC 7.16) would force a fresh mint on each
                // cycle, and a successful supersede means the cache was valid.
                lock (_gate)
                {
                    if (_generation != expected)
                    {
                        return;
                    }

                    // Resetting the attempt count means the next drop waits only about 2 s again.
                    _reconnectAttempt = 0;
                    _consecutiveFailures = 0;
                    _lastForcedTokenAt = null;
                }
                return;
            case "devices_changed":
                lock (_gate)
                {
                    if (_generation != expected)
                    {
                        return;
                    }
                }

                // The coalesce timer is restarted before the detail event fires. The detail event
                // fires per notice, while DevicesChanged fires once per burst.
                ScheduleCoalescedRefresh(expected);
                try { DevicesChangedDetail?.Invoke(reason, deviceId); } catch { /* Diagnostics only. */ }
                return;
        }
    }

    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private void ScheduleCoalescedRefresh(int expected)
    {
        lock (_gate)
        {
            if (_generation != expected)
            {
                return;
            }

            // Disposing the pending timer is what merges the burst: only the most recently
            // scheduled callback survives to fire.
            _coalesceTimer?.Dispose();
            _coalesceTimer = _scheduler.After(CoalesceWindow, () =>
            {
                lock (_gate)
                {
                    if (_generation != expected)
                    {
                        return;
                    }

                    // The field is cleared before invoking, so a notice that arrives during the
                    // handler starts a fresh window.
                    _coalesceTimer = null;
                }

                try { DevicesChanged?.Invoke(); }
                catch { /* Diagnostics only. */ }
            });
        }
    }

    private void ScheduleReconnect(int expected)
    {
        lock (_gate)
        {
            // A null provider means stopped, so no reconnect is scheduled even if the generation
            // check would pass.
            if (_generation != expected || _tokenProvider is null)
            {
                return;
            }

            _reconnectTimer?.Dispose();
            // The attempt is incremented before computing the delay, so the first retry uses step
            // 1 (about 2 s), not step 0.
            _reconnectAttempt = Math.Min(_reconnectAttempt + 1, 6);
            var delay = ReconnectDelay(_reconnectAttempt, _jitter());
            _reconnectTimer = _scheduler.After(delay, () =>
            {
                lock (_gate)
                {
                    if (_generation != expected)
                    {
                        return;
                    }

                    _reconnectTimer = null;
                }

                Connect();
            });
        }
    }

    private void ScheduleHeartbeat(IAccountEventsSocket socket, int expected)
    {
        lock (_gate)
        {
            if (_generation != expected || !ReferenceEquals(_socket, socket))
            {
                return;
            }

            _heartbeatTimer?.Dispose();
            // Each ping reschedules the next one only after it sends, so pings never overlap.
            // Their spacing is 45 s plus the send time.
            _heartbeatTimer = _scheduler.After(HeartbeatInterval, () => HeartbeatAsync(socket, expected));
        }
    }

    private async Task HeartbeatAsync(IAccountEventsSocket socket, int expected)
    {
        CancellationToken token;
        lock (_gate)
        {
            // The token comes from _socketCts under the lock, so Stop's cancel also aborts a ping
            // already in flight.
            if (_generation != expected || !ReferenceEquals(_socket, socket) || _socketCts is null)
            {
                return;
            }

            token = _socketCts.Token;
        }

        try
        {
            await socket.SendAsync("{\"type\":\"ping\"}", token).ConfigureAwait(false);
        }
        catch
        {
            SocketEnded(socket, expected);
            return;
        }

        ScheduleHeartbeat(socket, expected);
    }

    private sealed class WebSocketAccountEventsSocket : IAccountEventsSocket
    {
        private readonly ClientWebSocket _ws = new();

        public Task ConnectAsync(Uri url, CancellationToken cancellationToken) => _ws.ConnectAsync(url, cancellationToken);

        public Task SendAsync(string text, CancellationToken cancellationToken) =>
            _ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cancellationToken);

        public async Task<string?> ReceiveAsync(CancellationToken cancellationToken)
        {
            // Fragments are gathered until EndOfMessage, so a frame larger than 4096 bytes is
            // decoded as one string.
            var buffer = new byte[4096];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await _ws.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }

                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    break;
                }
            }

            // GetBuffer avoids a copy. The length bounds the decode because the buffer may be
            // larger than the data.
            return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
        }

        // WebSocket.Dispose on a connected socket completes a close handshake
        // and can block indefinitely against an unresponsive peer, and Stop()
        // disposes on a control thread. Abort terminates the transport
        // immediately; the subsequent Dispose is cheap and safe.
        public void Dispose()
        {
            try { _ws.Abort(); }
            catch { /* Best effort; Dispose below still releases resources. */ }
            _ws.Dispose();
        }
    }
}
