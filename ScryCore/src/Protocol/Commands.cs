using System.Text.Json.Serialization;

namespace Scry.Core.Protocol;

/// <summary>
/// Request the server immediately grab a frame and send it back.
/// Useful after connecting (so the client isn't staring at nothing), or to
/// force a recovery after suspicious silence.
/// </summary>
public sealed record RequestKeyframeEvent(
    [property: JsonPropertyName("reason")] string? Reason = null);

/// <summary>
/// Switch codecs mid-session. Used for "Mum can't decode H.264" / "let's go
/// back to JPEG for low-bandwidth" scenarios. Server is free to ignore if
/// the requested codec isn't supported on its platform.
/// </summary>
/// <param name="PreferredCodec">Codec id, e.g. <c>"jpeg"</c>, <c>"h264"</c>.</param>
public sealed record SwitchCodecEvent(
    [property: JsonPropertyName("preferred_codec")] string PreferredCodec,
    [property: JsonPropertyName("reason")] string? Reason = null);
