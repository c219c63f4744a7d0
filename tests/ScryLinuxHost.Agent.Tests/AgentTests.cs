using System.Diagnostics;
using System.Net.Sockets;
using ScryLinuxHost.Shared.Ipc;
using ScryLinuxHost.Shared.Video;

namespace ScryLinuxHost.Agent.Tests;

/// <summary>
/// Runs the built agent (Scry.HostAgent) as the Service launches it, against a Unix socket that speaks
/// the Service's side of the handshake. Capture and input tests start their own Xvfb on a free display.
/// </summary>
public sealed class AgentTests : IDisposable
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);
    private readonly string _socketPath = Path.Combine(Path.GetTempPath(), $"scry-agent-test-{Guid.NewGuid():N}.sock");
    private readonly byte[] _secret = HandshakeCrypto.GenerateSecret();
    private readonly Socket _listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private readonly List<Process> _processes = new();
    private NetworkStream? _stream;

    public AgentTests()
    {
        _listener.Bind(new UnixDomainSocketEndPoint(_socketPath));
        _listener.Listen(1);
    }

    [Theory]
    [InlineData(null, "/tmp/none.sock", "00")]
    [InlineData("s1", null, "00")]
    [InlineData("s1", "/tmp/none.sock", null)]
    [InlineData("s1", "/tmp/none.sock", "not-hex")]
    public async Task BadLaunchInputExitsWithTwo(string? session, string? socket, string? secret)
    {
        Assert.Equal(2, await ExitCodeAsync(StartAgent(session, socket, secret)));
    }

    [Fact]
    public async Task HandshakeIsAcceptedAndTheWorkerSaysHello()
    {
        var (agent, reader, _) = await HandshakeAsync();
        HelloBody hello = IpcEnvelopeFactory.BodyAs<HelloBody>(await NextAsync(reader, "HELLO"));
        Assert.Equal(("s1", "x11grab"), (hello.SessionId, hello.Backend));
        _stream!.Socket.Shutdown(SocketShutdown.Both);
        Assert.Equal(0, await ExitCodeAsync(agent));
    }

    [Theory]
    [InlineData(false, 3)]
    [InlineData(true, 4)]
    public async Task FailedHandshakeExitCodes(bool challenge, int expected)
    {
        // Without a challenge the Service answers AgentHello with AuthAccepted; with one, the agent holds
        // another secret, so its proof does not verify.
        var (agent, _, _) = await HandshakeAsync(challenge: challenge, agentSecret: challenge ? HandshakeCrypto.GenerateSecret() : null);
        Assert.Equal(expected, await ExitCodeAsync(agent));
    }

    [Fact]
    public async Task CapturesTheDisplayIntoH264Frames()
    {
        var (_, reader, writer) = await HandshakeAsync(StartXvfb());
        await SendAsync(writer, "START_SESSION", new StartSessionBody("user", 10, 320, null!));
        Assert.Equal("x11grab", IpcEnvelopeFactory.BodyAs<CaptureStartedBody>(await NextAsync(reader, "CAPTURE_STARTED")).Backend);
        var (env, payload) = await ReadUntilAsync(reader, "FRAME");
        FrameBody frame = IpcEnvelopeFactory.BodyAs<FrameBody>(env);
        Assert.Equal((320, 240, "H264", true), (frame.Width, frame.Height, frame.Codec, frame.IsKeyFrame));
        Assert.True(VideoKeyframe.IsH264Keyframe(payload));
    }

    [Fact]
    public async Task InputEventsReachTheDisplay()
    {
        string display = StartXvfb();
        Process xev = Start("xev", display, "-root", "-event", "keyboard");
        var (_, reader, writer) = await HandshakeAsync(display);
        await SendAsync(writer, "INPUT_EVENT", new InputEventBody("mouse-move", 0.5, 0.25, null, null, null, null));
        await SendAsync(writer, "INPUT_EVENT", new InputEventBody("key-down", null, null, null, null, null, 0));
        await SendAsync(writer, "INPUT_EVENT", new InputEventBody("key-up", null, null, null, null, null, 0));
        await SendAsync(writer, "INPUT_EVENT", new InputEventBody("key-down", null, null, null, null, null, 999));
        var results = new List<InputResultBody>();
        for (int i = 0; i < 4; i++) results.Add(IpcEnvelopeFactory.BodyAs<InputResultBody>(await NextAsync(reader, "INPUT_RESULT")));
        Assert.Equal([true, true, true, false], results.Select(r => r.Ok));
        Assert.Equal("unmapped_key", results[3].Error);
        Process where = Start("xdotool", display, "getmouselocation");
        Assert.StartsWith("x:319 y:119 ", await where.StandardOutput.ReadToEndAsync());
        // Mac key code 0 ('A') is evdev KEY_A, X keycode 38.
        xev.Kill();
        Assert.Contains("keycode 38 ", await xev.StandardOutput.ReadToEndAsync());
    }

    [Fact]
    public async Task SecondCaptureStreamsTheOtherMonitorOnSlotTwo()
    {
        string display = StartTwoMonitorXvfb();
        var (_, reader, writer) = await HandshakeAsync(display);
        await SendAsync(writer, "SECOND_CAPTURE_START", new SecondCaptureStartBody(7, "2", 10, 0));
        SecondCaptureStateBody state = IpcEnvelopeFactory.BodyAs<SecondCaptureStateBody>(await NextAsync(reader, "SECOND_CAPTURE_STATE"));
        Assert.Equal((7L, true, true, "2", 320, 240), (state.Seq, state.On, state.Ok, state.DisplayId, state.Width, state.Height));
        Assert.Equal(2, IpcEnvelopeFactory.BodyAs<FrameBody>(await NextAsync(reader, "FRAME")).Slot);
    }

    [Fact]
    public async Task ArrangeMovesTheMonitorsAndRollsBackWhatTheScreenCannotHold()
    {
        string display = StartTwoMonitorXvfb();
        var (_, reader, writer) = await HandshakeAsync(display);
        await SendAsync(writer, "DISPLAY_ARRANGE_REQUEST", new DisplayArrangeRequestBody(1, [new(2, 0, 0), new(1, 320, 0)], 2));
        Assert.True(IpcEnvelopeFactory.BodyAs<DisplayArrangeStateBody>(await NextAsync(reader, "DISPLAY_ARRANGE_STATE")).Ok);
        Assert.Matches(@"\*B 320/\d+x240/\d+\+0\+0(.|\n)*A 320/\d+x240/\d+\+320\+0", await Start("xrandr", display, "--listmonitors").StandardOutput.ReadToEndAsync());
        // A stack needs a taller screen than Xvfb's: refused, and the monitors stay where they were.
        await SendAsync(writer, "DISPLAY_ARRANGE_REQUEST", new DisplayArrangeRequestBody(2, [new(2, 0, 0), new(1, 0, 240)], 2));
        Assert.Equal("failed", IpcEnvelopeFactory.BodyAs<DisplayArrangeStateBody>(await NextAsync(reader, "DISPLAY_ARRANGE_STATE")).Detail);
        Assert.Contains("A 320/84x240/64+320+0", await Start("xrandr", display, "--listmonitors").StandardOutput.ReadToEndAsync());
    }

    [Fact]
    public async Task AudioStartWithoutAPulseServerAnswersCaptureFailed()
    {
        var (_, reader, writer) = await HandshakeAsync(pulse: "unix:/nonexistent/pulse/native");
        await SendAsync(writer, "AUDIO_START", new AudioStartBody());
        Assert.NotEmpty(IpcEnvelopeFactory.BodyAs<AudioCaptureFailedBody>(await NextAsync(reader, "AUDIO_CAPTURE_FAILED")).Reason);
    }

    [Fact]
    public async Task AudioStartStreamsATonePlayedIntoTheDefaultSinkAsOpusFrames()
    {
        // A private PulseAudio whose only (so default) sink is a null sink, with a 440 Hz tone played into it.
        string socket = _socketPath + ".pulse", server = "unix:" + socket;
        Start("pulseaudio", null, "-n", "--daemonize=no", "--exit-idle-time=-1", "--use-pid-file=no", "--log-level=error",
            "-L", "module-null-sink", "-L", $"module-native-protocol-unix auth-anonymous=1 socket={socket}");
        for (int i = 0; i < 100 && !File.Exists(socket); i++) await Task.Delay(100);
        Start("ffmpeg", null, "-loglevel", "error", "-nostdin", "-re", "-f", "lavfi", "-i", "sine=frequency=440", "-f", "pulse", "-server", server, "default");
        var (_, reader, writer) = await HandshakeAsync(pulse: server);
        await SendAsync(writer, "AUDIO_START", new AudioStartBody());
        Assert.Equal("system", IpcEnvelopeFactory.BodyAs<AudioSourceBody>(await NextAsync(reader, "AUDIO_SOURCE")).Source);
        // Opus frames of silence are a few bytes; the tone's are far longer. 500 frames are 10 s.
        int size = 0;
        for (int i = 0; i < 500 && size < 40; i++) size = (await ReadUntilAsync(reader, "AUDIO_FRAME")).Payload.Length;
        Assert.True(size >= 40, $"only silent frames ({size} bytes)");
        await SendAsync(writer, "AUDIO_STOP", new AudioStopBody());
        await NextAsync(reader, "AUDIO_STOPPED");
    }

    /// <summary>An Xvfb 640x240 split into monitors A (left) and B (right); -noreset keeps them as clients come and go.</summary>
    private string StartTwoMonitorXvfb()
    {
        string display = ":" + Start("Xvfb", null, "-displayfd", "1", "-screen", "0", "640x240x24", "-noreset", "-nolisten", "tcp").StandardOutput.ReadLine();
        Start("xrandr", display, "--setmonitor", "A", "320/84x240/64+0+0", "screen").WaitForExit();
        Start("xrandr", display, "--setmonitor", "B", "320/84x240/64+320+0", "none").WaitForExit();
        return display;
    }

    private Process StartAgent(string? session, string? socket, string? secret, string? display = null, string? pulse = null)
    {
        var psi = new ProcessStartInfo("dotnet") { ArgumentList = { typeof(Program).Assembly.Location }, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in new[] { ("SCRY_AGENT_SESSION_ID", session), ("SCRY_AGENT_SOCKET", socket), ("SCRY_AGENT_BOOT_SECRET", secret), ("DISPLAY", display), ("PULSE_SERVER", pulse) })
        {
            if (value is null) psi.Environment.Remove(name);
            else psi.Environment[name] = value;
        }
        Process agent = Track(Process.Start(psi)!);
        agent.BeginOutputReadLine();
        agent.BeginErrorReadLine();
        return agent;
    }

    /// <summary>Starts the agent and plays the Service's side: AgentHello, AuthChallenge, AuthProof, then AuthAccepted or AuthRejected.</summary>
    private async Task<(Process Agent, IpcFrameReader Reader, IpcFrameWriter Writer)> HandshakeAsync(string? display = null, bool challenge = true, byte[]? agentSecret = null, string? pulse = null)
    {
        Process agent = StartAgent("s1", _socketPath, HandshakeCrypto.ToHex(agentSecret ?? _secret), display, pulse);
        _stream = new NetworkStream(await _listener.AcceptAsync().WaitAsync(Limit), ownsSocket: true);
        var (reader, writer) = (new IpcFrameReader(_stream), new IpcFrameWriter(_stream));
        AgentHelloBody hello = IpcEnvelopeFactory.BodyAs<AgentHelloBody>(await NextAsync(reader, "AgentHello"));
        if (!challenge)
        {
            await SendAsync(writer, "AuthAccepted", new AuthAcceptedBody("00"));
            return (agent, reader, writer);
        }
        byte[] nonce = HandshakeCrypto.GenerateChallenge();
        await SendAsync(writer, "AuthChallenge", new AuthChallengeBody(HandshakeCrypto.ToHex(nonce)));
        AuthProofBody proof = IpcEnvelopeFactory.BodyAs<AuthProofBody>(await NextAsync(reader, "AuthProof"));
        if (HandshakeCrypto.VerifyProof(_secret, nonce, hello.SessionId, hello.AgentPid, hello.AgentVersion, HandshakeCrypto.FromHex(proof.HmacHex)))
            await SendAsync(writer, "AuthAccepted", new AuthAcceptedBody("00"));
        else
            await SendAsync(writer, "AuthRejected", new AuthRejectedBody("auth_failed"));
        return (agent, reader, writer);
    }

    private static Task SendAsync<T>(IpcFrameWriter writer, string type, T body) => writer.WriteAsync(IpcEnvelopeFactory.Build(type, body, "s1"));

    private static async Task<IpcEnvelope> NextAsync(IpcFrameReader reader, string type) => (await ReadUntilAsync(reader, type)).Envelope;

    /// <summary>Reads envelopes until one of <paramref name="type"/> arrives, skipping the rest (heartbeat acks, inventory ...).</summary>
    private static async Task<(IpcEnvelope Envelope, byte[] Payload)> ReadUntilAsync(IpcFrameReader reader, string type)
    {
        using var limit = new CancellationTokenSource(Limit);
        while (true)
        {
            var read = await reader.ReadAsync(limit.Token);
            if (read.Envelope.Type == type) return read;
        }
    }

    private static async Task<int> ExitCodeAsync(Process agent)
    {
        await agent.WaitForExitAsync(new CancellationTokenSource(Limit).Token);
        return agent.ExitCode;
    }

    /// <summary>An Xvfb on a display it picks free itself (<c>-displayfd</c>), ready once it names it.</summary>
    private string StartXvfb() => ":" + Start("Xvfb", null, "-displayfd", "1", "-screen", "0", "640x480x24", "-nolisten", "tcp").StandardOutput.ReadLine();

    private Process Start(string tool, string? display, params string[] args)
    {
        var psi = new ProcessStartInfo(tool, args) { RedirectStandardOutput = true };
        if (display is not null) psi.Environment["DISPLAY"] = display;
        return Track(Process.Start(psi)!);
    }

    private Process Track(Process process)
    {
        _processes.Add(process);
        return process;
    }

    public void Dispose()
    {
        foreach (Process p in _processes)
        {
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            p.Dispose();
        }
        _stream?.Dispose();
        _listener.Dispose();
        File.Delete(_socketPath);
        File.Delete(_socketPath + ".pulse");
    }
}
