using Scry.Shared.Ipc;

namespace Scry.Host.Relay;

/// <summary>
/// The signaling layer's view of one agent link (implemented by <see cref="AgentSessionTransportAdapter"/>):
/// typed sends to the agent and the agent's messages as events.
/// </summary>
public interface IAgentSessionTransport
{
    int SessionId { get; }
    bool IsConnected { get; }
    event Action<VideoFrameBody, ReadOnlyMemory<byte>>? OnVideoFrame;
    event Action<CaptureStatsBody>? OnCaptureStats;
    event Action<DisplayInventoryBody, string?>? OnDisplayInventory;
    event Action<MoveActiveWindowResultBody>? OnMoveActiveWindowResult;
    event Action<HostDisplayModeStateBody, string?>? OnHostDisplayModeState;
    event Action<ClipboardUpdateBody>? OnClipboardUpdate;
    event Action<AgentErrorBody>? OnAgentError;
    event Action<AgentCredentialOfferBody>? OnCredentialOffer;
    event Action<SecureDesktopStateBody>? OnSecureDesktopState;
    event Action<AudioFrameBody, ReadOnlyMemory<byte>>? OnAudioFrame;
    event Action<AudioStartedBody>? OnAudioStarted;
    event Action<AudioStoppedBody>? OnAudioStopped;
    event Action<AudioCaptureFailedBody>? OnAudioCaptureFailed;
    event Action<CursorUpdateBody>? OnCursorUpdate;
    event Action<FileSaveResponseBody>? OnFileSaveResponse;
    event Action<string>? OnDisconnected;
    event Action<CaptureSlotStateBody, string?>? OnCaptureSlotState;
    event Action<VirtualDisplayModeStateBody, string?>? OnVirtualDisplayModeState;
    event Action<DisplayArrangeResultBody, string?>? OnDisplayArrangeResult;
    void StartReadLoop();
    Task SendPrepareSessionAsync(PrepareSessionBody body, CancellationToken ct = default);
    Task SendStartCaptureAsync(StartCaptureBody body, CancellationToken ct = default);
    Task SendStopCaptureAsync(StopCaptureBody body, CancellationToken ct = default);
    Task<string> SendSecondCaptureStartAsync(StartCaptureBody body, CancellationToken ct = default);
    Task<string> SendSecondCaptureStopAsync(StopCaptureBody body, CancellationToken ct = default);
    Task<string> SendSetVirtualDisplayModeAsync(SetVirtualDisplayModeBody body, CancellationToken ct = default);
    Task<string> SendArrangeDisplaysAsync(ArrangeDisplaysBody body, CancellationToken ct = default);
    Task SendInputEventAsync(InputEventBody body, CancellationToken ct = default);
    Task SendSetQualityAsync(SetQualityBody body, CancellationToken ct = default);
    Task SendForceKeyFrameAsync(ForceKeyFrameBody body, CancellationToken ct = default);
    Task<string?> SendSwitchDisplayAsync(SwitchDisplayBody body, CancellationToken ct = default);
    Task SendMoveActiveWindowAsync(MoveActiveWindowBody body, CancellationToken ct = default);
    Task<string?> SendSetHostDisplayModeAsync(SetHostDisplayModeBody body, CancellationToken ct = default);
    Task SendReleaseHostDisplayModeAsync(ReleaseHostDisplayModeBody body, CancellationToken ct = default);
    Task SendSetCursorModeAsync(SetCursorModeBody body, CancellationToken ct = default);
    Task SendClipboardSetAsync(ClipboardSetBody body, CancellationToken ct = default);
    Task SendClipboardGetAsync(CancellationToken ct = default);
    Task SendAudioStartAsync(AudioStartBody body, CancellationToken ct = default);
    Task SendAudioStopAsync(AudioStopBody body, CancellationToken ct = default);
    Task SendFileSaveRequestAsync(FileSaveRequestBody body, CancellationToken ct = default);
    Task SendFileSaveCancelAsync(FileSaveCancelBody body, CancellationToken ct = default);
}

/// <summary>The user-desktop agent of the active console session, as the relay supervisor uses it.</summary>
public interface IAgentManager
{
    IAgentSessionTransport? CurrentTransport { get; }
    event Action<IAgentSessionTransport?>? TransportChanged;
    Task<IAgentSessionTransport?> EnsureAgentForActiveSessionAsync(CancellationToken ct = default);
}

/// <summary>The SYSTEM secure-desktop worker (lock screen, UAC) of a session, and the session's lock state.</summary>
public interface ISecureAgentManager
{
    Task<IAgentSessionTransport?> EnsureSecureAgentForSessionAsync(int sessionId, CancellationToken ct = default);
    Task StopSecureAgentForSessionAsync(int sessionId, CancellationToken ct = default);
    event Action<int>? SessionUnlocked;
    event Action<int>? SessionLocked;
    bool IsSessionLocked(int sessionId);
    void ReportSessionLockState(int sessionId, bool locked);
}
