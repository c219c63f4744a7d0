namespace Scry.Shared.Ipc;

/// <summary>
/// The <c>type</c> of each envelope on the host service's control pipe (<c>scry-host-control-v1</c>):
/// the client (HostControlClient) and the Windows host service (IpcServer) use the same strings.
/// </summary>
public static class HostControlMessage
{
    public const string ControlHello = "ControlHello";
    public const string HostStatus = "HostStatus";
    public const string SetAdvertising = "SetAdvertising";
    public const string SetHostAudioStreaming = "SetHostAudioStreaming";
    public const string SetHostMicrophoneSharing = "SetHostMicrophoneSharing";
    public const string SetPreferredDisplay = "SetPreferredDisplay";
    public const string PreferredDisplayChanged = "PreferredDisplayChanged";
    public const string StartSupportSession = "StartSupportSession";
    public const string StopSupportSession = "StopSupportSession";
    public const string SupportSessionStarted = "SupportSessionStarted";
    public const string SupportSessionEnded = "SupportSessionEnded";
    public const string EndActiveSession = "EndActiveSession";
    public const string HostFileReceiveSnapshot = "HostFileReceiveSnapshot";
    public const string HostFileReceiveResolve = "HostFileReceiveResolve";
    public const string HostFileReceiveCancel = "HostFileReceiveCancel";
    public const string HostFileReceiveDismiss = "HostFileReceiveDismiss";
}
