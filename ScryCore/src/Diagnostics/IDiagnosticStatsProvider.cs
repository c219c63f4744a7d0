/*
 * Returns a DiagnosticHostStats snapshot and a client role string on demand.
 */
namespace Scry.Core.Diagnostics;
public interface IDiagnosticStatsProvider
{
    DiagnosticHostStats Capture();
    string ResolveClientRole();
}
