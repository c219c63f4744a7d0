using ScryLinuxHost.Services;

namespace ScryLinuxHost.Service.Ipc;

/// <summary>
/// Host-side <see cref="IClipboardService"/> that mirrors the agent worker's clipboard through the
/// agent IPC channel.
///
/// The IPC controller fires <see cref="IAgentSessionController.ClipboardUpdated"/> every time the agent
/// reports a new clipboard value. We cache the latest value and forward writes to the agent so it can
/// paste the same text into the user's session.
/// </summary>
public sealed class AgentClipboardBridge : IClipboardService, IDisposable
{
    private IAgentSessionController? _controller;
    private Action<string>? _clipboardHandler;
    private volatile string? _latest;
    private readonly object _gate = new();

    /// <summary>Raised with each new clipboard text the bound agent reports.</summary>
    public event Action<string>? Updated;

    public AgentClipboardBridge(IAgentSessionController? controller)
    {
        BindController(controller);
    }

    /// <summary>
    /// Rebinds to a (possibly new) agent controller, detaching from the previous one first.
    /// Idempotent when the same controller is passed twice. Pass null to detach without rebinding.
    /// </summary>
    public void BindController(IAgentSessionController? controller)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_controller, controller))
            {
                return;
            }

            if (_controller != null && _clipboardHandler != null)
            {
                _controller.ClipboardUpdated -= _clipboardHandler;
            }

            _controller = controller;
            // Cleared before the possible reattach, so a null bind leaves no handler to remove
            // later.
            _clipboardHandler = null;

            if (controller != null)
            {
                _clipboardHandler = text =>
                {
                    // Holds the last text from any bound controller; a rebind does not clear it,
                    // so reads return the old session's text until a new update arrives.
                    _latest = text;
                    Updated?.Invoke(text);
                };
                controller.ClipboardUpdated += _clipboardHandler;
            }
        }
    }

    /// <summary>
    /// Reports available when nothing is bound, and reads _controller outside the lock.
    /// </summary>
    public bool IsAvailable => _controller?.ClipboardAvailable ?? true;

    public string? TryReadText() => _latest;

    public void WriteText(string text)
    {
        // Cached before sending, so reads return the written text even with no controller bound.
        _latest = text;
        IAgentSessionController? controller;
        lock (_gate)
        {
            controller = _controller;
        }

        if (controller != null)
        {
            // Fire-and-forget; a failed send leaves the local cache ahead of the worker's
            // clipboard.
            _ = controller.SendClipboardSetAsync(text);
        }
    }

    public void Dispose()
    {
        BindController(null);
    }
}
