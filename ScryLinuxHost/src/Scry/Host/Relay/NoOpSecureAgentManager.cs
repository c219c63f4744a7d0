namespace Scry.Host.Relay;

/// <summary>
/// Placeholder for the secure-desktop session-0 supervisor.
/// All methods report "no secure desktop transport" so the host
/// keeps using the plain user-session path.
/// </summary>
public sealed class NoOpSecureAgentManager : ISecureAgentManager
{
    /// <summary>
    /// Returns null for every session id, so callers fall back to the user-session path.
    /// </summary>
    public Task<IAgentSessionTransport?> EnsureSecureAgentForSessionAsync(
        int sessionId, CancellationToken ct = default)
        => Task.FromResult<IAgentSessionTransport?>(null);

    public Task StopSecureAgentForSessionAsync(int sessionId, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// Empty accessors drop subscriptions, so these events never fire and handlers are never held.
    /// </summary>
    public event Action<int>? SessionUnlocked { add { } remove { } }
    public event Action<int>? SessionLocked   { add { } remove { } }

    // Lock-state hooks: the no-op supervisor doesn't track lock state,
    // so IsSessionLocked always reports false and no lock events are
    // ever raised.
    public bool IsSessionLocked(int sessionId) => false;
    /// <summary>
    /// Ignored, which keeps IsSessionLocked false whatever state is reported.
    /// </summary>
    public void ReportSessionLockState(int sessionId, bool locked) { }
}
