using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Scry.Host.Interop;

namespace Scry.Host;

/// <summary>
/// Tracks per-session <c>Scry.HostAgent.exe</c> agent processes, launches them
/// via <see cref="HelperLauncher"/>, watches for unexpected exits, and rate-limits
/// respawns to defend against crash-loops.
///
/// Design:
///   - One <see cref="AgentEntry"/> per session ID. The manager does NOT subscribe
///     to WTS itself — <see cref="HostService"/> forwards session changes here.
///   - <see cref="EnsureAgentForActiveSessionAsync"/> is the unconditional "make sure
///     there's a live agent right now" entry point. It's idempotent — repeated calls
///     while a live agent already exists in the active session are no-ops.
///   - <see cref="OnAgentExited"/> fires on any exit; exits of entries that are no
///     longer tracked (deliberate stop) are ignored. Otherwise it records the crash
///     and respawns (with backoff inside the 60s window) unless the crash limit
///     has been reached.
///
/// Crash-rate-limit policy: <see cref="MaxCrashesInWindow"/> (5) crashes within
/// <see cref="CrashWindow"/> (60s). Each successive respawn waits:
///   1st: 1s
///   2nd: 3s
///   3rd+: 10s (capped)
/// After <see cref="MaxCrashesInWindow"/> crashes, the manager will not respawn
/// for that session ID — operator must restart ScryHost.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AgentManager : IAsyncDisposable
{
    /// <summary>Crash-rate-limit: this many crashes within <see cref="CrashWindow"/> freezes respawn for that session ID.</summary>
    public const int MaxCrashesInWindow = 5;

    /// <summary>Window over which crash counts are tracked.</summary>
    public static readonly TimeSpan CrashWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Backoff schedule (in order). Indexed by the number of recent crashes minus one,
    /// so the first respawn waits 1s, second waits 3s, third+ waits 10s.
    /// </summary>
    private static readonly TimeSpan[] BackoffSchedule =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(10),
    ];

    /// <summary>Per-session agent entry. Owns the process, job, and pipe-name bookkeeping.</summary>
    private sealed class AgentEntry : IDisposable
    {
        private bool _disposed;

        public int SessionId { get; }
        public Process Process { get; }
        public SafeJobHandle Job { get; }
        public string PipeName { get; }

        /// <summary>Crash timestamps inside (or near) the current <see cref="AgentManager.CrashWindow"/>. Trimmed lazily.</summary>
        public List<DateTime> CrashTimes { get; }

        /// <summary>Raised when the agent process exits.</summary>
        public event EventHandler<AgentExitedArgs>? Exited;

        /// <summary>
        /// Live pipe transport to the agent (set after <see cref="AgentSessionTransport.StartAsync"/>
        /// returns). Disposed together with the entry.
        /// </summary>
        public AgentSessionTransport? Transport { get; private set; }

        /// <summary>Attach a connected transport so heartbeat senders can find it via this entry.</summary>
        public void AttachTransport(AgentSessionTransport transport)
        {
            Transport = transport;
        }

        public AgentEntry(int sessionId, Process process, SafeJobHandle job, string pipeName, List<DateTime> crashTimes)
        {
            SessionId = sessionId;
            Process = process;
            Job = job;
            PipeName = pipeName;
            CrashTimes = crashTimes;

            // Subscribing to .Exited requires EnableRaisingEvents = true; we do
            // that explicitly in AgentManager after construction.
            process.Exited += (_, _) =>
            {
                int? exitCode;
                try
                {
                    exitCode = process.ExitCode;
                }
                catch
                {
                    exitCode = null;
                }
                // The pid is read through SafeGetPid, which returns -1 instead of throwing once
                // the Process object has been disposed.
                Exited?.Invoke(this, new AgentExitedArgs(SafeGetPid(), exitCode));
            };
        }

        public bool IsAlive
        {
            get
            {
                try
                {
                    return !Process.HasExited;
                }
                catch (InvalidOperationException)
                {
                    // InvalidOperationException is thrown when no process is associated with the
                    // object. That case counts as dead, so Ensure relaunches.
                    return false;
                }
            }
        }

        private int SafeGetPid()
        {
            try
            {
                return Process.Id;
            }
            catch
            {
                return -1;
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set before teardown starts, so a second Dispose call, for example from
            // an exit handler racing a Stop, returns at once.
            _disposed = true;
            try
            {
                if (!Process.HasExited)
                {
                    try
                    {
                        // TerminateProcess is given exit code 0, so the exit that this raises
                        // reports 0. OnAgentExited ignores that exit only because the entry has
                        // already been removed from _agents.
                        Processes.TerminateProcess(Process.Handle, 0);
                    }
                    catch
                    {
                        // Swallow — Job-handle close will reap regardless.
                    }
                }
            }
            catch
            {
                // HasExited can throw if the Process has been detached; ignore.
            }
            finally
            {
                // Tear down the pipe transport BEFORE releasing the Job handle.
                // The wait is bounded to 2 s. Sync-over-async because Dispose
                // runs on a non-async path.
                AgentSessionTransport? transport = Transport;
                if (transport is not null)
                {
                    try
                    {
                        // The transport is disposed after the process is terminated but before the
                        // job handle is closed. Dispose waits at most 2s for it, and a longer
                        // disposal keeps running unobserved.
                        transport.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
                    }
                    catch
                    {
                        // Swallow — we're tearing this agent down regardless.
                    }
                }
                // The process handle is disposed last because the code above reads
                // Process.HasExited and Process.Handle.
                Job.Dispose();
                Process.Dispose();
            }
        }
    }

    /// <summary>Event args for unexpected agent exit.</summary>
    private sealed record AgentExitedArgs(int Pid, int? ExitCode);

    /// <summary>
    /// Per-session secure-desktop worker together with its authenticated
    /// transport. On unexpected exit the entry is dropped and the caller's next
    /// <see cref="AgentManager.EnsureSecureWorkerForSessionAsync"/> call relaunches.
    /// </summary>
    private sealed class SecureAgentEntry : IDisposable
    {
        private bool _disposed;

        public int SessionId { get; }
        public Process Process { get; }
        public SafeJobHandle? Job { get; }
        public string PipeName { get; }

        /// <summary>The authenticated transport (StartAsync already ran while the entry was built).</summary>
        public AgentSessionTransport Transport { get; }

        /// <summary>Raised when the worker process exits.</summary>
        public event EventHandler<AgentExitedArgs>? Exited;

        public SecureAgentEntry(int sessionId, Process process, SafeJobHandle? job, string pipeName, AgentSessionTransport transport)
        {
            SessionId = sessionId;
            Process = process;
            Job = job;
            PipeName = pipeName;
            Transport = transport;
            process.Exited += (_, _) =>
            {
                int? exitCode;
                try
                {
                    exitCode = process.ExitCode;
                }
                catch
                {
                    exitCode = null;
                }
                Exited?.Invoke(this, new AgentExitedArgs(SafeGetPid(), exitCode));
            };
        }

        public bool IsAlive
        {
            get
            {
                try
                {
                    return !Process.HasExited;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        private int SafeGetPid()
        {
            try
            {
                return Process.Id;
            }
            catch
            {
                return -1;
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            try
            {
                if (!Process.HasExited)
                {
                    try
                    {
                        Processes.TerminateProcess(Process.Handle, 0);
                    }
                    catch
                    {
                        // Swallow — tearing down regardless.
                    }
                }
            }
            catch
            {
                // HasExited can throw if the Process has been detached; ignore.
            }
            finally
            {
                try
                {
                    Transport.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
                }
                catch
                {
                    // Swallow — we're tearing down regardless.
                }
                Job?.Dispose();
                Process.Dispose();
            }
        }
    }

    private readonly ConcurrentDictionary<int, AgentEntry> _agents = new();
    private readonly ConcurrentDictionary<int, SecureAgentEntry> _secureAgents = new();
    private readonly SemaphoreSlim _mutationLock = new(1, 1);
    private readonly ILogger<AgentManager> _log;
    private readonly ILoggerFactory _loggerFactory;
    private readonly BootSecret _bootSecret;
    private volatile bool _disposed;

    /// <summary>
    /// Per-boot pipe-name prefix. Final name is
    /// <c>scry-host-agent-v1-{BootId:N}-{sessionId}</c>.
    /// </summary>
    public const string AgentPipePrefix = "scry-host-agent-v1";

    public AgentManager(ILogger<AgentManager> log, ILoggerFactory loggerFactory, BootSecret bootSecret)
    {
        _log = log;
        _loggerFactory = loggerFactory;
        _bootSecret = bootSecret;
    }

    /// <summary>
    /// Fires when an agent exits unexpectedly.
    /// </summary>
    public event EventHandler<AgentCrashedEventArgs>? AgentCrashed;

    /// <summary>
    /// Fires after a freshly-launched agent's transport has completed its handshake.
    /// </summary>
    public event Action<int /*sessionId*/, AgentSessionTransport>? TransportEstablished;

    /// <summary>
    /// Fires when the pipe transport to a session's agent drops. The transport
    /// stays mounted; this only reports the session ID of the dropped link.
    /// </summary>
    public event Action<int /*sessionId*/>? TransportLost;

    /// <summary>
    /// Ensure an agent is running for whichever session is currently active
    /// per WTS. Idempotent.
    /// </summary>
    public async Task<int?> EnsureAgentForActiveSessionAsync(CancellationToken ct)
    {
        if (_disposed)
        {
            return null;
        }
        var active = TryFindActiveSession();
        if (active is null)
        {
            _log.LogDebug("EnsureAgentForActiveSessionAsync: no active console session");
            return null;
        }
        await EnsureAgentForSessionAsync(active.Value, ct).ConfigureAwait(false);
        return active;
    }

    /// <summary>
    /// Ensure a live agent exists for the given session ID. Idempotent — if an
    /// agent is already alive for that session, this is a no-op.
    /// </summary>
    public async Task EnsureAgentForSessionAsync(int sessionId, CancellationToken ct = default)
    {
        if (_disposed)
        {
            return;
        }
        await _mutationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A live process counts as present even if its transport never connected.
            if (_agents.TryGetValue(sessionId, out var existing) && existing.IsAlive)
            {
                _log.LogDebug("EnsureAgentForSessionAsync({SessionId}): already alive pid={Pid}",
                    sessionId, existing.Process.Id);
                return;
            }
            // existing is non-null here only if it is dead. It is disposed before removal, so its
            // handles are released even if the relaunch below fails.
            if (existing is not null)
            {
                // Stale entry whose process has exited; clean up before relaunching.
                existing.Dispose();
                _agents.TryRemove(sessionId, out _);
            }
            // The previous entry's crash list is handed to the new entry, so the rate limit counts
            // crashes across relaunches. A session with no prior entry starts with an empty list.
            await LaunchLockedAsync(sessionId, existing?.CrashTimes, ct).ConfigureAwait(false);
        }
        finally
        {
            _mutationLock.Release();
        }
    }

    /// <summary>
    /// Stop the agent and the secure-desktop worker for the given session (if any),
    /// terminating their processes and releasing their handles. Idempotent.
    /// </summary>
    public async Task StopAgentForSessionAsync(int sessionId, CancellationToken ct = default)
    {
        if (_disposed)
        {
            return;
        }
        await _mutationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_agents.TryRemove(sessionId, out var entry))
            {
                // HasExited is read before Id because Id throws on an exited process. An exited
                // process is logged as pid -1.
                _log.LogInformation("Stopping agent for sessionId={SessionId} pid={Pid}", sessionId,
                    entry.Process.HasExited ? -1 : entry.Process.Id);
                entry.Dispose();
            }
            else
            {
                _log.LogDebug("StopAgentForSessionAsync({SessionId}): nothing tracked", sessionId);
            }

            // Tear down that session's secure-desktop worker too (if any).
            if (_secureAgents.TryRemove(sessionId, out var securityWorker))
            {
                _log.LogInformation("Stopping secure worker for sessionId={SessionId} pid={Pid}", sessionId,
                    securityWorker.Process.HasExited ? -1 : securityWorker.Process.Id);
                securityWorker.Dispose();
            }
        }
        finally
        {
            _mutationLock.Release();
        }
    }

    /// <summary>
    /// Stop every tracked agent (virtual children and secure workers alike).
    /// Called from <see cref="DisposeAsync"/> on host shutdown.
    /// </summary>
    public async Task StopAllAgentsAsync(CancellationToken ct)
    {
        await _mutationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The keys are snapshotted with ToArray, so removing entries during the loop does not
            // affect enumeration.
            foreach (var sessionId in _agents.Keys.ToArray())
            {
                if (_agents.TryRemove(sessionId, out var entry))
                {
                    _log.LogInformation("StopAllAgentsAsync: tearing down sessionId={SessionId}", sessionId);
                    entry.Dispose();
                }
            }
            foreach (var sessionId in _secureAgents.Keys.ToArray())
            {
                if (_secureAgents.TryRemove(sessionId, out var securityWorker))
                {
                    _log.LogInformation("StopAllAgentsAsync: tearing down secure worker sessionId={SessionId}", sessionId);
                    securityWorker.Dispose();
                }
            }
        }
        finally
        {
            _mutationLock.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set before stopping, so Ensure and Stop calls that have not yet taken the
        // lock return early. Exit events raised by the teardown also return early.
        _disposed = true;
        try
        {
            // StopAllAgentsAsync is called even after _disposed is set because, unlike the other
            // public methods, it does not check the flag.
            await StopAllAgentsAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Swallow — host shutdown path.
        }
        // The semaphore is disposed only after StopAllAgentsAsync has released it. A call already
        // waiting on the lock at this point may fail when it is disposed.
        _mutationLock.Dispose();
    }

    /// <summary>Per-boot pipe name for a session's agent. Suffix of the form <c>-{BootId}-{sessionId}</c>.</summary>
    public string PipeNameForSession(int sessionId) => $"{AgentPipePrefix}-{_bootSecret.BootId:N}-{sessionId}";

    /// <summary>
    /// Name prefix for secure-desktop workers, distinct from
    /// <see cref="AgentPipePrefix"/>. Final name is
    /// <c>scry-host-agent-secure-v1-{guid:N}-{sessionId}</c>.
    /// </summary>
    public const string SecureAgentPipePrefix = "scry-host-agent-secure-v1";

    /// <summary>
    /// Per-launch pipe name for the secure-desktop worker. Random guid (not
    /// derived from <see cref="BootSecret"/>).
    /// </summary>
    public string SecurePipeNameForSession(int sessionId) => $"{SecureAgentPipePrefix}-{Guid.NewGuid():N}-{sessionId}";

    /// <summary>
    /// Ensure a live secure-desktop worker exists for the given session and
    /// return its authenticated transport. Idempotent — if a live, authenticated
    /// worker is already tracked for the session it is returned unchanged. A
    /// stale or unauthenticated entry is torn down first, a fresh worker is
    /// launched on a fresh random pipe name, and its transport is awaited until
    /// authenticated before returning.
    /// </summary>
    public async Task<AgentSessionTransport?> EnsureSecureWorkerForSessionAsync(int sessionId, CancellationToken ct)
    {
        if (_disposed)
        {
            return null;
        }
        await _mutationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A secure worker is reused only if it is alive and its transport is still
            // authenticated. Anything else is torn down and replaced with a new worker on a new
            // random pipe name.
            if (_secureAgents.TryGetValue(sessionId, out var existing) && existing.IsAlive && existing.Transport.IsAuthenticated)
            {
                _log.LogDebug("EnsureSecureWorkerForSessionAsync({SessionId}): already alive pid={Pid}",
                    sessionId, existing.Process.Id);
                return existing.Transport;
            }
            if (existing is not null)
            {
                // Stale/unauthenticated entry: dispose (which also sweeps any
                // half-open transport) before relaunching.
                existing.Dispose();
                _secureAgents.TryRemove(sessionId, out _);
            }
            return await LaunchSecureLockedAsync(sessionId, ct).ConfigureAwait(false);
        }
        finally
        {
            _mutationLock.Release();
        }
    }

    /// <summary>
    /// Dispose the tracked secure-desktop worker for the given session, if any.
    /// Idempotent.
    /// </summary>
    public async Task StopSecureWorkerForSessionAsync(int sessionId, CancellationToken ct)
    {
        if (_disposed)
        {
            return;
        }
        await _mutationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_secureAgents.TryRemove(sessionId, out var entry))
            {
                _log.LogInformation("StopSecureWorkerForSessionAsync: tearing down sessionId={SessionId} pid={Pid}",
                    sessionId, entry.Process.HasExited ? -1 : entry.Process.Id);
                entry.Dispose();
            }
        }
        finally
        {
            _mutationLock.Release();
        }
    }

    /// <summary>
    /// Launch + connect + handshake a secure-desktop worker for sessionId.
    /// Caller holds <see cref="_mutationLock"/>. Returns null on any launch /
    /// connect / authentication failure; on success stores the entry in
    /// <see cref="_secureAgents"/> and returns its transport.
    /// </summary>
    private async Task<AgentSessionTransport?> LaunchSecureLockedAsync(int sessionId, CancellationToken ct)
    {
        var exePath = ResolveAgentExePath();
        var pipeName = SecurePipeNameForSession(sessionId);

        // Random per-worker secret: handed to the worker at launch and used by
        // the transport during the authentication handshake.
        var workerSecretBytes = new byte[32];
        RandomNumberGenerator.Fill(workerSecretBytes);
        var workerSecret = BootSecret.FromBytes(workerSecretBytes);

        var transport = new AgentSessionTransport(
            _loggerFactory.CreateLogger<AgentSessionTransport>(),
            sessionId,
            pipeName,
            workerSecret,
            asSasAuth: true);

        // Bound the accept wait so a worker that died before connecting can't
        // pin the shared mutation lock and starve unrelated sessions.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This timeout covers both accepting the connection and the authentication handshake. The
        // caller holds _mutationLock for that whole time, so 15s is the longest any other session
        // can be blocked by one secure launch.
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));

        // Start accepting BEFORE launching so the worker's connect finds the pipe.
        var startTask = transport.StartAsync(timeoutCts.Token);

        LaunchResult launched;
        try
        {
            launched = HelperLauncher.LaunchSecureWorkerInConsoleSession(
                sessionId, pipeName, workerSecretBytes, exePath,
                _loggerFactory.CreateLogger(typeof(HelperLauncher).FullName!));
        }
        catch (Exception ex)
        {
            // On launch failure the order is: cancel the pending accept, dispose the transport,
            // then observe startTask. This ensures the accept task has settled and its exception
            // is consumed before returning null.
            try
            {
                timeoutCts.Cancel();
            }
            catch
            {
                // Swallow — StartAsync may already have settled.
            }
            try
            {
                await transport.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // Swallow — we're tearing down regardless.
            }
            try
            {
                await startTask.ConfigureAwait(false);
            }
            catch
            {
                // Swallow — we're tearing down regardless.
            }
            _log.LogError(ex, "HelperLauncher failed to start secure worker for sessionId={SessionId}", sessionId);
            return null;
        }

        SecureAgentEntry? entry = null;
        try
        {
            await startTask.ConfigureAwait(false);

            entry = new SecureAgentEntry(sessionId, launched.Process, launched.Job, pipeName, transport);
            // The handler captures the local entry, which is assigned on the line above, so
            // OnSecureAgentExited always receives the entry that raised the event.
            entry.Exited += (_, args) => OnSecureAgentExited(entry, args);
            try
            {
                // Same ordering as for agents: the handler is attached first, then events are
                // enabled.
                entry.Process.EnableRaisingEvents = true;
            }
            catch (InvalidOperationException)
            {
                // Already started reading — fine, exit events queue.
            }
            // The entry is stored only after the handshake has finished. A tracked secure worker
            // therefore always has a transport that has passed StartAsync.
            _secureAgents[sessionId] = entry;

            _log.LogInformation("AgentManager: tracked secure worker pid={Pid} sessionId={SessionId} pipe={Pipe}",
                entry.Process.Id, sessionId, pipeName);
            return transport;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Secure worker transport handshake failed for sessionId={SessionId} pipe={Pipe}", sessionId, pipeName);
            try
            {
                entry?.Dispose();
            }
            catch
            {
                // Swallow — best effort.
            }
            // When the entry was built, its Dispose has already terminated the process and
            // released the transport, job and process handles. Repeating that below would dispose
            // them twice.
            if (entry is not null)
            {
                // The entry's Dispose already released transport, job and process.
                return null;
            }
            // Without an entry, each resource is released one by one, each in its own try block,
            // so one failure cannot stop the rest from being cleaned up.
            try
            {
                await transport.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // Swallow — we're tearing down regardless.
            }
            try
            {
                // Job is nullable on SecureAgentEntry but is dereferenced directly here, so this
                // path relies on the launcher returning a job.
                launched.Job.Dispose();
            }
            catch
            {
                // Swallow — best effort.
            }
            try
            {
                if (!launched.Process.HasExited)
                {
                    // Unlike the entry's Dispose, which terminates only the root process, this
                    // path kills the whole process tree.
                    launched.Process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // Swallow — best effort.
            }
            try
            {
                launched.Process.Dispose();
            }
            catch
            {
                // Swallow — best effort.
            }
            return null;
        }
    }

    private async Task LaunchLockedAsync(int sessionId, List<DateTime>? priorCrashTimes, CancellationToken ct)
    {
        // Crash-rate-limit: if we've been crashing too often in the last minute, refuse to respawn.
        var crashTimes = priorCrashTimes ?? new List<DateTime>(MaxCrashesInWindow);
        // The list is trimmed to the last 60 seconds before counting, so five crashes spread over
        // more than a minute never trip the limit. Once the fifth crash inside the window is
        // recorded, this returns without launching and nothing else re-arms the session. Only
        // timestamps ageing out of the window, on a later call, let it launch again.
        if (TooManyRecentCrashes(crashTimes))
        {
            _log.LogError("AgentManager: refusing to respawn agent for sessionId={SessionId} — {Count} crashes in the last {Window}s. Manual restart of the ScryHost service required (a diagnostic should be auto-uploaded by upstream).",
                sessionId, crashTimes.Count, (int)CrashWindow.TotalSeconds);
            return;
        }

        // Backoff: 1s, 3s, 10s (cap at 10s — agents that crash that fast under
        // a single minute are basically broken and we want loud failure).
        var backoffIndex = Math.Min(crashTimes.Count, BackoffSchedule.Length);
        if (backoffIndex > 0)
        {
            var delay = BackoffSchedule[backoffIndex - 1];
            _log.LogInformation("AgentManager: backoff {DelayMs}ms before relaunch for sessionId={SessionId} (retry #{Retry})",
                (int)delay.TotalMilliseconds, sessionId, backoffIndex);
            try
            {
                // The delay runs while the caller still holds _mutationLock. Every other Ensure or
                // Stop call for any session waits behind a backoff of up to 10s. Cancellation
                // returns quietly without launching, and the crash history is kept.
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        var exePath = ResolveAgentExePath();
        var pipeName = PipeNameForSession(sessionId);

        LaunchResult launched;
        try
        {
            launched = HelperLauncher.LaunchAgentInSession(
                sessionId, pipeName, _bootSecret.Bytes, exePath,
                _loggerFactory.CreateLogger(typeof(HelperLauncher).FullName!));
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            _log.LogError(ex, "HelperLauncher failed for sessionId={SessionId} (Win32 {Code})",
                sessionId, ex.NativeErrorCode);
            return;
        }
        catch (FileNotFoundException ex)
        {
            _log.LogError(ex, "HelperLauncher missing agent binary for sessionId={SessionId}", sessionId);
            return;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "HelperLauncher unexpected failure for sessionId={SessionId}", sessionId);
            return;
        }

        // The same List instance moves from entry to entry. OnAgentExited appends to it and
        // TooManyRecentCrashes reads it, so it must not be replaced with a copy.
        var entry = new AgentEntry(sessionId, launched.Process, launched.Job, pipeName, crashTimes);
        entry.Exited += (_, args) => OnAgentExited(entry, args);
        try
        {
            // EnableRaisingEvents is set after the Exited handler is wired. An agent that has
            // already exited by now still raises Exited, because the .NET Process class raises the
            // event for a process that exited before it was enabled.
            entry.Process.EnableRaisingEvents = true;
        }
        catch (InvalidOperationException)
        {
            // Already started reading — fine, exit events queue.
        }
        _agents[sessionId] = entry;

        _log.LogInformation("AgentManager: tracked agent pid={Pid} sessionId={SessionId} pipe={Pipe}",
            entry.Process.Id, sessionId, pipeName);

        // Accept the agent's connect on the named pipe and run the handshake in
        // the background.
        _ = AcceptTransportAsync(entry);
    }

    /// <summary>
    /// Accept the agent's connect on its per-session pipe, run the handshake
    /// under a 15-second timeout, and on success hand the authenticated transport
    /// to the matching <see cref="AgentEntry"/> + raise <see cref="TransportEstablished"/>.
    /// On failure the transport is disposed and the entry stays tracked.
    /// </summary>
    private async Task AcceptTransportAsync(AgentEntry entry)
    {
        var transport = new AgentSessionTransport(
            _loggerFactory.CreateLogger<AgentSessionTransport>(),
            entry.SessionId,
            entry.PipeName,
            _bootSecret,
            asSasAuth: false);

        try
        {
            // This token is not linked to any caller token, so only the 15s timeout can abort the
            // accept.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await transport.StartAsync(timeoutCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(
                ex,
                "Transport handshake failed for sessionId={SessionId} pipe={Pipe} — agent will be retried on next session event",
                entry.SessionId, entry.PipeName);
            try
            {
                await transport.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // Swallow — we're tearing down regardless.
            }
            // After a failed handshake the entry stays tracked with a null Transport. Because it
            // is still alive, EnsureAgentForSessionAsync treats it as present and does not
            // relaunch.
            return;
        }

        // Surface a dropped pipe link (even while the process keeps running) via
        // TransportLost. The transport itself stays mounted.
        transport.LinkDied += (_, args) =>
        {
            _log.LogInformation(
                "AgentSessionTransport: link died sessionId={SessionId} reason={Reason}",
                args.SessionId, args.Reason);
            // Guard the handler invocation: this runs on a background context,
            // so an exception escaping a subscriber must not crash the process.
            try
            {
                TransportLost?.Invoke(args.SessionId);
            }
            catch
            {
                // Swallow — repair handler failed; next EnsureAgent will retry.
            }
        };

        // The transport is attached before TransportEstablished fires, so subscribers can already
        // find it through the entry.
        entry.AttachTransport(transport);
        _log.LogInformation("AgentSessionTransport: handshake complete sessionId={SessionId}", entry.SessionId);

        try
        {
            TransportEstablished?.Invoke(entry.SessionId, transport);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "TransportEstablished handler threw for sessionId={SessionId}", entry.SessionId);
        }
    }

    /// <summary>
    /// Called when an agent's process exits unexpectedly. Decides whether to respawn
    /// (via the crash-rate-limit policy) and notifies <see cref="AgentCrashed"/>.
    /// </summary>
    private void OnAgentExited(AgentEntry entry, AgentExitedArgs args)
    {
        if (_disposed)
        {
            return;
        }

        // The entry may have been replaced by Stop + Launch in the meantime; check
        // by ReferenceEquals so we don't treat the new agent's exit as this old
        // entry's exit.
        if (!_agents.TryGetValue(entry.SessionId, out var current) || !ReferenceEquals(current, entry))
        {
            _log.LogDebug("AgentManager: untracked exit for sessionId={SessionId} pid={Pid} (deliberate stop)",
                entry.SessionId, args.Pid);
            return;
        }

        // Only exits of the entry still tracked for the session reach this point, so deliberate
        // stops never count as crashes.
        entry.CrashTimes.Add(DateTime.UtcNow);
        TrimCrashWindow(entry.CrashTimes);

        _log.LogWarning("AgentManager: agent crashed sessionId={SessionId} pid={Pid} exitCode={ExitCode}",
            entry.SessionId, args.Pid, args.ExitCode);
        try
        {
            AgentCrashed?.Invoke(this, new AgentCrashedEventArgs(
                entry.SessionId,
                args.ExitCode,
                "agent_crash"));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "AgentManager: AgentCrashed handler threw");
        }

        // Respawn (with crash-rate gating inside LaunchLockedAsync).
        _ = Task.Run(async () =>
        {
            try
            {
                // EnsureAgentForSessionAsync finds this entry dead, disposes it, removes it and
                // relaunches with its CrashTimes. The rate-limit decision happens there, not here.
                await EnsureAgentForSessionAsync(entry.SessionId, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "AgentManager: respawn for sessionId={SessionId} failed", entry.SessionId);
            }
        });
    }

    /// <summary>
    /// Called when a secure-desktop worker's process exits. No respawn here: the
    /// caller's next <see cref="EnsureSecureWorkerForSessionAsync"/> decides. The
    /// entry is dropped only if it is still the tracked one for the session.
    /// </summary>
    private void OnSecureAgentExited(SecureAgentEntry entry, AgentExitedArgs args)
    {
        if (_disposed)
        {
            return;
        }
        // The ReferenceEquals check skips exits of an entry that has already been replaced or
        // removed by Stop or Ensure, so a newer worker is never dropped by an old one's exit.
        if (!_secureAgents.TryGetValue(entry.SessionId, out var current) || !ReferenceEquals(current, entry))
        {
            _log.LogDebug("AgentManager: untracked secure-worker exit for sessionId={SessionId} pid={Pid}",
                entry.SessionId, args.Pid);
            return;
        }
        // Secure workers are removed and disposed on exit with no crash bookkeeping or respawn.
        // Relaunching is left to the next EnsureSecureWorkerForSessionAsync call.
        _secureAgents.TryRemove(entry.SessionId, out _);
        _log.LogWarning("AgentManager: secure worker exited sessionId={SessionId} pid={Pid} exitCode={ExitCode}",
            entry.SessionId, args.Pid, args.ExitCode);
        entry.Dispose();
    }

    /// <summary>True iff <paramref name="times"/> contains <see cref="MaxCrashesInWindow"/> or more entries within <see cref="CrashWindow"/>.</summary>
    private static bool TooManyRecentCrashes(List<DateTime> times)
    {
        TrimCrashWindow(times);
        return times.Count >= MaxCrashesInWindow;
    }

    /// <summary>Remove timestamps older than <see cref="CrashWindow"/>.</summary>
    private static void TrimCrashWindow(List<DateTime> times)
    {
        var cutoff = DateTime.UtcNow - CrashWindow;
        times.RemoveAll(t => t < cutoff);
    }

    /// <summary>Find the currently-active interactive session per WTS, or <c>null</c> if none.</summary>
    private static int? TryFindActiveSession()
    {
        try
        {
            var sessions = Wts.EnumerateSessions();
            foreach (var s in sessions)
            {
                // Session 0 is the Windows services session, which has no interactive desktop, so
                // it is skipped even when reported as active. The first active session in
                // enumeration order wins.
                if (s.State == WtsConnectState.Active && s.SessionId != 0)
                {
                    return s.SessionId;
                }
            }
            return null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // An enumeration failure is treated the same as no active session.
            return null;
        }
    }

    /// <summary>
    /// Resolve the path to <c>Scry.HostAgent.exe</c>. In production this lives next
    /// to <c>Scry.Host.exe</c>. In a dev build tree the agent lives in the sibling
    /// project's <c>bin</c> folder with the same configuration/tfm path, so that is
    /// tried next, then the directory of the running process.
    /// </summary>
    private static string ResolveAgentExePath()
    {
        const string ExeName = "Scry.HostAgent.exe";

        var hostDir = AppContext.BaseDirectory;
        if (!string.IsNullOrEmpty(hostDir))
        {
            // First: same directory (production + xcopy-deploy).
            var direct = Path.Combine(hostDir, ExeName);
            if (File.Exists(direct))
            {
                return direct;
            }

            // Dev layout: anchor on the last 'bin' component and replace the
            // project folder in front of it with 'Scry.HostAgent':
            //   <repo>/src/Scry.Host/bin/<Configuration>/<tfm>/
            //   <repo>/src/Scry.HostAgent/bin/<Configuration>/<tfm>/
            var dirSep = Path.DirectorySeparatorChar;
            var altSep = Path.AltDirectorySeparatorChar;
            var trimmed = hostDir.TrimEnd(dirSep, altSep);
            var parts = trimmed.Split(new[] { dirSep, altSep });
            // The match is exact and case-sensitive, and the last "bin" is used. For
            // "C:\repo\src\Scry.Host\bin\Release\net10.0\" the parts are [C:, repo, src,
            // Scry.Host, bin, Release, net10.0] and binIdx is 4.
            var binIdx = Array.LastIndexOf(parts, "bin");
            // binIdx must be at least 1 so that a project folder before "bin" exists to drop.
            if (binIdx >= 1)
            {
                // In the example this keeps [C:, repo, src] as the prefix and [bin, Release,
                // net10.0] as the tail. That gives
                // C:\repo\src\Scry.HostAgent\bin\Release\net10.0\Scry.HostAgent.exe.
                var prefixParts = parts.Take(binIdx - 1).ToArray();
                var tail = parts.Skip(binIdx).ToArray();

                var prefix = string.Join(dirSep, prefixParts);
                var tailPath = string.Join(dirSep, tail);
                var sibling = Path.Combine(prefix, "Scry.HostAgent");
                var sibPath = Path.Combine(sibling, tailPath, ExeName);
                if (File.Exists(sibPath))
                {
                    return sibPath;
                }
            }
        }

        // Next: Environment.ProcessPath-based sibling lookup.
        var procDir = Path.GetDirectoryName(Environment.ProcessPath);
        if (!string.IsNullOrEmpty(procDir))
        {
            var proc = Path.Combine(procDir, ExeName);
            if (File.Exists(proc))
            {
                return proc;
            }
        }

        // Final fallback: same-directory as host DLL, even if it doesn't exist yet
        // (HelperLauncher will throw FileNotFoundException with the right path).
        return Path.Combine(hostDir ?? AppContext.BaseDirectory, ExeName);
    }
}
