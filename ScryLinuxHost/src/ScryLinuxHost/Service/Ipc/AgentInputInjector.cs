using System.Text.Json;
using Microsoft.Extensions.Logging;
using ScryLinuxHost.Services;
using ScryLinuxHost.Shared.Input;
using ScryLinuxHost.Shared.Ipc;

namespace ScryLinuxHost.Service.Ipc;

/// <summary>
/// Host-side <see cref="IInputInjector"/> that forwards client input to the connected worker over the
/// agent IPC channel.
///
/// Latest-input-wins for <c>mouse-move</c>; every other event type is an ordered transition (a dropped
/// key up is a stuck key) — see <see cref="CoalescingInputQueue{T}"/>. The drain loop serialises
/// delivery but never blocks the caller, and keeps the controller reference fresh across
/// worker swaps (<see cref="BindController"/>) so frames never get sent to a disposed connection.
/// </summary>
public sealed class AgentInputInjector : IInputInjector, IInputConsent, IDisposable
{
    internal const string InputRefusedText = "Remote input permission is required to type and click on this device. Allow it in your desktop's prompt and try again.";

    private IAgentSessionController? _controller;
    private IAgentSessionController? _consentSource;
    private readonly object _consentGate = new();
    private readonly Action _onRefused;
    /// <summary>
    /// Only mouse-move events may be merged; all other events keep their order and are never
    /// merged.
    /// </summary>
    private readonly CoalescingInputQueue<InputEventBody> _queue = new(ev => string.Equals(ev.EventType, "mouse-move", StringComparison.Ordinal));
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _drain;

    /// <summary>Clears any refusal state held host-side; nothing is held here.</summary>
    public void ResetRefusal()
    {
    }

    /// <summary>The consent watchdog re-wires per worker: removes the handler from the controller it was
    /// attached to and attaches it to the incoming one, so a superseded worker can never re-raise a
    /// prompt for this session.</summary>
    private void WatchRefusals(IAgentSessionController? controller)
    {
        lock (_consentGate)
        {
            // The handler is moved under a lock so a concurrent rebind cannot leave it attached to
            // two controllers, or to none.
            if (_consentSource is not null)
            {
                _consentSource.InputRefused -= _onRefused;
            }
            _consentSource = controller;
            if (controller is not null)
            {
                controller.InputRefused += _onRefused;
            }
        }
    }

    /// <summary>Raised with <see cref="InputRefusedText"/> when the bound worker reports that remote
    /// input was refused.</summary>
    public event Action<string>? InputRefused;

    public AgentInputInjector(IAgentSessionController? controller)
    {
        // One delegate instance is kept so that -= removes exactly what += added.
        _onRefused = () =>
        { try { InputRefused?.Invoke(InputRefusedText); } catch (Exception) { /* a bad prompt handler never breaks consent tracking */ } };
        _controller = controller;
        WatchRefusals(controller);
        _drain = Task.Run(() => DrainAsync(_cts.Token));
    }

    /// <summary>
    /// Rebinds the active worker that input is sent to and re-wires the refusal watch.
    /// </summary>
    public void BindController(IAgentSessionController? controller)
    {
        // The drain loop picks up the new controller on its next dequeue; events already dequeued
        // go to the old one.
        Volatile.Write(ref _controller, controller);
        WatchRefusals(controller);
    }

    /// <summary>Whether the bound worker advertised the "text_input" feature. Re-read on each call so a
    /// rebind to a different-capability worker swaps the answer.</summary>
    public bool SupportsTextInput =>
        Volatile.Read(ref _controller)?.WorkerFeatures?.Contains("text_input") == true;

    public void Handle(string type, JsonElement payload)
    {
        _queue.Enqueue(InputEventBody.FromClientPayload(type, payload));
    }

    /// <summary>Enqueues a reset-input-state so the worker backend drops any latched modifier/button it
    /// acquired for this viewer before its socket dies. Without it a viewer that vanished with a
    /// modifier held leaves that modifier latched over the whole desktop.</summary>
    public void ResetModifiers()
    {
        // Queued as an ordered event, so it cannot be merged away and is delivered after any input
        // already queued.
        _queue.Enqueue(new InputEventBody("reset-input-state", null, null, null, null, null, null, null, null, null));
    }

    private async Task DrainAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await _queue.WaitAsync(ct).ConfigureAwait(false);
                // Drains everything queued after each wake-up, so several enqueues produce one
                // signal but all events are sent.
                while (_queue.TryDequeue(out var ev))
                {
                    var controller = Volatile.Read(ref _controller);
                    if (controller is null)
                    {
                        // No worker bound yet (input raced the bind) — the event is dropped
                        // (worst case a stale mouse-move); never spin, never throw.
                        continue;
                    }
                    try
                    {
                        // Sends are awaited one at a time so the worker receives events in queue
                        // order.
                        await controller.SendInputEventAsync(ev, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // A cancellation caused by shutdown ends the loop; any other cancellation
                        // counts as an ordinary failed send and is dropped.
                        return;
                    }
                    catch (Exception)
                    {
                        // Dropped input must not wedge delivery.
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown.
        }
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch (Exception) { /* AggregateException from callbacks — OK on shutdown */ }
        // Null the controller BEFORE completing the queue so a drain mid-send can't race a disposed
        // socket.
        Volatile.Write(ref _controller, null);
        // Detaching the refusal handler keeps a controller that outlives this object from raising
        // prompts through it.
        WatchRefusals(null);
        _queue.Complete();
        // The drain task observes the cancellation and exits on its own; no wait so the service
        // teardown path stays snappy.
    }
}
