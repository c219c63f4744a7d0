using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace Scry.Client;

/// <summary>
/// A Plane-Mode route to a turns: (secured TURN) relay: a loopback TCP listener that carries
/// the library's plain TURN bytes up a TLS connection to the relay, which it opens itself.
/// The library is handed an ordinary turn: address and never learns a TLS connection
/// underlies it.
///
/// One upstream connection is opened ahead of time and adopted by the first library
/// connection, or closed once it has waited unused too long: the TLS handshake then happens
/// off the session's path.
/// </summary>
public sealed class TlsRelayTunnel : IRelayTunnel, IDisposable
{
    /// <summary>The default TCP port a turns: relay serves TLS on.</summary>
    public const int DefaultTlsRelayPort = 5349;

    /// <summary>
    /// How long one TLS attempt, connect and handshake together, may take. The bound exists
    /// to keep a dead link from holding the start-up.
    /// </summary>
    private static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long an upstream connection already made may wait unused before it is closed, so
    /// that it does not pin a relay slot all session.
    /// </summary>
    private static readonly TimeSpan DefaultWarmLifetime = TimeSpan.FromSeconds(30);

    /// The loopback listener's backlog.
    private const int ListenBacklog = 128;

    private readonly string _tlsName;
    private readonly string _connectHost;
    private readonly int _port;
    private readonly TimeSpan _connectTimeout;
    private readonly TimeSpan _warmLifetime;
    private readonly RemoteCertificateValidationCallback? _validate;
    private readonly Action<string>? _log;

    private readonly CancellationTokenSource _cts = new();
    private readonly TcpListener _listener;
    private readonly object _gate = new();
    /// Every upstream connection this proxy holds, relaying or still warming, so Dispose can
    /// close it.
    private readonly HashSet<Upstream> _upstreams = [];
    /// The single connection made ahead of time and not yet adopted. Kept here so Dispose
    /// closes it even when nothing ever adopted it.
    private Upstream? _warm;
    /// Ports of the library's own candidate sockets, from AcceptFrom(); accepts are served only
    /// from these.
    private readonly HashSet<int> _libraryPorts = [];
    private bool _accepting;
    private int _held;
    private int _refused;
    private int _loggedRefusal;
    private int _disposed;
    private int _accepted;
    private int _dials;
    private int _openUpstreams;
    private long _bytesUp;
    private long _bytesDown;

    /// <summary>
    /// Makes the tunnel and its first TLS connection up front, so the caller knows whether the
    /// TLS connection that would serve its relay came up at all.
    ///
    /// A failure, a refused certificate and a timeout alike return null, with the reason
    /// through <paramref name="log"/>; a cancellation throws, and the tunnel is closed either way.
    /// </summary>
    public static async Task<TlsRelayTunnel?> OpenAsync(
        string host,
        int port,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        // The public path uses the same name for both TLS name checking and connecting, with the
        // platform's default certificate validation.
        TlsRelayTunnel tunnel = new(host, host, port, DefaultConnectTimeout, DefaultWarmLifetime, null, log);
        try
        {
            if (await tunnel.WarmUpAsync(cancellationToken).ConfigureAwait(false))
                return tunnel;
        }
        catch
        {
            // A cancellation escaping WarmUpAsync still disposes the tunnel before rethrowing, so
            // the listener is never left open.
            tunnel.Dispose();
            throw;
        }
        tunnel.Dispose();
        return null;
    }

