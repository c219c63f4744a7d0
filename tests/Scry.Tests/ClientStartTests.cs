using System.Net.Sockets;
using BravelyAccount;
using Scry.Onboarding;
using Scry.Services;
using ScryLinuxHost.Services;
using ScryLinuxHost.Shared.Ipc;

namespace Scry.Tests;

/// <summary>The GTK client's start: one instance per user, sign-in through the onboarding backend, the host service's control socket.</summary>
public sealed class ClientStartTests
{
    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "scry-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void SecondStartHandsItsArgumentsToTheFirst()
    {
        var path = Path.Combine(TempDir(), "scry.lock");
        var received = new TaskCompletionSource<IReadOnlyList<string>>();
        using var first = SingleInstanceGuard.TryAcquire([], args => received.TrySetResult(args), path);
        Assert.NotNull(first);

        var second = SingleInstanceGuard.TryAcquire(["--show-settings"], null, path);

        Assert.Null(second);
        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(["--show-settings"], received.Task.Result);
    }

    [Fact]
    public async Task EmailSignInSignsInUnpaid()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempDir());
        var account = await BravelyAccountService.CreateAsync("device-1");
        var config = new RuntimeConfig();
        var device = new HostDeviceService(config, Path.Combine(TempDir(), "device.json"));
        var analytics = new AnalyticsService(config, device);
        var backend = new LiveOnboardingBackend(account, new EntitlementService(analytics), new MarketingConsentService(analytics),
            new SignupConsentService(analytics), new CaptureReadinessProbe(), new OnboardingPreferences(Path.Combine(TempDir(), "o.json")),
            analytics, new SignOutSequence([("sign the account out", account.SignOutAsync)]));

        EmailSignIn.Offer("ada@example.com");
        var result = await backend.SignInAsync(AuthProviderHint.Email);

        Assert.True(result.Succeeded);
        Assert.True(backend.IsAuthenticated);
        Assert.Equal("ada@example.com", backend.SignedInEmail);
        Assert.False(backend.IsPro);

        await backend.SignOutAsync();
        Assert.False(backend.IsAuthenticated);
    }

    [Fact]
    public async Task ControlClientSaysHelloReadsStatusAndSendsAdvertising()
    {
        var runtime = TempDir();
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runtime);
        Directory.CreateDirectory(Path.Combine(runtime, "scry"));
        var socketPath = Path.Combine(runtime, "scry", HostControlClient.SocketFileName);
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        listener.Bind(new UnixDomainSocketEndPoint(socketPath));
        listener.Listen(1);
        if (File.Exists("/run/scry/" + HostControlClient.SocketFileName)) return; // a real service answers on this machine

        using var client = new HostControlClient("9.9.9");
        var status = new TaskCompletionSource();
        client.StatusChanged += () => { if (client.LatestStatus is not null) status.TrySetResult(); };
        client.Start();

        using var conn = await listener.AcceptAsync();
        await using var stream = new NetworkStream(conn);
        var reader = new IpcFrameReader(stream);
        using var writer = new IpcFrameWriter(stream);
        var (hello, _) = await reader.ReadAsync();
        Assert.Equal("ControlHello", hello.Type);
        Assert.Equal("9.9.9", IpcEnvelopeFactory.BodyAs<ControlHelloBody>(hello).UiVersion);

        await writer.WriteAsync(IpcEnvelopeFactory.Build("HOST_STATUS",
            new HostStatusBody(true, true, "", "ready", "Sharing", ServiceVersion: "1.2.3")));
        await status.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(client.IsConnected);
        Assert.Equal("1.2.3", client.RunningServiceVersion);

        client.SetAdvertising(false);
        var (command, _) = await reader.ReadAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("SET_ADVERTISING", command.Type);
        Assert.False(IpcEnvelopeFactory.BodyAs<SetAdvertisingBody>(command).Enabled);
    }
}
