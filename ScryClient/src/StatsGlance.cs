using System.Globalization;

namespace Scry.Client;

/// <summary>
/// One sample of what the connection is doing, for the glance under the remote view:
/// the cumulative counters plus the codec and frame size the link settled on and whether the
/// resolved route crosses a relay.
/// </summary>
public readonly record struct StatsCounters(
    DateTime At,
    long BytesReceived,
    long FramesDecoded,
    long PacketsReceived,
    long PacketsLost,
    double? RoundTripMs,
    string Codec,
    int FrameWidth,
    int FrameHeight,
    bool? Relayed);

/// <summary>
/// Turns cumulative counters into the glance's text, and owns the one piece of state a rate
/// needs: the previous sample. Pure beyond that.
/// </summary>
public sealed class ConnectionStatsFormatter
{
    /// <summary>What every figure shows when it has nothing to report — a true sentence, never a guess.</summary>
    public const string Unknown = "—";

    private StatsCounters? _previous;

    public void Reset() => _previous = null;

    /// <summary>
    /// <see cref="Labels"/>, in order, for the sample that just arrived. Against NOTHING, or
    /// against a sample no more than 50 ms older, the rate figures read Unknown rather than a
    /// lifetime average presented as a current one.
    /// </summary>
    public string[] Update(StatsCounters now)
    {
        var previous = _previous;
        // The sample is stored before formatting, so even a too-close sample becomes the next
        // baseline.
        _previous = now;

        var seconds = previous is { } p ? (now.At - p.At).TotalSeconds : 0.0;
        // The 50 ms floor keeps a tiny interval from blowing a small byte delta up into a huge
        // rate, and excludes zero or backward clock steps.
        var measurable = previous is not null && seconds > 0.05;

        // Entries must stay in the same order as Labels.
        return
        [
            measurable ? FormatBitrate((now.BytesReceived - previous!.Value.BytesReceived) * 8 / seconds) : Unknown,
            measurable ? FormatFps((now.FramesDecoded - previous!.Value.FramesDecoded) / seconds) : Unknown,
            now.RoundTripMs is { } ms && ms >= 0 ? Math.Round(ms).ToString("0", CultureInfo.InvariantCulture) + " ms" : Unknown,
            measurable
                ? FormatLoss(now.PacketsLost - previous!.Value.PacketsLost, now.PacketsReceived - previous!.Value.PacketsReceived)
                : Unknown,
            FormatCodec(now.Codec),
            now.FrameWidth > 0 && now.FrameHeight > 0 ? $"{now.FrameWidth}×{now.FrameHeight}" : Unknown,
            now.Relayed switch { true => "Relayed", false => "Direct", null => Unknown },
        ];
    }

    /// <summary>
    /// The figures' labels, in the order <see cref="Update"/> returns them. This is a POSITIONAL
    /// contract — change one and the other must follow, or a value lands under the wrong heading.
    /// </summary>
    public static readonly string[] Labels =
    {
        "Bitrate", "Frame rate", "Latency", "Packet loss", "Codec", "Resolution", "Connection",
    };

    /// <summary>
    /// kbps below a megabit, then Mbps to one decimal.
    /// </summary>
    public static string FormatBitrate(double bps)
    {
        // A negative rate, from counters restarting below the previous sample, reads Unknown
        // instead of a negative figure.
        if (!double.IsFinite(bps) || bps < 0) return Unknown;
        // 999,400 bps shows as "999 kbps"; 1,250,000 bps shows as "1.3 Mbps".
        return bps < 1_000_000
            ? Math.Round(bps / 1000).ToString("0", CultureInfo.InvariantCulture) + " kbps"
            : (bps / 1_000_000).ToString("0.0", CultureInfo.InvariantCulture) + " Mbps";
    }

    /// <summary>
    /// The decoder's frame rate, whole.
    /// </summary>
    public static string FormatFps(double fps) =>
        !double.IsFinite(fps) || fps < 0
            ? Unknown
            : Math.Round(fps).ToString("0", CultureInfo.InvariantCulture) + " fps";

    /// <summary>
    /// Percent lost of expected packets, one decimal, ZERO EXPECTED reading 0.0% rather than a
    /// division by zero. Negative inputs clamp — a late arrival can count the lost figure down
    /// within the window, and negative loss would read as a healthier-than-clean link.
    /// </summary>
    public static string FormatLoss(long lost, long received)
    {
        var l = Math.Max(0L, lost);
        var r = Math.Max(0L, received);
        // Expected is lost plus received within the window, so 3 lost and 97 received reads 3.0%.
        var expected = l + r;
        return expected <= 0
            ? "0.0%"
            : (100.0 * l / expected).ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// The negotiated codec in display form: the <c>video/</c> prefix is dropped, the usual
    /// encoder spellings are normalized without changing their meaning, and an EMPTY or unknown
    /// codec reads Unknown.
    /// </summary>
    public static string FormatCodec(string? codec)
    {
        if (string.IsNullOrWhiteSpace(codec)) return Unknown;
        var trimmed = codec.Trim();
        // Six is the length of "video/", so "video/H264" becomes "H264".
        if (trimmed.StartsWith("video/", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[6..];
        // Matching is on the upper-cased form, so unrecognized codecs are shown upper-cased.
        return trimmed.ToUpperInvariant() switch
        {
            "H264" or "H.264" => "H.264",
            "H265" or "HEVC" => "HEVC",
            "VP8" => "VP8",
            "VP9" => "VP9",
            "AV1" => "AV1",
            "UNKNOWN" => Unknown,
            var other => other,
        };
    }

    /// <summary>
    /// The round trip between a check being sent and its answer, or null when the readings are
    /// missing, out of order, or ten seconds or more apart.
    /// </summary>
    public static double? CheckRoundTripMs(DateTime sentAt, DateTime respondedAt)
    {
        // MinValue marks a check never sent; without it the gap from year one would be huge
        // instead of null.
        if (sentAt == DateTime.MinValue || respondedAt < sentAt) return null;
        var ms = (respondedAt - sentAt).TotalMilliseconds;
        // A gap of ten seconds or more is treated as a stale pairing rather than a real round
        // trip.
        return ms is >= 0 and < 10_000 ? ms : null;
    }
}
