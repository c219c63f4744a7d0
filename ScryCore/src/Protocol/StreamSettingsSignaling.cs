/*
 * The signaling name for a stream settings request, separate from the system-channel
 * stream_settings_update event.
 */
namespace Scry.Core.Protocol
{
    public static class StreamSettingsSignaling
    {
        public const string Request = "stream_settings_request";
    }
}
