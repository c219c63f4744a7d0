namespace Scry.Shared.Sdp;

/// <summary>
/// SDP wire-compat munger: inserts per-kind msid lines into the agent's
/// offers — the video section gets <c>scry-screen</c>, the audio section gets <c>scry-audio</c> — so
/// a viewer's established <c>ontrack</c> handler sees the media kind it has always seen, on any
/// build of the machine. Payload types and section ORDER untouched.
/// </summary>
public static class SdpWireMunger
{
    /// <summary>The msid line inserted into the video section.</summary>
    public const string VideoMsidLine = "a=msid:scry-stream scry-screen";

    /// <summary>The msid line inserted into the audio section.</summary>
    public const string AudioMsidLine = "a=msid:scry-stream scry-audio";

    /// <summary>Identity for a SECOND video section: the legacy id cannot appear twice, so the
    /// numbered counterpart names the second monitor's stream — in BOTH single- and multi-stream
    /// modes, so the viewer's track register has one uniform identity contract.</summary>
    public const string SecondVideoMsidLine = "a=msid:scry-stream-2 scry-screen-2";

    /// <summary>
    /// Append one msid line to each video or audio <c>m=</c> section that has no <c>a=msid:</c> line,
    /// at that section's end (before any trailing blank lines). The FIRST video section is owed the
    /// legacy identity; a later video section gets the numbered counterpart. Other sections are left
    /// untouched. The result always uses CRLF line endings.
    /// </summary>
    public static string AppendMsidToOfferSdp(string sdp)
    {
        if (string.IsNullOrEmpty(sdp))
        {
            // A null input comes back as an empty string, an empty one unchanged.
            return sdp ?? string.Empty;
        }

        // CRLF is folded to LF first so both line-ending styles split the same way; the join below
        // always writes CRLF.
        var lines = sdp.Replace("\r\n", "\n").Split('\n');
        var output = new List<string>(lines.Length + 2);
        string? pendingMsid = null;
        var sectionHasMsid = false;
        var videoSectionSeen = 0;

        void FlushPendingSection()
        {
            if (pendingMsid is not null && !sectionHasMsid)
            {
                var insertAt = output.Count;
                // Skipping trailing empty lines puts the msid inside the section, ahead of the
                // blank produced by a final line ending.
                while (insertAt > 0 && output[insertAt - 1].Length == 0)
                {
                    insertAt--;
                }

                output.Insert(insertAt, pendingMsid);
            }

            pendingMsid = null;
            sectionHasMsid = false;
        }

        foreach (var line in lines)
        {
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                // Each m= line closes the previous section first, so a msid is always placed
                // before the next m= line.
                FlushPendingSection();
                if (line.StartsWith("m=video", StringComparison.Ordinal))
                {
                    // Only the first video section gets the legacy id; every later one shares the
                    // numbered id.
                    pendingMsid = videoSectionSeen++ == 0 ? VideoMsidLine : SecondVideoMsidLine;
                }
                else if (line.StartsWith("m=audio", StringComparison.Ordinal))
                {
                    pendingMsid = AudioMsidLine;
                }
            }
            else if (pendingMsid is not null && line.StartsWith("a=msid:", StringComparison.Ordinal))
            {
                // Only a msid seen inside a video or audio section counts; one in the session
                // header is ignored.
                sectionHasMsid = true;
            }

            output.Add(line);
        }

        // Closes the last section, which has no following m= line.
        FlushPendingSection();
        return string.Join("\r\n", output);
    }
}
