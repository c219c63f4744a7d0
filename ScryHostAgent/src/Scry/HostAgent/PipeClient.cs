using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using Scry.Shared.Ipc;

namespace Scry.HostAgent;

/// <summary>
/// The agent's end of the named pipe to the host service: connects to <c>\\.\pipe\&lt;name&gt;</c>,
/// runs the <see cref="Handshake"/>, starts the <see cref="HeartbeatLoop"/>, then hands every
/// incoming envelope to the <see cref="AgentSession"/> until the pipe closes. Writes are serialised,
/// so capture, audio and replies can share the pipe.
/// </summary>
public sealed class PipeClient(
    ILogger<PipeClient> log, AgentArgs args, Handshake handshake, HeartbeatLoop heartbeat, AgentSession session)
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private NamedPipeClientStream? _pipe;

    public async Task ConnectAndRunAsync(CancellationToken ct)
    {
        await using var pipe = new NamedPipeClientStream(".", args.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            connectCts.CancelAfter(ConnectTimeout);
            await pipe.ConnectAsync(connectCts.Token).ConfigureAwait(false);
        }
        log.LogInformation("Connected to pipe {Pipe}", args.PipeName);
        await handshake.RunAsync(pipe, ct).ConfigureAwait(false);
        _pipe = pipe;

        using var runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        session.Attach(this, runCts.Token);
        var beats = heartbeat.RunAsync(this, runCts.Token);
        try
        {
            while (true)
            {
                var (json, _) = await PipeFraming.ReadAsync(pipe, runCts.Token).ConfigureAwait(false);
                await session.DispatchEnvelopeAsync(this, IpcEnvelopeFactory.Deserialize(json), runCts.Token).ConfigureAwait(false);
            }
        }
        finally
        {
            runCts.Cancel();
            await beats.ConfigureAwait(false);
            await session.DisposeAsync().ConfigureAwait(false);
            _pipe = null;
        }
    }

    public Task WriteEnvelopeAsync(IpcEnvelope envelope, CancellationToken ct = default) =>
        WriteAsync(IpcEnvelopeFactory.Serialize(envelope), ReadOnlyMemory<byte>.Empty, ct);

    /// <summary>Writes one envelope with a binary payload (an encoded video frame).</summary>
    public Task WriteEnvelopeAsync(IpcEnvelope envelope, ReadOnlyMemory<byte> payload, CancellationToken ct = default) =>
        WriteAsync(IpcEnvelopeFactory.Serialize(envelope), payload, ct);

    /// <summary>
    /// Sends one 20 ms PCM frame (s16le, 48 kHz stereo) as an AudioFrame with the samples as
    /// payload. The bytes are copied first: the capturer reuses its buffer.
    /// </summary>
    public Task WriteRawAsync(ReadOnlyMemory<byte> pcm)
    {
        var copy = pcm.ToArray();
        var envelope = IpcEnvelopeFactory.Build("AudioFrame", new AudioFrameBody(Capture.WasapiLoopbackAudioCapturer.OutputSampleRate, Capture.WasapiLoopbackAudioCapturer.OutputChannels, copy.Length / 4), args.SessionId);
        return WriteEnvelopeAsync(envelope, copy);
    }

    private async Task WriteAsync(byte[] json, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var pipe = _pipe ?? throw new IOException("Pipe closed");
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await PipeFraming.WriteAsync(pipe, json, payload, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
