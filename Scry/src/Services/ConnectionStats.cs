using System;
using System.Collections.Generic;
using System.Globalization;

namespace Scry.Services;

/// <summary>
/// Pure math + formatting for the live WebRTC stats feed (<see cref="ClientStreamRenderer"/>
/// publishes one <see cref="Sample"/> per poll; the connection bar turns two of them into the
/// alt+?/F1 readout). No WPF, so it's unit-testable. Unknown / unmeasurable values are the em dash.
/// </summary>
public static class ConnectionStats
{
    /// <summary>What an unknown or unmeasurable value renders as.</summary>
    public const string Unknown = "—";

    /// <summary>
    /// The rows of the stats readout, in the order they're displayed, derived from a previous
    /// poll's <paramref name="previous"/> and the latest <paramref name="current"/> one. Bitrate /
    /// FPS / packet loss are rates over the interval; latency / codec / resolution / connection
    /// are the current values (the em dash each).
    /// </summary>
    public static IReadOnlyList<(string Name, string Value)> Rows(Sample previous, Sample current) => new[]
    {
        ("Bitrate", Bitrate(previous, current)),
        ("Frame rate", FrameRate(previous, current)),
        ("Latency", Latency(current.RoundTripMs)),
        ("Packet loss", PacketLoss(previous, current)),
        ("Codec", CodecLabel(current.CodecMime)),
        ("Resolution", Resolution(current.FrameWidth, current.FrameHeight)),
        ("Connection", Route(current.Relayed)),
    };

    /// <summary>
    /// Decode bitrate over the interval between the two samples (the Receive rate; symmetric with
    /// the old bar's tx). Uses <c>bytesReceived</c>, which counts payload after SRTP decrypt (the
    /// bytes the codec actually eats), so it's the media bitrate rather than bits-on-the-wire.
    /// Em dash for <c>previous == null</c> (first-ever poll, or back on the Live surface after a
    /// leave — <c>ClientStreamRenderer</c> clears its cached sample on every leave, so each stretch
    /// of the overlay starts here rather than spanning a disconnected one), a zero/negative interval,
    /// or a counter reset (negative byte delta; the em dash rather than a bogus rate).
    /// </summary>
    public static string Bitrate(Sample? previous, Sample current)
    {
        // No earlier poll means no interval to divide by, so the rate is unknown rather than zero.
        if (previous is null)
            return Unknown;
        var seconds = (current.At - previous.At).TotalSeconds;
        var deltaBytes = current.BytesReceived - previous.BytesReceived;
        // A zero or negative interval would divide by zero or flip the sign; a negative byte delta
        // means the counter restarted, and subtracting across a restart would report a bogus rate.
        if (seconds <= 0 || deltaBytes < 0)
            return Unknown;
        // Bytes become bits before dividing by time: 250,000 bytes over 0.5 s is 4,000,000 bps,
        // which renders as "4.0 Mbps".
        var bitsPerSecond = deltaBytes * 8.0 / seconds;
        return FormatBitrate(bitsPerSecond);
    }

    /// <summary>
    /// Format a bits-per-second rate as a short human bitrate: under 1 Mbps renders in whole kbps
    /// (1 decimal place is noise at that scale); 1 Mbps and up renders Mbps with 1 decimal (typical
    /// game-stream rates, 5–20 Mbps, land here). Separate for unit-testability across the bar's
    /// realistic value range.
    /// </summary>
    public static string FormatBitrate(double bitsPerSecond)
    {
        // NaN, infinity and negative rates can't come out of Bitrate's guarded math, but this
        // public entry point may be called directly, so it renders them as unknown.
        if (!double.IsFinite(bitsPerSecond) || bitsPerSecond < 0)
            return Unknown;
        // 999,499 bps rounds to "999 kbps", while 999,600 bps rounds to "1000 kbps" because the
        // Mbps branch only starts at exactly 1,000,000.
        return bitsPerSecond < 1_000_000
            ? $"{Math.Round(bitsPerSecond / 1_000.0).ToString("0", CultureInfo.InvariantCulture)} kbps"
            : $"{(bitsPerSecond / 1_000_000.0).ToString("0.0", CultureInfo.InvariantCulture)} Mbps";
    }

    /// <summary>
    /// Decoded frame rate over the interval; em dash rules match <see cref="Bitrate"/>'s.
    /// </summary>
    public static string FrameRate(Sample? previous, Sample current)
    {
        if (previous is null)
            return Unknown;
        var seconds = (current.At - previous.At).TotalSeconds;
        var deltaFrames = current.FramesDecoded - previous.FramesDecoded;
        if (seconds <= 0 || deltaFrames < 0)
            return Unknown;
        // 118 frames over 2.0 s is 59 fps; the rate is rounded to whole frames, so 59.5 shows as
        // 60.
        return $"{Math.Round(deltaFrames / seconds).ToString("0", CultureInfo.InvariantCulture)} fps";
    }

