namespace Scry.Host.Relay;

/// <summary>The <c>type</c> of each envelope on the agent pipe; the agent (Scry.HostAgent) writes the same strings.</summary>
public static class IpcMessageTypes
{
    public const string AgentCredentialOffer = "AgentCredentialOffer";
    public const string AgentError = "AgentError";
    public const string AgentHeartbeat = "AgentHeartbeat";
    public const string ArrangeDisplays = "ArrangeDisplays";
    public const string AudioCaptureFailed = "AudioCaptureFailed";
    public const string AudioFrame = "AudioFrame";
    public const string AudioStart = "AudioStart";
    public const string AudioStarted = "AudioStarted";
    public const string AudioStop = "AudioStop";
    public const string AudioStopped = "AudioStopped";
    public const string CaptureSlotState = "CaptureSlotState";
    public const string CaptureStats = "CaptureStats";
    public const string ClipboardGet = "ClipboardGet";
    public const string ClipboardSet = "ClipboardSet";
    public const string ClipboardUpdate = "ClipboardUpdate";
    public const string CursorUpdate = "CursorUpdate";
    public const string DisplayArrangeResult = "DisplayArrangeResult";
    public const string DisplayInventory = "DisplayInventory";
    public const string FileSaveCancel = "FileSaveCancel";
    public const string FileSaveRequest = "FileSaveRequest";
    public const string FileSaveResponse = "FileSaveResponse";
    public const string ForceKeyFrame = "ForceKeyFrame";
    public const string HostDisplayModeState = "HostDisplayModeState";
    public const string InputEvent = "InputEvent";
    public const string MoveActiveWindow = "MoveActiveWindow";
    public const string MoveActiveWindowResult = "MoveActiveWindowResult";
    public const string PrepareSession = "PrepareSession";
    public const string ReleaseHostDisplayMode = "ReleaseHostDisplayMode";
    public const string SecureDesktopState = "SecureDesktopState";
    public const string SetCursorMode = "SetCursorMode";
    public const string SetHostDisplayMode = "SetHostDisplayMode";
    public const string SetQuality = "SetQuality";
    public const string SetVirtualDisplayMode = "SetVirtualDisplayMode";
    public const string StartCapture = "StartCapture";
    public const string StopCapture = "StopCapture";
    public const string SwitchDisplay = "SwitchDisplay";
    public const string VideoFrame = "VideoFrame";
    public const string VirtualDisplayModeState = "VirtualDisplayModeState";
}
