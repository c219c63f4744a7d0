/*
 * Immutable record types that serve as JSON message bodies; each positional parameter carries a
 * JsonPropertyName attribute, so System.Text.Json writes and reads the exact camelCase keys shown,
 * whatever naming policy the serializer options set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScryLinuxHost.Shared.Ipc;

public sealed record HelloBody(
    [property: JsonPropertyName("pid")] int Pid,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("posture")] string Posture,
    [property: JsonPropertyName("backend")] string Backend);

public sealed record HeartbeatAckBody(
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("pid")] int Pid,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("posture")] string Posture,
    [property: JsonPropertyName("locked")] bool Locked,
    [property: JsonPropertyName("activeDisplayCount")] int ActiveDisplayCount);

/// <summary>
/// When deserialized through the constructor, JSON that lacks "slot" takes the parameter default,
/// so Slot becomes 1 rather than 0.
/// </summary>
public sealed record FrameBody(
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("stride")] int Stride,
    [property: JsonPropertyName("codec")] string Codec,
    [property: JsonPropertyName("frameId")] long FrameId,
    [property: JsonPropertyName("isKeyFrame")] bool IsKeyFrame,
    [property: JsonPropertyName("captureTicks")] long CaptureTicks,
    [property: JsonPropertyName("slot")] int Slot = 1);

/// <summary>
/// ShapePngBase64 defaults to null, so a message without "shapePngBase64" still deserializes, just
/// with no shape data.
/// </summary>
public sealed record CursorUpdateBody(
    [property: JsonPropertyName("cursorId")] long CursorId,
    [property: JsonPropertyName("visible")] bool Visible,
    [property: JsonPropertyName("hotspotX")] int HotspotX,
    [property: JsonPropertyName("hotspotY")] int HotspotY,
    [property: JsonPropertyName("shapePngBase64")] string? ShapePngBase64 = null);

/// <summary>
/// With no properties, this body serializes to an empty JSON object, {}.
/// </summary>
public sealed record MoveActiveWindowBody();
