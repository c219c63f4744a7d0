/*
 * Cursor update sent as JSON: JsonPropertyName fixes each wire name, so C# renames or naming
 * policies don't change them. ShapePngBase64 is null when the constructor call omits it.
 */
using System.Text.Json.Serialization;

namespace Scry.Core.Protocol;

public sealed record CursorUpdateEvent(
    [property: JsonPropertyName("cursorId")] long CursorId,
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y,
    [property: JsonPropertyName("visible")] bool Visible,
    [property: JsonPropertyName("hotspotX")] int HotspotX,
    [property: JsonPropertyName("hotspotY")] int HotspotY,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("shapePngBase64")] string? ShapePngBase64 = null);
