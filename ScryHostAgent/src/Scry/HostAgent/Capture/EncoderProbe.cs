using Microsoft.Extensions.Logging;

namespace Scry.HostAgent.Capture;

/// <summary>
/// Start-up check of the video encoders this agent can offer: VP8 always (libvpx in-process), H.264
/// only when FFmpeg loads and one small frame actually encodes. The result travels to the service in
/// AgentHello's encoder list.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class EncoderProbe
{
    private static IReadOnlyList<string>? s_available;

    /// <summary>The codecs found by <see cref="RunOnce"/> (VP8 alone before it runs).</summary>
    public static IReadOnlyList<string> Available => s_available ?? ["VP8"];

    public static void RunOnce(ILogger log)
    {
        if (s_available is not null) return;
        var codecs = new List<string>();
        if (AgentVideoEncoder.TryInitialiseFFmpeg(log))
        {
            try
            {
                using var backend = new FFmpegH264Backend(AgentVideoEncoder.H264ProbeParams);
                var au = backend.Encode(64, 64, new byte[64 * 64 * 4]);
                if (au is { Length: > 0 }) codecs.Add("H264");
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Encoder probe: H.264 failed to encode a test frame");
            }
        }
        codecs.Add("VP8");
        s_available = codecs;
        log.LogInformation("Encoder probe: {Codecs}", string.Join(",", codecs));
    }
}
