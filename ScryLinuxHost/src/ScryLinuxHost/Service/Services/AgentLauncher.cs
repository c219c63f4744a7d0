using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ScryLinuxHost.Shared.Ipc;
using ScryLinuxHost.Service.Ipc;

namespace ScryLinuxHost.Service.Services;

/// <summary>
/// Decides WHEN a user-session worker must run, and owns its process: spawn into the
/// exact display context logind reports, detect exit, respawn. Every process it creates
/// carries <c>UseShellExecute=false</c> and an explicit environment (the inherited one is
/// cleared, so a non-root child never sees root's <c>$DISPLAY</c>).
///
/// Posture machine: a graphical user session gets a user worker (uid dropped via
/// <c>setpriv</c>); a greeter session gets a root greeter worker; the current worker is
/// stopped first when the plan asks for it. A trigger whose destination already matches
/// the live worker is a no-op.
/// </summary>
/// <remarks>
/// Session activations arrive in bursts at login. They are debounced (default 250 ms,
/// configurable via <c>SCRY_AGENT_LAUNCH_DEBOUNCE_MS</c>) and only the latest pending
/// session is applied.
/// </remarks>
public sealed class AgentLauncher : IDisposable
{
    static readonly TimeSpan[] Backoffs = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10)];

    readonly ILogger<AgentLauncher> _log;
    readonly HostRuntime _runtime;
    readonly AgentSocketListener _sockets;
    readonly object _gate = new();
    readonly TimeSpan _debounce;
    /// <summary>Service-lifetime token, set by <see cref="Bind"/>. Unbound it is
    /// <c>CancellationToken.None</c>, never null.</summary>
    CancellationToken _serviceToken = CancellationToken.None;

    /// <summary>The owner-uid cache behind <see cref="CachedDesktopOwnerUid"/>.</summary>
    readonly DesktopOwnerCache _owner = new();

    LaunchedAgent? _current;
    ActiveSessionInfo? _pending;
    CancellationTokenSource? _debounceCts;
    bool _disposed;

    /// <summary>Binds the launcher to the service lifetime.</summary>
    public void Bind(CancellationToken serviceToken) => _serviceToken = serviceToken;

    public AgentLauncher(ILogger<AgentLauncher> log, HostRuntime runtime, AgentSocketListener sockets)
    {
        _log = log;
        _runtime = runtime;
        _sockets = sockets;
        _debounce = ResolveDebounce();
    }

    /// <summary>
    /// Records the newly active session and (re)starts the debounce timer; when it
    /// elapses without being superseded, the latest pending session is applied to the
    /// posture machine under the gate.
    /// </summary>
    public void OnActiveSessionChanged(ActiveSessionInfo s)
    {
        // This is an early exit taken without the lock. The check is repeated under the gate
        // because Dispose can run in between.
        if (_disposed) return;
        lock (_gate)
        {
            if (_disposed) return;
            _pending = s;
            // Cancelling the previous source ends any debounce still waiting. Each burst of
            // activations therefore applies the pending session at most once.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            // The source is linked to the service token, so shutdown also cancels a debounce that
            // is still waiting. Before Bind, the service token is None and only a newer activation
            // cancels it.
            _debounceCts = CancellationTokenSource.CreateLinkedTokenSource(_serviceToken);
            var token = _debounceCts.Token;
            var delay = _debounce;
            _ = Task.Run(() => ApplyAfterDebounceAsync(delay, token));
        }
    }

    async Task ApplyAfterDebounceAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }

        lock (_gate)
        {
            // A newer activation cancels this token while holding the gate. Checking it again here
            // drops a timer that finished its delay just as it was superseded, so only the latest
            // call applies _pending.
            if (ct.IsCancellationRequested || _disposed) return;
            var s = _pending;
            if (s is null) return;
            ApplyLocked(s);
        }
    }

    /// <summary>The uid of the live user worker; null when there is no worker or it is
    /// the greeter worker. Counterpart of <see cref="CachedDesktopOwnerUid"/>.</summary>
    public uint? CurrentDesktopOwnerUid
    {
        get
        {
            lock (_gate)
            {
                return _current is { Posture: WorkerPosture.User } c ? c.Uid : null;
            }
        }
    }

    /// <summary>Lock-free: the owner uid as last published by the launcher.</summary>
    public uint? CachedDesktopOwnerUid => _owner.Current;

    /// <summary>
    /// Start the desktop app in the current user worker's session. Preferred: the user's
    /// own service manager via <c>systemd-run</c>; fallback: a direct <c>setpriv</c> drop.
    /// Returns false when there is no user worker, no app is found, or the spawn fails.
    /// </summary>
    public bool TryStartAppInUserSession()
    {
        LaunchedAgent worker;
        // The reference is copied under the gate, and everything after runs unlocked. A slow
        // systemd-run wait, up to 5 s, therefore never blocks swaps or the monitor.
        lock (_gate) worker = _current;
        // Uid 0 is refused, so the app is never started as root.
        if (worker is not { Posture: WorkerPosture.User } || worker.Uid is 0)
            return false;
        var s = worker.Session;
        var passwd = LookupPasswd(worker.Uid);
        var appCmd = AppBackgroundLaunch.ResolveAppCommand(passwd?.Home, File.Exists, ReadSmallFile);
        if (appCmd is null)
        {
            _log.LogWarning("AgentLauncher: no Scry app found for uid={Uid}; the host bar cannot be shown this session", worker.Uid);
            return false;
        }
        var uid = worker.Uid;
        var display = string.IsNullOrEmpty(s.Display) ? ":0" : s.Display;
        var xauth = ResolveUserXauthority(s.XauthPath, passwd?.Home, uid);
        var appEnv = AppBackgroundLaunch.BuildAppEnv(uid, display, xauth, s.Type);

        try
        {
            // Preferred: the user's own service manager, started through systemd-run.
            var systemdRun = new[] { "/usr/bin/systemd-run", "/bin/systemd-run" }
                .FirstOrDefault(File.Exists);
            if (passwd is { Name.Length: > 0 } pw && systemdRun is not null)
            {
                var psi = new ProcessStartInfo { FileName = systemdRun, UseShellExecute = false };
                foreach (var arg in AppBackgroundLaunch.SystemdRunArgs(pw.Name, appEnv, appCmd))
                    psi.ArgumentList.Add(arg);
                // The child gets only a fixed PATH, so the service's own environment, including
                // $DISPLAY, never reaches systemd-run.
                psi.Environment.Clear();
                psi.Environment["PATH"] = "/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin";
                using var viaSystem = Process.Start(psi);
                // systemd-run only queues a transient unit, so a zero exit within 5 s counts as
                // success. A timeout or a non-zero code falls through to the direct setpriv start.
                if (viaSystem is not null && viaSystem.WaitForExit(5000) && viaSystem.ExitCode == 0)
                {
                    _log.LogInformation("AgentLauncher: started the app in the background for uid={Uid} (user service manager)", uid);
                    return true;
                }
                _log.LogInformation("AgentLauncher: the user service manager did not start the app (uid={Uid}); starting it directly", uid);
            }

            // Fallback: the direct setpriv drop, with the agent-only variables stripped.
            var envp = AgentLaunchSpec.BuildUserEnv(uid, passwd?.Name, passwd?.Home, display, xauth,
                    $"/run/user/{uid}", string.Empty, string.Empty, string.Empty,
                    Environment.GetEnvironmentVariable("LANG"))
                .Where(kv => !kv.StartsWith("SCRY_AGENT_BOOT_SECRET=", StringComparison.Ordinal)
                          && !kv.StartsWith("SCRY_AGENT_SOCKET=", StringComparison.Ordinal)
                          && !kv.StartsWith("SCRY_AGENT_SESSION_ID=", StringComparison.Ordinal))
                .Concat(appEnv.Where(kv => kv.Key is "DBUS_SESSION_BUS_ADDRESS" or "XDG_SESSION_TYPE")
                              .Select(kv => kv.Key + "=" + kv.Value))
                .ToArray();
            // When there is no passwd entry, the gid falls back to the uid.
            var proc = SpawnDroppedAgent(appCmd, envp, uid, passwd?.Gid ?? uid);
            if (proc is null) return false;
            _log.LogInformation("AgentLauncher: started the app in the background for uid={Uid} pid={Pid}", uid, proc.Id);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "AgentLauncher: starting the app for uid={Uid} failed", uid);
            return false;
        }
    }

    /// <summary>A config-file read with a 64 KiB cap — a pathological one (a device
    /// node, a giant file) must not stall the service while it resolves a launch.</summary>
    static string? ReadSmallFile(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // The length is checked before reading, so a file larger than 64 * 1024 = 65536 bytes
            // is never loaded. A missing file makes FileInfo.Length throw, and that also returns
            // null.
            return fi.Length > 64 * 1024 ? null : File.ReadAllText(path);
        }
        catch { return null; }
    }

    // --- internals ---

    void ApplyLocked(ActiveSessionInfo s)
    {
        var incoming = WorkerSwapPlan.Classify(s.SessionClass, s.Display);
        // A dead current worker counts as not alive, so the plan can decide to start again even
        // when the session id matches.
        var plan = WorkerSwapPlan.Decide(_current?.Posture ?? WorkerPosture.None, _current?.SessionId, _current?.IsAlive ?? false, incoming, s.SessionId);
        if (plan.Action == SwapAction.None)
        {
            if (incoming == IncomingSessionKind.NonGraphical)
            {
                _log.LogInformation("AgentLauncher: active session={Session} is non-graphical (text VT/console, display='{Display}') — keeping current {Posture} worker; nothing to capture there",
                    s.SessionId, s.Display, _current?.Posture ?? WorkerPosture.None);
                return;
            }
            _log.LogDebug("AgentLauncher: no swap — {Posture} worker already serving session={Session}", _current?.Posture, s.SessionId);
            return;
        }
        if (plan.StopCurrent)
        {
            // Stopping before a user start means handing off from the greeter at login. Any other
            // stop is treated as a logoff.
            var reason = plan.Action == SwapAction.StartUser ? "login_handoff" : "session_logoff";
            _log.LogInformation("AgentLauncher: session={Session} -> {Action}; stopping current {Posture} worker (reason={Reason})", s.SessionId, plan.Action, _current?.Posture, reason);
            StopCurrentLocked(reason);
        }
        if (plan.Action == SwapAction.StartGreeter) StartGreeterSessionLocked(s);
        else StartUserSessionLocked(s);
    }

    void StartUserSessionLocked(ActiveSessionInfo s)
    {
        // A uid that does not parse as a number cannot be passed to setpriv --reuid. The session
        // is skipped before any socket state is created.
        if (!uint.TryParse(s.Uid, out var uid))
        {
            _log.LogWarning("AgentLauncher: session {Session} has a non-numeric uid '{Uid}' — cannot drop; skipping", s.SessionId, s.Uid);
            return;
        }
        var passwd = LookupPasswd(uid);
        // When there is no passwd entry, the group is the uid itself, so gid equals uid.
        var gid = passwd?.Gid ?? uid;
        // An empty display from logind falls back to ":0".
        var display = string.IsNullOrEmpty(s.Display) ? ":0" : s.Display;
        var xauthority = ResolveUserXauthority(s.XauthPath, passwd?.Home, uid);
        var xdgRuntimeDir = $"/run/user/{uid}";
        var socketPath = _sockets.SocketPathFor(s.SessionId);

        // BeginSession BEFORE spawn so the worker's CONNECT finds the session's secret.
        _sockets.BeginSession(s.SessionId, uid);
        var agentCmd = ResolveAgentCommand(s.SessionId, "user");
        if (agentCmd is null)
        {
            _log.LogError("AgentLauncher: cannot resolve the Scry.HostAgent executable next to the service; skipping launch");
            // Every failure after BeginSession must call EndSession. Otherwise the session's
            // socket entry and secret outlive a worker that never started.
            _sockets.EndSession(s.SessionId);
            return;
        }
        var envp = AgentLaunchSpec.BuildUserEnv(uid, passwd?.Name, passwd?.Home, display, xauthority, xdgRuntimeDir,
            HandshakeCrypto.ToHex(_runtime.BootSecret), socketPath, s.SessionId,
            Environment.GetEnvironmentVariable("LANG"));
        _log.LogInformation("AgentLauncher: launching user worker session={Session} uid={Uid} gid={Gid} DISPLAY={Display} XAUTHORITY={Xauth} XDG_RUNTIME_DIR={Xdg}",
            s.SessionId, uid, gid, display, xauthority ?? "(unset — fallback)", xdgRuntimeDir);
        _log.LogDebug("AgentLauncher: child env carries {Secret}=<32B hex>, {Socket}={SocketPath}, {Sess}={Session} (secret in env, never argv)",
            "SCRY_AGENT_BOOT_SECRET", "SCRY_AGENT_SOCKET", socketPath, "SCRY_AGENT_SESSION_ID", s.SessionId);

        Process? proc;
        try { proc = SpawnDroppedAgent(agentCmd, envp, uid, gid); }
        catch (Exception ex)
        {
            _log.LogError(ex, "AgentLauncher: spawn failed session={Session}", s.SessionId);
            _sockets.EndSession(s.SessionId);
            return;
        }
        if (proc is null) { _sockets.EndSession(s.SessionId); return; }

        var agent = new LaunchedAgent(s, WorkerPosture.User, uid, proc);
        SetCurrentLocked(agent);
        _log.LogInformation("AgentLauncher: user worker started session={Session} pid={Pid}", s.SessionId, proc.Id);
        _ = Task.Run(() => MonitorAsync(agent));
    }

    /// <summary>
    /// Start the root worker on the login screen: run the agent with
    /// <c>--posture greeter</c> AS ROOT — no <c>setpriv</c>/uid drop — with the greeter
    /// display context (<c>DISPLAY</c>, and <c>XAUTHORITY</c> from
    /// <see cref="GreeterAuthResolver"/>). A display-manager Xauthority must resolve or the
    /// launch is skipped (<c>greeter_unreachable</c>).
    /// </summary>
    void StartGreeterSessionLocked(ActiveSessionInfo s)
    {
        var display = string.IsNullOrEmpty(s.Display) ? ":0" : s.Display;
        var auth = ResolveGreeterAuth(display, s.XauthPath);
        // The greeter worker runs as root. It is launched only when a display-manager cookie
        // resolves, and never without X authorisation.
        if (auth.Path is null)
        {
            _log.LogError("AgentLauncher: greeter posture but NO DM Xauthority resolved for display={Display} — {Reason}; skipping launch", display, "greeter_unreachable");
            return;
        }
        var socketPath = _sockets.SocketPathFor(s.SessionId);

        // BeginSession BEFORE spawn so the root worker's CONNECT finds the session's secret.
        _sockets.BeginSession(s.SessionId, expectedUid: null);
        var agentCmd = ResolveAgentCommand(s.SessionId, "greeter");
        if (agentCmd is null)
        {
            _log.LogError("AgentLauncher: cannot resolve the Scry.HostAgent executable next to the service; skipping greeter launch");
            _sockets.EndSession(s.SessionId);
            return;
        }
        var envp = AgentLaunchSpec.BuildGreeterEnv(display, auth.Path, HandshakeCrypto.ToHex(_runtime.BootSecret), socketPath, s.SessionId,
            Environment.GetEnvironmentVariable("LANG"));
        _log.LogInformation("AgentLauncher: launching GREETER worker (root, NO uid drop) session={Session} DISPLAY={Display} XAUTHORITY={Xauth} (source={Source}) socket={Socket}",
            s.SessionId, display, auth.Path, auth.Source, socketPath);
        _log.LogDebug("AgentLauncher: greeter child env carries {Secret}=<32B hex>, {Socket}={SocketPath}, {Sess}={Session} (secret in env, never argv)",
            "SCRY_AGENT_BOOT_SECRET", "SCRY_AGENT_SOCKET", socketPath, "SCRY_AGENT_SESSION_ID", s.SessionId);

        Process? proc;
        try { proc = SpawnRootAgent(agentCmd, envp); }
        catch (Exception ex)
        {
            _log.LogError(ex, "AgentLauncher: greeter spawn failed session={Session}", s.SessionId);
            _sockets.EndSession(s.SessionId);
            return;
        }
        if (proc is null) { _sockets.EndSession(s.SessionId); return; }

        // Uid 0 marks the greeter worker. CurrentDesktopOwnerUid reports no owner for it, because
        // it checks the posture rather than the uid.
        var agent = new LaunchedAgent(s, WorkerPosture.Greeter, 0, proc);
        SetCurrentLocked(agent);
        _log.LogInformation("AgentLauncher: greeter worker started session={Session} pid={Pid}", s.SessionId, proc.Id);
        _ = Task.Run(() => MonitorAsync(agent));
    }

    /// <summary>Spawn the root (uid 0, no setpriv) worker: agent argv as-is,
    /// <c>Environment</c> cleared to EXACTLY the greeter's envp (the service's own
    /// <c>DISPLAY</c> never leaks in), DOTNET_ROOT forwarded.</summary>
    Process? SpawnRootAgent(IReadOnlyList<string> agentCmd, string[] envp)
    {
        var psi = new ProcessStartInfo { FileName = agentCmd[0], UseShellExecute = false };
        for (var i = 1; i < agentCmd.Count; i++) psi.ArgumentList.Add(agentCmd[i]);
        psi.Environment.Clear();
        foreach (var kv in envp)
        {
            // Entries with no '=' or an empty name are skipped. Only the first '=' splits, so
            // values may contain '='.
            var eq = kv.IndexOf('=');
            if (eq > 0) psi.Environment[kv[..eq]] = kv[(eq + 1)..];
        }
        var dotnetRoot = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        if (!string.IsNullOrEmpty(dotnetRoot)) psi.Environment["DOTNET_ROOT"] = dotnetRoot;
        var proc = Process.Start(psi);
        if (proc is null) return null;
        proc.EnableRaisingEvents = true;
        return proc;
    }

    /// <summary>Resolve the greeter worker's DM Xauthority via the resolver, reading
    /// <c>/etc/passwd</c> and the <c>/run/sddm</c> listing and probing each candidate for
    /// existence (fresh reads on every call).</summary>
    GreeterAuth ResolveGreeterAuth(string display, string? fromLogind)
    {
        var gdmUid = ResolveGdmUid();
        IEnumerable<string> sddmFiles = GlobSddmXauth();
        return GreeterAuthResolver.Resolve(display, fromLogind, gdmUid, sddmFiles, File.Exists);
    }

    /// <summary>The uid of the GDM account (<c>gdm</c>, or <c>Debian-gdm</c> on Debian).
    /// Null when neither account is in <c>/etc/passwd</c> or the file is unreadable.</summary>
    static uint? ResolveGdmUid()
    {
        try
        {
            var lines = File.ReadAllLines("/etc/passwd");
            // "Debian-gdm" is the account name used on Debian-family hosts. The first name found
            // wins.
            foreach (var name in new[] { "gdm", "Debian-gdm" })
                if (AgentLaunchSpec.FindPasswdByName(lines, name) is { } p) return p.Uid;
        }
        catch { /* unreadable passwd → no gdm uid */ }
        return null;
    }

    /// <summary>The <c>/run/sddm/xauth_*</c> cookie candidates; empty on a non-SDDM host
    /// or when the directory cannot be listed.</summary>
    static IEnumerable<string> GlobSddmXauth()
    {
        try { return Directory.Exists("/run/sddm") ? Directory.EnumerateFiles("/run/sddm", "xauth_*").ToArray() : Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Spawn a command with privileges dropped via util-linux <c>setpriv</c>
    /// (<c>--reuid/--regid/--init-groups</c>), with the environment cleared to exactly
    /// <paramref name="envp"/> plus DOTNET_ROOT.</summary>
    Process? SpawnDroppedAgent(IReadOnlyList<string> agentCmd, string[] envp, uint uid, uint gid)
    {
        var setpriv = ResolveSetpriv();
        if (setpriv is null)
        {
            _log.LogError("AgentLauncher: `setpriv` (util-linux) not found — cannot drop privileges for the user worker");
            return null;
        }
        var psi = new ProcessStartInfo { FileName = setpriv, UseShellExecute = false };
        // setpriv switches both the real and effective uid and gid, and --init-groups loads the
        // user's supplementary groups. "--" ends setpriv's own options so agent arguments are not
        // parsed as setpriv flags.
        psi.ArgumentList.Add($"--reuid={uid}");
        psi.ArgumentList.Add($"--regid={gid}");
        psi.ArgumentList.Add("--init-groups");
        psi.ArgumentList.Add("--");
        foreach (var arg in agentCmd) psi.ArgumentList.Add(arg);
        psi.Environment.Clear(); // the envp IS the child's whole environment
        foreach (var kv in envp)
        {
            var eq = kv.IndexOf('=');
            if (eq > 0) psi.Environment[kv[..eq]] = kv[(eq + 1)..];
        }
        // DOTNET_ROOT is forwarded after the environment is cleared, so a framework-dependent
        // agent can still find its runtime.
        var dotnetRoot = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        if (!string.IsNullOrEmpty(dotnetRoot)) psi.Environment["DOTNET_ROOT"] = dotnetRoot;

        var proc = Process.Start(psi);
        if (proc is null) return null;
        // EnableRaisingEvents is set so that the process exit can be observed reliably by
        // WaitForExitAsync in MonitorAsync.
        proc.EnableRaisingEvents = true;
        return proc;
    }

    async Task MonitorAsync(LaunchedAgent agent)
    {
        // Exits are waited on with the service token, so shutdown ends monitoring without treating
        // it as a crash.
        try { await agent.Proc.WaitForExitAsync(_serviceToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; } // service shutdown — not an exit
        catch (Exception ex) { _log.LogDebug(ex, "AgentLauncher: monitor wait faulted session={Session}", agent.SessionId); }
        if (_serviceToken.IsCancellationRequested) return;

        lock (_gate)
        {
            // Only the live worker may respawn. A worker stopped by a swap or Stop has already
            // been replaced in _current, so its exit is expected and must not start a second child
            // for the same session.
            if (!ReferenceEquals(_current, agent)) return; // already superseded/terminated deliberately

            var now = DateTime.UtcNow;
            // Entries older than sixty seconds are dropped before the new exit is added. The
            // window slides, so a worker that crashes slowly keeps being respawned.
            agent.PruneAndRecord(now);
            var code = SafeExitCode(agent.Proc);

            // The exit just recorded counts too. Six exits within sixty seconds trigger the
            // give-up, because a list of six is greater than 5.
            if (agent.RecentRespawns.Count > 5)
            {
                _log.LogError("AgentLauncher: worker session={Session} crashed >5x/60s — giving up (M3: relay bye + tray notice)", agent.SessionId);
                _sockets.EndSession(agent.SessionId);
                SetCurrentLocked(null);
                return;
            }

            var delay = agent.NextBackoff();
            _log.LogWarning("AgentLauncher: worker session={Session} pid={Pid} exited (code={Code}); respawning in {Delay}s",
                agent.SessionId, agent.Pid, code, delay.TotalSeconds);
            _ = RespawnAfterAsync(agent, delay);
        }
    }

    async Task RespawnAfterAsync(LaunchedAgent agent, TimeSpan delay)
    {
        try { await Task.Delay(delay, _serviceToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; } // shutdown mid-backoff is not a respawn

        lock (_gate)
        {
            // A swap or shutdown during the backoff delay replaces _current. This check stops a
            // late respawn from overwriting the newer worker.
            if (!ReferenceEquals(_current, agent)) return;          // deliberately terminated
            // The slot is cleared first because the start methods set _current only on success. A
            // failed start leaves null rather than the dead agent.
            SetCurrentLocked(null);                                 // free the slot for the fresh child
            // Respawn through the path matching the worker's posture, so a greeter
            // worker is never respawned through the user drop.
            if (agent.Posture == WorkerPosture.Greeter) StartGreeterSessionLocked(agent.Session);
            else StartUserSessionLocked(agent.Session);
            // The fresh child starts with an empty history, so without this carry-over the give-up
            // count would reset on every respawn and the loop would never stop. Nothing is carried
            // when the start was skipped and _current stayed null.
            if (_current is not null) _current.CarryRespawnHistory(agent);
        }
    }

    void SetCurrentLocked(LaunchedAgent? agent)
    {
        _current = agent;
        // The owner cache is published in the same critical section that decides the
        // posture, so it always agrees with the live worker.
        _owner.Publish(agent?.Posture, agent?.Uid ?? 0);
    }

    /// <summary>Stop the live worker deliberately: SIGTERM → 3s grace → SIGKILL, then end
    /// its socket session.</summary>
    void StopCurrentLocked(string reason)
    {
        var ag = _current;
        // The slot is cleared before killing. When the monitor wakes for this exit, it sees it has
        // been superseded and does not respawn.
        SetCurrentLocked(null);
        if (ag is null) return;
        _log.LogInformation("AgentLauncher: stopping worker session={Session} pid={Pid} reason={Reason}", ag.SessionId, ag.Pid, reason);
        TerminateProcess(ag);
        _sockets.EndSession(ag.SessionId);
    }

    void TerminateProcess(LaunchedAgent agent)
    {
        var proc = agent.Proc;
        try
        {
            if (proc.HasExited) return;
            // SIGTERM goes to the worker alone. Only after 3 s without an exit is the whole
            // process tree killed.
            Libc.kill(agent.Pid, Libc.SIGTERM);
            if (proc.WaitForExit(3000)) return;
            _log.LogWarning("AgentLauncher: worker pid={Pid} ignored SIGTERM — SIGKILL", agent.Pid);
            proc.Kill(entireProcessTree: true);
        }
        catch (Exception ex) { _log.LogDebug(ex, "AgentLauncher: terminate faulted pid={Pid}", agent.Pid); }
    }

    /// <summary>
    /// -1 stands for an exit code that cannot be read, whether the process is still running or the
    /// read throws.
    /// </summary>
    static int SafeExitCode(Process p) { try { return p.HasExited ? p.ExitCode : -1; } catch { return -1; } }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            try { _debounceCts?.Cancel(); _debounceCts?.Dispose(); } catch { }
            _debounceCts = null;
            _pending = null;
            StopCurrentLocked("service_shutdown");
        }
    }

    static TimeSpan ResolveDebounce()
    {
        var env = Environment.GetEnvironmentVariable("SCRY_AGENT_LAUNCH_DEBOUNCE_MS");
        // A negative, empty or non-numeric value falls back to 250 ms. A value of 0 turns off the
        // delay but keeps the superseding check.
        return !string.IsNullOrEmpty(env) && int.TryParse(env, out var ms) && ms >= 0
            ? TimeSpan.FromMilliseconds(ms) : TimeSpan.FromMilliseconds(250);
    }

    static PasswdEntry? LookupPasswd(uint uid)
    {
        try { return AgentLaunchSpec.FindPasswd(File.ReadLines("/etc/passwd"), uid); }
        catch { return null; }
    }

    /// <summary>The <c>setpriv</c> binary: the <c>SCRY_SETPRIV</c> override if it exists,
    /// else the first of the standard locations.</summary>
    static string? ResolveSetpriv()
    {
        var env = Environment.GetEnvironmentVariable("SCRY_SETPRIV");
        if (!string.IsNullOrEmpty(env) && File.Exists(env)) return env;
        foreach (var cand in new[] { "/usr/bin/setpriv", "/bin/setpriv", "/sbin/setpriv" })
            if (File.Exists(cand)) return cand;
        return null;
    }

    /// <summary>Trust logind's active-session XAuthority, then derive the standard
    /// per-user paths (covering an unset logind XAuthority).</summary>
    string? ResolveUserXauthority(string? fromLogind, string? home, uint uid)
    {
        // A path from logind is used as it is, without checking that it exists. Only the derived
        // fallbacks are probed.
        if (!string.IsNullOrEmpty(fromLogind)) return fromLogind;
        if (!string.IsNullOrEmpty(home))
        {
            var p = Path.Combine(home, ".Xauthority");
            if (File.Exists(p)) return p;
        }
        foreach (var cand in new[] { $"/run/user/{uid}/gdm/Xauthority", $"/run/user/{uid}/.mutter-Xwaylandauth" })
            if (File.Exists(cand)) return cand;
        _log.LogWarning("AgentLauncher: no XAUTHORITY resolved for uid={Uid} (home={Home}); leaving unset (M3 capture falls back)", uid, home ?? "(none)");
        return null;
    }

    /// <summary>The <c>SCRY_AGENT_EXE</c> override, else a colocated apphost; fall back to
    /// <c>dotnet Scry.HostAgent.dll</c>.</summary>
    IReadOnlyList<string>? ResolveAgentCommand(string sessionId, string posture)
    {
        var env = Environment.GetEnvironmentVariable("SCRY_AGENT_EXE");
        if (!string.IsNullOrEmpty(env) && File.Exists(env)) return AgentLaunchSpec.Argv(env, sessionId, posture);

        var baseDir = AppContext.BaseDirectory;
        var appHost = Path.Combine(baseDir, "Scry.HostAgent");
        if (File.Exists(appHost)) return AgentLaunchSpec.Argv(appHost, sessionId, posture);

        var dll = Path.Combine(baseDir, "Scry.HostAgent.dll");
        if (File.Exists(dll))
        {
            // When dotnet is not under /usr/bin, the bare name "dotnet" is left to a PATH lookup
            // when the process starts.
            var dotnet = File.Exists("/usr/bin/dotnet") ? "/usr/bin/dotnet" : "dotnet";
            return AgentLaunchSpec.SpliceDotnetDll(AgentLaunchSpec.Argv(dotnet, sessionId, posture), dll);
        }
        return null;
    }

    static class Libc
    {
        public const int SIGTERM = 15;
        [DllImport("libc", SetLastError = true)] public static extern int kill(int pid, int sig);
    }

    sealed class LaunchedAgent
    {
        public LaunchedAgent(ActiveSessionInfo session, WorkerPosture posture, uint uid, Process proc)
        { Session = session; Posture = posture; Uid = uid; Proc = proc; }

        public ActiveSessionInfo Session { get; }
        public WorkerPosture Posture { get; }
        public string SessionId => Session.SessionId;
        public uint Uid { get; }
        public Process Proc { get; }
        public int Pid => Proc.Id;
        public List<DateTime> RecentRespawns { get; } = new();
        int _backoffIndex;

        public bool IsAlive { get { try { return !Proc.HasExited; } catch { return false; } } }
        public TimeSpan NextBackoff()
        {
            // The index is clamped to the last entry, so the delays run 1s, 3s, 10s, 10s, and so
            // on. The index only grows, and the carry-over keeps it across respawns.
            var d = Backoffs[Math.Min(_backoffIndex, Backoffs.Length - 1)];
            _backoffIndex++;
            return d;
        }
        public void PruneAndRecord(DateTime now)
        {
            RecentRespawns.RemoveAll(t => (now - t).TotalSeconds > 60);
            RecentRespawns.Add(now);
        }
        /// <summary>On a respawn, carry the prior child's crash history and backoff step
        /// forward so the >5x/60s give-up gate counts across respawns.</summary>
        public void CarryRespawnHistory(LaunchedAgent prior)
        {
            RecentRespawns.AddRange(prior.RecentRespawns);
            _backoffIndex = prior._backoffIndex;
        }
    }
}
