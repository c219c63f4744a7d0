using System.Text.Json.Serialization;

namespace Scry.Shared.Ipc;

/// <summary>Body for requests/prepare-session (Worker→Child).</summary>
public sealed record PrepareSessionBody([property: JsonPropertyName("clientEmail")] string ClientEmail);

/// <summary>Body for requests/start-capture (Worker→Child).</summary>
public sealed record StartCaptureBody(
    [property: JsonPropertyName("codec")] string Codec,
    [property: JsonPropertyName("fps")] int Fps,
    [property: JsonPropertyName("maxDimension")] int MaxDimension,
    [property: JsonPropertyName("maxBitrateBps")] int MaxBitrateBps,
    [property: JsonPropertyName("displayId")] int? DisplayId,
    [property: JsonPropertyName("slot")] int? Slot = null);

/// <summary>Body for request/stop-capture (Worker→Child). Reason is "client-left" or "server-shutdown".</summary>
public sealed record StopCaptureBody(
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("slot")] int? Slot = null);

/// <summary>Body for request/switch-display (Worker→Child).</summary>
public sealed record SwitchDisplayBody([property: JsonPropertyName("displayId")] int DisplayId);

/// <summary>Body for request/move-active-window (Worker→Child). Carries no fields.</summary>
public sealed record MoveActiveWindowBody;

/// <summary>Body for request/set-cursor-mode (Worker→Child). Toggled by the client via DC control channel.</summary>
public sealed record SetCursorModeBody(
    [property: JsonPropertyName("localCursor")] bool LocalCursor);

/// <summary>Broadcast notification (worker→all children) carrying a cursor position or shape update.</summary>
public sealed record CursorUpdateBody(
    [property: JsonPropertyName("cursorId")] long CursorId,
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y,
    [property: JsonPropertyName("visible")] bool Visible,
    [property: JsonPropertyName("hotspotX")] int HotspotX,
    [property: JsonPropertyName("hotspotY")] int HotspotY,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("shapePngBase64")] string ShapePngBase64);

/// <summary>Body for request/set-quality (Worker→Child). Unicast to one child's slot.</summary>
public sealed record SetQualityBody(
    [property: JsonPropertyName("fps")] int Fps,
    [property: JsonPropertyName("maxDimension")] int MaxDimension,
    [property: JsonPropertyName("maxBitrateBps")] int MaxBitrateBps);
