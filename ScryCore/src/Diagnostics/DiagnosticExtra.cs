/*
 * Flattens a DiagnosticHostStats snapshot into a dictionary of snake_case fields for a diagnostics
 * bundle, or returns an empty dictionary when stats is null; SessionId, Codec and ClientRoleHint
 * are not copied.
 */
namespace Scry.Core.Diagnostics;

public static class DiagnosticExtra
{
    public static Dictionary<string, object> Build(DiagnosticHostStats? stats)
    {
        var extra = new Dictionary<string, object>();
        if (stats is null)
        {
            return extra;
        }

        extra["ice_state"] = stats.IceState;
        extra["connection_state"] = stats.ConnectionState;
        extra["fps"] = stats.Fps;
        extra["bitrate_bps"] = stats.BitrateBps;
        extra["frames_encoded"] = stats.FramesEncoded;
        // MaxDim and SecureDesktopActive are nullable, so their keys are left out entirely when
        // they have no value rather than stored as null.
        if (stats.MaxDim is { } maxDim)
        {
            extra["max_dim"] = maxDim;
        }

        extra["capture_backend"] = stats.CaptureBackend;
        extra["frames_captured"] = stats.FramesCaptured;
        extra["capture_failures"] = stats.CaptureFailures;
        extra["capture_consecutive_failures"] = stats.CaptureConsecutiveFailures;
        extra["capture_stall_count"] = stats.CaptureStallCount;
        extra["capture_seconds_since_last_frame"] = stats.CaptureSecondsSinceLastFrame;
        if (stats.SecureDesktopActive is { } val)
        {
            extra["secure_desktop_active"] = val;
        }

        return extra;
    }
}
