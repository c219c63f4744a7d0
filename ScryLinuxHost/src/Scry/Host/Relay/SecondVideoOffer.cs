using SIPSorcery.Net;
using System.Globalization;
using System.Reflection;

namespace Scry.Host.Relay;

/// <summary>
/// Builds offers that carry a video m-line for every video stream that has a track.
///
/// SIPSorcery shapes an offer after the current remote description, so an offer would
/// carry no more video m-lines than the peer already has. To offer the extra streams,
/// the remote description is temporarily padded with placeholder video m-lines (each with
/// a fresh numeric MID) while the offer is created, then restored.
/// </summary>
public static class SecondVideoOffer
{
    /// <summary>SIPSorcery's RTPSession keeps its remote description in a private settable property.</summary>
    private static readonly MethodInfo? SetRemoteDescriptionProperty =
        typeof(RTPSession).GetProperty("RemoteDescription")?.GetSetMethod(nonPublic: true);

    /// <summary>
    /// Produces an offer covering every video stream with a track, via a temporarily padded
    /// remote description. Falls back to a plain offer when there is no remote description
    /// with media, or when the connection has fewer than two video streams.
    /// </summary>
    public static RTCSessionDescriptionInit CreateOffer(RTCPeerConnection pc, out int placeholdersAdded)
    {
        // Assigned first so every path, including the early return and the throw, leaves the out
        // value defined.
        placeholdersAdded = 0;
        // A connection with no remote description yet, or only one video stream, needs no padding.
        var remote = pc.remoteDescription?.sdp;
        if (remote?.Media == null || pc.VideoStreamList.Count < 2)
        {
            return pc.createOffer(null); // SIPSorcery's plain path
        }

        // Checked only once padding is needed, so single-stream connections still work when the
        // setter cannot be found.
        if (SetRemoteDescriptionProperty == null)
        {
            throw new InvalidOperationException("This SIPSorcery build has no settable RTPSession.RemoteDescription");
        }

        // Round-tripping through text gives an independent copy, so padding never touches the live
        // remote description.
        var shaped = SDP.ParseSDPDescription(remote.ToString());
        int remoteVideoLines = shaped.Media.Count(m => m.Media == SDPMediaTypesEnum.video);
        int streams = OfferedVideoStreams(pc);
        int nextMid = NextNumericMid(shaped);
        // One placeholder for each stream with a track that has no remote video line; e.g. 1
        // remote video line and 3 streams adds 2 placeholders.
        for (int i = remoteVideoLines; i < streams; i++)
        {
            // Port 9 with no formats marks the placeholder m-line as a bare slot that only shapes
            // the offer.
            shaped.Media.Add(new SDPMediaAnnouncement(SDPMediaTypesEnum.video, 9, new List<SDPAudioVideoMediaFormat>()) { MediaID = (nextMid++).ToString(CultureInfo.InvariantCulture) });
            placeholdersAdded++;
        }

        // Saved before the swap; the finally block puts it back even when createOffer throws.
        var saved = pc.RemoteDescription;
        SetRemoteDescriptionProperty.Invoke(pc, [shaped]);
        try
        {
            return pc.createOffer(null);
        }
        finally
        {
            SetRemoteDescriptionProperty.Invoke(pc, [saved]);
        }
    }

    /// <summary>The video streams an offer must carry: every stream that has a track at all.</summary>
    public static int OfferedVideoStreams(RTCPeerConnection pc) =>
        pc.VideoStreamList.Count(v => v.LocalTrack != null || v.RemoteTrack != null);

    /// <summary>Next numeric MID not used by the description's m-lines (at least its m-line count).</summary>
    private static int NextNumericMid(SDP remote)
    {
        // Starting at -1 means that when no MID is numeric, max + 1 is 0 and the m-line count
        // decides.
        int max = -1;
        foreach (var m in remote.Media)
        {
            // NumberStyles.None rejects signs and whitespace, so "-1" or " 2" are skipped rather
            // than parsed.
            if (int.TryParse(m.MediaID, NumberStyles.None, CultureInfo.InvariantCulture, out var mid) && mid > max)
            {
                max = mid;
            }
        }

        // Takes the larger of one past the highest numeric MID and the m-line count; e.g. MIDs
        // "0","video" in 2 lines gives max(1,2) = 2.
        return Math.Max(max + 1, remote.Media.Count);
    }

    /// <summary>The MID of the index'th video m-line (by m-line index) of a description.</summary>
    public static string? VideoMid(SDP? sdp, int index) =>
        sdp?.Media == null
            ? null
            : sdp.Media.Where(m => m.Media == SDPMediaTypesEnum.video).OrderBy(m => m.MLineIndex).ToList() is { } v &&
                index < v.Count ? v[index].MediaID : null;

    /// <summary>
    /// True when the stream at this index has both tracks, its remote track's status is
    /// SendRecv or RecvOnly, and its local track's status is SendRecv or SendOnly.
    /// </summary>
    public static bool ViewerReceives(RTCPeerConnection pc, int index)
    {
        // An index past the list, or a negative one, means no stream, so the viewer is not
        // receiving.
        if (index >= pc.VideoStreamList.Count)
        {
            return false;
        }

        var s = pc.VideoStreamList[index];
        if (s.LocalTrack == null || s.RemoteTrack == null)
        {
            return false;
        }

        var remote = s.RemoteTrack.StreamStatus;
        var local = s.LocalTrack.StreamStatus;
        return (remote == MediaStreamStatusEnum.RecvOnly || remote == MediaStreamStatusEnum.SendRecv) &&
               (local == MediaStreamStatusEnum.SendRecv || local == MediaStreamStatusEnum.SendOnly);
    }
}
