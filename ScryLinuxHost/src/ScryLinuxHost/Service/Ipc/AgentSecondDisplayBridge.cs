using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using ScryLinuxHost.Services;
using ScryLinuxHost.Shared.Ipc;

namespace ScryLinuxHost.Service.Ipc;

/// <summary>
/// Adapts the agent session controller to the service's
/// <see cref="ISecondDisplaySource"/> abstraction. The current user-agent owns
/// capture and encoding, so the controller drives
/// START/STOP/SECOND_FRAME/FORCE_KEYFRAME; this class just exposes
/// that surface in the shape the consumers expect.
///
/// Two deliberate deviations from "just proxy":
///  - A lease that is open when the controller is rebound is reported as a
///    local Lost event so every consumer tears down without polling.
///  - An involuntary STATE On=false competes with the intentional-stop flag —
///    see the comment in <see cref="OnUnaskedState"/>.
/// </summary>
public sealed class AgentSecondDisplayBridge : ISecondDisplaySource, IDisposable
{
    /// <summary>Generous for real-session portal permission dialogs.</summary>
    public static TimeSpan StartTimeout { get; set; } = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Bounds the agent's STOP round trip; the controller gets no longer than this to confirm.
    /// </summary>
    public static TimeSpan StopTimeout { get; set; } = TimeSpan.FromSeconds(5);

    private readonly object _gate = new();
    private IAgentSessionController? _controller;
    private Action<FrameBody, byte[]>? _frameHandler;
    private Action<SecondCaptureStateBody>? _stateHandler;
    /// <summary>
    /// True only while a started capture reported On and no stop, rebind or involuntary On=false
    /// has ended it since.
    /// </summary>
    private bool _open;

    public event Action? CapabilityChanged;

    public event Action<CapturedFrame>? FrameCaptured;

    public event Action? Lost;

    public event Action<int, int>? Resized;

    public AgentSecondDisplayBridge(IAgentSessionController? controller = null)
    {
        BindController(controller);
    }

    /// <summary>
    /// Rebinds to a (possibly new) controller across user-agent restarts and
    /// signals capability change. An open lease gets a local Lost because the
    /// capture that backed it lives in the gone session.
    /// </summary>
    public void BindController(IAgentSessionController? controller)
    {
        bool lost;
        lock (_gate)
        {
            // Rebinding the same controller is a no-op, so it neither raises Lost nor signals a
            // capability change.
            if (ReferenceEquals(_controller, controller))
            {
                return;
            }

            if (_controller is not null)
            {
                if (_frameHandler is not null)
                {
                    // Unsubscribes with the exact delegate instances that were subscribed; a fresh
                    // lambda here would leave the old handler attached.
                    _controller.SecondFrameReceived -= _frameHandler;
                }
                if (_stateHandler is not null)
                {
                    _controller.SecondCaptureStateReceived -= _stateHandler;
                }
            }
            _frameHandler = null;
            _stateHandler = null;

            _controller = controller;
            // Captured inside the lock so Lost fires once, for the lease that belonged to the
            // outgoing controller.
            lost = _open;
            _open = false;
            if (controller is not null)
            {
                // Each handler closes over its own controller so late events from a replaced
                // controller can be recognised and dropped.
                var bound = controller;
                _frameHandler = (body, payload) => OnFrame(bound, body, payload);
                _stateHandler = state => OnUnaskedState(bound, state);
                bound.SecondFrameReceived += _frameHandler;
                bound.SecondCaptureStateReceived += _stateHandler;
            }
        }

        // Events are raised outside the lock so a handler that calls back into this bridge cannot
        // deadlock on _gate.
        if (lost)
        {
            // A throwing subscriber must not stop CapabilityChanged from being raised or abort the
            // rebind.
            try { Lost?.Invoke(); } catch { }
        }

        try { CapabilityChanged?.Invoke(); } catch { }
    }

    public bool CanCapture
    {
        get
        {
            IAgentSessionController? controller;
            lock (_gate)
            {
                controller = _controller;
            }

            // A null or missing feature list counts as no support, since the interface default
            // returns null.
            return controller is not null
                && controller.WorkerFeatures?.Contains("second_display") == true;
        }
    }

