using Microsoft.Extensions.Logging;

namespace Scry.Services;

/// <summary>
/// Creates the v1 production update provider. Velopack reads the published install and update
/// manifests directly, so there is no host manifest HTTP service between app and release.
/// </summary>
public static class UpdateProviderFactory
{
    /// <summary>Whether Velopack takes the installed build for a prerelease.</summary>
    public static bool? InstalledIsPrerelease() =>
        VelopackUpdateProvider.InstalledIsPrerelease();

    /// <summary>
    /// Creates the Velopack-backed provider.
    /// </summary>
    /// <remarks>
    /// <paramref name="logger"/> is injected rather than taken from the ambient scope so that
    /// the provider's diagnostics go where the caller wants them.
    /// </remarks>
    public static IUpdateProvider Create(AnalyticsService? analytics = null, ILogger<VelopackUpdateProvider>? logger = null) =>
        new VelopackUpdateProvider(analytics, logger);
}
