using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BravelyAccount;

namespace Scry.InstallTokens;

/// <summary>
/// The app's view of install-token management. The BravelyAccount package owns the HTTP calls.
/// </summary>
internal interface IInstallTokenService
{
    /// <summary>Creates an install token on the user's current account.</summary>
    Task<BravelyCreatedInstallToken> CreateAsync(
        int? expiresInMinutes,
        int? maxUses,
        string? label,
        CancellationToken ct = default);

    /// <summary>
    /// Lists the install tokens on the current account.
    /// </summary>
    Task<IReadOnlyList<BravelyInstallTokenSummary>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Revokes the single token with the given id.
    /// </summary>
    Task RevokeAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Revokes every token on the account and returns how many were revoked.
    /// </summary>
    Task<int> RevokeAllAsync(CancellationToken ct = default);
}
