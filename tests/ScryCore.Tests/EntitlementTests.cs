using Scry.Core.Entitlement;

namespace Scry.Core.Tests;

public class EntitlementTests
{
    private sealed class NoAccount : IEntitlementIdentitySource
    {
        public string? BravelyAccountId => null;
        public Task<string?> GetAppSessionTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
        public event Action? IdentityChanged { add { } remove { } }
    }

    private static async Task<EntitlementResolver> StartAsync(EntitlementState cached, DateTimeOffset now)
    {
        var cache = new InMemoryEntitlementCacheStore();
        await cache.SaveAsync(cached);
        var resolver = new EntitlementResolver(EntitlementOptions.ForScry(), new NoAccount(), cache, clock: () => now);
        await resolver.InitializeAsync();
        return resolver;
    }

    [Fact]
    public async Task A_cached_pro_state_is_trusted_only_within_the_offline_grace()
    {
        var verified = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        var cached = EntitlementState.Empty with { IsPro = true, LastVerified = verified };

        using var fresh = await StartAsync(cached, verified.AddHours(71));
        using var lapsed = await StartAsync(cached, verified.AddHours(73));

        Assert.True(EntitlementGate.Evaluate(fresh).IsAllowed);
        Assert.Equal(EntitlementSource.OfflineCache, fresh.Snapshot.Source);
        Assert.False(EntitlementGate.Evaluate(lapsed).IsAllowed);
    }

    [Fact]
    public async Task Unpaid_account_is_denied_with_the_customer_message()
    {
        using var resolver = await StartAsync(EntitlementState.Empty, DateTimeOffset.UtcNow);
        await resolver.RefreshAsync();

        var result = EntitlementGate.Evaluate(resolver);

        Assert.Equal(EntitlementGate.DenyReason.NoEntitlement, result.Reason);
        Assert.Equal(EntitlementGate.CustomerSafeRejectionMessage, result.Message);
    }

    [Fact]
    public void Pro_and_bundle_keys_count_case_insensitively_and_blank_keys_never()
    {
        var options = EntitlementOptions.ForScry();

        Assert.True(options.IsProEntitlement("SCRY_PRO"));
        Assert.True(options.IsProEntitlement("bravely_premium"));
        Assert.False(options.IsProEntitlement(" "));
        Assert.False(options.IsProEntitlement("other"));
    }
}
