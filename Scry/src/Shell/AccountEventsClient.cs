using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Scry.Shared.Logging;

namespace Scry.Shell;

/// <summary>
/// The tray's realtime account-events channel. It carries device changes for
/// the signed-in account, such as a device being registered or revoked, so they
/// arrive quickly instead of waiting for the next poll. It reconnects with
/// backoff. It also coalesces bursts of events into a single
/// <see cref="DevicesChanged"/> notification.
/// </summary>
public sealed class AccountEventsClient
{
    /// <summary>Bursts of <c>devices_changed</c> frames collapse into at most one notification per this window.</summary>
    public static readonly TimeSpan CoalesceWindow = TimeSpan.FromMilliseconds(300);

    /// <summary>How often this client sends a ping frame.</summary>
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(45);

    /// <summary>Minimum time between consecutive forced token refreshes.</summary>
    public static readonly TimeSpan ForcedRefreshCooldown = TimeSpan.FromSeconds(300);

    /// <summary>Backoff is <c>2^Clamp(attempt, 1, MaxReconnectExponent)</c> seconds (2..64 s) plus up to one second of jitter.</summary>
    public const int MaxReconnectExponent = 6;

    /// <summary>After this many consecutive failed cycles, the next token fetch forces a session refresh (subject to <see cref="ForcedRefreshCooldown"/>).</summary>
    public const int FailuresBeforeForcedToken = 2;

    private const string PingFrame = "{\"type\":\"ping\"}";

    private readonly object _gate = new();
    private readonly Func<IAccountEventsSocket> _socketFactory;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<double> _jitter;
    private readonly string _relayBaseUrl;

    // Every field below is guarded by _gate.
    private int _generation;
    private CancellationTokenSource? _runCts;
    private CancellationTokenSource? _coalesceCts;
    private IAccountEventsSocket? _socket;
    /// <summary>
    /// The set is replaced rather than cleared when it is handed off, so the array taken for one
    /// notification never shares storage with later additions.
    /// </summary>
    private HashSet<string> _pendingRegistered = new(StringComparer.Ordinal);

    /// <summary>
    /// Raised at most once per coalesce window. The argument holds the
    /// <c>deviceId</c> values of frames whose <c>reason</c> was
    /// <c>"registered"</c> during that window.
    /// </summary>
    public event Action<IReadOnlyList<string>>? DevicesChanged;

    /// <summary>
    /// <paramref name="socketFactory"/>, <paramref name="delay"/>, <paramref name="now"/>,
    /// and <paramref name="jitter"/> can be replaced for testing. Their defaults are a real
    /// <c>ClientWebSocket</c>, <c>Task.Delay</c>, the UTC clock and <see cref="Random.Shared"/>.
    /// </summary>
    public AccountEventsClient(
        Func<IAccountEventsSocket>? socketFactory = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<DateTimeOffset>? now = null,
        Func<double>? jitter = null,
        string? relayBaseUrl = null)
    {
        _socketFactory = socketFactory ?? (static () => new ClientWebSocketAdapter());
        _delay = delay ?? Task.Delay;
        _now = now ?? (static () => DateTimeOffset.UtcNow);
        _jitter = jitter ?? (static () => Random.Shared.NextDouble());
        _relayBaseUrl = relayBaseUrl ?? "https://relay.example";
    }

