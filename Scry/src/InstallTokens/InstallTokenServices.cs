/*
 * Two adapters implement the same install-token interface by forwarding each call unchanged, with
 * its cancellation token, to a backing object: one to the account service, one to the
 * install-token command client. Neither adds checks, retries or error handling, so results,
 * exceptions and cancellations reach the caller exactly as the backing call produces them.
 */
namespace Scry.InstallTokens;

using BravelyAccount;
using ScryLinuxHost.Services;

/// <summary>
/// Install-token API over the account service.
/// </summary>
internal sealed class AccountInstallTokenService(BravelyAccountService account) : IInstallTokenService
{
    /// <summary>
    /// Null expiry, null use limit and null label pass through untouched; this adapter validates
    /// none of them.
    /// </summary>
    public Task<BravelyCreatedInstallToken> CreateAsync(int? expiresInMinutes, int? maxUses, string label, CancellationToken ct = default) =>
        account.CreateInstallTokenAsync(expiresInMinutes, maxUses, label, ct);

    public Task<IReadOnlyList<BravelyInstallTokenSummary>> ListAsync(CancellationToken ct = default) =>
        account.ListInstallTokensAsync(ct);

    public Task RevokeAsync(string id, CancellationToken ct = default) =>
        account.RevokeInstallTokenAsync(id, ct);

    /// <summary>
    /// The count returned is whatever the account service reports.
    /// </summary>
    public Task<int> RevokeAllAsync(CancellationToken ct = default) =>
        account.RevokeAllInstallTokensAsync(ct);
}

/// <summary>
/// Install-token API over the install-token command client. Disposing
/// disposes the client.
/// </summary>
internal sealed class CommandClientInstallTokenService(BravelyInstallTokenCommandClient client) : IInstallTokenService, IDisposable
{
    public Task<BravelyCreatedInstallToken> CreateAsync(int? expiresInMinutes, int? maxUses, string label, CancellationToken ct = default) =>
        client.CreateInstallTokenAsync(expiresInMinutes, maxUses, label, ct);

    public Task<IReadOnlyList<BravelyInstallTokenSummary>> ListAsync(CancellationToken ct = default) =>
        client.ListInstallTokensAsync(ct);

    public Task RevokeAsync(string id, CancellationToken ct = default) =>
        client.RevokeInstallTokenAsync(id, ct);

    public Task<int> RevokeAllAsync(CancellationToken ct = default) =>
        client.RevokeAllInstallTokensAsync(ct);

    /// <summary>
    /// Disposes the injected client, so that client must not be used elsewhere after this adapter
    /// is disposed.
    /// </summary>
    public void Dispose() => client.Dispose();
}