    internal TlsRelayTunnel(
        string tlsName,
        string connectHost,
        int port,
        TimeSpan connectTimeout,
        TimeSpan warmLifetime,
        RemoteCertificateValidationCallback? validate,
        Action<string>? log)
    {
        _tlsName = tlsName;
        _connectHost = connectHost;
        _port = port;
        _connectTimeout = connectTimeout;
        _warmLifetime = warmLifetime;
        _validate = validate;
        _log = log;
        // Port 0 lets the OS choose a free loopback port. LocalPort reads the choice back after
        // Start.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start(ListenBacklog);
        LocalPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Starts accepting, and serves connections only from the given local ports the library's
    /// sockets hold; a connection from any other port is closed. Loopback binds unprivileged,
    /// so every program on the machine can reach this port, and "came from 127.0.0.1" proves
    /// nothing about which program is on the other end. Only the first call takes effect.
    /// </summary>
    public void AcceptFrom(IEnumerable<int> libraryPorts)
    {
        List<int> ports = libraryPorts.ToList();
        // An empty list leaves the listener not accepting, so no local program can use the tunnel.
        if (ports.Count == 0)
        {
            Log("Plane Mode: no relay connection was named for the tunnel, so it accepts nothing; the session goes without the relay.");
            return;
        }
        lock (_gate)
        {
            // Only the first accepted call fills the port set and starts the loop. Later calls
            // cannot widen the allowed ports or start a second loop. A call after Dispose starts
            // nothing.
            if (_disposed != 0 || _accepting) return;
            foreach (int port in ports) _libraryPorts.Add(port);
            _accepting = true;
        }
        _ = Task.Run(AcceptLoopAsync);
    }

    /// <summary>
    /// Whether a connection is waiting on the listener that no accept has taken yet. A snapshot
    /// of the moment: the connection may still be refused.
    /// </summary>
    internal bool HasWaitingConnection
    {
        get
        {
            // Pending throws once the listener is stopped; after Dispose this reports no waiting
            // connection.
            try { return _listener.Pending(); }
            catch { return false; }
        }
    }

    /// <summary>
    /// Whether a connection comes from loopback and from one of the library's own candidate
    /// socket ports.
    /// </summary>
    private bool IsLibraryConnection(EndPoint? remote)
    {
        if (remote is not IPEndPoint endpoint) return false;
        // An IPv4 client accepted on a dual-mode socket can appear as ::ffff:127.0.0.1. It is
        // mapped back before the loopback check, so it isn't refused.
        if (!IPAddress.IsLoopback(endpoint.Address.IsIPv4MappedToIPv6 ? endpoint.Address.MapToIPv4() : endpoint.Address)) return false;
        lock (_gate) return _libraryPorts.Contains(endpoint.Port);
    }

    /// <summary>
    /// The TLS client settings: name check, TLS 1.2 or 1.3, and the given certificate
    /// validation callback.
    /// </summary>
    internal static SslClientAuthenticationOptions ClientOptions(
        string tlsName,
        RemoteCertificateValidationCallback? validate) =>
        new()
        {
            TargetHost = tlsName,
            EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12
                                | System.Security.Authentication.SslProtocols.Tls13,
            RemoteCertificateValidationCallback = validate,
        };

    /// <summary>The loopback port the library is pointed at.</summary>
    public int LocalPort { get; }

    /// <summary>The ordinary TURN-over-TCP address to hand the relay in the library's place.</summary>
    public string LocalTurnUrl => $"turn:127.0.0.1:{LocalPort}?transport=tcp";

    /// <summary>The relay this routes to, for log messages.</summary>
    public string Target => $"{_tlsName}:{_port}";

    // Relay counters. All reads are interlocked; none gates anything.
    internal long BytesUp => Interlocked.Read(ref _bytesUp);
    internal long BytesDown => Interlocked.Read(ref _bytesDown);
    internal int Accepted => Volatile.Read(ref _accepted);
    internal int Dials => Volatile.Read(ref _dials);
    internal int HeldConnections => Volatile.Read(ref _held);
    internal int Refused => Volatile.Read(ref _refused);
    internal int OpenRelayConnections => Volatile.Read(ref _openUpstreams);
    internal bool IsClosed => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// Parses a relay URL of the form <c>turns:host[:port]</c>, with or without a
    /// transport=tcp parameter. Anything else (udp, any other scheme) is not the plane's concern.
    /// </summary>
    public static bool TryParseTlsRelay(string? url, out string host, out int port)
    {
        host = string.Empty;
        port = 0;
        if (string.IsNullOrWhiteSpace(url)) return false;
        string trimmed = url.Trim();
        if (!trimmed.StartsWith("turns:", StringComparison.OrdinalIgnoreCase)) return false;
        string parameters = string.Empty;
        int query = trimmed.IndexOf('?');
        if (query >= 0)
        {
            // Only the transport parameter is examined; any other parameter is ignored.
            parameters = trimmed[(query + 1)..];
            trimmed = trimmed[..query];
        }
        if (parameters.Length > 0)
        {
            string? transport = parameters.Split('&')
                .Select(p => p.Split('=', 2))
                .Where(p => p.Length == 2 && p[0].Trim().Equals("transport", StringComparison.OrdinalIgnoreCase))
                .Select(p => p[1].Trim())
                .FirstOrDefault();
            // A missing transport is treated as tcp. An explicit non-tcp value is rejected,
            // because TLS here always runs over TCP.
            if (transport is not null && !transport.Equals("tcp", StringComparison.OrdinalIgnoreCase)) return false;
        }
        // The 6 skips the "turns:" prefix, whose case was already checked above.
        string authority = trimmed[6..].Trim();
        if (authority.StartsWith('['))
        {
            // A bracketed IPv6 literal is handled separately, because its colons would otherwise
            // be taken as the port separator. For example, "turns:[::1]:443" gives host "::1" and
            // port 443.
            int close = authority.IndexOf(']');
            if (close < 0) return false;
            host = authority[1..close];
            string rest = authority[(close + 1)..];
            if (rest.Length == 0)
                port = DefaultTlsRelayPort;
            else if (!rest.StartsWith(':') || !int.TryParse(rest[1..], out port))
                return false;
        }
        else
        {
            // LastIndexOf means an unbracketed "turns:relay.example:443" splits into
            // "relay.example" and 443. An unbracketed IPv6 address fails here or is mis-split.
            int colon = authority.LastIndexOf(':');
            if (colon < 0)
            {
                host = authority;
                port = DefaultTlsRelayPort;
            }
            else
            {
                host = authority[..colon];
                if (!int.TryParse(authority[(colon + 1)..], out port)) return false;
            }
        }
        // The port must fall within 1..65535. An empty host, such as "turns::443", is rejected.
        return host.Length > 0 && port is > 0 and <= 0xFFFF;
    }

    /// <summary>
    /// Opens and keeps one TLS connection ahead of any library connection, so the handshake
    /// happens before the session needs it. Returns false, having closed what it opened, when
    /// the relay is unreachable, its certificate is not accepted, or the tunnel was disposed.
    /// </summary>
    internal async Task<bool> WarmUpAsync(CancellationToken cancellationToken)
    {
        Upstream? upstream = await DialAsync(cancellationToken).ConfigureAwait(false);
        if (upstream is null) return false;
        lock (_gate)
        {
            // The gate is re-checked here because DialAsync's own disposed check and this
            // assignment are separate lock sections. Dispose could run between them.
            if (_disposed != 0)
            {
                upstream.Dispose();
                return false;
            }
            _warm = upstream;
        }
        // Expiring a connection nobody adopted within the warm lifetime. Dispose closes it if
        // this never fires.
        _ = Task.Run(async () =>
        {
            // A cancelled delay means Dispose ran, and Dispose closes _warm itself.
            try { await Task.Delay(_warmLifetime, _cts.Token).ConfigureAwait(false); }
            catch { return; }
            Upstream? toClose;
            lock (_gate)
            {
                // The connection is expired only if it is still the unadopted warm one. If a
                // session took it in the meantime, _warm no longer refers to it, and the timer
                // must not close a connection that is now relaying.
                toClose = ReferenceEquals(_warm, upstream) ? upstream : null;
                if (toClose is not null) _warm = null;
            }
            if (toClose is not null)
            {
                Drop(toClose);
                Log($"Plane Mode: the first secure relay connection to {Target} went unused; closed it.");
            }
        });
        return true;
    }

    /// <summary>
    /// Hands out the warm connection to the one session adopting it; a second session dials its own.
    /// </summary>
    private Upstream? TakeWarm()
    {
        lock (_gate)
        {
            // The read and the clear happen under one lock, so exactly one caller ever receives
            // the warm connection. Racing with the expiry timer is safe for the same reason.
            Upstream? upstream = _warm;
            _warm = null;
            return upstream;
        }
    }

    /// <summary>
    /// Connects and completes the TLS handshake; null when the relay is not there — on any
    /// failure, or because Dispose ran while this was in flight — with the reason through
    /// <see cref="Log"/>. Throws only when <paramref name="cancellationToken"/> was cancelled.
    /// </summary>
    private async Task<Upstream?> DialAsync(CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref _dials);
        Stopwatch clock = Stopwatch.StartNew();
        TcpClient tcp = new() { NoDelay = true };
        SslStream? tls = null;
        // Set by validate and read only after AuthenticateAsClientAsync throws.
        string? certificateRefused = null;
        // One token ends the attempt on the caller's cancellation, on Dispose, or after
        // _connectTimeout. The connect and the handshake share that single budget.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        attempt.CancelAfter(_connectTimeout);
        try
        {
            await tcp.ConnectAsync(_connectHost, _port, attempt.Token).ConfigureAwait(false);
            tls = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            SslClientAuthenticationOptions options = ClientOptions(_tlsName,
                (sender, certificate, chain, errors) =>
                {
                    // Without a supplied callback, the certificate is accepted only when the
                    // platform reports no policy errors at all.
                    bool accepted = _validate?.Invoke(sender, certificate, chain, errors)
                                    ?? errors == SslPolicyErrors.None;
                    // An application callback can refuse a certificate that has no policy errors.
                    // In that case "refused" is recorded so Describe still reports a certificate
                    // refusal rather than a protocol failure.
                    if (!accepted) certificateRefused = errors == SslPolicyErrors.None ? "refused" : errors.ToString();
                    return accepted;
                });
            await tls.AuthenticateAsClientAsync(options, attempt.Token).ConfigureAwait(false);
            // The counter goes up before the Upstream exists, because its close callback
            // decrements it exactly once. Every path that disposes opened keeps the count
            // balanced.
            Interlocked.Increment(ref _openUpstreams);
            Upstream opened = new(tcp, tls, () => Interlocked.Decrement(ref _openUpstreams));
            // Between the handshake and this point, Dispose may already have swept _upstreams.
            // Checking under the gate means a connection opened that late is closed here instead
            // of leaking past Dispose.
            lock (_gate)
            {
                if (_disposed != 0)
                {
                    opened.Dispose();
                    return null;
                }
                _upstreams.Add(opened);
            }
            Log($"Plane Mode: secure relay connection to {Target} is up ({tls.SslProtocol}, {clock.ElapsedMilliseconds} ms).");
            return opened;
        }
        catch (Exception ex)
        {
            try { tls?.Dispose(); } catch { }
            try { tcp.Dispose(); } catch { }
            // Only the caller's own cancellation throws. A timeout from CancelAfter, or a Dispose
            // cancelling _cts, also surfaces as OperationCanceledException, but it falls through
            // and returns null.
            cancellationToken.ThrowIfCancellationRequested();
            // When the tunnel is being disposed, the failure is expected and is not reported as a
            // relay problem.
            if (Volatile.Read(ref _disposed) == 0)
                Log($"Plane Mode: secure relay connection to {Target} failed after {clock.ElapsedMilliseconds} ms ({Describe(ex, certificateRefused)}).");
            return null;
        }
    }