    public bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                return _runCts != null;
            }
        }
    }

    /// <summary>
    /// Starts the long-running connection loop, which handles its own reconnects.
    /// If a loop is already running, that loop is stopped and replaced rather
    /// than duplicated.
    /// </summary>
    /// <param name="tokenProvider">
    /// Supplies the bearer token. Its argument asks for a forced session refresh.
    /// </param>
    public void Start(Func<bool, Task<string?>> tokenProvider)
    {
        ArgumentNullException.ThrowIfNull(tokenProvider);
        // Stop runs first so that any old loop and its socket see a new generation before the new
        // loop starts.
        Stop();

        int generation;
        CancellationTokenSource cts;
        lock (_gate)
        {
            generation = ++_generation;
            cts = _runCts = new CancellationTokenSource();
        }
        // The loop runs on the thread pool, so Start returns immediately, and faults are not
        // observed by the caller.
        _ = Task.Run(() => RunAsync(tokenProvider, generation, cts.Token));
    }

    /// <summary>
    /// Cancels the loop and any pending coalesce, and drops unflushed device ids.
    /// It also advances the generation, so any in-flight work from the previous
    /// loop is discarded.
    /// </summary>
    public void Stop()
    {
        CancellationTokenSource? runCts;
        CancellationTokenSource? coalesceCts;
        IAccountEventsSocket? socket;
        lock (_gate)
        {
            _generation++;
            runCts = _runCts;
            _runCts = null;
            coalesceCts = _coalesceCts;
            _coalesceCts = null;
            socket = _socket;
            _socket = null;
            // Device ids that have been collected but not yet flushed are discarded; they are not
            // delivered after Stop.
            _pendingRegistered = new HashSet<string>(StringComparer.Ordinal);
        }

        TryCancel(runCts);
        TryCancel(coalesceCts);

        // Abort rather than close; the socket's own loop disposes it.
        try { socket?.Abort(); } catch { }
    }

    /// <summary>
    /// Backoff before a reconnect, in seconds, without jitter: 2..64 s.
    /// </summary>
    public static double ReconnectBaseSeconds(int attempt) =>
        Math.Pow(2, Math.Clamp(attempt, 1, MaxReconnectExponent));

    /// <summary>
    /// Derives the events socket URI from the relay base URL. It maps
    /// <c>https</c> to <c>wss</c> and <c>http</c> to <c>ws</c>, and passes the
    /// token as the <c>token</c> query parameter.
    /// </summary>
    public static Uri? BuildEventsUri(string relayBaseUrl, string? token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        var trimmed = relayBaseUrl.TrimEnd('/');
        string wsBase;
        if (trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            wsBase = "wss://" + trimmed["https://".Length..];
        }
        else if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            wsBase = "ws://" + trimmed["http://".Length..];
        }
        else
        {
            // Any scheme other than http or https produces no URI, and the cycle counts as a
            // failure.
            return null;
        }

        return Uri.TryCreate(
            wsBase + "/v1/account/events?token=" + Uri.EscapeDataString(token),
            UriKind.Absolute,
            out var uri)
            ? uri
            : null;
    }

    /// <summary>
    /// The connection loop. Each cycle fetches a token, connects, serves until
    /// the socket closes, then backs off. It exits only on cancellation or when
    /// the generation advances.
    /// </summary>
    private async Task RunAsync(Func<bool, Task<string?>> tokenProvider, int generation, CancellationToken ct)
    {
        var attempt = 0;
        // After repeated failures the next cycle asks the provider to refresh the session,
        // at most once per ForcedRefreshCooldown.
        var failures = 0;
        DateTimeOffset? lastForcedAt = null;

        while (IsCurrent(generation, ct))
        {
            // With FailuresBeforeForcedToken = 2, the third cycle is the first to force a refresh.
            // The next forced refresh then waits for at least 300 s since the last one.
            var force = failures >= FailuresBeforeForcedToken
                        && (lastForcedAt is null || _now() - lastForcedAt.Value >= ForcedRefreshCooldown);
            if (force)
            {
                lastForcedAt = _now();
                DiagnosticLogBuffer.Shared.Info("AccountEvents",
                    $"forcing a session refresh after {failures} failed cycle(s)");
            }

            string? token = null;
            try
            {
                // A null token means there is no usable session this cycle, and the
                // cycle only backs off.
                token = await tokenProvider(force).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("AccountEvents", "token fetch failed", ex);
            }

            if (!IsCurrent(generation, ct))
            {
                return;
            }

            // A null token, an empty token or an unusable base URL skips connecting but still goes
            // through backoff and counts as a failure.
            var uri = string.IsNullOrEmpty(token) ? null : BuildEventsUri(_relayBaseUrl, token);
            if (uri is not null)
            {
                var sawReady = await RunSocketAsync(uri, generation, ct).ConfigureAwait(false);
                if (!IsCurrent(generation, ct))
                {
                    return;
                }

                // "Successful" means a server-sent `ready`, not merely a completed connect.
                if (sawReady)
                {
                    attempt = 0;
                    failures = 0;
                    lastForcedAt = null;
                }
            }

            // The failure counter also increments after a successful session, so a dropped healthy
            // connection starts again from failures=1 and waits the minimum 2 s backoff, since
            // attempt becomes 1.
            failures++;
            attempt = Math.Min(attempt + 1, MaxReconnectExponent);
            var wait = TimeSpan.FromSeconds(
                ReconnectBaseSeconds(attempt) + Math.Clamp(_jitter(), 0, 1));
            try
            {
                await _delay(wait, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Drop the captured token before the next cycle fetches a fresh one.
            token = null;
        }
    }

    /// <returns>True iff the server sent <c>{"type":"system","event":"ready"}</c> on this connection.</returns>
    private async Task<bool> RunSocketAsync(Uri uri, int generation, CancellationToken ct)
    {
        var sawReady = false;
        var socket = _socketFactory();
        // Linked to the run token, so cancelling it also ends this connection's
        // receive and ping loops.
        using var socketCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            await socket.ConnectAsync(uri, socketCts.Token).ConfigureAwait(false);
            lock (_gate)
            {
                // The generation check and the publish of _socket happen under the same lock that
                // Stop holds. That means a socket is either seen and aborted by Stop, or rejected
                // here.
                if (generation != _generation)
                {
                    // Stop() ran while the connect was in flight: don't publish (or serve) a
                    // socket that outlived its own loop.
                    return false;
                }

                _socket = socket;
            }

            // The ping loop is fire-and-forget, but it shares socketCts, so it ends whenever this
            // method leaves through the finally block.
            _ = PingLoopAsync(socket, socketCts.Token);

            while (!socketCts.IsCancellationRequested)
            {
                var text = await socket.ReceiveAsync(socketCts.Token).ConfigureAwait(false);
                if (text == null)
                {
                    break; // Clean remote close.
                }

                if (Handle(text, generation))
                {
                    sawReady = true;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected whenever the run loop's token fires.
        }
        catch (Exception ex)
        {
            // Drops, refusals and aborted sockets all lead to a reconnect under backoff.
            DiagnosticLogBuffer.Shared.Info("AccountEvents", "socket closed: " + ex.GetType().Name);
        }
        finally
        {
            // Stop the ping loop, unpublish and release the socket.
            TryCancel(socketCts);
            lock (_gate)
            {
                // _socket is cleared only if it still refers to this socket, so a newer loop's
                // socket is never unpublished.
                if (ReferenceEquals(_socket, socket))
                {
                    _socket = null;
                }
            }

            try { socket.Abort(); } catch { }
            try { socket.Dispose(); } catch { }
        }

        return sawReady;
    }

    /// <summary>
    /// The client's heartbeat. If a send throws, the socket is aborted, which
    /// ends the receive loop and leads to a reconnect under backoff.
    /// </summary>
    private async Task PingLoopAsync(IAccountEventsSocket socket, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await _delay(PingInterval, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                await socket.SendAsync(PingFrame, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // The per-socket linked token fired: the receive loop exited or Stop() was called.
        }
        catch (Exception)
        {
            // A failed send means the peer is unreachable: abort the socket so the
            // pending receive fails.
            try { socket.Abort(); } catch { }
        }
    }

    /// <returns>True iff the frame was the connection's <c>ready</c> handshake.</returns>
    private bool Handle(string text, int generation)
    {
        string? type;
        string? eventName = null;
        string? reason = null;
        string? deviceId = null;
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            type = ReadString(document.RootElement, "type");
            eventName = ReadString(document.RootElement, "event");
            reason = ReadString(document.RootElement, "reason");
            deviceId = ReadString(document.RootElement, "deviceId");
        }
        catch (JsonException)
        {
            DiagnosticLogBuffer.Shared.Warn("AccountEvents", "message was not usable JSON", null);
            return false;
        }

        switch (type)
        {
            case "system":
                return eventName == "ready";

            case "devices_changed":
                // Only a `registered` frame contributes its device id.
                ScheduleCoalescedRefresh(reason == "registered" ? deviceId : null, generation);
                return false;

            default:
                // Heartbeat acks and anything unrecognized are ignored.
                return false;
        }
    }

    private void ScheduleCoalescedRefresh(string? registeredDeviceId, int generation)
    {
        CancellationTokenSource cts;
        CancellationTokenSource? previous;
        lock (_gate)
        {
            // Frames arriving after Stop or a restart are ignored, so they cannot add ids to the
            // new generation's set.
            if (generation != _generation)
            {
                return;
            }

            if (!string.IsNullOrEmpty(registeredDeviceId))
            {
                _pendingRegistered.Add(registeredDeviceId);
            }

            // Each event replaces and cancels the previous timer. This is a trailing debounce: a
            // continuous burst delays the notification until 300 ms of quiet.
            previous = _coalesceCts;
            cts = _coalesceCts = new CancellationTokenSource();
        }

        TryCancel(previous);
        _ = FireAfterCoalesceAsync(generation, cts);
    }

    private async Task FireAfterCoalesceAsync(int generation, CancellationTokenSource cts)
    {
        try
        {
            await _delay(CoalesceWindow, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return; // Superseded by the next event in the same burst, or stopped.
        }

        IReadOnlyList<string> ids;
        lock (_gate)
        {
            // `Stop()` already abandoned the pending ids; this guard closes the window
            // where it ran between the expired delay and grabbing the lock.
            if (generation != _generation || !ReferenceEquals(_coalesceCts, cts))
            {
                return;
            }

            _coalesceCts = null;
            ids = _pendingRegistered.ToArray();
            _pendingRegistered = new HashSet<string>(StringComparer.Ordinal);
        }

        try
        {
            // The event is raised outside the lock and on a thread-pool thread, so handlers that
            // touch UI have to marshal to the dispatcher themselves.
            DevicesChanged?.Invoke(ids);
        }
        catch (Exception ex)
        {
            // A handler fault must not take the channel down with it.
            DiagnosticLogBuffer.Shared.Warn("AccountEvents", "DevicesChanged handler threw", ex);
        }
    }

    private bool IsCurrent(int generation, CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            return false;
        }

        lock (_gate)
        {
            return generation == _generation;
        }
    }

    private static string? ReadString(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    private static void TryCancel(CancellationTokenSource? cts)
    {
        if (cts == null)
        {
            return;
        }

        // The token source may already be disposed by the `using` in RunSocketAsync. Cancel is
        // then a harmless no-op, and the exception is swallowed.
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// The production <see cref="IAccountEventsSocket"/>: a thin adapter over
    /// <see cref="ClientWebSocket"/>.
    /// </summary>
    private sealed class ClientWebSocketAdapter : IAccountEventsSocket
    {
        private readonly ClientWebSocket _ws = new();

        public Task ConnectAsync(Uri uri, CancellationToken ct) => _ws.ConnectAsync(uri, ct);

        public async Task<string?> ReceiveAsync(CancellationToken ct)
        {
            var buffer = new byte[4096];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                // A Close frame returns null, which the receive loop treats as a clean remote
                // close. Any partial message received before it is discarded.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }

                // Fragments are accumulated until EndOfMessage, so a frame larger than the
                // 4096-byte buffer is decoded whole rather than split mid-character.
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    break;
                }
            }

            // GetBuffer avoids a copy; the length bound matters because the underlying buffer can
            // be larger than the data written.
            return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
        }

        public Task SendAsync(string text, CancellationToken ct) =>
            _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, endOfMessage: true, ct);

        public void Abort() => _ws.Abort();

        public void Dispose() => _ws.Dispose();
    }
}
