using System.Text.Json;
using Scry.Shared.Ipc;

namespace Scry.Shared.Input;

/// <summary>
/// Canonical input envelopes for preview-route IPC (DR-053, DR-054). UI, admin, and agent must
/// use the same wire names and payload keys so routed key handling cannot diverge across layers.
/// </summary>
public static class InputEventWire
{
    public const string TextInputType = "text-input";
    public const int InvalidSlot = -1;

    /// <summary>Event types accepted on <see cref="Ipc.IpcType.InputEvent"/> for preview routing.</summary>
    public static readonly IReadOnlySet<string> EventTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "mouse-move", "mouse-down", "mouse-up", "mouse-scroll",
        "key-down", "key-up",
        "reset-input-state",
        "text-input",
    };

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Mouse-Move" is not an input event type.
    /// </summary>
    public static bool IsInputEventType(string type) => type is not null && EventTypes.Contains(type);

    /// <summary>Parse the canonical input-event payload.</summary>
    public static InputEventBody FromJson(string eventType, JsonElement payload) =>
        new(
            eventType,
            TryGetDouble(payload, "x"),
            TryGetDouble(payload, "y"),
            MouseButtonWire.Normalize(payload, "button"),
            TryGetDouble(payload, "dx"),
            TryGetDouble(payload, "dy"),
            TryGetInt(payload, "keyCode"),
            TryGetInt(payload, "modifiers"),
            eventType == TextInputType ? TryGetString(payload, "text") : null,
            IsPointerEvent(eventType) ? ReadSlot(payload) : null);

    public static bool IsPointerEvent(string eventType) =>
        eventType is "mouse-move" or "mouse-down" or "mouse-up" or "mouse-scroll";

    /// <summary>Missing or null slot yields null; a slot that is not an integer yields <see cref="InvalidSlot"/>.</summary>
    public static int? ReadSlot(JsonElement payload)
    {
        if (!payload.TryGetProperty("slot", out var slot) || slot.ValueKind == JsonValueKind.Null)
            return null;
        if (slot.ValueKind == JsonValueKind.Number && slot.TryGetInt32(out var value))
            return value;
        return InvalidSlot;
    }

    public static string? TryGetString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String)
            return null;
        return prop.GetString();
    }

    public static double? TryGetDouble(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.Number)
            return null;
        return prop.GetDouble();
    }

    public static int? TryGetInt(JsonElement el, string name)
    {
        // Numbers that are fractional or outside the Int32 range give null, the same as a missing
        // key. For example, keyCode 65.5 gives null.
        if (!el.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.Number || !prop.TryGetInt32(out var value))
            return null;
        return value;
    }
}
