using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Scry.Host.Relay;

/// <summary>Registers the relay-facing services of a host agent.</summary>
public static class ScryRelayServiceCollectionExtensions
{
    /// <summary>
    /// Adds the host credential store and supervisor. <see cref="NoOpAgentManager"/> backs
    /// <see cref="IAgentManager"/> and <see cref="NoOpSecureAgentManager"/> backs
    /// <see cref="ISecureAgentManager"/>.
    ///
    /// <para><c>TryAdd</c> (rather than <c>Add</c>) so an implementation registered earlier
    /// is not replaced by the no-op ones.</para>
    /// </summary>
    public static IServiceCollection AddScryRelay(this IServiceCollection services)
    {
        // Plain Add: calling AddScryRelay twice registers these twice, and the last registration
        // wins on resolve.
        services.AddSingleton<HostCredentialStore>();
        services.AddSingleton<HostSupervisor>();
        // Try-registrations go last, so any manager added before this call keeps precedence over
        // the no-op one.
        services.TryAddSingleton<IAgentManager, NoOpAgentManager>();
        services.TryAddSingleton<ISecureAgentManager, NoOpSecureAgentManager>();

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
