using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Scry.Onboarding;
using Scry.Services;
using ScryLinuxHost.Services;

namespace Scry.Tests;

/// <summary>The money surfaces' calls with billing unpaid: a purchase or trial ends unpaid and the gate stays in force.</summary>
public sealed class OnboardingTests
{
    [Fact]
    public async Task PurchaseAndTrialEndUnpaidAndTheGateStays()
    {
        var dir = Directory.CreateTempSubdirectory("scry-onboarding-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        var account = await BravelyAccountService.CreateAsync("device-1");
        var config = new RuntimeConfig();
        var device = new HostDeviceService(config, Path.Combine(dir, "device.json"));
        var analytics = new AnalyticsService(config, device);
        var backend = new LiveOnboardingBackend(account, new EntitlementService(analytics), new MarketingConsentService(analytics),
            new SignupConsentService(analytics), new CaptureReadinessProbe(), new OnboardingPreferences(Path.Combine(dir, "o.json")),
            analytics, new SignOutSequence([("sign the account out", account.SignOutAsync)]));
        EmailSignIn.Offer("ann@example.com");
        Assert.True((await backend.SignInAsync(AuthProviderHint.Email)).Succeeded);

        var opened = false;
        var purchase = await backend.PurchaseAsync(backend.OfferScreensNow().Offers[0], () => opened = true);
        var trial = await backend.StartNoCardTrialAsync();
        var access = await backend.ReadAccessAsync();

        Assert.IsType<OfferPurchaseOutcome.Failed>(purchase);
        Assert.False(opened);
        Assert.True(TrialChooserPolicy.TryNowAvailable(access));
        Assert.Null(trial); // refused: the chooser shows its "couldn't start" line instead of rerouting
        Assert.False(access.IsCovered);
        Assert.False(backend.IsPro);
        Assert.Equal(MoneySurface.TrialOptions, MoneySurfaceRouter.For(access));
    }
}
