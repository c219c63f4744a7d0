using System.Buffers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using ScryLinuxHost.Service.Services;
using ScryLinuxHost.Shared.Ipc;

namespace ScryLinuxHost.Service.Ipc;

/// <summary>
/// scryhost's control channel: a Unix socket the GUI connects to and exchanges
/// <c>ControlHello</c> / <c>PUSH_CREDENTIAL</c> / <c>SET_ADVERTISING</c> / <c>HOST_STATUS</c> through.
/// </summary>
/// <remarks>
/// <para><b>Concurrency.</b> Every accepted connection runs its own read loop. Outbound
/// <c>HOST_STATUS</c>, file-transfer and preferred-display pushes for one connection are
/// serialized through that connection's own write gate.</para>
/// <para><b>Readiness.</b> The first <c>HOST_STATUS</c> is pushed right after a valid
/// <c>ControlHello</c>; no separate readiness flag is exposed.</para>
/// </remarks>
public sealed class ControlSocketListener
{
    private readonly ILogger _log;
    private readonly HostRuntime _runtime;
    private readonly HostPresenceService _presence;

    public ControlSocketListener(
        ILogger log,
        HostRuntime runtime,
        HostPresenceService presence)
    {
        _log = log;
        _runtime = runtime;
        _presence = presence;
    }

