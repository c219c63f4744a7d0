using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Scry.Onboarding;
using Scry.Services;
using Scry.ViewModels;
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

    [Fact]
    public async Task UnpaidAccountPastItsFirstConnectionIsShownTheOffersInsteadOfASession()
    {
        var dir = Directory.CreateTempSubdirectory("scry-connect-gate-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        var account = await BravelyAccountService.CreateAsync("device-1");
        EmailSignIn.Offer($"gate-{Guid.NewGuid():N}@example.com");
        Assert.True((await account.SignInAsync(AuthProviderHint.Email)).Succeeded);
        await account.Manager.ReadAccessAsync();
        var device = new HostDeviceItem { DeviceId = "device-2", DisplayName = "Desk", Platform = "linux" };
        var started = 0;
        var offers = 0;

        App.JoinDevice(account, device, _ => started++, () => offers++);
        Assert.True(FirstConnection.MarkCelebrated(account.SignedInUid!)); // what the session view records on the first frame
        App.JoinDevice(account, device, _ => started++, () => offers++);

        Assert.Equal(1, started);
        Assert.Equal(1, offers);
    }
}
