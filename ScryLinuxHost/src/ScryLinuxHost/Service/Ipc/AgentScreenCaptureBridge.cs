using Microsoft.Extensions.Logging;
using System.Linq;
using ScryLinuxHost.Services;
using ScryLinuxHost.Shared.Ipc;
using ScryLinuxHost.Utilities;

namespace ScryLinuxHost.Service.Ipc;

/// <summary>
/// Host-side <see cref="IScreenCaptureBackend"/> that delegates pixel capture to the user-scoped
/// capture agent instead of capturing in-proc.
/// </summary>
/// <remarks>
/// One bridge instance is long-lived (it survives backend rebinds) so consumers on this side keep
/// their reference. <see cref="BindController"/> swaps the IPC source atomically; subscriptions re-wire
/// and (when already streaming) capture restarts on the new worker session.
///
/// Frame routing: FrameReceived on the IPC controller fires for every FRAME the worker pushes; we fan
/// out to <see cref="FrameCaptured"/> as <see cref="CapturedFrame"/> values for the host's capture
/// backend pipeline.
/// </remarks>
public sealed class AgentScreenCaptureBridge : IScreenCaptureBackend, IAsyncDisposable, ICursorShapeSource
{
    private readonly ILogger _log;
    private readonly RuntimeConfig _config;
    private readonly object _gate = new();

    private volatile VideoCodec _codec = VideoCodec.H264;
    private IAgentSessionController? _controller;
    private Action<FrameBody, byte[]>? _frameHandler;
    private Action<int>? _stallHandler;
    private Action<string>? _backendHandler;
    private Action<CursorUpdateBody>? _cursorHandler;
    private bool _sendCursorUpdates;

    /// <summary>
    /// Bumped on every Bind so handlers attached to a controller that has since been replaced can
    /// recognize and bail out, even if a sibling worker is still firing on the old object.
    /// </summary>
    private long _generation;
    private bool _started;
    /// <summary>
    /// Placeholder size reported by Geometry until the first FRAME with positive dimensions
    /// replaces it.
    /// </summary>
    private CaptureGeometry _geometry = new(0, 0, 1920, 1080);
    private string _backend = "x11";
    private bool _drawPointer = true;
    private bool _everBound;

    public event Action<CapturedFrame>? FrameCaptured;
    public event Action<int>? CaptureStalled;
    public event Action? CapabilitiesChanged;
    public event Action<CursorUpdateBody>? ShapeChanged;

    public AgentScreenCaptureBridge(ILogger log, IAgentSessionController? controller, RuntimeConfig config)
    {
        _log = log;
        _config = config;
        BindController(controller);
    }

    /// <summary>
    /// Rebinds the bridge to a (possibly new) agent controller. Idempotent when the same controller
    /// is passed twice. Subscribes to FRAME / CAPTURE_STALLED / CAPTURE_BACKEND_CHANGED and, if the
    /// bridge has already been started, kicks a fresh StartSessionAsync against the new controller
    /// so the new worker process picks up streaming without the viewer having to renegotiate.
    /// </summary>
    public void BindController(IAgentSessionController? controller)
    {
        long newGeneration;
        bool shouldImmediatelyRestart;
        // Computed inside the lock, but the events are raised after it is released so subscribers
        // cannot deadlock against _gate.
        bool notifyCapabilities;
        int targetFps;
        int maxDimension;
        lock (_gate)
        {
            if (ReferenceEquals(_controller, controller))
            {
                return;
            }

            // Capabilities may flip as the agent worker swaps; raising the event after the binding
            // settles lets consumers refresh their capability snapshot.
            notifyCapabilities = (_controller != null || _everBound);
            _everBound = true;

            // Old handlers must come off before the generation bump so the old controller stops
            // reaching this bridge at all; the generation check covers events already in flight.
            DetachControllerLocked();

            // unchecked lets the counter wrap instead of throwing in a checked build; equality is
            // the only comparison made on it.
            _generation = unchecked(_generation + 1);
            newGeneration = _generation;
            _controller = controller;

            if (controller != null)
            {
                // The controller and generation captured in each closure let every handler prove
                // it still belongs to the current binding.
                var boundController = controller;
                var boundGeneration = newGeneration;
                _frameHandler = (body, payload) => OnFrame(boundController, boundGeneration, body, payload);
                _stallHandler = seconds => OnStall(boundController, boundGeneration, seconds);
                _backendHandler = backend => OnBackendChanged(boundController, boundGeneration, backend);
                boundController.FrameReceived += _frameHandler;
                boundController.CaptureStallRaised += _stallHandler;
                boundController.CaptureBackendChangedRaised += _backendHandler;

                _cursorHandler = update => OnCursorUpdate(boundController, boundGeneration, update);
                boundController.CursorUpdateReceived += _cursorHandler;

                // Mirror the controller's currently-known backend so Geometry/CaptureBackend
                // already reflect the active session before the first FRAME arrives.
                if (!string.IsNullOrWhiteSpace(boundController.Backend))
                {
                    _backend = MapBackend(boundController.Backend);
                }
            }

            // Binding while not started only wires events; StartAsync later issues the start
            // command itself.
            shouldImmediatelyRestart = _started && controller != null;
            targetFps = TargetFps;
            // With no MaxDimension set, the restart asks for 1920 as the largest dimension.
            maxDimension = MaxDimension ?? 1920;
        }

        if (shouldImmediatelyRestart && controller != null)
        {
            // Run the wire restart on the thread pool so the rebind doesn't block the caller.
            _ = Task.Run(() => StartBoundControllerAsync(controller, newGeneration, targetFps, maxDimension));
        }

        if (notifyCapabilities && controller != null)
        {
            try { CapabilitiesChanged?.Invoke(); }
            catch { /* never let rebinding throw */ }
        }
    }

