/*
 * Holds the user-facing text for the setting that shares the host microphone, and picks the
 * caption that matches the setting's current state.
 */
namespace Scry.Views;

public static class HostMicrophoneCopy
{
    public const string Label = "Share this PC's microphone";
    public const string OffCaption = "Off by default. Remote clients receive this PC's screen without host microphone audio.";
    public const string OnCaption = "Scry only sends host microphone audio when this is on and Microphone permission is allowed.";
    public const string WindowsMicrophoneSettingsUri = "ms-settings:privacy-microphone";

    /// <summary>
    /// Returns OnCaption when enabled is true and OffCaption otherwise.
    /// </summary>
    public static string CaptionFor(bool enabled) => enabled ? OnCaption : OffCaption;
}