    public async Task<SecondCaptureResult?> StartAsync(
        int displayId, SecondCaptureSettings settings, CancellationToken ct = default)
    {
        IAgentSessionController? controller;
        lock (_gate)
        {
            controller = _controller;
        }

        if (controller is null)
        {
            // Null means no capture is possible right now, the same result as an agent that does
            // not answer.
            return null;
        }

        var start = new SecondCaptureStartBody(
            Seq: 0,
            DisplayId: displayId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Fps: settings.Fps,
            MaxDimension: settings.MaxDimension,
            MaxBitrateKbps: settings.MaxBitrateKbps,
            MinBitrateKbps: settings.MinBitrateKbps);

        var state = await controller.StartSecondCaptureAsync(start, StartTimeout, ct).ConfigureAwait(false);
        lock (_gate)
        {
            // A rebind during the round trip already reported Lost for the
            // previous controller; don't resurrect the lease against the new
            // (unasked) capture area.
            if (!ReferenceEquals(_controller, controller))
            {
                return null;
            }
            // The lease is open only when the agent confirmed On; a null reply or On=false leaves
            // it closed.
            _open = state is not null && state.On;
        }

        return state is null
            ? null
            : new SecondCaptureResult(
                state.On,
                state is { Ok: true, Width: > 0, Height: > 0 },
                state.Width,
                state.Height);
    }

    public async Task StopAsync(string reason, CancellationToken ct = default)
    {
        IAgentSessionController? controller;
        lock (_gate)
        {
            controller = _controller;
            // Cleared before the STOP is sent, so the On=false the agent sends back does not raise
            // Lost.
            _open = false;
        }

        if (controller is null)
        {
            return;
        }

        await controller.StopSecondCaptureAsync(reason, StopTimeout, ct).ConfigureAwait(false);
    }

    public Task ForceKeyFrameAsync()
    {
        IAgentSessionController? controller;
        lock (_gate)
        {
            controller = _controller;
        }

        // Slot 2 addresses the second-display stream; a controller without its own overload falls
        // back to the slot-less keyframe.
        return controller?.SendForceKeyframeAsync(slot: 2) ?? Task.CompletedTask;
    }

    private void OnFrame(IAgentSessionController from, FrameBody body, byte[] payload)
    {
        lock (_gate)
        {
            // Frames from a replaced controller or after the lease closed are discarded rather
            // than forwarded.
            if (!ReferenceEquals(_controller, from) || !_open)
            {
                return;
            }
        }

        var handler = FrameCaptured;
        if (handler is null)
        {
            return;
        }

        handler(new CapturedFrame
        {
            Codec = string.Equals(body.Codec, "VP8", StringComparison.OrdinalIgnoreCase)
                ? VideoCodec.VP8
                : VideoCodec.H264,
            Payload = payload,
            Width = body.Width,
            Height = body.Height,
        });
    }

    /// <summary>
    /// An involuntary On=false (capture/encode fault in the agent) simply ends
    /// the lease — the consumer restart machinery retries on its backoff. The
    /// intentional stop path clears _open first, so a deliberate stop never
    /// raises Lost and restarts don't fight it.
    /// </summary>
    private void OnUnaskedState(IAgentSessionController from, SecondCaptureStateBody state)
    {
        bool lost;
        lock (_gate)
        {
            if (!ReferenceEquals(_controller, from))
            {
                return;
            }

            // Lost fires only on the open-to-closed transition, so a repeated On=false raises it
            // at most once.
            lost = _open && !state.On;
            if (!state.On)
            {
                _open = false;
            }
        }

        if (lost)
        {
            try { Lost?.Invoke(); } catch { }
        }
        else if (state is { On: true, Ok: true, Width: > 0, Height: > 0 })
        {
            try { Resized?.Invoke(state.Width, state.Height); } catch { }
        }
    }

    public void Dispose()
    {
        // Binding null detaches the handlers and raises Lost if a lease was still open.
        BindController(null);
    }
}
