using System.Net.Sockets;
using Scry.Services;
using ScryLinuxHost.Services;
using ScryLinuxHost.Shared.Ipc;
using Stubs.Tests;

namespace Scry.Tests;

/// <summary>Sharing this machine through the host service's control socket: the account's credential, support sessions.</summary>
public sealed class SupportSessionTests
{
    /// <summary>The GUI's control client connected to a socket standing where the service listens; its hello is read.</summary>
    private static async Task<(HostControlClient Client, IpcFrameReader Reader, IpcFrameWriter Writer)> ConnectAsync(
        Func<Task<PushCredentialBody?>>? credential = null)
    {
        var runtime = Directory.CreateTempSubdirectory("scry-support-").FullName;
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runtime);
        Directory.CreateDirectory(Path.Combine(runtime, "scry"));
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        listener.Bind(new UnixDomainSocketEndPoint(Path.Combine(runtime, "scry", HostControlClient.SocketFileName)));
        listener.Listen(1);
        var client = new HostControlClient("1.0.0") { CredentialSource = credential };
        client.Start();
        var stream = new NetworkStream(await listener.AcceptAsync(), ownsSocket: true);
        var reader = new IpcFrameReader(stream);
        Assert.Equal("ControlHello", (await NextAsync(reader)).Type);
        return (client, reader, new IpcFrameWriter(stream));
    }

    private static async Task<IpcEnvelope> NextAsync(IpcFrameReader reader) =>
        (await reader.ReadAsync().WaitAsync(TimeSpan.FromSeconds(10))).Item1;

    [Fact]
    public async Task SharingHandsTheServiceTheSignedInAccountsCredential()
    {
        var (client, reader, _) = await ConnectAsync(() =>
            Task.FromResult<PushCredentialBody?>(new("account", "ann@example.com", "", "uid-ann", "ann@example.com")));
        using var _client = client;
        Assert.Equal("PUSH_CREDENTIAL", (await NextAsync(reader)).Type);

        client.SetAdvertising(true);
        IpcEnvelope[] frames = [await NextAsync(reader), await NextAsync(reader)];

        var push = IpcEnvelopeFactory.BodyAs<PushCredentialBody>(Assert.Single(frames, f => f.Type == "PUSH_CREDENTIAL"));
        Assert.Equal(("account", "ann@example.com", "uid-ann"), (push.Kind, push.Token, push.OwnerUid));
        Assert.Contains(frames, f => f.Type == "SET_ADVERTISING");
    }

    [Fact]
    public async Task SupportSessionIsHostedByTheServiceAndEndedFromTheBanner()
    {
        var relay = new RelayFixture();
        var (client, reader, writer) = await ConnectAsync();
        using var _client = client;
        var dir = Directory.CreateTempSubdirectory("scry-support-").FullName;
        using var supervisor = new SessionSupervisor(new HostDeviceService(new RuntimeConfig(), Path.Combine(dir, "device.json")),
            new GuiSettingsStore(Path.Combine(dir, "gui.json")), new CaptureReadinessProbe(), relay.BaseUrl,
            () => Task.FromResult<string?>("ann@example.com"), client);
        var guest = new TaskCompletionSource();
        var ended = new TaskCompletionSource();
        supervisor.SupportGuestConnected += () => guest.TrySetResult();
        supervisor.SupportSessionEnded += () => ended.TrySetResult();
        while (!client.IsConnected) await Task.Delay(20);

        var info = await supervisor.StartSupportSessionAsync();
        var start = await NextAsync(reader);
        Assert.Equal("StartSupportSession", start.Type);
        var body = IpcEnvelopeFactory.BodyAs<Scry.Shared.Ipc.StartSupportSessionBody>(start);
        Assert.Equal((info.SessionId, "ann@example.com"), (body.SessionId, body.IdToken));

        await writer.WriteAsync(IpcEnvelopeFactory.Build("HOST_STATUS",
            new HostStatusBody(true, true, "s1", "user", "Sharing", ViewerConnected: true, SessionKind: "support")));
        await guest.Task.WaitAsync(TimeSpan.FromSeconds(10));

        supervisor.EndSupportSessionByHost();
        Assert.Equal("END_SESSION", (await NextAsync(reader)).Type);
        Assert.True(ended.Task.IsCompleted);
    }
}
