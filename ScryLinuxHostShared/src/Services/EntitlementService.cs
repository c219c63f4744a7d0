using Scry.Core.Entitlement;

namespace ScryLinuxHost.Services;

/// <summary>
/// The Pro/free gate of a Linux program: an <see cref="EntitlementResolver"/> keyed on the
/// signed-in owner's Bravely account id, refreshed on a timer.
/// </summary>
public sealed class EntitlementService : IDisposable, IEntitlementIdentitySource
{
    private readonly EntitlementResolver _resolver;
    private string? _accountId;
    private Timer? _refreshTimer;

    public EntitlementService(AnalyticsService analytics)
    {
        _resolver = new EntitlementResolver(EntitlementOptions.ForScry(), this, new InMemoryEntitlementCacheStore(),
            track: (name, props) => analytics.Track(name, props.ToDictionary(p => p.Key, p => (object?)p.Value)));
    }

    public bool IsPro => _resolver.IsPro;
    public string? CurrentAppUserId => _resolver.CurrentAppUserId;
    public IReadOnlyList<string> ActiveEntitlements => _resolver.Snapshot.ActiveEntitlements;

    /// <summary>True once a refresh for the current account has completed.</summary>
    public bool EntitlementResolved { get; private set; }

    public async Task LogInAsync(string bravelyAccountId, CancellationToken ct = default)
    {
        if (!string.Equals(_accountId, bravelyAccountId, StringComparison.Ordinal))
            EntitlementResolved = false;
        _accountId = bravelyAccountId;
        await _resolver.LogInAsync(bravelyAccountId, ct).ConfigureAwait(false);
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        await _resolver.RefreshAsync(ct).ConfigureAwait(false);
        EntitlementResolved = true;
    }

    /// <summary>Refreshes now and then every <paramref name="interval"/>; a second call does nothing.</summary>
    public void StartBackgroundRefresh(TimeSpan interval) =>
        _refreshTimer ??= new Timer(_ => _ = RefreshQuietlyAsync(), null, TimeSpan.Zero, interval);

    private async Task RefreshQuietlyAsync()
    {
        try { await RefreshAsync().ConfigureAwait(false); } catch (Exception) { /* the resolver keeps its last state */ }
    }

    string? IEntitlementIdentitySource.BravelyAccountId => _accountId;
    Task<string?> IEntitlementIdentitySource.GetAppSessionTokenAsync(CancellationToken ct) => Task.FromResult<string?>(null);
    event Action? IEntitlementIdentitySource.IdentityChanged { add { } remove { } }

    public void Dispose()
    {
        _refreshTimer?.Dispose();
        _resolver.Dispose();
    }
}
