/*
 * Keeps the most recently saved entitlement state in one lock-guarded field: save replaces it,
 * clear resets it to null, and each call completes synchronously.
 */
namespace Scry.Core.Entitlement;

/// <summary>
/// A volatile, thread-safe <see cref="IEntitlementCacheStore"/>; its contents are lost when
/// the process exits.
/// </summary>
public sealed class InMemoryEntitlementCacheStore : IEntitlementCacheStore
{
    private readonly object _lock = new();
    private EntitlementState? _state;

    public Task<EntitlementState?> LoadAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Yields null before any save or after a clear, which the resolver's startup load
            // treats as no cached state.
            return Task.FromResult(_state);
        }
    }

    public Task SaveAsync(EntitlementState state, CancellationToken ct = default)
    {
        lock (_lock)
        {
            _state = state;
        }
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            _state = null;
        }
        return Task.CompletedTask;
    }
}
