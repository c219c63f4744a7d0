/*
 * Adapts install-token create, list and revoke calls onto whichever account manager the delegate
 * currently returns, and maps a manager to a token account state. A null manager yields NotNow;
 * accounts with a "ba_" id are judged by their persisted session; any other account is judged by
 * the manager's current state.
 */
using BravelyAccount;

namespace Scry.Services.InstallTokens;

// Every call resolves the current account manager through the supplied delegate and fails
// when no one is signed in.
internal sealed class ManagerInstallTokenAccount : IInstallTokenAccount
{
    private readonly Func<BravelyAccountManager?> _manager;

    public ManagerInstallTokenAccount(Func<BravelyAccountManager?> manager)
    {
        // A null delegate is rejected here, so Manager never invokes a null reference later.
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
    }

    /// <summary>
    /// Resolved again on each access, so a sign-in or sign-out between calls is seen by the next
    /// call.
    /// </summary>
    private BravelyAccountManager Manager =>
        _manager.Invoke() ?? throw new InvalidOperationException("Not signed in.");

    public Task<BravelyCreatedInstallToken> CreateAsync(int? expiresInMinutes, int? maxUses,
        string? label, CancellationToken ct)
        => Manager.CreateInstallTokenAsync(expiresInMinutes, maxUses, label, ct);

    public Task<IReadOnlyList<BravelyInstallTokenSummary>> ListAsync(CancellationToken ct)
        => Manager.ListInstallTokensAsync(ct);

    public Task RevokeAsync(string id, CancellationToken ct)
        => Manager.RevokeInstallTokenAsync(id, ct);

    public Task<int> RevokeAllAsync(CancellationToken ct)
        => Manager.RevokeAllInstallTokensAsync(ct);
}

internal static class InstallTokenAccountStates
{
    public static InstallTokenAccountState For(BravelyAccountManager? manager)
    {
        if (manager is null)
        {
            return InstallTokenAccountState.NotNow;
        }

        var bravelyAccountId = manager.Account?.BravelyAccountId;
        // The ordinal comparison keeps the prefix match independent of culture; a null account or
        // id falls through to the state switch.
        if (bravelyAccountId?.StartsWith("ba_", StringComparison.Ordinal) == true)
        {
            return manager.HasPersistedSession
                ? InstallTokenAccountState.SignedIn
                : InstallTokenAccountState.NotNow;
        }

        // Any state not listed here maps to NotNow.
        return manager.CurrentState switch
        {
            BravelyAccountManager.State.SignedOut or BravelyAccountManager.State.Disabled
                => InstallTokenAccountState.SignedOut,
            BravelyAccountManager.State.Ready or BravelyAccountManager.State.MachineLimited
                => InstallTokenAccountState.SignedIn,
            _ => InstallTokenAccountState.NotNow,
        };
    }
}
