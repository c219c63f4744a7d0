using Microsoft.Extensions.Logging;

namespace Scry.Host.Relay;

/// <summary>
/// Placeholder <see cref="IAgentManager"/> that never provides a
/// user-session transport: it always returns null, so capture cannot
/// start while it is registered.
/// </summary>
public sealed class NoOpAgentManager : IAgentManager
{
    private readonly ILogger<NoOpAgentManager> _log;
    /// <summary>
    /// Set to 1 by the first EnsureAgentForActiveSessionAsync call via Interlocked.Exchange, so
    /// exactly one caller logs the warning even under concurrent calls.
    /// </summary>
    private int _loggedOnce;

    public NoOpAgentManager(ILogger<NoOpAgentManager> log) { _log = log; }

    /// <summary>
    /// Always null, matching what EnsureAgentForActiveSessionAsync returns.
    /// </summary>
    public IAgentSessionTransport? CurrentTransport => null;

    public event Action<IAgentSessionTransport?>? TransportChanged;

    public Task<IAgentSessionTransport?> EnsureAgentForActiveSessionAsync(CancellationToken ct = default)
    {
        // Log the "why is start-capture failing?" hint once so tenants
        // watching the logs don't see an endless stream of "stub
        // returning null" noise.
        if (Interlocked.Exchange(ref _loggedOnce, 1) == 0)
        {
            _log.LogWarning(
                "NoOpAgentManager: EnsureAgentForActiveSessionAsync called, but the real AgentManager has not been registered. " +
                "Capture cannot start until the HelperLauncher parallel agent lands. " +
                "Relay + presence + signaling still work end-to-end up to the WebRTC offer; invites will fail at start-capture.");
        }
        else
        {
            _log.LogDebug("NoOpAgentManager: EnsureAgentForActiveSessionAsync stub returning null");
        }
        // Raised on every call, not only on a change, so subscribers are told again each time that
        // no transport exists.
        TransportChanged?.Invoke(null);
        return Task.FromResult<IAgentSessionTransport?>(null);
    }
}
