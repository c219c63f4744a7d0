/*
 * Asynchronous load, save and clear of a persisted EntitlementState, each cancellable; the
 * nullable load result allows for nothing stored.
 */
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Scry.Core.SelfUpdate;
namespace Scry.Core.Entitlement
{
    public interface IEntitlementCacheStore
    {
        Task<EntitlementState?> LoadAsync(CancellationToken ct = default);
        Task SaveAsync(EntitlementState state, CancellationToken ct = default);
        Task ClearAsync(CancellationToken ct = default);
    }
}
