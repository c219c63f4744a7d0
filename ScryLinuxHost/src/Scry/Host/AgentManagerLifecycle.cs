/*
 * Maps session events onto agent start and stop work on AgentManager. Logon, unlock and connect
 * ensure an agent is running, while logoff and disconnect stop it. Lock only reports state to the
 * optional secure manager. Each start or stop goes through Detach, so the event callback returns
 * at once and failures are logged, not thrown.
 */
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

namespace Scry.Host;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AgentManagerLifecycle : IAgentLifecycle
{
    private readonly ILogger<AgentManagerLifecycle> _log;
    private readonly AgentManager                   _mgr;
    /// <summary>
    /// Optional. When it is null, lock and unlock state reports are skipped.
    /// </summary>
    private readonly Relay.ISecureAgentManager?     _secure;

    public AgentManagerLifecycle(
        ILogger<AgentManagerLifecycle> log,
        AgentManager mgr,
        Relay.ISecureAgentManager? secure = null)
    {
        _log    = log;
        _mgr    = mgr;
        _secure = secure;
    }

    public void OnSessionLogon(int sessionId)
        => Detach("Logon", sessionId, () => _mgr.EnsureAgentForSessionAsync(sessionId));

    public void OnSessionLogoff(int sessionId)
        => Detach("Logoff", sessionId, () => _mgr.StopAgentForSessionAsync(sessionId));

    // The helper keeps running across lock; only the lock state is reported.
    public void OnSessionLock(int sessionId) {
        _log.LogDebug("IAgentLifecycle: OnSessionLock sessionId={SessionId} (no-op; helper continues running)", sessionId);
        _secure?.ReportSessionLockState(sessionId, locked: true);
    }

    public void OnSessionUnlock(int sessionId) {
        // The unlocked state is reported on the calling thread, before the ensure work is queued.
        _secure?.ReportSessionLockState(sessionId, locked: false);
        Detach("Unlock", sessionId, () => _mgr.EnsureAgentForSessionAsync(sessionId));
    }

    public void OnSessionConnect(int sessionId)
        => Detach("Connect", sessionId, () => _mgr.EnsureAgentForSessionAsync(sessionId));

    public void OnSessionDisconnect(int sessionId)
        => Detach("Disconnect", sessionId, () => _mgr.StopAgentForSessionAsync(sessionId));

    private void Detach(string kind, int sessionId, System.Func<Task> work)
    {
        _log.LogInformation("IAgentLifecycle: {Kind} sessionId={SessionId}", kind, sessionId);
        // The task is discarded and never awaited. Work queued by successive events for one
        // session can overlap, with no ordering between them.
        _ = Task.Run(async () =>
        {
            // work() is invoked inside the try, so a synchronous throw while creating the task is
            // also caught and logged.
            try { await work().ConfigureAwait(false); }
            catch (System.Exception ex)
            { _log.LogError(ex, "IAgentLifecycle {Kind} sessionId={SessionId} failed", kind, sessionId); }
        });
    }
}
