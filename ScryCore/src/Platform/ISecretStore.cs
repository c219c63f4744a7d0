using System.Threading;
using System.Threading.Tasks;
namespace Scry.Core.Platform
{
    /// <summary>
    /// Platform secret store.
    /// </summary>
    public interface ISecretStore
    {
        /// <summary>
        /// Overwrites any secret already stored under the key.
        /// </summary>
        Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default);

        /// <summary>
        /// Returns <see langword="null"/> when no secret is stored under <paramref name="key"/>.
        /// </summary>
        Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default);

        Task RemoveSecretAsync(string key, CancellationToken ct = default);
    }
}
