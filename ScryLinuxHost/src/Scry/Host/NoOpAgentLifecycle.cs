/*
 * Implements each of the six session callbacks of IAgentLifecycle by writing one information-level
 * log entry tagged [no-op] with the session id; no process is started, stopped or tracked.
 */
using Microsoft.Extensions.Logging;

namespace Scry.Host;

/// <summary>
/// <see cref="IAgentLifecycle"/> that does NOT launch or kill agent processes —
/// it just logs the session events.
/// </summary>
public sealed class NoOpAgentLifecycle : IAgentLifecycle
{
    /// <summary>
    /// The only field, so callbacks keep no state and may arrive in any order or repeat for a
    /// session with no effect beyond the log.
    /// </summary>
    private readonly ILogger<NoOpAgentLifecycle> _log;

    public NoOpAgentLifecycle(ILogger<NoOpAgentLifecycle> log)
    {
        _log = log;
    }

    public void OnSessionLogon(int sessionId)
    {
        _log.LogInformation("[no-op] OnSessionLogon sessionId={SessionId}", sessionId);
    }

    public void OnSessionLogoff(int sessionId)
    {
        _log.LogInformation("[no-op] OnSessionLogoff sessionId={SessionId}", sessionId);
    }

    public void OnSessionLock(int sessionId)
    {
        _log.LogInformation("[no-op] OnSessionLock sessionId={SessionId}", sessionId);
    }

    public void OnSessionUnlock(int sessionId)
    {
        _log.LogInformation("[no-op] OnSessionUnlock sessionId={SessionId}", sessionId);
    }

    public void OnSessionConnect(int sessionId)
    {
        _log.LogInformation("[no-op] OnSessionConnect sessionId={SessionId}", sessionId);
    }

    public void OnSessionDisconnect(int sessionId)
    {
        _log.LogInformation("[no-op] OnSessionDisconnect sessionId={SessionId}", sessionId);
    }
}
