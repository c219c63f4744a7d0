using System.Threading;
using System.Threading.Tasks;
namespace Scry.Core.Diagnostics;
/// <summary>
/// Shared (Scry.Core) contract for producing the diagnostic zip blob.
/// </summary>
public interface IDiagnosticBlobSource
{
    /// <summary>
    /// maxZipBytes is the caller's size limit for the produced zip.
    /// </summary>
    Task<byte[]> BuildBlobAsync(
        string sessionId,
        DiagnosticHostStats stats,
        long maxZipBytes,
        CancellationToken ct);
}
