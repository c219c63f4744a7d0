namespace Scry.Host;

/// <summary>Windows session changes (logon, logoff, lock, unlock, connect, disconnect) as the service forwards them.</summary>
public interface IAgentLifecycle
{
    void OnSessionLogon(int sessionId);
    void OnSessionLogoff(int sessionId);
    void OnSessionLock(int sessionId);
    void OnSessionUnlock(int sessionId);
    void OnSessionConnect(int sessionId);
    void OnSessionDisconnect(int sessionId);
}
