using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ScryLinuxHost.Shared.Ipc;
using ScryLinuxHost.Shared.Video;

namespace ScryLinuxHost.Agent;

/// <summary>
/// Ships each captured, already-encoded frame to the activation Service inside the IPC <c>FRAME</c> body.
/// Frames are dropped at the producer when <see cref="FrameBackpressure"/> says so, and a drop asks the
/// capture child (throttled) for a fresh keyframe.
/// </summary>
public sealed class AgentVideoEncoder : IAsyncDisposable
{
    /// <summary>
    /// Don't hammer the capture child with consecutive keyframe requests while a stall persists:
    /// at most one request per window.
    /// </summary>
    private static readonly TimeSpan KeyframeRequestThrottle = TimeSpan.FromSeconds(2);
    private readonly ILogger _log;
    private readonly IpcFrameWriter _writer;
    private readonly string _sessionId;
    /// <summary>
    /// Asks the capture child to resend its current frame as a fresh keyframe. <c>null</c> when not
    /// available — no keyframe requests are made then.
    /// </summary>
    private readonly Func<Task>? _requestKeyframe;

    /// <summary>Capture slot id stamped on every <see cref="FrameBody"/> this encoder emits.</summary>
    private readonly int _slot;

    /// <summary>Stream-local monotonic frame id. Reset per <see cref="AgentVideoEncoder"/> instance, so a
    /// new encoder begins at frame 1 again.</summary>
    private long _frameId;

    /// <summary>Frames handed to the pump and not yet consumed; the producer's backpressure input.</summary>
    private int _pending;

    /// <summary>Encoder's frame channel — unbounded; the drop rule lives at the producer.</summary>
    private readonly Channel<PendingFrame> _channel;

    /// <summary>Pump task: drains <see cref="_channel"/> and ships each pended frame. One per
    /// instance (shut down in <see cref="DisposeAsync"/>).</summary>
    private readonly Task _pump;
    private readonly CancellationTokenSource _cts;

    /// <summary>Keyframe-dump debug seam: path to write the bytes of the first keyframe shipped on the
    /// primary slot. <c>null</c> disables (it is not set in this build). One-shot.</summary>
    private readonly string? _dumpPath;
    private volatile bool _keyframeDumped;

    /// <summary>Monotonic milliseconds of the last keyframe-request fire; 0 == "never fired", which
    /// always permits the first request.</summary>
    private long _lastKeyframeRequestTicks;

    /// <summary>Cumulative frames the pump has actually shipped.</summary>
    private long _framesEmitted;
    public long FramesEmitted => Interlocked.Read(ref _framesEmitted);

    /// <summary>Cumulative payload bytes shipped on the Agent→Service wire (payload only, without the
    /// FRAME header).</summary>
    private long _bytesEmitted;
    public long BytesEmitted => Interlocked.Read(ref _bytesEmitted);

    /// <summary>Cumulative frames the producer's pre-enqueue backpressure rule dropped
    /// (<see cref="ScryLinuxHost.Shared.Video.FrameBackpressure"/>).</summary>
    private long _framesDropped;
    public long FramesDropped => Interlocked.Read(ref _framesDropped);

    /// <param name="slot">Capture slot id stamped on every <see cref="FrameBody"/> this encoder emits,
    /// so the Service binds it to that slot. Immutable per encoder.</param>
    public AgentVideoEncoder(ILogger log, IpcFrameWriter writer, string sessionId,
                             Func<Task>? requestKeyframe, CancellationToken ct, int slot = 1)
    {
        _log = log;
        _slot = slot;
        _writer = writer;
        _sessionId = sessionId;
        _requestKeyframe = requestKeyframe;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Unbounded: the drop rule is applied by the producer (FrameBackpressure.Decide) before enqueue.
        _channel = Channel.CreateUnbounded<PendingFrame>(new UnboundedChannelOptions
        {
            SingleReader = true,    // exactly one pump task drains it
            SingleWriter = false,   // OnFrameCaptured is invoked from a different thread than the pump's
        });
        _dumpPath = null;
        _pump = Task.Run(() => PumpAsync(_cts.Token));
    }

