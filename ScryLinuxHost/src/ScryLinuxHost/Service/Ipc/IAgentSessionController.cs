/*
 * Declares the requests and events the service uses to drive capture in the user-agent of the
 * running user session: primary capture, input, clipboard, keyframes, stream settings, cursor,
 * audio and display control. Optional features are default interface members that do nothing:
 * their events discard subscriptions and their requests complete at once, mostly with null. An
 * implementation without such a feature therefore reports it as absent rather than throwing.
 * AgentSecondDisplayBridge treats second-display support as present only when WorkerFeatures lists
 * "second_display".
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ScryLinuxHost.Shared.Ipc;

namespace ScryLinuxHost.Service.Ipc;

public interface IAgentSessionController
{
    event Action<FrameBody, byte[]> FrameReceived;
    event Action<string>            ClipboardUpdated;
    event Action<int>               CaptureStallRaised;
    event Action<string>            CaptureBackendChangedRaised;
    event Action                    InputRefused;
    /// <summary>
    /// The empty add and remove discard handlers, so an implementation that never reports audio
    /// sources needs no code, and subscribers are never called.
    /// </summary>
    event Action<string, string>    AudioSourceReported {
        add { }
        remove { }
    }

    string SessionId { get; }
    string Posture { get; }
    string Backend { get; }
    bool ClipboardAvailable { get; }

    Task<string> StartSessionAsync(AgentSessionStart start, CancellationToken ct = default);
    Task         StopSessionAsync(string reason, CancellationToken ct = default);

    Task SendInputEventAsync(InputEventBody body, CancellationToken ct = default);
    Task SendClipboardSetAsync(string text, CancellationToken ct = default);
    Task SendForceKeyframeAsync(CancellationToken ct = default);

    /// <summary>
    /// Stream re-negotiation: drop the capture sessions and capture again so the
    /// new settings take effect. Far heavier than a keyframe.
    /// </summary>
    Task SendForceReinitAsync(CancellationToken ct = default);

    Task SendStreamSettingsAsync(
        int           fps,
        int           maxDimension,
        int?          maxBitrateKbps = null,
        int?          minBitrateKbps = null,
        CancellationToken ct = default);

    Task SendCursorModeAsync(bool pointerInVideo, bool sendUpdates, CancellationToken ct = default);
    /// <summary>
    /// Null means no features are advertised. A caller testing with Contains(...) == true treats
    /// null the same as a missing feature.
    /// </summary>
    IReadOnlyList<string>? WorkerFeatures => null;
    event Action<CursorUpdateBody> CursorUpdateReceived {
        add { }
        remove { }
    }

    /// <summary>Optional second-display support in the running user session.</summary>
    Task<SecondCaptureStateBody?> StartSecondCaptureAsync(
        SecondCaptureStartBody body, TimeSpan timeout, CancellationToken ct = default) => Task.FromResult<SecondCaptureStateBody?>(null);
    /// <summary>
    /// The default null stands for "no state reply". AgentSecondDisplayBridge.StopAsync awaits this
    /// call but does not read its result.
    /// </summary>
    Task<SecondCaptureStateBody?> StopSecondCaptureAsync(
        string reason, TimeSpan timeout, CancellationToken ct = default) => Task.FromResult<SecondCaptureStateBody?>(null);
    /// <summary>
    /// This overload falls back to the slot-less keyframe request, so an implementation without
    /// slots ignores the slot number. AgentSecondDisplayBridge passes slot 2.
    /// </summary>
    Task SendForceKeyframeAsync(int slot, CancellationToken ct = default) => SendForceKeyframeAsync(ct);
    /// <summary>
    /// By default handlers are discarded, so the bridge subscribes without error but receives no
    /// second-display frames.
    /// </summary>
    event Action<FrameBody, byte[]> SecondFrameReceived {
        add { }
        remove { }
    }
    /// <summary>
    /// An implementation that keeps this default never reports an unasked On=false, so the bridge
    /// never raises Lost or Resized from it.
    /// </summary>
    event Action<SecondCaptureStateBody>? SecondCaptureStateReceived {
        add { }
        remove { }
    }

    /// <summary>Optional virtual-display orchestration in the running user session.</summary>
    Task<VirtualDisplayStateBody?> AddVirtualDisplayAsync(
        VirtualDisplayAddBody body, TimeSpan timeout, CancellationToken ct = default) => Task.FromResult<VirtualDisplayStateBody?>(null);
    /// <summary>
    /// Like the add call, a null result here means the feature is absent.
    /// </summary>
    Task<VirtualDisplayStateBody?> RemoveVirtualDisplayAsync(
        VirtualDisplayRemoveBody body, TimeSpan timeout, CancellationToken ct = default) => Task.FromResult<VirtualDisplayStateBody?>(null);
    Task SendAudioStartAsync(CancellationToken ct = default);
    Task SendAudioStopAsync(CancellationToken ct = default);
    event Action<byte[]> AudioFrameReceived;
    event Action<string> AudioCaptureFailed;

    event Action<DisplayInventoryBody> DisplayInventoryReceived;
    Task SendSwitchDisplayAsync(string id, CancellationToken ct = default);
    Task SendListDisplaysAsync(CancellationToken ct = default);

    /// <summary>
    /// Ask the interactive user session to move its active application window
    /// to the primary monitor.
    /// </summary>
    Task<MoveActiveWindowResultBody?> MoveActiveWindowAsync(
        TimeSpan timeout,
        CancellationToken ct = default) =>
        Task.FromResult<MoveActiveWindowResultBody?>(null);

    /// <summary>
    /// A null result means no host-display state was returned.
    /// </summary>
    Task<HostDisplayStateBody?> HostDisplayAsync(
        HostDisplayRequestBody request,
        TimeSpan timeout,
        CancellationToken ct = default) =>
        Task.FromResult<HostDisplayStateBody?>(null);
    /// <summary>
    /// The default completes immediately and sends nothing.
    /// </summary>
    Task SendHostDisplayRestoreAsync(string reason, CancellationToken ct = default) => Task.CompletedTask;
    event Action<HostDisplayStateBody>? HostDisplayStateReceived {
        add { }
        remove { }
    }

    /// <summary>
    /// A null result means no arrangement state was returned.
    /// </summary>
    Task<DisplayArrangeStateBody?> DisplayArrangeAsync(
        DisplayArrangeRequestBody request,
        TimeSpan timeout,
        CancellationToken ct = default) =>
        Task.FromResult<DisplayArrangeStateBody?>(null);
}