    /// <summary>Accepts for as long as the tunnel is open, one relaying task per client.</summary>
    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient local;
            try { local = await _listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false); }
            catch { return; }
            EndPoint? source;
            try { source = local.Client.RemoteEndPoint; }
            catch { source = null; }
            if (!IsLibraryConnection(source))
            {
                Interlocked.Increment(ref _refused);
                // Only the first refusal is logged, so a local program retrying cannot flood the
                // log. _refused still counts every one.
                if (Interlocked.Exchange(ref _loggedRefusal, 1) == 0)
                    Log($"Plane Mode: refused a local connection that was not this session's ({(source as IPEndPoint)?.Port.ToString() ?? "unknown port"}).");
                try { local.Dispose(); } catch { }
                continue;
            }
            Interlocked.Increment(ref _held);
            Interlocked.Increment(ref _accepted);
            _ = Task.Run(() => ServeAsync(local));
        }
    }

    /// <summary>
    /// One library connection, its whole life: adopt the warm TLS connection or make one, then
    /// copy both ways. When the relay side ends first, the upstream is closed and the library's
    /// connection is kept until the library ends it.
    /// </summary>
    private async Task ServeAsync(TcpClient local)
    {
        Stopwatch clock = Stopwatch.StartNew();
        Upstream? upstream = null;
        try
        {
            local.NoDelay = true;
            NetworkStream fromLibrary = local.GetStream();
            upstream = TakeWarm();
            if (upstream is null)
            {
                // The library's connection is still served without an upstream. Its bytes are read
                // and discarded until it closes.
                try { upstream = await DialAsync(_cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { upstream = null; }
            }
            Upstream? relayUp = upstream;
            // Without an upstream, the library's bytes are read and discarded.
            Task down = relayUp is null ? Task.CompletedTask : RelayToLibraryAsync(relayUp, fromLibrary);
            Task up = LibraryToRelayAsync(fromLibrary, relayUp);
            // If the relay side ends first, the upstream is closed at once so its relay slot is
            // freed. The library side is still drained until the library closes it.
            if (await Task.WhenAny(up, down).ConfigureAwait(false) == down && relayUp is not null)
            {
                if (Volatile.Read(ref _disposed) == 0)
                    Log($"Plane Mode: secure relay connection to {Target} ended after {clock.Elapsed.TotalSeconds:F0} s; " +
                        "the session's connection is left to close itself.");
                Drop(relayUp);
            }
            // Awaited until the library's own stream ends.
            await up.ConfigureAwait(false);
        }
        catch
        {
            // The local stream failed: nothing to propagate; the upstream is closed below.
        }
        finally
        {
            // This also runs after the Drop above; Upstream.Dispose ignores the second call.
            if (upstream is not null) Drop(upstream);
            try { local.Dispose(); } catch { }
            // This pairs with the increment in AcceptLoopAsync, which runs once for each
            // ServeAsync started.
            Interlocked.Decrement(ref _held);
        }
    }

    /// <summary>Upstream to library. Ends when the relayed connection does.</summary>
    private async Task RelayToLibraryAsync(Upstream upstream, NetworkStream toLibrary)
    {
        byte[] buffer = new byte[16 * 1024];
        try
        {
            while (true)
            {
                int n = await upstream.Tls.ReadAsync(buffer, _cts.Token).ConfigureAwait(false);
                // Zero means the relay closed its side cleanly.
                if (n <= 0) return;
                await toLibrary.WriteAsync(buffer.AsMemory(0, n), _cts.Token).ConfigureAwait(false);
                Interlocked.Add(ref _bytesDown, n);
            }
        }
        catch
        {
            // Disposed, or the relay connection ended.
        }
    }

    /// <summary>
    /// Library to upstream. Ends only when the library's own stream ends. Once a write to the
    /// upstream fails, whatever arrives afterwards is discarded.
    /// </summary>
    private async Task LibraryToRelayAsync(NetworkStream fromLibrary, Upstream? upstream)
    {
        byte[] buffer = new byte[16 * 1024];
        while (true)
        {
            int n;
            // No token is passed here, so this read ends only when the library's stream ends or
            // fails, or when local is disposed.
            try { n = await fromLibrary.ReadAsync(buffer).ConfigureAwait(false); }
            catch { break; }
            if (n <= 0) return;
            if (upstream is not null)
            {
                try
                {
                    await upstream.Tls.WriteAsync(buffer.AsMemory(0, n), _cts.Token).ConfigureAwait(false);
                    // The flush pushes each chunk through TLS at once, because the library's TURN
                    // messages are latency-sensitive.
                    await upstream.Tls.FlushAsync(_cts.Token).ConfigureAwait(false);
                    Interlocked.Add(ref _bytesUp, n);
                }
                catch
                {
                    // After a failed write, the rest of the stream is discarded, but reading
                    // continues. Sending later bytes could deliver a TURN stream with a gap in it.
                    upstream = null;
                }
            }
        }
    }

    /// <summary>
    /// Forgets and closes an upstream connection.
    /// </summary>
    private void Drop(Upstream upstream)
    {
        lock (_gate) _upstreams.Remove(upstream);
        upstream.Dispose();
    }

    private void Log(string message)
    {
        // A throwing log callback must never break a relay or accept path.
        try { _log?.Invoke(message); }
        catch { }
    }

    /// <summary>
    /// Names a connection attempt's failure as an operator reads it: a timeout, the socket
    /// error code of a network failure, a refused certificate, or a handshake that failed
    /// before any certificate was checked.
    /// </summary>
    private static string Describe(Exception ex, string? certificateRefused) => ex switch
    {
        OperationCanceledException => "timed out",
        SocketException socket => $"network: {socket.SocketErrorCode}",
        IOException { InnerException: SocketException socket } => $"network: {socket.SocketErrorCode}",
        System.Security.Authentication.AuthenticationException when certificateRefused is not null =>
            $"the server's certificate was not accepted: {certificateRefused}",
        System.Security.Authentication.AuthenticationException =>
            $"the TLS handshake failed before any certificate was checked, a TLS version or cipher this computer does not accept (it allows TLS 1.2 and 1.3): {Innermost(ex).Message}",
        _ => ex.GetType().Name,
    };

    /// <summary>
    /// The innermost exception in a chain — the one that actually says what went wrong, of
    /// which the outer ones only say that something did.
    /// </summary>
    private static Exception Innermost(Exception ex)
    {
        while (ex.InnerException is not null) ex = ex.InnerException;
        return ex;
    }

    public void Dispose()
    {
        // Exchange makes Dispose idempotent and tells every other path that checks _disposed under
        // the gate, or by Volatile.Read, that the tunnel is closing. It is set before anything is
        // torn down, so a dial that finishes afterwards sees it and closes its own connection.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancelling first ends the accept loop, the warm-expiry delay, every relay copy and any
        // dial in flight, all of which watch _cts.
        try { _cts.Cancel(); } catch { }
        try { _listener.Stop(); } catch { }
        Upstream[] sweep;
        lock (_gate)
        {
            sweep = [.. _upstreams];
            _upstreams.Clear();
            // The warm connection is already in _upstreams, because DialAsync adds every
            // connection it opens. The Contains check only keeps it from being listed twice.
            // Upstream.Dispose would tolerate a repeat anyway.
            if (_warm is not null && !sweep.Contains(_warm)) sweep = [.. sweep, _warm];
            _warm = null;
        }
        // Connections are disposed outside the gate, because Upstream.Dispose runs the close
        // callback and does blocking socket work.
        foreach (Upstream upstream in sweep) upstream.Dispose();
    }

    /// <summary>
    /// One TLS connection to the relay, with the socket under it; disposing it closes both
    /// once and reports the close.
    /// </summary>
    private sealed class Upstream : IDisposable
    {
        private readonly Action _closed;
        private int _disposed;

        public Upstream(TcpClient tcp, SslStream tls, Action closed)
        {
            Tcp = tcp;
            Tls = tls;
            _closed = closed;
        }

        public TcpClient Tcp { get; }

        public SslStream Tls { get; }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try { Tls.Dispose(); } catch { }
            try { Tcp.Dispose(); } catch { }
            // The callback runs after both streams are closed, and only on the first Dispose, so
            // _openUpstreams never goes below the true count.
            _closed();
        }
    }
}