    private void DetachControllerLocked()
    {
        if (_controller == null)
        {
            return;
        }
        if (_frameHandler != null)
        {
            _controller.FrameReceived -= _frameHandler;
        }
        if (_stallHandler != null)
        {
            _controller.CaptureStallRaised -= _stallHandler;
        }
        if (_backendHandler != null)
        {
            _controller.CaptureBackendChangedRaised -= _backendHandler;
        }
        if (_cursorHandler != null)
        {
            _controller.CursorUpdateReceived -= _cursorHandler;
        }

        _cursorHandler = null;
        _frameHandler = null;
        _stallHandler = null;
        _backendHandler = null;
        _controller = null;
    }

    private bool IsCurrent(IAgentSessionController controller, long generation)
    {
        lock (_gate)
        {
            return generation == _generation && ReferenceEquals(_controller, controller);
        }
    }

    private void OnFrame(IAgentSessionController controller, long generation, FrameBody body, byte[] payload)
    {
        // A frame from a replaced controller or an older generation is dropped before it can touch
        // geometry or codec.
        if (!IsCurrent(controller, generation))
        {
            return;
        }
        if (!_started)
        {
            // Not started on this side — dropping frames is correct so a stale pre-handoff stream
            // doesn't leak into a freshly-attached viewer pipeline.
            return;
        }

        // Zero or negative sizes keep the last good geometry instead of collapsing it.
        if (body.Width > 0 && body.Height > 0)
        {
            _geometry = new CaptureGeometry(0, 0, body.Width, body.Height);
        }

        // Any codec string other than VP8, case-insensitive, including null, is reported as H264.
        _codec = string.Equals(body.Codec, "VP8", StringComparison.OrdinalIgnoreCase)
            ? VideoCodec.VP8
            : VideoCodec.H264;

        FrameCaptured?.Invoke(new CapturedFrame
        {
            Codec = _codec,
            Payload = payload,
            Width = body.Width,
            Height = body.Height,
        });
    }

    private void OnStall(IAgentSessionController controller, long generation, int seconds)
    {
        if (!IsCurrent(controller, generation))
        {
            return;
        }
        CaptureStalled?.Invoke(seconds);
    }

    private void OnCursorUpdate(IAgentSessionController controller, long generation, CursorUpdateBody update)
    {
        if (!IsCurrent(controller, generation))
        {
            return;
        }
        // Runs on the worker's read loop; a throwing subscriber would otherwise stop later
        // messages from being read.
        try { ShapeChanged?.Invoke(update); }
        catch { /* broadcasting a shape must never throw into the worker read loop */ }
    }

