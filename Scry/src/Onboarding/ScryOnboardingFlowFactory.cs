/*
 * Builds the onboarding flow after two ordered steps: ensure the manager has an install id, then
 * bind onboarding storage to the signed-in account, so the flow receives the bound store.
 */
using System.Threading;
using System.Threading.Tasks;
using BravelyAccount;
using BravelyAccount.Onboarding;

namespace Scry.Onboarding;

internal static class ScryOnboardingFlowFactory
{
    public static async Task<OnboardingFlow> CreateAsync(
        OnboardingConfig config,
        IOnboardingHost host,
        OnboardingSignals signals,
        BravelyAccountManager manager,
        IBravelyStorage storage,
        OnboardingAccountBinding binding,
        CancellationToken ct = default)
    {
        await manager.EnsureInstallIdAsync(ct).ConfigureAwait(false);
        // A timed-out bind is only logged, so the flow may get the signed-out store.
        await binding.BindWithinBoundAsync(ct).ConfigureAwait(false);

        return new OnboardingFlow(
            config,
            host,
            signals,
            manager.Journey,
            binding.Store,
            storage);
    }
}