    /// <summary>
    /// Called on every captured frame with its encoded bytes, which are the wire payload.
    /// The backpressure decision is taken here, before the IPC write; a dropped frame is
    /// counted in <see cref="_framesDropped"/> and triggers a throttled keyframe request.
    /// </summary>
    public void OnFrameCaptured(Scry.Core.Platform.CapturedFrame frame)
    {
        // Empty payloads are never enqueued, and nothing is accepted once disposal has started.
        if (_cts.IsCancellationRequested || frame.Payload.Length == 0) return;
        string codec = frame.Codec == Scry.Core.Platform.VideoCodec.VP8 ? "VP8" : "H264";
        bool isKeyframe = ScryLinuxHost.Shared.Video.VideoKeyframe.IsKeyframe(codec, frame.Payload);
        // Pre-enqueue backpressure on the current pending depth.
        if (ScryLinuxHost.Shared.Video.FrameBackpressure.Decide(Volatile.Read(ref _pending), isKeyframe) == ScryLinuxHost.Shared.Video.FrameBackpressure.Action.DropAndRequestKeyframe)
        {
            Interlocked.Increment(ref _framesDropped);
            MaybeRequestKeyframe();
            return;
        }
        FrameBody body = new(
            Width: frame.Width, Height: frame.Height, Stride: 0,
            Codec: codec,
            FrameId: Interlocked.Increment(ref _frameId),
            IsKeyFrame: isKeyframe,
            // Agent send-time on the monotonic TickCount64 clock, taken at enqueue.
            CaptureTicks: Environment.TickCount64,
            Slot: _slot);
        // Bump pending on the producer thread; the pump decrements after its write attempt.
        Interlocked.Increment(ref _pending);
        if (!_channel.Writer.TryWrite(new PendingFrame(body, frame.Payload)))
        {
            // Only fails after completion (DisposeAsync ran): undo the pending bump.
            Interlocked.Decrement(ref _pending);
        }
    }

    private async Task PumpAsync(CancellationToken ct)
    {
        // Pull from the channel and ship onto IPC. Stops on cancellation, a completed channel, or
        // the first failed write.
        try
        {
            // ReadAllAsync ends when the channel completes or ct is cancelled. DisposeAsync does
            // both, so either one stops the loop.
            await foreach (PendingFrame pf in _channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    await _writer.WriteAsync(
                        IpcEnvelopeFactory.Build("FRAME", pf.Body, _sessionId, correlationId: null),
                        pf.Payload, ct).ConfigureAwait(false);
                    Interlocked.Increment(ref _framesEmitted);
                    Interlocked.Add(ref _bytesEmitted, pf.Payload.Length);
                    MaybeDumpKeyframe(pf);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    _log.LogWarning("encoder: FRAME write failed session={Session} — {Msg}", _sessionId, ex.Message);
                    // After the first failed write the pump stops for good. Later frames still
                    // queue and count as pending until disposal, so backpressure then drops them.
                    break;
                }
                finally
                {
                    // One frame consumed, shipped or not.
                    Interlocked.Decrement(ref _pending);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Request a fresh keyframe from the capture child, throttled to one request per
    /// <see cref="KeyframeRequestThrottle"/>.
    /// </summary>
    private void MaybeRequestKeyframe()
    {
        if (_requestKeyframe == null) return;
        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref _lastKeyframeRequestTicks);
        // A stored value of 0 means a request has never fired, so the first drop always requests.
        // Example: a request at 10000 ms means drops before 12000 ms are skipped.
        if (last != 0 && now - last < (long)KeyframeRequestThrottle.TotalMilliseconds) return;
        // The read and the exchange are not one atomic step, so two producer threads racing here
        // can both fire. The throttle bounds requests but does not guarantee exactly one per
        // window.
        Interlocked.Exchange(ref _lastKeyframeRequestTicks, now);
        // Fire-and-forget so the producer thread is never held up by the request; failures
        // (capture child racing teardown) are ignored.
        _log.LogDebug("encoder: backlog deep — requesting keyframe (recovery) session={Session}", _sessionId);
        // _requestKeyframe was checked for null above and is readonly, so the lambda can call it
        // without a second check.
        _ = Task.Run(async () =>
        {
            try { await _requestKeyframe().ConfigureAwait(false); }
            catch { /* ignored */ }
        });
    }

    /// <summary>
    /// Debug seam: when <see cref="_dumpPath"/> is set, write the bytes of the first keyframe
    /// shipped on the primary slot to that path. One-shot; no-op otherwise.
    /// </summary>
    private void MaybeDumpKeyframe(PendingFrame pf)
    {
        // _keyframeDumped is set before the write, so a failing write is never retried.
        if (String.IsNullOrEmpty(_dumpPath) || _keyframeDumped) return;
        if (!pf.Body.IsKeyFrame || _slot != 1) return;
        _keyframeDumped = true;
        try
        {
            File.WriteAllBytes(_dumpPath, pf.Payload);
            _log.LogInformation("encoder: dumped keyframe #{Id} ({Bytes} bytes, {W}x{H} {Codec}) -> {Path}",
                pf.Body.FrameId, pf.Payload.Length, pf.Body.Width, pf.Body.Height, pf.Body.Codec, _dumpPath);
        }
        catch (Exception ex) { _log.LogWarning("encoder: keyframe dump failed — {Msg}", ex.Message); }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel comes first so an in-flight WriteAsync aborts. Completing the channel then wakes
        // a pump idle in ReadAllAsync.
        try { _cts.Cancel(); } catch { /* noop */ }
        // Complete the channel so the pump's ReadAllAsync wakes up + exits; any queued frames
        // are abandoned.
        _channel.Writer.TryComplete();
        try { await _pump.ConfigureAwait(false); } catch { /* cancelled */ }
        // The token source is disposed only after the pump has finished, because the pump still
        // observes its token until then.
        _cts.Dispose();
    }

    private readonly record struct PendingFrame(FrameBody Body, byte[] Payload);
}
