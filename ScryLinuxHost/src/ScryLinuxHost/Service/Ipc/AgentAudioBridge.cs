/*
 * Relays audio from the bound session controller to FrameReady, CaptureFailed, ActiveSource and
 * MicrophoneFallback, and turns Start and Stop into audio start and stop sends to that controller.
 * BindController moves the handlers from the old controller to the new one. If capture was already
 * started, it re-sends a start to the new controller. All fields are guarded by _gate. Sends are
 * chained in _sends so each one begins only after the previous one finishes, which keeps start and
 * stop in call order.
 */
using ScryLinuxHost.Services;
namespace ScryLinuxHost.Service.Ipc;
public sealed class AgentAudioBridge : IAudioFrameSource, IDisposable
{
    private readonly object _gate = new();
    private IAgentSessionController? _controller;
    private Action<byte[]>? _frameHandler;
    private Action<string>? _failureHandler;
    private Action<string, string>? _sourceHandler;
    private bool _started;
    private string? _activeSource;
    private string? _microphoneFallback;
    /// <summary>
    /// Tail of the send chain. Rebinding and Dispose reset it to a completed task, so a new
    /// controller's first send doesn't wait behind sends queued for the old one.
    /// </summary>
    private Task _sends = Task.CompletedTask;
    /// <summary>
    /// Invoked inside the lock just before each send is queued.
    /// </summary>
    internal Action? BeforeQueuingForTest;
    public event Action<ReadOnlyMemory<byte>>? FrameReady;
    public event Action<string>? CaptureFailed;
    public AgentAudioBridge(IAgentSessionController? controller = null)
    {
        BindController(controller);
    }
    /// <summary>
    /// Binding the same instance again is a no-op. Passing null only detaches.
    /// </summary>
    public void BindController(IAgentSessionController? controller)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_controller, controller))
            {
                return;
            }

            DetachLocked();
            _controller = controller;
            _sends = Task.CompletedTask;
            if (controller is null)
            {
                return;
            }

            var bound = controller;
            _frameHandler = payload =>
            {
                // Subscriber exceptions are swallowed so they never propagate back into the
                // controller's event raise.
                try { FrameReady?.Invoke(payload); } catch { }
            };
            _failureHandler = reason =>
            {
                try { CaptureFailed?.Invoke(reason); } catch { }
            };
            // Takes _gate itself because the controller raises this outside the bridge's lock.
            _sourceHandler = (source, fallback) =>
            {
                lock (_gate)
                {
                    _activeSource = source;
                    _microphoneFallback = fallback;
                }
            };
            bound.AudioFrameReceived += _frameHandler;
            bound.AudioCaptureFailed += _failureHandler;
            bound.AudioSourceReported += _sourceHandler;
            // Replays a Start issued before this controller was bound, so calling Start and then
            // BindController still begins capture.
            if (_started)
            {
                QueueLocked(() => bound.SendAudioStartAsync());
            }
        }
    }
    public void Start()
    {
        lock (_gate)
        {
            _started = true;
            // Cleared so the properties report nothing until the controller reports the source for
            // this new start.
            _activeSource = null;
            _microphoneFallback = null;
            var controller = _controller;
            if (controller is not null)
            {
                QueueLocked(() => controller.SendAudioStartAsync());
            }
        }
    }
    public string? ActiveSource
    {
        get
        {
            lock (_gate)
            {
                return _activeSource;
            }
        }
    }

    public string? MicrophoneFallback
    {
        get
        {
            lock (_gate)
            {
                return _microphoneFallback;
            }
        }
    }
    
    public void Stop()
    {
        lock (_gate)
        {
            _started = false;
            var controller = _controller;
            if (controller is not null)
            {
                QueueLocked(() => controller.SendAudioStopAsync());
            }
        }
    }
    
    private void QueueLocked(Func<Task> send)
    {
        BeforeQueuingForTest?.Invoke();
        // A finished chain starts the send at once; otherwise the send runs after the pending one.
        // TaskContinuationOptions.None means it runs even if the earlier send faulted or was
        // cancelled. Unwrap makes _sends complete when the inner send does, not when it merely
        // starts.
        _sends = _sends.IsCompleted
            ? Begin(send)
            : _sends.ContinueWith(
                _ => Begin(send),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default).Unwrap();
    }
    /// <summary>
    /// Turns a synchronous throw from the delegate into a faulted task, so the exception never
    /// escapes the lock and the chain stays a Task.
    /// </summary>
    private static Task Begin(Func<Task> send)
    {
        try
        {
            return send();
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }
    
    /// <summary>
    /// Caller must hold _gate. Removes the exact delegate instances that were added, then forgets
    /// them.
    /// </summary>
    private void DetachLocked()
    {
        if (_controller is not null)
        {
            if (_frameHandler is not null)
            {
                _controller.AudioFrameReceived -= _frameHandler;
            }
            if (_failureHandler is not null)
            {
                _controller.AudioCaptureFailed -= _failureHandler;
            }
            if (_sourceHandler is not null)
            {
                _controller.AudioSourceReported -= _sourceHandler;
            }
        }
        _frameHandler = null;
        _failureHandler = null;
        _sourceHandler = null;
    }
    public void Dispose()
    {
        lock (_gate)
        {
            DetachLocked();
            _controller = null;
            // Clearing _started stops a later BindController from replaying a start.
            _started = false;
            _sends = Task.CompletedTask;
        }
    }
}
