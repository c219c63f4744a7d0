using Microsoft.Extensions.Logging.Abstractions;
using ScryLinuxHost.Service.Ipc;
using ScryLinuxHost.Shared.Ipc;
using static ScryLinuxHost.Service.Tests.SocketRuleTests;

namespace ScryLinuxHost.Service.Tests;

/// <summary>The session's clipboard both ways through the agent socket: the viewer's text goes to the agent, the agent's to the session.</summary>
public class ClipboardTests
{
    [Fact]
    public async Task ViewerTextReachesTheAgent_AndTheAgentsTextIsRaisedForTheSession()
    {
        var runtime = Runtime();
        var listener = new AgentSocketListener(NullLogger<AgentSocketListener>.Instance, runtime);
        await listener.StartAsync(CancellationToken.None);
        var connected = new TaskCompletionSource<AgentSessionController>();
        listener.AgentConnected += (_, controller) => connected.TrySetResult(controller);
        listener.BeginSession("s1", expectedUid: null);
        var (reader, writer, _) = await ConnectAsync(listener, "s1");
        int pid = Environment.ProcessId;
        await writer.WriteAsync(IpcEnvelopeFactory.Build("AgentHello", new AgentHelloBody(pid, "1.0.0", "s1", "user")));
        var challenge = IpcEnvelopeFactory.BodyAs<AuthChallengeBody>(await ReadAsync(reader));
        var proof = HandshakeCrypto.ComputeProof(runtime.BootSecret, HandshakeCrypto.FromHex(challenge.ChallengeHex), "s1", pid, "1.0.0");
        await writer.WriteAsync(IpcEnvelopeFactory.Build("AuthProof", new AuthProofBody(HandshakeCrypto.ToHex(proof))));
        Assert.Equal("AuthAccepted", (await ReadAsync(reader)).Type);

        var bridge = new AgentClipboardBridge(await connected.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        var pushed = new TaskCompletionSource<string>();
        bridge.Updated += text => pushed.TrySetResult(text);

        bridge.WriteText("from viewer");
        var set = await ReadAsync(reader);
        Assert.Equal(("CLIPBOARD_SET", "from viewer"), (set.Type, IpcEnvelopeFactory.BodyAs<ClipboardSetBody>(set).Text));

        await writer.WriteAsync(IpcEnvelopeFactory.Build("CLIPBOARD_UPDATE", new ClipboardUpdateBody("from host")));
        Assert.Equal("from host", await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("from host", bridge.TryReadText());
        listener.EndSession("s1");
    }
}
