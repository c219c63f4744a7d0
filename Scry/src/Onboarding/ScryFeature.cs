namespace Scry.Onboarding;

/// <summary>
/// Members take implicit values by order, so reordering changes each number.
/// </summary>
public enum ScryFeature
{
    ScreenCapture,     // Core screen sharing capability
    RemoteInput,       // Mouse and keyboard control
    Audio,             // System audio streaming
    FileTransfer,      // File sharing between devices
}
