using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using ScryLinuxHost.Service.Ipc;
using ScryLinuxHost.Shared.Ipc;

namespace ScryLinuxHost.Service.Tests;

/// <summary>The agent-socket handshake and the control-socket authorization rule.</summary>
public class SocketRuleTests
{
    /// <summary>A HostRuntime whose socket dir is a fresh temp dir (as the non-root fallback would be).</summary>
    internal static HostRuntime Runtime()
    {
        var runtime = new HostRuntime(NullLogger<HostRuntime>.Instance);
        typeof(HostRuntime).GetField("_socketDir", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(runtime, Directory.CreateTempSubdirectory("scry-sock-").FullName);
        return runtime;
    }

    internal static async Task<(IpcFrameReader, IpcFrameWriter, Socket)> ConnectAsync(AgentSocketListener listener, string sessionId)
    {
        var sock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await sock.ConnectAsync(new UnixDomainSocketEndPoint(listener.SocketPathFor(sessionId)));
        var stream = new NetworkStream(sock, ownsSocket: true);
        return (new IpcFrameReader(stream), new IpcFrameWriter(stream), sock);
    }

    internal static async Task<IpcEnvelope> ReadAsync(IpcFrameReader reader)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return (await reader.ReadAsync(timeout.Token)).Item1;
    }

    /// <summary>Runs the agent side of the handshake with <paramref name="secret"/>; returns the service's verdict frame.</summary>
    private static async Task<IpcEnvelope> HandshakeAsync(AgentSocketListener listener, string sessionId, byte[] secret)
    {
        var (reader, writer, _) = await ConnectAsync(listener, sessionId);
        var pid = Environment.ProcessId;
        await writer.WriteAsync(IpcEnvelopeFactory.Build("AgentHello", new AgentHelloBody(pid, "1.0.0", sessionId, "user")));
        var challenge = IpcEnvelopeFactory.BodyAs<AuthChallengeBody>(await ReadAsync(reader));
        var proof = HandshakeCrypto.ComputeProof(secret, HandshakeCrypto.FromHex(challenge.ChallengeHex), sessionId, pid, "1.0.0");
        await writer.WriteAsync(IpcEnvelopeFactory.Build("AuthProof", new AuthProofBody(HandshakeCrypto.ToHex(proof))));
        return await ReadAsync(reader);
    }

    [Fact]
    public async Task Handshake_WithTheBootSecret_IsAccepted_AndRaisesAgentConnected()
    {
        var runtime = Runtime();
        var listener = new AgentSocketListener(NullLogger<AgentSocketListener>.Instance, runtime);
        await listener.StartAsync(CancellationToken.None);
        var connected = new TaskCompletionSource<string>();
        listener.AgentConnected += (sid, controller) => connected.TrySetResult(sid + "/" + controller.Posture);
        listener.BeginSession("s1", expectedUid: null);

        Assert.Equal("AuthAccepted", (await HandshakeAsync(listener, "s1", runtime.BootSecret)).Type);
        Assert.Equal("s1/user", await connected.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        listener.EndSession("s1");
        Assert.False(File.Exists(listener.SocketPathFor("s1")));
    }

    [Fact]
    public async Task Handshake_WithAnotherSecret_IsRejectedAsAuthFailed()
    {
        var listener = new AgentSocketListener(NullLogger<AgentSocketListener>.Instance, Runtime());
        await listener.StartAsync(CancellationToken.None);
        listener.BeginSession("s2", expectedUid: null);

        var verdict = await HandshakeAsync(listener, "s2", HandshakeCrypto.GenerateSecret());
        Assert.Equal("AuthRejected", verdict.Type);
        Assert.Equal("auth_failed", IpcEnvelopeFactory.BodyAs<AuthRejectedBody>(verdict).ErrorCode);
        listener.EndSession("s2");
    }

    [Fact]
    public async Task Handshake_NotOpenedByAgentHello_IsAProtocolViolation()
    {
        var listener = new AgentSocketListener(NullLogger<AgentSocketListener>.Instance, Runtime());
        await listener.StartAsync(CancellationToken.None);
        listener.BeginSession("s3", expectedUid: null);
        var (reader, writer, _) = await ConnectAsync(listener, "s3");

        await writer.WriteAsync(IpcEnvelopeFactory.Build("ControlHello", new ControlHelloBody("x")));
        var verdict = await ReadAsync(reader);
        Assert.Equal("AuthRejected", verdict.Type);
        Assert.Equal("protocol_violation", IpcEnvelopeFactory.BodyAs<AuthRejectedBody>(verdict).ErrorCode);
        listener.EndSession("s3");
    }

    [Theory]
    [InlineData(0u, false, true)]      // root always
    [InlineData(999u, true, false)]    // system accounts never
    [InlineData(1000u, true, true)]    // a user with a login session
    [InlineData(1000u, false, false)]  // a user without one
    public void ControlSocket_AuthorizesRootAndSessionOwnersOnly(uint uid, bool hasSession, bool expected) =>
        Assert.Equal(expected, ControlSocketListener.IsAuthorizedUid(uid, _ => hasSession));
}
