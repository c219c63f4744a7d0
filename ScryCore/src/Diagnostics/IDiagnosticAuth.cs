/*
 * Supplies a bearer token asynchronously; the nullable return allows for no token.
 */
using System.Threading.Tasks;
namespace Scry.Core.Diagnostics;
public interface IDiagnosticAuth
{
    Task<string?> GetBearerAsync();
}
