using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Scry.Shared.Ipc;

namespace Scry.Host;

/// <summary>
/// The service's end of one agent's named pipe: creates the pipe (SYSTEM and signed-in users only),
/// waits for the agent, runs the handshake (AgentHello → AuthChallenge → AuthProof, checked with
/// <see cref="AgentHandshakeProof"/> under the boot secret → AuthAccepted), then carries framed
/// envelopes both ways. The end of the link is reported once through <see cref="LinkDied"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AgentSessionTransport : IAsyncDisposable
{
    private readonly ILogger<AgentSessionTransport> _log;
    private readonly string _pipeName;
    private readonly BootSecret _secret;
    private readonly bool _asSasAuth;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private NamedPipeServerStream? _pipe;
    private int _died;

    public AgentSessionTransport(ILogger<AgentSessionTransport> log, int sessionId, string pipeName, BootSecret secret, bool asSasAuth)
    {
        _log = log;
        SessionId = sessionId;
        _pipeName = pipeName;
        _secret = secret;
        _asSasAuth = asSasAuth;
    }

    public int SessionId { get; }

    public bool IsAuthenticated { get; private set; }

    public event EventHandler<LinkDiedEventArgs>? LinkDied;

    /// <summary>Waits for the agent to connect and authenticate; throws when it fails or <paramref name="ct"/> ends first.</summary>
    public async Task StartAsync(CancellationToken ct)
    {
        _pipe = NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, ControlPipeSecurity.Build());
        await _pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);

        var hello = await ReadOneAsync(ct).ConfigureAwait(false);
        if (hello.Type != "AgentHello") await RejectAsync("expected_hello", ct).ConfigureAwait(false);
        var helloBody = IpcEnvelopeFactory.BodyAs<AgentHelloBody>(hello);
        if (helloBody.SessionId != SessionId) await RejectAsync("wrong_session", ct).ConfigureAwait(false);

        var challenge = RandomNumberGenerator.GetBytes(AgentHandshakeProof.ChallengeBytes);
        await WriteAsync(IpcEnvelopeFactory.Build("AuthChallenge",
            new AuthChallengeBody(Convert.ToHexString(challenge).ToLowerInvariant()), SessionId), ct).ConfigureAwait(false);
        var proof = await ReadOneAsync(ct).ConfigureAwait(false);
        if (proof.Type != "AuthProof"
            || !AgentHandshakeProof.Verify(_secret.Bytes, challenge, SessionId, helloBody.AgentPid, helloBody.AgentVersion,
                Convert.FromHexString(IpcEnvelopeFactory.BodyAs<AuthProofBody>(proof).HmacHex)))
        {
            await RejectAsync("bad_proof", ct).ConfigureAwait(false);
        }
        await WriteAsync(IpcEnvelopeFactory.Build("AuthAccepted",
            new AuthAcceptedBody(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant()), SessionId), ct).ConfigureAwait(false);
        IsAuthenticated = true;
        // The user agent's encoder probe decides which codecs sessions offer.
        if (!_asSasAuth) Relay.HostEncoderSupport.Current = Scry.Shared.Session.VideoEncoderSupport.Normalize(helloBody.Encoders);
        _log.LogInformation("Agent authenticated: sessionId={SessionId} pid={Pid} version={Version} secure={Secure} encoders={Encoders}",
            SessionId, helloBody.AgentPid, helloBody.AgentVersion, _asSasAuth, string.Join(",", helloBody.Encoders ?? []));
    }

    /// <summary>Incoming envelopes until the link ends (which raises <see cref="LinkDied"/>) or <paramref name="ct"/> is cancelled.</summary>
    public async IAsyncEnumerable<ReceivedEnvelope> ReadAsync([EnumeratorCancellation] CancellationToken ct)
    {
        while (true)
        {
            byte[] json, payload;
            try
            {
                (json, payload) = await PipeFraming.ReadAsync(_pipe ?? throw new ObjectDisposedException(nameof(AgentSessionTransport)), ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or ProtocolViolationException)
            {
                Died(ex is EndOfStreamException ? "pipe_closed" : ex.GetType().Name);
                yield break;
            }
            yield return new ReceivedEnvelope(IpcEnvelopeFactory.Deserialize(json), payload);
        }
    }

    public async Task WriteAsync(IpcEnvelope envelope, CancellationToken ct = default)
    {
        var pipe = _pipe ?? throw new ObjectDisposedException(nameof(AgentSessionTransport));
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await PipeFraming.WriteAsync(pipe, IpcEnvelopeFactory.Serialize(envelope), ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(false);
        }
        catch (IOException)
        {
            Died("write_failed");
            throw;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task<IpcEnvelope> ReadOneAsync(CancellationToken ct)
    {
        var (json, _) = await PipeFraming.ReadAsync(_pipe!, ct).ConfigureAwait(false);
        return IpcEnvelopeFactory.Deserialize(json);
    }

    private async Task RejectAsync(string code, CancellationToken ct)
    {
        _log.LogWarning("Agent handshake rejected for sessionId={SessionId}: {Code}", SessionId, code);
        try { await WriteAsync(IpcEnvelopeFactory.Build("AuthRejected", new AuthRejectedBody(code), SessionId), ct).ConfigureAwait(false); }
        catch (IOException) { }
        throw new UnauthorizedAccessException($"Agent handshake rejected: {code}");
    }

    private void Died(string reason)
    {
        IsAuthenticated = false;
        if (Interlocked.Exchange(ref _died, 1) == 0)
            LinkDied?.Invoke(this, new LinkDiedEventArgs(SessionId, reason));
    }

    public async ValueTask DisposeAsync()
    {
        var pipe = Interlocked.Exchange(ref _pipe, null);
        if (pipe is null) return;
        Died("disposed");
        await pipe.DisposeAsync().ConfigureAwait(false);
    }
}
