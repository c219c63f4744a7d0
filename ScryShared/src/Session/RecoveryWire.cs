using System.Text.Json;
using System.Text.Json.Serialization;

namespace Scry.Shared.Session;

/// <summary>
/// Wire argument validation for the two viewer recovery verbs (<c>request_keyframe</c> and
/// <c>switch_codec</c>): throttles and the codec allowlist. Protocol constants, so live-pinned by
/// <c>Scry.Shared.Tests.RecoveryWireTests</c> — desync with the viewer is a broken product.
/// </summary>
public static class RecoveryWire
{
    /// <summary>Keyframe-request throttle. Each honoured request costs the encoder one keyframe.</summary>
    public static readonly TimeSpan KeyframeThrottle = TimeSpan.FromSeconds(2);

    /// <summary>Codec-switch throttle (it is a renegotiation). Baseline is "repeats
    /// inside ten seconds are ignored"; a request is handled or explicitly refused.</summary>
    public static readonly TimeSpan CodecSwitchThrottle = TimeSpan.FromSeconds(10);

    // Wire names — protocol constants, live-pinned by RecoveryWireTests. They ride the same
    // control data-channel message shape: reason, nonce, and preferred_codec on switch_codec.
    public const string RequestKeyframe = "request_keyframe";
    public const string SwitchCodec = "switch_codec";
    public const string KeyframeForced = "keyframe_forced";
    public const string CodecSwitched = "codec_switched";

    public const string H264 = "h264";
    public const string Vp8 = "vp8";

    /// <summary>Optional one-word reason, read leniently and returned as sent; null when absent or
    /// not a string.</summary>
    public static string? ReadReason(JsonElement message)
    {
        // Any non-object message or a non-string reason yields null rather than throwing.
        return message.ValueKind == JsonValueKind.Object
               && message.TryGetProperty("reason", out var e)
               && e.ValueKind == JsonValueKind.String
            ? e.GetString()
            : null;
    }

    /// <summary>Reads the requested codec from a <c>switch_codec</c> payload (under a
    /// <c>preferred_codec</c> key, else a <c>codec</c> key). Returns false when the value
    /// names no known codec; <paramref name="codec"/> then holds the default so callers always have
    /// something to pass around. The allowlist keeps arbitrary strings from being acted on.</summary>
    public static bool TryReadCodec(JsonElement message, out string codec)
    {
        // Set before any early return so every false result still leaves the H264 default in the
        // out value.
        codec = H264;
        if (message.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        JsonElement value;
        // preferred_codec wins when present, even if it is not a string; codec is read only when
        // preferred_codec is missing.
        if (!message.TryGetProperty("preferred_codec", out value)
            && !message.TryGetProperty("codec", out value))
        {
            return false;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // Matching is case-insensitive after trimming, so " vp8 " and "H.264" are both accepted
        // while the stored value is always a wire constant.
        var wire = value.GetString()?.Trim();
        if (string.Equals(wire, "VP8", StringComparison.OrdinalIgnoreCase))
        {
            codec = Vp8;
            return true;
        }

        if (string.Equals(wire, "H264", StringComparison.OrdinalIgnoreCase)
            || string.Equals(wire, "H.264", StringComparison.OrdinalIgnoreCase))
        {
            codec = H264;
            return true;
        }

        return false;
    }

    /// <summary>True when a recovery verb's throttle has elapsed. Pure so the host pin needs no
    /// synchronisation or encoder in the loop.</summary>
    public static bool MayRun(DateTimeOffset now, DateTimeOffset? lastAt, TimeSpan throttle)
    {
        // No previous run always allows running; the boundary is inclusive, so exactly 2s after a
        // keyframe request runs again.
        return lastAt is not { } last || now - last >= throttle;
    }

    /// <summary>Outcome of a <c>switch_codec</c> request once a video sender is in hand.</summary>
    public enum CodecSwitchDecision
    {
        /// <summary>Throttle elapsed and the codec differs: renegotiate.</summary>
        Renegotiate,

        /// <summary>Already negotiated — nothing to do.</summary>
        SameCodec,

        /// <summary>Unknown codec value: reject quietly.</summary>
        UnknownCodec,

        /// <summary>Inside the throttle window: ignore.</summary>
        TooSoon,

        /// <summary>The host cannot encode the requested codec. Reject with a reason, no renegotiation.</summary>
        CannotEncode,
    }

    /// <summary>Pure renegotiation decision, assuming the host can encode the requested codec.</summary>
    public static CodecSwitchDecision DecideCodecSwitch(
        string? requested,
        string inUse,
        DateTimeOffset now,
        DateTimeOffset? lastSwitchAt)
    {
        // Assumes canEncode true, so this overload can never return CannotEncode.
        return DecideCodecSwitch(requested, inUse, true, now, lastSwitchAt);
    }

    public static CodecSwitchDecision DecideCodecSwitch(
        string? requested,
        string inUse,
        bool canEncode,
        DateTimeOffset now,
        DateTimeOffset? lastSwitchAt)
    {
        if (requested is null)
        {
            return CodecSwitchDecision.UnknownCodec;
        }

        // Same-codec is checked before the throttle, so a repeat of the current codec reports
        // SameCodec even inside the window.
        if (string.Equals(requested, inUse, StringComparison.OrdinalIgnoreCase))
        {
            return CodecSwitchDecision.SameCodec;
        }

        // Encodability is checked before the throttle, so an unencodable request is refused
        // without consuming or waiting on the window.
        if (!canEncode)
        {
            return CodecSwitchDecision.CannotEncode;
        }

        return MayRun(now, lastSwitchAt, CodecSwitchThrottle)
            ? CodecSwitchDecision.Renegotiate
            : CodecSwitchDecision.TooSoon;
    }
}