    /// <summary>Whether the bound worker advertised the opt-in shape stream ("cursor_shapes"); false
    /// when it did not or nothing is bound.</summary>
    public bool CanSendShapes
    {
        get
        {
            IAgentSessionController? controller;
            lock (_gate)
            {
                controller = _controller;
            }
            // False both when nothing is bound and when the worker reported no feature list.
            return controller?.WorkerFeatures?.Contains("cursor_shapes") == true;
        }
    }

    /// <summary>Toggles whether the worker pushes CURSOR_UPDATE so the host can broadcast.</summary>
    public void SetSending(bool on)
    {
        IAgentSessionController? controller;
        bool drawPointer;
        lock (_gate)
        {
            // No change means no message; otherwise the current DrawPointer value goes along,
            // since the worker takes both flags in one cursor-mode call.
            if (_sendCursorUpdates == on)
            {
                return;
            }
            _sendCursorUpdates = on;
            controller = _controller;
            drawPointer = _drawPointer;
        }

        if (controller != null)
        {
            // Fire-and-forget; if nothing is bound, the flag is still stored and sent by the next
            // start.
            _ = controller.SendCursorModeAsync(drawPointer, on);
        }
    }

    private void OnBackendChanged(IAgentSessionController controller, long generation, string backend)
    {
        if (!IsCurrent(controller, generation))
        {
            return;
        }

        var previous = _backend;
        _backend = MapBackend(backend);
        // CapabilitiesChanged is raised only on a real change of the mapped name, so "portal" and
        // "PORTAL" do not trigger it twice.
        if (!string.Equals(previous, _backend, StringComparison.Ordinal))
        {
            try { CapabilitiesChanged?.Invoke(); }
            catch { /* never let rebinding throw */ }
        }
    }

    /// <summary>
    /// A region set by the consumer overrides the geometry taken from frames.
    /// </summary>
    public CaptureGeometry Geometry => SelectedRegion ?? _geometry;

    public VideoCodec Codec => _codec;

    public string CaptureBackend => _backend;

    public CaptureWatchdogStats CaptureStats =>
        new(_backend, FramesCaptured: 0, FramesDroppedQueueFull: 0, FramesDroppedStaleDetection: 0, HungInstances: 0, EncoderFallbacks: 0);

    public CaptureGeometry? SelectedRegion { get; set; }

    public int? MaxDimension { get; set; }

    public int? MaxBitrateKbps { get; set; }

    public int? MinBitrateKbps { get; set; }

    /// <summary>
    /// Host advertises H264 only.
    /// </summary>
    public bool CanEncode(VideoCodec codec) => codec == VideoCodec.H264;

    /// <summary>
    /// Only x11 capture can hide the pointer, and only while a worker is bound.
    /// </summary>
    public bool CanHidePointer =>
        string.Equals(_backend, "x11", StringComparison.Ordinal)
        && _controller != null;

    /// <summary>
    /// Toggling the captured-pointer flag re-sends the cursor mode to the worker. The send is
    /// fire-and-forget — the host doesn't need to block the toggle on a worker round trip.
    /// </summary>
    public bool DrawPointer
    {
        get => _drawPointer;
        set
        {
            IAgentSessionController? controller;
            lock (_gate)
            {
                if (_drawPointer == value)
                {
                    return;
                }
                _drawPointer = value;
                controller = _controller;
            }

            if (controller != null)
            {
                _ = controller.SendCursorModeAsync(value, _sendCursorUpdates);
            }
        }
    }

    public string? PreferredOutput { get; set; }

    /// <summary>
    /// Host RuntimeConfig is the system of record for the captured frame rate; mirror it via a
    /// thin pass-through so the bridge doesn't own separate state.
    /// </summary>
    public int TargetFps
    {
        // Kept within 1 to 60 on both read and write, so an out-of-range value in the config never
        // reaches the worker.
        get => Math.Clamp(_config.CaptureFps, 1, 60);
        set => _config.CaptureFps = Math.Clamp(value, 1, 60);
    }

