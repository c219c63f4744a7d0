namespace ScryLinuxHost.Shared.Video;

/// <summary>
/// Keyframe classification for encoded video frames.
///
/// H.264: scans Annex-B start codes (00 00 00 01 or 00 00 01) and reads the 5-bit
/// nal_unit_type of each NAL unit; type 5 (IDR) marks a keyframe.
///
/// VP8: reads the inverted keyframe bit of the frame tag's first byte; 0 marks a keyframe.
///
/// Returns false for empty input.
/// </summary>
public static class VideoKeyframe
{
    public const string H264 = "H264";
    public const string Vp8 = "VP8";

    /// <summary>Codec-agnostic entry point. Returns true if <paramref name="payload"/> is a keyframe.</summary>
    public static bool IsKeyframe(string codec, ReadOnlySpan<byte> payload)
    {
        if (payload.IsEmpty)
        {
            return false;
        }
        if (string.Equals(codec, Vp8, StringComparison.OrdinalIgnoreCase))
        {
            return IsVp8Keyframe(payload);
        }
        return IsH264Keyframe(payload);
    }

    /// <summary>
    /// H.264 Annex-B classification. Scans for the first byte after each start code (00 00 00 01
    /// or 00 00 01), reads the 5-bit nal_unit_type, and returns true when an IDR (5) is found.
    /// </summary>
    public static bool IsH264Keyframe(ReadOnlySpan<byte> au)
    {
        // The loop needs at least four bytes from i, so a NAL header ending within the last three
        // bytes is not examined.
        for (var i = 0; i + 3 < au.Length; i++)
        {
            if (au[i] != 0 || au[i + 1] != 0)
            {
                continue;
            }
            int payloadStart;
            if (au[i + 2] == 1)
            {
                payloadStart = i + 3;
            }
            else if (au[i + 2] == 0 && i + 3 < au.Length && au[i + 3] == 1)
            {
                payloadStart = i + 4;
            }
            else
            {
                continue;
            }
            if (payloadStart >= au.Length)
            {
                break;
            }
            // The low five bits of the NAL header byte are nal_unit_type; a header of 0x65 gives
            // type 5.
            var nalType = au[payloadStart] & 0x1F;
            if (nalType == 5 /* IDR */)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// VP8 keyframe classification. Bit 0 of the first byte of the frame tag is the
    /// inverted keyframe flag: 0 on a keyframe, 1 on an inter-predicted frame.
    /// </summary>
    public static bool IsVp8Keyframe(ReadOnlySpan<byte> frame)
    {
        return !frame.IsEmpty && (frame[0] & 0x01) == 0;
    }
}

/// <summary>
/// Backpressure policy for the video sink. Keyframes are always forwarded; an
/// inter-predicted frame is dropped, with a keyframe requested, once more than
/// <see cref="MaxPendingFrames"/> frames are already pending.
/// </summary>
public static class FrameBackpressure
{
    public enum Action
    {
        /// <summary>Forward the frame.</summary>
        Forward,

        /// <summary>Drop the frame and request a keyframe.</summary>
        DropAndRequestKeyframe,
    }

    /// <summary>
    /// Number of pending frames up to which inter-predicted frames are still forwarded.
    /// </summary>
    public const int MaxPendingFrames = 2;

    /// <summary>
    /// Decide whether to forward the incoming frame given the size of the pending queue.
    /// <paramref name="isKeyFrame"/> is expected to come from
    /// <see cref="VideoKeyframe.IsKeyframe"/> on the same payload.
    /// </summary>
    public static Action Decide(int pendingFrames, bool isKeyFrame)
    {
        if (isKeyFrame)
        {
            return Action.Forward;
        }
        // With MaxPendingFrames at 2, inter frames pass with 0 to 2 pending and are dropped from 3
        // upward.
        return pendingFrames <= MaxPendingFrames ? Action.Forward : Action.DropAndRequestKeyframe;
    }
}
