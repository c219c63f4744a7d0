using Microsoft.Extensions.Logging;
using Scry.HostAgent.Capture;
using Scry.Shared.Ipc;

namespace Scry.HostAgent;

/// <summary>
/// The agent side of the pipe handshake: AgentHello (pid, version, session, encoders) →
/// AuthChallenge → AuthProof (HMAC under the boot secret, <see cref="AgentHandshakeProof"/>) →
/// AuthAccepted. Any other answer throws, and the agent exits without a session.
/// </summary>
public sealed class Handshake(ILogger<Handshake> log, AgentArgs args, BootSecret secret)
{
    public async Task RunAsync(Stream pipe, CancellationToken ct)
    {
        int pid = Environment.ProcessId;
        string version = Program.AgentVersion;
        await WriteAsync(pipe, IpcEnvelopeFactory.Build("AgentHello",
            new AgentHelloBody(pid, version, args.SessionId, EncoderProbe.Available), args.SessionId), ct).ConfigureAwait(false);

        var challenge = await ReadAsync(pipe, "AuthChallenge", ct).ConfigureAwait(false);
        var challengeBytes = Convert.FromHexString(IpcEnvelopeFactory.BodyAs<AuthChallengeBody>(challenge).ChallengeHex);
        var proof = AgentHandshakeProof.Compute(Convert.FromHexString(secret.Hex), challengeBytes, args.SessionId, pid, version);
        await WriteAsync(pipe, IpcEnvelopeFactory.Build("AuthProof",
            new AuthProofBody(Convert.ToHexString(proof).ToLowerInvariant()), args.SessionId), ct).ConfigureAwait(false);

        await ReadAsync(pipe, "AuthAccepted", ct).ConfigureAwait(false);
        log.LogInformation("Handshake accepted: sessionId={SessionId}", args.SessionId);
    }

    private static Task WriteAsync(Stream pipe, IpcEnvelope envelope, CancellationToken ct) =>
        PipeFraming.WriteAsync(pipe, IpcEnvelopeFactory.Serialize(envelope), ReadOnlyMemory<byte>.Empty, ct);

    private static async Task<IpcEnvelope> ReadAsync(Stream pipe, string expected, CancellationToken ct)
    {
        var (json, _) = await PipeFraming.ReadAsync(pipe, ct).ConfigureAwait(false);
        var envelope = IpcEnvelopeFactory.Deserialize(json);
        if (envelope.Type == "AuthRejected")
            throw new UnauthorizedAccessException(
                $"Handshake rejected: {IpcEnvelopeFactory.BodyAs<AuthRejectedBody>(envelope).ErrorCode}");
        if (envelope.Type != expected)
            throw new ProtocolViolationException($"Handshake: expected {expected}, got {envelope.Type}");
        return envelope;
    }
}