    public async Task StartAsync(VideoCodec codec = VideoCodec.H264)
    {
        _codec = codec;

        IAgentSessionController? controller;
        long generation;
        int targetFps;
        int maxDimension;
        lock (_gate)
        {
            // Set before the null check, so a start with no controller still marks the bridge
            // started; a later bind then restarts capture automatically.
            _started = true;
            controller = _controller;
            generation = _generation;
            targetFps = TargetFps;
            maxDimension = MaxDimension ?? 1920;
        }

        if (controller == null)
        {
            throw new InvalidOperationException("no active agent controller");
        }

        await controller.SendCursorModeAsync(_drawPointer, _sendCursorUpdates).ConfigureAwait(false);

        // A null backend means the worker never confirmed CAPTURE_STARTED, so this throws.
        var backend = await controller.StartSessionAsync(new(targetFps, maxDimension, PreferredOutput, MaxBitrateKbps, MinBitrateKbps)).ConfigureAwait(false)
            ?? throw new InvalidOperationException("agent did not ack CAPTURE_STARTED");

        // A rebind during the await would make this backend stale; only the still-current binding
        // records it.
        if (IsCurrent(controller, generation))
        {
            _backend = MapBackend(backend);
        }
    }

    public Task StopAsync()
    {
        IAgentSessionController? controller;
        lock (_gate)
        {
            // Clearing _started makes OnFrame drop any frames that arrive after stop.
            _started = false;
            controller = _controller;
        }

        return controller?.StopSessionAsync("session_end") ?? Task.CompletedTask;
    }

    public Task ForceKeyFrameAsync()
    {
        IAgentSessionController? controller;
        lock (_gate)
        {
            controller = _controller;
        }

        return controller?.SendForceKeyframeAsync() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Codec switch re-sends cursor mode and stream settings, then asks the worker to reinitialise
    /// its encoder.
    /// </summary>
    public async Task SwitchCodecAsync(VideoCodec codec)
    {
        IAgentSessionController? controller;
        lock (_gate)
        {
            controller = _controller;
        }

        if (controller == null)
        {
            return;
        }

        await controller.SendCursorModeAsync(_drawPointer, _sendCursorUpdates).ConfigureAwait(false);
        await controller.SendStreamSettingsAsync(
            TargetFps,
            MaxDimension ?? 1920,
            MaxBitrateKbps,
            MinBitrateKbps).ConfigureAwait(false);

        await controller.SendForceReinitAsync().ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            _started = false;
            // The bump turns away frame, stall and cursor callbacks already in flight after
            // disposal.
            _generation++;
            DetachControllerLocked();
        }

        return ValueTask.CompletedTask;
    }

    private async Task StartBoundControllerAsync(IAgentSessionController controller, long generation, int targetFps, int maxDimension)
    {
        try
        {
            await controller.SendCursorModeAsync(_drawPointer, _sendCursorUpdates).ConfigureAwait(false);

            var backend = await controller.StartSessionAsync(
                new(targetFps, maxDimension, PreferredOutput, MaxBitrateKbps, MinBitrateKbps)).ConfigureAwait(false);

            // A missing acknowledgement is logged, not thrown; this runs fire-and-forget on the
            // thread pool and nobody observes the task.
            if (backend == null)
            {
                _log.LogWarning("presence: agent handoff failed to start capture session={Session}", controller.SessionId);
                return;
            }

            if (!IsCurrent(controller, generation))
            {
                // Another worker was bound meanwhile. Bail without trampling the new owner's
                // backend mapping.
                return;
            }

            _backend = MapBackend(backend);
            try { CapabilitiesChanged?.Invoke(); }
            catch { /* never let rebinding throw */ }

            // A keyframe is forced so the viewer can decode right away after the swap, without
            // waiting for the next natural one.
            await controller.SendForceKeyframeAsync().ConfigureAwait(false);

            _log.LogInformation(
                "presence: agent handoff capture started session={Session} posture={Posture} backend={Backend}",
                controller.SessionId, controller.Posture, backend);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "presence: agent handoff capture start failed session={Session}", controller.SessionId);
        }
    }

    /// <summary>
    /// Any value other than "portal", including null, maps to "x11".
    /// </summary>
    private static string MapBackend(string agentBackend)
    {
        // The agent worker hands us either "x11" or "portal". Anything else is treated as x11.
        return string.Equals(agentBackend, "portal", StringComparison.OrdinalIgnoreCase)
            ? "pipewire"
            : "x11";
    }
}
