using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using ScryLinuxHost.Shared;
using ScryLinuxHost.Shared.Ipc;

namespace ScryLinuxHost.Service.Ipc;

/// <summary>
/// Per-session listener that the Hosts-side UAC shim connects back to.
/// One Unix domain socket per active Hosts session, at
/// <c>{HostRuntime.ResolveSocketDir()}/agent-{bootId}-{sessionId}.sock</c>,
/// owner-only mode, owned by the Hosts UID for that session so the agent
/// (which runs as the same UID) can <c>connect</c> without permission
/// friction.
///
/// On every accepted connection we:
///   1. SO_PEERCRED — log uid/pid/gid; compare pid to the advertised
///      <c>AgentHello.AgentPid</c>. Mismatch is logged but not fatal in v1
///      (the agent may legitimately fork a helper, e.g. a deferred-write
///      worker).
///   2. Read AgentHello &rarr; validate session id &rarr; issue AuthChallenge
///      &rarr; verify AuthProof with HKDF (<c>scry-ipc-v1</c>) over
///      (bootSecret, challenge, sessionId, agentPid, agentVersion).
///   3. On verified, hand off to <see cref="AgentSessionController"/>;
///      on rejection, close the socket.
///
/// Auth failures are logged but do NOT close other agents — a wrong HMAC on
/// one socket is isolated to that connection.
/// </summary>
public sealed class AgentSocketListener
{
    private readonly ILogger<AgentSocketListener> _log;
    private readonly HostRuntime _runtime;
    private readonly ConcurrentDictionary<string, SessionListener> _sessions = new();
    private CancellationToken _serviceToken = CancellationToken.None;

    public AgentSocketListener(ILogger<AgentSocketListener> log, HostRuntime runtime)
    {
        _log = log;
        _runtime = runtime;
    }

    /// <summary>
    /// Raised after a session's handshake completes and the controller is
    /// fully attached. The <see cref="AgentSessionController"/> is already
    /// running its reader loop; subscribers can immediately call
    /// <see cref="AgentSessionController.SendAsync"/>.
    /// </summary>
    public event Action<string, AgentSessionController>? AgentConnected;

    /// <summary>
    /// Raised on agent disconnect (socket EOF / shutdown). After this event
    /// the listener file for that session remains accepting so the agent
    /// (or shim) can reconnect.
    /// </summary>
    public event Action<string>? AgentDisconnected;

