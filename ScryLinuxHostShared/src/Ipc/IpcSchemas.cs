/*
 * Defines the JSON bodies of inter-process messages as immutable records, with each property bound
 * to a fixed camelCase JSON name. InputEventBody is the only record with logic: it reads a loosely
 * typed client payload into typed optional fields, then writes those fields back out as a compact
 * JSON element. The other records only carry values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScryLinuxHost.Shared.Ipc;

public sealed record SetCursorModeBody(
    [property: JsonPropertyName("pointerInVideo")] bool PointerInVideo,
    [property: JsonPropertyName("sendUpdates")] bool SendUpdates);

public sealed record SwitchDisplayBody(
    [property: JsonPropertyName("id")] string Id);

public sealed record ListDisplaysBody();

public sealed record InputEventBody(
    [property: JsonPropertyName("eventType")] string EventType,
    [property: JsonPropertyName("x")] double? X,
    [property: JsonPropertyName("y")] double? Y,
    [property: JsonPropertyName("button")] string? Button,
    [property: JsonPropertyName("dx")] double? Dx,
    [property: JsonPropertyName("dy")] double? Dy,
    [property: JsonPropertyName("keyCode")] int? KeyCode,
    [property: JsonPropertyName("modifiers")] int? Modifiers = null,
    [property: JsonPropertyName("text")] string? Text = null,
    [property: JsonPropertyName("slot")] int? Slot = null)
{
    /// <summary>
    /// The event type comes from the caller, not the payload. A field is kept only when it exists
    /// and has the expected JSON kind, so "x":"10" (a string) becomes null instead of throwing.
    /// </summary>
    public static InputEventBody FromClientPayload(string type, JsonElement payload) =>
        new(
            type,
            TryDouble(payload, "x"),
            TryDouble(payload, "y"),
            payload.TryGetProperty("button", out var b) && b.ValueKind == JsonValueKind.String ? b.GetString() : null,
            TryDouble(payload, "dx"),
            TryDouble(payload, "dy"),
            TryInt(payload, "keyCode"),
            TryInt(payload, "modifiers"),
            payload.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null,
            TryInt(payload, "slot"));

    /// <summary>
    /// Only non-null fields are written and EventType is left out, so X=5 with Y null produces
    /// {"x":5}.
    /// </summary>
    public JsonElement ToInjectorPayload()
    {
        var d = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (X is not null) d["x"] = X.Value;
        if (Y is not null) d["y"] = Y.Value;
        if (Button is not null) d["button"] = Button;
        if (Dx is not null) d["dx"] = Dx.Value;
        if (Dy is not null) d["dy"] = Dy.Value;
        if (KeyCode is not null) d["keyCode"] = KeyCode.Value;
        if (Modifiers is not null) d["modifiers"] = Modifiers.Value;
        if (Text is not null) d["text"] = Text;
        if (Slot is not null) d["slot"] = Slot.Value;
        return JsonSerializer.SerializeToElement(d);
    }

    private static double? TryDouble(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>
    /// The value must also fit in Int32 as a whole number, so 1.5 or 3000000000 give null instead
    /// of an exception.
    /// </summary>
    private static int? TryInt(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
}

public sealed record ClipboardSetBody(
    [property: JsonPropertyName("text")] string Text);

public sealed record HeartbeatBody(
    [property: JsonPropertyName("seq")] long Seq);

public sealed record ForceReinitCaptureBody();

/// <summary>
/// Slot is optional and defaults to null when the caller leaves it out.
/// </summary>
public sealed record ForceKeyframeBody(
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("slot")] int? Slot = null);