    /// <summary>Fire-and-forget accept loop; reconnects in a loop, cancelled with <paramref name="ct"/>.</summary>
    public Task StartAsync(CancellationToken ct)
    {
        _ = Task.Run(() => AcceptLoopAsync(ct), ct);
        return Task.CompletedTask;
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        var socketPath = Path.Combine(_runtime.ResolveSocketDir(), "host-control.sock");
        Socket? listener = null;
        try
        {
            SafeDeleteSocketFile(socketPath);
            listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            listener.Bind(new UnixDomainSocketEndPoint(socketPath));
            listener.Listen(backlog: 8);
            TrySetSocketPermissions(socketPath);
            _log.LogInformation(
                "control socket: listening at {Path} (group {Group})",
                socketPath,
                "scry");

            while (!ct.IsCancellationRequested)
            {
                Socket conn;
                try
                {
                    conn = await listener.AcceptAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                _ = Task.Run(() => HandleClientAsync(conn, ct), ct);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "control socket: listener error");
        }
        finally
        {
            listener?.Dispose();
            SafeDeleteSocketFile(socketPath);
        }
    }

    private async Task HandleClientAsync(Socket conn, CancellationToken ct)
    {
        if (!IsAuthorizedPeer(conn))
        {
            PeerCredentials.TryGet(conn, out var cred); // best-effort, for the log line only
            _log.LogWarning(
                "control socket: rejected peer uid={Uid} pid={Pid} (not a logged-in session owner)",
                cred.Uid,
                cred.Pid);
            try { conn.Dispose(); } catch { }
            return;
        }

        var hasPeer = PeerCredentials.TryGet(conn, out var peer);
        if (hasPeer)
        {
            _log.LogInformation("control socket: GUI connected uid={Uid} pid={Pid}", peer.Uid, peer.Pid);
        }
        else
        {
            _log.LogInformation("control socket: GUI connected (SO_PEERCRED unavailable)");
        }
        uint? peerUid = hasPeer ? peer.Uid : null;
        var companionAttached = false;

        using var stream = new NetworkStream(conn, ownsSocket: true);
        var reader = new IpcFrameReader(stream);
        using var writer = new IpcFrameWriter(stream);
        var writeGate = new SemaphoreSlim(1, 1);

        // Per-connection memory: every transfer id this connection was offered, and the last
        // state pushed for each. An announced id that leaves the live list before a terminal
        // state was pushed is reported once as cancelled; `lastState` suppresses duplicate
        // pushes when nothing changed.
        var announced = new HashSet<string>(StringComparer.Ordinal);
        var lastState = new Dictionary<string, string>(StringComparer.Ordinal);

        // One CoalescingPump per event type serializes pushes over the one NetworkStream and
        // re-reads current state at send time, so the last push a client sees carries the
        // current value once the events go quiet.
        var statusPump = new CoalescingPump(() => PushStatusAsync(writer, writeGate, peerUid, ct));
        var filesPump = new CoalescingPump(() => PushFileTransfersAsync(writer, writeGate, announced, lastState, peerUid, ct));
        _presence.StatusChanged += OnStatusChanged;
        _presence.FileTransfersChanged += OnFileTransfersChanged;

        // A preferred-display change is pushed as soon as the service reports it, through the
        // same write gate.
        _presence.PreferredDisplayChanged += OnPreferredDisplayChanged;

        try
        {
            var hello = await reader.ReadAsync(ct).ConfigureAwait(false);
            if (hello.Item1.Type != "ControlHello")
            {
                _log.LogWarning(
                    "control socket: expected ControlHello, got {Type} — dropping",
                    hello.Item1.Type);
                return;
            }
            var helloBody = IpcEnvelopeFactory.BodyAs<ControlHelloBody>(hello.Item1);
            _log.LogInformation("control socket: ControlHello uiVersion={Ver}", helloBody.UiVersion);
            // Only a connection with a verified peer uid counts as an attached control client.
            if (peerUid is not null)
            {
                companionAttached = true;
                _presence.ControlClientArrived();
            }
            await PushStatusAsync(writer, writeGate, peerUid, ct).ConfigureAwait(false);
            await PushFileTransfersAsync(writer, writeGate, announced, lastState, peerUid, ct)
                .ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                var (env, _) = await reader.ReadAsync(ct).ConfigureAwait(false);
                switch (env.Type)
                {
                    case "SET_ADVERTISING":
                    {
                        var body = IpcEnvelopeFactory.BodyAs<SetAdvertisingBody>(env);
                        _log.LogInformation(
                            "control socket: <- SET_ADVERTISING enabled={Enabled}",
                            body.Enabled);
                        _presence.SetAdvertising(body.Enabled);
                        break;
                    }
                    case "PUSH_CREDENTIAL":
                    {
                        var body = IpcEnvelopeFactory.BodyAs<PushCredentialBody>(env);
                        _log.LogInformation(
                            "control socket: <- PUSH_CREDENTIAL kind={Kind} (token elided)",
                            body.Kind);
                        _presence.OnPushCredential(body);
                        break;
                    }
                    case "SET_PREFERRED_DISPLAY":
                    {
                        var body = IpcEnvelopeFactory.BodyAs<SetPreferredDisplayBody>(env);
                        _log.LogInformation(
                            "control socket: <- SET_PREFERRED_DISPLAY displayId={Id}",
                            body.DisplayId?.ToString() ?? "(default)");
                        _presence.SetPreferredDisplay(body.DisplayId);
                        break;
                    }
                    case "SET_HOST_MICROPHONE":
                    {
                        var body = IpcEnvelopeFactory.BodyAs<SetHostMicrophoneBody>(env);
                        if (peerUid is { } micUid)
                        {
                            _log.LogInformation(
                                "control socket: <- SET_HOST_MICROPHONE enabled={Enabled} (uid={Uid})",
                                body.Enabled,
                                micUid);
                            _presence.SetHostMicrophone(body.Enabled, micUid);
                        }
                        else
                        {
                            _log.LogWarning("control socket: SET_HOST_MICROPHONE ignored (no verified caller)");
                        }
                        break;
                    }
                    case "HOST_FILE_ACCEPT" when peerUid is { } fileUid:
                    {
                        // The GUI's "download" answer to a file offer. Without a
                        // verified caller it falls through to the ignored branch below.
                        var body = IpcEnvelopeFactory.BodyAs<HostFileAcceptBody>(env);
                        _log.LogInformation(
                            "control socket: <- HOST_FILE_ACCEPT (uid={Uid})",
                            fileUid);
                        _presence.AcceptIncomingFile(body.FileId, fileUid);
                        break;
                    }
                    case "END_SESSION":
                    {
                        if (peerUid is { } endUid)
                        {
                            _log.LogInformation(
                                "control socket: <- END_SESSION (uid={Uid})",
                                endUid);
                            _presence.EndSessionByHost(endUid);
                        }
                        else
                        {
                            _log.LogWarning(
                                "control socket: END_SESSION ignored (no verified caller)");
                        }
                        break;
                    }
                    case "StartSupportSession":
                    {
                        // The app created the support session at the relay; the service hosts it.
                        var body = IpcEnvelopeFactory.BodyAs<Scry.Shared.Ipc.StartSupportSessionBody>(env);
                        _log.LogInformation("control socket: <- StartSupportSession session={Session} (token elided)", body.SessionId);
                        if (peerUid is { } supportUid && !string.IsNullOrEmpty(body.SessionId))
                            _presence.StartSupportSession(supportUid, body.SessionId, body.IdToken);
                        else
                            _log.LogWarning("control socket: StartSupportSession ignored (no verified caller or session)");
                        break;
                    }
                    case "HOST_FILE_DECLINE":
                    {
                        var body = IpcEnvelopeFactory.BodyAs<HostFileDeclineBody>(env);
                        _log.LogInformation("control socket: <- HOST_FILE_DECLINE");
                        _presence.DeclineIncomingFile(body.FileId);
                        break;
                    }
                    default:
                        _log.LogDebug("control socket: <- {Type} (ignored)", env.Type);
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (EndOfStreamException)
        {
            _log.LogInformation("control socket: GUI disconnected");
        }
        catch (ProtocolViolationException ex)
        {
            _log.LogWarning("control socket: protocol_violation — {Message}", ex.Message);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "control socket: connection error");
        }
        finally
        {
            // Per-client teardown: stop receiving service events for this connection.
            _presence.StatusChanged -= OnStatusChanged;
            _presence.FileTransfersChanged -= OnFileTransfersChanged;
            _presence.PreferredDisplayChanged -= OnPreferredDisplayChanged;
            // A connection that counted as an attached control client reports that it left.
            if (companionAttached)
            {
                _presence.ControlClientLeft();
            }
        }

        void OnStatusChanged() => statusPump.Request();
        void OnFileTransfersChanged() => filesPump.Request();

        void OnPreferredDisplayChanged(int displayId) =>
            _ = PushPreferredDisplayAsync(writer, writeGate, displayId, ct);
    }

    /// <summary>
    /// Serializes outbound control-channel pushes of one kind: a request arriving while a push is
    /// already running records a single pending re-run (further requests in that window fold into
    /// it) and the push runs again once the current one returns, so two frames never interleave
    /// on the wire. <see cref="_run"/> reads current state on each run, never a captured snapshot.
    /// </summary>
    internal sealed class CoalescingPump
    {
        private const int Idle = 0;
        private const int Running = 1;
        private const int RunningDirty = 2;

        private readonly Func<Task> _run;
        private int _state = Idle;

        public CoalescingPump(Func<Task> run) => _run = run;

        /// <summary>
        /// Request one more run. Only the transition <c>Idle → Running</c> starts a run — a
        /// <see cref="Request"/> arriving while one is already running just records one coalesced
        /// re-run and returns immediately.
        /// </summary>
        public void Request()
        {
            for (;;)
            {
                var state = Volatile.Read(ref _state);
                switch (state)
                {
                    case RunningDirty:
                        return; // already queued one re-run after the current run finishes
                    case Running:
                        if (Interlocked.CompareExchange(ref _state, RunningDirty, Running) == Running)
                        {
                            return;
                        }
                        continue; // raced: retry against the new state
                    default:
                        if (Interlocked.CompareExchange(ref _state, Running, Idle) == Idle)
                        {
                            _ = RunAsync();
                            return;
                        }
                        continue; // raced: retry against the new state
                }
            }
        }

        private async Task RunAsync()
        {
            for (;;)
            {
                try
                {
                    await _run().ConfigureAwait(false);
                }
                catch
                {
                    // a failed push is dropped; the next request runs again
                }
                if (Interlocked.CompareExchange(ref _state, Idle, Running) == Running)
                {
                    return; // no dirty re-request arrived while this ran
                }
                Volatile.Write(ref _state, Running); // consumed a RunningDirty request — go again
            }
        }
    }

    /// <summary>
    /// One <c>HOST_STATUS</c> snapshot to the connected client, serialized through this
    /// connection's write gate. A failed write (the peer hung up between a state change and
    /// this push landing) is logged at debug and dropped — the socket's own read loop (or its
    /// finally block) already owns cleanup.
    /// </summary>
    private async Task PushStatusAsync(
        IpcFrameWriter writer,
        SemaphoreSlim writeGate,
        uint? peerUid,
        CancellationToken ct)
    {
        try
        {
            await writeGate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return; // connection closed normally; this listener's own finally block owns cleanup
        }
        try
        {
            // `peerUid` scopes the snapshot to the connected caller; null when its credentials
            // could not be read.
            await writer.WriteAsync(
                IpcEnvelopeFactory.Build(
                    "HOST_STATUS",
                    _presence.BuildStatus(peerUid)),
                ct: ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "control socket: HOST_STATUS push failed (GUI likely gone)");
        }
        finally
        {
            // a disposed SemaphoreSlim is not recoverable, so a failing Release() is swallowed
            // rather than faulting the fire-and-forget Task this runs on.
            try { writeGate.Release(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// <c>HOST_FILE_OFFER</c>/<c>HOST_FILE_UPDATE</c> — announces the verified
    /// caller's incoming transfers (<see cref="HostPresenceService.IncomingFiles"/>) and reports
    /// their state changes to this connection only.
    /// </summary>
    private async Task PushFileTransfersAsync(
        IpcFrameWriter writer,
        SemaphoreSlim writeGate,
        HashSet<string> announced,
        Dictionary<string, string> lastState,
        uint? peerUid,
        CancellationToken ct)
    {
        if (peerUid is not { } uid)
        {
            // No verified caller for this connection: nothing to scope to, nothing to announce.
            return;
        }
        try
        {
            await writeGate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return;
        }
        try
        {
            var live = _presence.IncomingFiles;

            // A transfer this connection already announced that is gone from the live list:
            // if its last pushed state was terminal it is simply forgotten; otherwise a single
            // `cancelled` update is pushed before forgetting it.
            var pruned = announced.Where(id => !live.Any(i => i.Id == id)).ToArray();
            foreach (var id in pruned)
            {
                var wasTerminal = lastState.TryGetValue(id, out var previous)
                    && IsTerminalState(previous);
                announced.Remove(id);
                lastState.Remove(id);
                if (wasTerminal)
                {
                    continue;
                }
                await writer.WriteAsync(
                    IpcEnvelopeFactory.Build(
                        "HOST_FILE_UPDATE",
                        new HostFileUpdateBody(
                            id,
                            State: "cancelled",
                            Progress: 0,
                            Terminal: true,
                            Detail: "The session ended")),
                    ct: ct).ConfigureAwait(false);
            }

            foreach (var item in live)
            {
                var state = item.State.ToString().ToLowerInvariant();
                if (item.State == Scry.Shared.FileTransfer.FileTransferService.TransferStateKind.Offered
                    && announced.Add(item.Id))
                {
                    // The offer's `path` is advisory: the resolved destination for this uid,
                    // falling back to the bare file name when none resolves.
                    var destination = SeatFileDestination.Resolve(uid, item.Name);
                    var advisoryPath = destination?.Path ?? item.Name;
                    await writer.WriteAsync(
                        IpcEnvelopeFactory.Build(
                            "HOST_FILE_OFFER",
                            new HostFileOfferBody(
                                item.Id,
                                item.Name,
                                item.Size,
                                item.Mime,
                                SavePath: advisoryPath)),
                        ct: ct).ConfigureAwait(false);
                    _log.LogInformation(
                        "file transfer: offer from the connected guest ({Size} bytes) — prompting the person at this machine",
                        item.Size);
                }
                else if (!announced.Contains(item.Id))
                {
                    // Never offered on this connection — nothing to update here.
                    continue;
                }

                if (!lastState.TryGetValue(item.Id, out var previousState)
                    || previousState != state)
                {
                    lastState[item.Id] = state;
                    await writer.WriteAsync(
                        IpcEnvelopeFactory.Build(
                            "HOST_FILE_UPDATE",
                            new HostFileUpdateBody(
                                item.Id,
                                state,
                                item.Progress,
                                item.IsTerminal,
                                item.DetailReason)),
                        ct: ct).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "control socket: file-transfer push failed (GUI likely gone)");
        }
        finally
        {
            try { writeGate.Release(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// A state that ends a transfer permanently, never to be overwritten by a later
    /// intermediate push on the same <c>fileId</c>.
    /// </summary>
    internal static bool IsTerminalState(string state) =>
        state is "downloaded" or "saved" or "declined" or "cancelled" or "failed";

    /// <summary>
    /// <c>PREFERRED_DISPLAY_CHANGED</c> — one push per connected control-socket client,
    /// serialized through the same <paramref name="writeGate"/> every other push
    /// (<see cref="PushStatusAsync"/>/<see cref="PushFileTransfersAsync"/>) lands on. A failed
    /// write (peer hung up between the change and the write landing) is logged at debug and
    /// dropped.
    /// </summary>
    private async Task PushPreferredDisplayAsync(
        IpcFrameWriter writer,
        SemaphoreSlim writeGate,
        int displayId,
        CancellationToken ct)
    {
        try
        {
            await writeGate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return; // connection closed normally; this listener's own finally block owns cleanup
        }
        try
        {
            await writer.WriteAsync(
                IpcEnvelopeFactory.Build(
                    "PREFERRED_DISPLAY_CHANGED",
                    new PreferredDisplayChangedBody(displayId)),
                ct: ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "control socket: PREFERRED_DISPLAY_CHANGED push failed (GUI likely gone)");
        }
        finally
        {
            try { writeGate.Release(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Best-effort: <c>chgrp</c> the socket file to the scry group when that group resolves via
    /// a native lookup, then make it readable and writable for owner, group and others.
    /// </summary>
    private void TrySetSocketPermissions(string path)
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }
        try
        {
            var gid = LibcGroup.TryGetGid("scry", out var g) ? g : uint.MaxValue;
            if (gid != uint.MaxValue)
            {
                var rc = LibcGroup.chown(path, unchecked((uint)-1), gid);
                if (rc != 0)
                {
                    _log.LogDebug("control socket: chown group {Group} failed for {Path} (errno {Errno})", "scry", path, Marshal.GetLastWin32Error());
                }
            }
            File.SetUnixFileMode(
                path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite
                | UnixFileMode.GroupRead | UnixFileMode.GroupWrite
                | UnixFileMode.OtherRead | UnixFileMode.OtherWrite);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "control socket: chmod/chgrp failed for {Path}", path);
        }
    }

    /// <summary>
    /// Enforced first on every accepted connection, before any <c>ControlHello</c> is read: the
    /// peer's uid must pass <see cref="IsAuthorizedUid"/>, with an active session meaning that
    /// <c>/run/user/&lt;uid&gt;</c> exists.
    /// </summary>
    /// <remarks>
    /// When peer credentials are unavailable the peer is rejected on Linux and accepted
    /// elsewhere.
    /// </remarks>
    private bool IsAuthorizedPeer(Socket conn)
    {
        if (!PeerCredentials.TryGet(conn, out var cred))
        {
            return !OperatingSystem.IsLinux();
        }
        return IsAuthorizedUid(
            cred.Uid,
            uid =>
            {
                try
                {
                    return Directory.Exists($"/run/user/{uid}");
                }
                catch
                {
                    return false;
                }
            });
    }

    /// <summary>
    /// Pure decision for control-channel authorization: root is accepted, system accounts
    /// (uid below 1000) are rejected, and any other uid is accepted only if
    /// <paramref name="hasActiveSession"/> says it owns an active login session.
    /// </summary>
    public static bool IsAuthorizedUid(
        uint uid,
        Func<uint, bool> hasActiveSession)
    {
        if (uid == 0)
        {
            return true;
        }
        if (uid < 1000)
        {
            return false;
        }
        return hasActiveSession(uid);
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
            _log.LogDebug(ex, "control socket: could not remove stale {Path}", path);
        }
    }

    /// <summary>
    /// libc's <c>getgrnam(3)</c>/<c>chown(2)</c> directly.
    /// </summary>
    private static class LibcGroup
    {
        [DllImport("libc", EntryPoint = "chown", SetLastError = true)]
        public static extern int chown(string path, uint owner, uint group);

        [DllImport("libc", EntryPoint = "getgrnam", SetLastError = true)]
        private static extern IntPtr getgrnam(string name);

        public static bool TryGetGid(string name, out uint gid)
        {
            gid = 0;
            var entry = getgrnam(name);
            if (entry == IntPtr.Zero)
            {
                return false;
            }
            var record = Marshal.PtrToStructure<GroupRecord>(entry);
            gid = record.gr_gid;
            return true;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct GroupRecord
        {
            public IntPtr gr_name;
            public IntPtr gr_passwd;
            public uint gr_gid;
            public IntPtr gr_mem;
        }
    }
}
