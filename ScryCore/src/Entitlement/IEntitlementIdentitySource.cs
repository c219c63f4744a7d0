/*
 * Exposes the current account id, fetches a session token asynchronously, and raises
 * IdentityChanged when the identity changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace Scry.Core.Entitlement
{
    public interface IEntitlementIdentitySource
    {
        string? BravelyAccountId { get; }
        Task<string?> GetAppSessionTokenAsync(CancellationToken ct = default);
        event Action? IdentityChanged;
    }
}