    public Task StartAsync(CancellationToken ct)
    {
        // This token must be stored before any BeginSession call. Sessions started earlier link to
        // CancellationToken.None and never see service shutdown.
        _serviceToken = ct;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Resolves the deterministic socket path for <paramref name="sessionId"/>
    /// in the current boot. Used by the shim's <c>--env-file</c> generation
    /// and by tests.
    /// </summary>
    public string SocketPathFor(string sessionId)
    {
        return Path.Combine(_runtime.ResolveSocketDir(), Constants.AgentSocketName(_runtime.BootId, sessionId));
    }

    /// <summary>
    /// Begin listening for the session's agent. Always called BEFORE the
    /// Hosts process is spawned so the agent's connect-back has somewhere
    /// to land. <see cref="expectedUid"/> is the Hosts UID; if non-null, be-
    /// fore handshake we reject any peer whose SO_PEERCRED UID disagrees
    /// (defense-in-depth on top of the AgentHello handshake).
    /// </summary>
    public void BeginSession(string sessionId, uint? expectedUid)
    {
        // This check is only a fast path. Two concurrent callers can both get past it, and TryAdd
        // below is what settles the race.
        if (_sessions.ContainsKey(sessionId))
        {
            // Idempotent — caller already started this session's listener.
            return;
        }

        var path = SocketPathFor(sessionId);

        // Pre-bind cleanup: if a stale socket file is left over from a prior
        // run that crashed without unlinking, Linux refuses to bind. Best-
        // effort unlink now; the SafeDeleteSocketFile path also handles
        // end-of-life cleanup.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_serviceToken);
        Socket listenerSocket;
        try
        {
            // The delete must happen before Bind, because binding to an existing path fails with
            // address-in-use.
            SafeDeleteSocketFile(path);
            listenerSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listenerSocket.Bind(new UnixDomainSocketEndPoint(path));
            // A backlog of 4 is enough, since connections are accepted and handshaken one at a
            // time by a single loop.
            listenerSocket.Listen(4);

            // Restrict visibility: if we know the Hosts UID, chown to it.
            // Otherwise leave it root-owned — the agent runs as root for
            // MVP, fine.
            if (expectedUid is { } uid)
            {
                // Passing uint.MaxValue as the group is the (gid_t)-1 value, which tells chown to
                // leave the group as it is.
                if (LibcChown.chown(path, uid, uint.MaxValue) != 0)
                {
                    _log.LogWarning(
                        "agent socket: chown to uid={Uid} failed (errno {Errno}) session={Session}",
                        uid, Marshal.GetLastWin32Error(), sessionId);
                }

                // The mode is set only when a UID gate exists. Without one, the socket keeps the
                // mode it got at bind time.
                TrySetOwnerOnlyMode(path);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "agent socket: failed to bind {Path}", path);
            // After a failure nothing is registered, so a later BeginSession for the same id will
            // try again.
            cts.Dispose();
            return;
        }

        var session = new SessionListener(sessionId, path, listenerSocket, cts, expectedUid);
        // The loser of a concurrent BeginSession drops its own socket and token source. Its
        // earlier unlink and re-bind may already have replaced the winner's socket file on disk.
        if (!_sessions.TryAdd(sessionId, session))
        {
            listenerSocket.Dispose();
            cts.Dispose();
            return;
        }

        _log.LogInformation(
            "agent socket: listening session={Session} at {Path} (uid-gate={Uid})",
            sessionId, path, expectedUid?.ToString() ?? "(none)");

        _ = Task.Run(() => AcceptLoopAsync(session, cts.Token));
    }

    /// <summary>
    /// Close the listener for <paramref name="sessionId"/>. Idempotent;
    /// call from <c>SessionManager.OnExited</c>.
    /// </summary>
    public void EndSession(string sessionId)
    {
        if (!_sessions.TryRemove(sessionId, out var session))
        {
            return;
        }

        _log.LogInformation("agent socket: closing session={Session}", sessionId);

        // Cancelling first stops the accept loop and the controller's token before their objects
        // are disposed below.
        try { session.Cts.Cancel(); } catch { /* already cancelled */ }
        try { session.Controller?.Dispose(); } catch { /* best-effort */ }
        try { session.Listener.Dispose(); } catch { /* best-effort */ }
        try { session.Cts.Dispose(); } catch { /* best-effort */ }
        // The file is deleted here as well, because the accept loop's finally block may not have
        // run yet.
        SafeDeleteSocketFile(session.Path);
    }

    private async Task AcceptLoopAsync(SessionListener session, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                Socket conn;
                try
                {
                    conn = await session.Listener.AcceptAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Any other accept failure ends the loop for good. The socket file is then
                    // deleted in the finally block, even though the session stays in _sessions.
                    _log.LogWarning(ex, "agent socket: accept error session={Session}", session.SessionId);
                    return;
                }

                // Connections are handled one at a time. A second connect waits in the backlog
                // until this handshake ends, or until its 5-second read timeout fires.
                await HandleAgentAsync(session, conn, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // This deletes the file whenever the loop exits for any reason, including cancellation
            // from EndSession, which also deletes it. The second delete is harmless because of the
            // File.Exists check.
            SafeDeleteSocketFile(session.Path);
        }
    }

    private async Task HandleAgentAsync(SessionListener session, Socket conn, CancellationToken ct)
    {
        // SO_PEERCRED gate — best-effort. If we know the Hosts UID, refuse any
        // other Linux principal. On platforms / privilege configurations
        // where the syscall fails, log and proceed under the AgentHello
        // handshake alone.
        if (PeerCredentials.TryGet(conn, out var cred))
        {
            _log.LogInformation(
                "agent socket: peer uid={Uid} pid={Pid} gid={Gid} session={Session}",
                cred.Uid, cred.Pid, cred.Gid, session.SessionId);

            // UID 0 is let through even when a UID gate is set, so a root peer always passes this
            // check. Any other UID that differs from the expected one is dropped here, before a
            // single frame is read.
            if (session.ExpectedUid is { } expected && cred.Uid != 0 && cred.Uid != expected)
            {
                _log.LogWarning(
                    "agent socket: REJECT peer uid={Uid} (want root or {Want}) session={Session}",
                    cred.Uid, expected, session.SessionId);
                conn.Dispose();
                return;
            }
        }
        else
        {
            _log.LogInformation(
                "agent socket: SO_PEERCRED unavailable (dev host?) — skipping uid gate session={Session}",
                session.SessionId);
        }

        // ownsSocket: true means that disposing the stream also closes conn. No other path
        // disposes conn after this line.
        var stream = new NetworkStream(conn, ownsSocket: true);
        var reader = new IpcFrameReader(stream);
        var writer = new IpcFrameWriter(stream);
        var handedOff = false;
        try
        {
            using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 5-second limit covers only the two reads. The writes use ct, so a peer that
            // stops reading can stall the handshake past this deadline.
            handshakeCts.CancelAfter(TimeSpan.FromSeconds(5));

            // 1. AgentHello
            var (hello, _) = await reader.ReadAsync(handshakeCts.Token).ConfigureAwait(false);
            if (hello.Type != "AgentHello")
            {
                _log.LogWarning("agent socket: expected AgentHello, got {Type} — {Reason}",
                    hello.Type, "protocol_violation");
                // RejectAsync uses ct and not the handshake token, so the rejection frame is still
                // sent after the handshake timeout has fired.
                await RejectAsync(writer, "protocol_violation", ct).ConfigureAwait(false);
                return;
            }

            var helloBody = IpcEnvelopeFactory.BodyAs<AgentHelloBody>(hello);

            // PID match is logged, not fatal (the agent forks a deferred-
            // write worker; pid in hello is the long-running one and that is
            // what we want to verify).
            if (cred.Pid != 0 && cred.Pid != helloBody.AgentPid)
            {
                _log.LogWarning(
                    "agent socket: pid mismatch peercred={PeerPid} hello={HelloPid}",
                    cred.Pid, helloBody.AgentPid);
            }

            // 2. AuthChallenge
            var challenge = HandshakeCrypto.GenerateChallenge();
            await writer.WriteAsync(
                IpcEnvelopeFactory.Build<AuthChallengeBody>(
                    "AuthChallenge",
                    new AuthChallengeBody(HandshakeCrypto.ToHex(challenge)),
                    sessionId: helloBody.SessionId),
                ct: ct).ConfigureAwait(false);

            // 3. AuthProof
            var (proof, _) = await reader.ReadAsync(handshakeCts.Token).ConfigureAwait(false);
            if (proof.Type != "AuthProof")
            {
                await RejectAsync(writer, "protocol_violation", ct).ConfigureAwait(false);
                return;
            }

            var proofBody = IpcEnvelopeFactory.BodyAs<AuthProofBody>(proof);
            var verified = HandshakeCrypto.VerifyProof(
                _runtime.BootSecret,
                challenge,
                session.SessionId,
                helloBody.AgentPid,
                helloBody.AgentVersion,
                HandshakeCrypto.FromHex(proofBody.HmacHex));

            if (!verified)
            {
                // An HMAC mismatch MUST be
                // logged with the session id of the conflicting handshake.
                _log.LogWarning(
                    "agent socket: REJECT session={Session} pid={Pid} — {Reason}",
                    helloBody.SessionId, helloBody.AgentPid, "auth_failed");
                await RejectAsync(writer, "auth_failed", ct).ConfigureAwait(false);
                return;
            }

            // 4. AuthAccepted
            await writer.WriteAsync(
                IpcEnvelopeFactory.Build<AuthAcceptedBody>(
                    "AuthAccepted",
                    new AuthAcceptedBody(HandshakeCrypto.ToHex(HandshakeCrypto.GenerateServerNonce())),
                    sessionId: helloBody.SessionId),
                ct: ct).ConfigureAwait(false);

            _log.LogInformation(
                "agent socket: ACCEPT session={Session} posture={Posture} pid={Pid} version={Version}",
                helloBody.SessionId, helloBody.Posture, helloBody.AgentPid, helloBody.AgentVersion);

            // Hand off to a session controller. Dispose any previous
            // controller for this session — the new agent connection
            // replaces the old one (e.g. after a Hosts crash & reattach).
            var newController = new AgentSessionController(
                _log,
                session.SessionId,
                helloBody.Posture,
                reader,
                writer,
                stream,
                session.Cts.Token);

            // The swap is atomic, so a racing OnControllerDisconnected sees either the old
            // controller or the new one, never a half-set slot. Exactly one caller gets the old
            // instance to dispose.
            var oldController = Interlocked.Exchange(ref session.Controller, newController);
            try { oldController?.Dispose(); } catch { /* best-effort */ }

            // The handler is attached before Start, so a disconnect that fires as soon as the
            // reader loop begins is not missed.
            newController.Disconnected += OnControllerDisconnected;
            newController.Start();

            // The flag is set right after Start. If the event below throws, the finally block
            // still leaves the stream to the controller and doesn't dispose it.
            handedOff = true;

            try
            {
                AgentConnected?.Invoke(session.SessionId, newController);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "agent socket: AgentConnected handler threw");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled — caller closed the socket; swallow.
        }
        catch (EndOfStreamException)
        {
            _log.LogInformation("agent socket: peer closed during handshake session={Session}", session.SessionId);
        }
        catch (ProtocolViolationException pex)
        {
            _log.LogWarning("agent socket: protocol_violation — {Message}", pex.Message);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "agent socket: handshake error session={Session}", session.SessionId);
        }
        finally
        {
            // Until the handoff, this method owns the stream and the writer. After the handoff,
            // the controller owns them, and disposing them here would break a live session.
            if (!handedOff)
            {
                writer.Dispose();
                stream.Dispose();
            }
        }
    }