    /// <summary>
    /// Round trip as whole milliseconds; em dash when the last sample had no round-trip (the
    /// candidate-pair report didn't surface, e.g. mid-switch or disconnected).
    /// </summary>
    public static string Latency(double? rttMs) =>
        rttMs is { } rtt && double.IsFinite(rtt) && rtt >= 0
            ? $"{Math.Round(rtt).ToString("0", CultureInfo.InvariantCulture)} ms"
            : Unknown;

    /// <summary>
    /// Percentage of packets lost over the interval, by each sample's RTP sequence span
    /// (<c>packetsReceived</c>/<c>packetsExpected</c>: Received is the count of packets seen,
    /// so <c>Expected - Received</c> is the number missing from the span they cover).
    /// One decimal. Em dash for <c>previous == null</c>, or for a counter reset (negative
    /// received delta) over an interval with no loss.
    /// </summary>
    public static string PacketLoss(Sample? previous, Sample current)
    {
        if (previous is null)
            return Unknown;
        // This can go negative after a counter reset; it is clamped below when it is added to the
        // total, not here.
        var deltaReceived = current.PacketsReceived - previous.PacketsReceived;
        // Lost packets are the growth of the Expected-minus-Received gap between the two polls. A
        // gap that shrinks because late packets arrived is clamped to zero, not counted as
        // negative loss.
        var deltaLost = Math.Max(0L,
            (current.PacketsExpected - current.PacketsReceived) -
            (previous.PacketsExpected - previous.PacketsReceived));
        // The denominator is lost plus received in the interval: 3 lost and 297 received over 300
        // gives 1.0%.
        var total = deltaLost + Math.Max(0L, deltaReceived);
        // An empty interval shows 0.0% when nothing went backwards, and unknown when the received
        // count dropped, because that means a reset rather than a quiet stream.
        if (total <= 0)
            return deltaReceived >= 0 ? "0.0%" : Unknown;
        var lossPercent = Math.Max(0.0, 100.0 * deltaLost / total);
        return $"{lossPercent.ToString("0.0", CultureInfo.InvariantCulture)}%";
    }

    /// <summary>
    /// The negotiated codec, presentation-ready: the mime's subtype, uppercased, with the codec's
    /// colloquial name where there is one (<c>H264</c> &rarr; <c>H.264</c>). Em dash for a
    /// null/whitespace <c>CodecMime</c>.
    /// </summary>
    public static string CodecLabel(string? mime)
    {
        if (string.IsNullOrWhiteSpace(mime))
            return Unknown;
        // Trimming first lets a padded mime such as " H264 " still match the table below.
        var subtype = mime.Trim();
        // Defensive: strip a "video/" prefix if the codec mime ever arrives with one.
        if (subtype.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            subtype = subtype[6..];
        // Matching is on the uppercased subtype, so "h264" and "H264" both map to "H.264"; any
        // subtype not in the table is shown uppercased as it is.
        return subtype.ToUpperInvariant() switch
        {
            "H264" or "H.264" => "H.264",
            "H265" or "HEVC" or "H.265" => "HEVC",
            "VP8" => "VP8",
            "VP9" => "VP9",
            "AV1X" or "AV1" => "AV1",
            var normalized => normalized,
        };
    }

    /// <summary>
    /// The stream's resolution as <c>{W}&#215;{H}</c> (the multiplication sign, not "x"), which is
    /// the cropped visible frame. Em dash when either dimension is unknown (no decoded frame yet).
    /// </summary>
    public static string Resolution(int width, int height) =>
        width > 0 && height > 0
            ? $"{width}\u00d7{height}"
            : Unknown;

    /// <summary>
    /// How the server path is routing: <c>Relayed</c> (TURN, the honest name; "relayed" describes
    /// the Scry server relaying the media for both ends) or <c>Direct</c>; em dash when the
    /// candidate pair hasn't been established yet (mid-switch / still negotiating).
    /// </summary>
    public static string Route(bool? relayed) =>
        relayed switch
        {
            true => "Relayed",
            false => "Direct",
            _ => Unknown,
        };

    /// <summary>
    /// One poll's raw counters, in the units the bar needs: a stopwatch instant (any monotonic
    /// domain in = a <see cref="TimeSpan"/> delta out, which is all <see cref="FrameRate"/> /
    /// <see cref="Bitrate"/> / <see cref="PacketLoss"/> use), cumulative receive totals
    /// (bytes/frames), RTP receiver loss counters (packets received + the sequence span they
    /// cover), the candidate pair's round trip in ms (null when it didn't surface this poll),
    /// the negotiated codec's mime, and the painted frame's pixel dimensions.
    /// </summary>
    public sealed record Sample(
        TimeSpan At,
        long BytesReceived,
        long FramesDecoded,
        long PacketsReceived,
        long PacketsExpected,
        double? RoundTripMs,
        string? CodecMime,
        int FrameWidth = 0,
        int FrameHeight = 0,
        bool? Relayed = null);
}
