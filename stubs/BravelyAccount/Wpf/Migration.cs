// Stand-in for the maker's WPF library (moving app data out of the library's former Windows location), written from
// this project's calls. The stand-in has only ever kept its data in the current location: there is nothing to move.
using Microsoft.Extensions.Logging;

namespace BravelyAccount;

public static class LegacyAppDataMigrator
{
    public static void Run(ILogger? logger) => logger?.LogDebug("No legacy app data to migrate");
}