    /// <summary>
    /// Forwarded from <see cref="AgentSessionController.Disconnected"/>: clear
    /// the per-session slot so a reconnecting shim finds an empty seat.
    /// </summary>
    private void OnControllerDisconnected(string sessionId)
    {
        // If EndSession has already removed the session, only the event is raised; EndSession
        // disposes the controller itself.
        if (_sessions.TryGetValue(sessionId, out var session))
        {
            // The slot is cleared so that EndSession will not dispose this controller a second
            // time. The listener keeps accepting, so an agent can reconnect.
            var c = Interlocked.Exchange(ref session.Controller, null);
            try { c?.Dispose(); } catch { /* best-effort */ }
        }

        // Subscriber exceptions are swallowed so that a failing handler cannot break the
        // controller's disconnect path.
        try { AgentDisconnected?.Invoke(sessionId); } catch { /* handler logs */ }
    }

    private static async Task RejectAsync(IpcFrameWriter writer, string reason, CancellationToken ct)
    {
        try
        {
            await writer.WriteAsync(
                IpcEnvelopeFactory.Build<AuthRejectedBody>("AuthRejected", new AuthRejectedBody(reason)),
                ct: ct).ConfigureAwait(false);
        }
        catch
        {
            // The agent may already be gone — ignore.
        }
    }

    private void SafeDeleteSocketFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "agent socket: could not remove stale {Path}", path);
        }
    }

    private void TrySetOwnerOnlyMode(string path)
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        try
        {
            // Owner read, write and execute, 0700, is set on the socket file; connecting needs
            // write permission on it.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "agent socket: chmod 0700 failed {Path}", path);
        }
    }

    private sealed class SessionListener
    {
        public SessionListener(string sessionId, string path, Socket listener, CancellationTokenSource cts, uint? expectedUid)
        {
            SessionId = sessionId;
            Path = path;
            Listener = listener;
            Cts = cts;
            ExpectedUid = expectedUid;
        }

        public string SessionId { get; }
        public string Path { get; }
        public Socket Listener { get; }
        public CancellationTokenSource Cts { get; }
        public uint? ExpectedUid { get; }

        public AgentSessionController? Controller;
    }

    // chown is not exposed by System.Net.Sockets; declare a tiny p/invoke
    // here so the listener can hand the socket file off to a specific UID.
    private static class LibcChown
    {
        [DllImport("libc", SetLastError = true)]
        public static extern int chown(string path, uint owner, uint group);
    }
}
