using BravelyAccount;
using Scry.Services;
using Scry.Settings;
using Scry.ViewModels;
using ScryLinuxHost.Services;

// The client's tests share process-wide state (XDG_CONFIG_HOME, SCRY_* variables, the email hand-over of the sign-in screen):
// they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scry.Tests;

/// <summary>The settings window's view model over the live backend, built as the GTK App builds it.</summary>
public sealed class SettingsTests
{
    /// <summary>A signed-in account and the settings view model over <see cref="LiveSettingsBackend"/>.</summary>
    internal static async Task<(SettingsViewModel Vm, BravelyAccountService Account)> SignedInSettingsAsync()
    {
        var dir = Directory.CreateTempSubdirectory("scry-settings-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        var account = await BravelyAccountService.CreateAsync("device-1");
        EmailSignIn.Offer("ann@example.com");
        Assert.True((await account.SignInAsync(AuthProviderHint.Email)).Succeeded);
        var config = ConfigLoader.Load();
        var device = new HostDeviceService(config, Path.Combine(dir, "device.json"));
        var analytics = new AnalyticsService(config, device);
        var settings = new GuiSettingsStore(Path.Combine(dir, "gui-settings.json"));
        var readiness = new CaptureReadinessProbe();
        var backend = new LiveSettingsBackend(settings, new AutostartManager(), device, new EntitlementService(analytics), account,
            new SessionSupervisor(device, settings, readiness, config.RelayBaseUrl, account.GetIdTokenAsync, new HostControlClient("1.0.0")),
            new HostServiceControl(),
            new HostControlClient("1.0.0"), analytics, new ErrorFirehoseService(), new XrandrDisplayManager(), readiness,
            new SignOutSequence([("sign the account out", account.SignOutAsync)]));
        return (new SettingsViewModel(backend), account);
    }

    [Fact]
    public async Task DeviceNameIsKeptAndSignOutSignsTheAccountOut()
    {
        var (vm, account) = await SignedInSettingsAsync();
        var signedOut = false;
        vm.SignedOut += () => signedOut = true;

        vm.DeviceName = "  Lab box ";
        vm.SaveDeviceNameCommand.Execute(null);
        vm.RequestSignOutCommand.Execute(null);
        Assert.True(vm.IsConfirmingSignOut);
        await vm.ConfirmSignOutCommand.ExecuteAsync(null);

        Assert.Equal("Lab box", vm.DeviceName);
        Assert.True(signedOut);
        Assert.False(account.IsSignedIn);
        Assert.False(vm.IsConfirmingSignOut);
    }
}
