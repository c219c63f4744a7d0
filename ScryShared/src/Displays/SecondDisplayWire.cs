using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Scry.Shared.Ipc;

namespace Scry.Shared.Displays;

/// <summary>
/// This is the second-display subprotocol. It rides the main control channel as system messages.
/// <c>second_display_request</c> is the second window asking the host to start or stop sharing a display;
/// <c>second_display_state</c> is the host answering with what it did.
/// </summary>
public static class SecondDisplayWire
{
    /// <summary>What the second window asks the host for.</summary>
    public const string RequestEvent = "second_display_request";

    /// <summary>What the host answers with.</summary>
    public const string StateEvent = "second_display_state";

    /// <summary>The slot a second display rides.</summary>
    public const int SecondSlot = 2;

    public static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The stream id the second display's video rides under, kept distinct from the primary
    /// display's stream.
    /// </summary>
    public const string StreamId = "scry-stream-2";

    /// <summary>
    /// The video track id given to the second display's track, so it can be told apart from the
    /// primary display's track.
    /// </summary>
    public const string TrackId = "scry-screen-2";

    /// <summary>
    /// Reads a <c>system</c> message into a request, or <c>null</c> when it is not one. A malformed
    /// display id or screen yields an invalid request carrying its detail code. Whether a display is
    /// on the inventory is not decided here.
    /// </summary>
    public static SecondDisplayRequest? ParseRequest(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) return null;
        if (!payload.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String || type.GetString() != "system") return null;
        if (!payload.TryGetProperty("event", out var eventName) || eventName.ValueKind != JsonValueKind.String || eventName.GetString() != RequestEvent) return null;
        // A missing or non-boolean "on" means the message is not a request at all, so it yields
        // null rather than an invalid request.
        if (!payload.TryGetProperty("on", out var on) || (on.ValueKind != JsonValueKind.True && on.ValueKind != JsonValueKind.False)) return null;

        // A close needs no display id or screen, so any such fields are ignored.
        if (on.ValueKind == JsonValueKind.False) return SecondDisplayRequest.Close;

        int? displayId = null;
        if (payload.TryGetProperty("displayID", out var display) && display.ValueKind != JsonValueKind.Null)
        {
            // Whole, positive and within Int32 range; NaN and infinities are refused.
            if (display.ValueKind != JsonValueKind.Number
                || !display.TryGetDouble(out var raw)
                || !double.IsFinite(raw)
                || raw is < 1 or > int.MaxValue
                || Math.Round(raw) != raw)
            {
                // A bad display id maps to the capture detail, whose sentence is the generic
                // "Couldn't show that display right now."
                return SecondDisplayRequest.Invalid(SecondDisplayDetail.Capture);
            }
            // The checks above make this cast exact: raw is whole and between 1 and int.MaxValue.
            displayId = (int)raw;
        }

        HostDisplayClientScreen? screen = null;
        if (payload.TryGetProperty("virtual", out var virt) && virt.ValueKind != JsonValueKind.Null)
        {
            // A present but malformed screen refuses the whole request instead of falling back to
            // no screen.
            if (!TryReadScreen(virt, out var parsed)) return SecondDisplayRequest.Invalid(SecondDisplayDetail.InvalidScreen);
            screen = parsed;
        }

        return SecondDisplayRequest.Open(displayId, screen);
    }

    /// <summary>
    /// Wide and tall whole and within a virtual display's bounds, scale finite, positive and at most 4.
    /// </summary>
    private static bool TryReadScreen(JsonElement el, out HostDisplayClientScreen screen)
    {
        screen = default;
        if (el.ValueKind != JsonValueKind.Object) return false;
        if (!TryReadSide(el, "width", out var width) || !TryReadSide(el, "height", out var height)) return false;
        // An absent or null scale means 1.
        double scale = 1;
        if (el.TryGetProperty("scale", out var raw) && raw.ValueKind != JsonValueKind.Null)
        {
            // A non-numeric scale is malformed.
            if (raw.ValueKind != JsonValueKind.Number || !raw.TryGetDouble(out scale) || !double.IsFinite(scale) || scale <= 0 || scale > 4) return false;
        }
        screen = new HostDisplayClientScreen(width, height, scale);
        return true;
    }

    private static bool TryReadSide(JsonElement el, string name, out int side)
    {
        side = 0;
        if (!el.TryGetProperty(name, out var raw) || raw.ValueKind != JsonValueKind.Number) return false;
        if (!raw.TryGetDouble(out var value) || !double.IsFinite(value)) return false;
        // Halves round away from zero.
        var rounded = Math.Round(value, MidpointRounding.AwayFromZero);
        // Sides run from 1 to 16384 after rounding.
        if (rounded <= 0 || rounded > 16384) return false;
        side = (int)rounded;
        return true;
    }

    /// <summary>
    /// Every state that leaves the host describes the display it is showing, so a second window that
    /// missed a change still compares and heals itself.
    /// </summary>
    public static Dictionary<string, object?> BuildState(SecondDisplayState state)
    {
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["on"] = state.On,
            ["ok"] = state.Ok
        };
        // Display fields are sent only when the state is on and names a display; an on state
        // without a display id carries just on and ok.
        if (state.On && state.DisplayId is { } displayId)
        {
            body["displayID"] = displayId;
            body["virtual"] = state.Virtual;
            // A missing mid travels as an empty string so the field is always present alongside
            // displayID.
            body["mid"] = state.Mid ?? string.Empty;
            body["width"] = state.Width;
            body["height"] = state.Height;
            body["pixelWidth"] = state.PixelWidth;
            body["pixelHeight"] = state.PixelHeight;
        }
        // Unknown detail codes still produce a sentence, since Text falls back to the capture
        // sentence.
        if (state.DetailCode is not null) body["detail"] = SecondDisplayDetail.Text(state.DetailCode);
        return body;
    }

    /// <summary>
    /// The inventory of host displays, plus which one the second window shows. The active display rides
    /// <c>activeDisplayID</c>; <c>secondDisplayID</c> is only present when the second window shows one.
    /// </summary>
    /// <remarks>
    /// <paramref name="virtualDisplayId"/> marks the virtual display: it is listed as "Second display"
    /// and flagged <c>virtual</c>.
    /// </remarks>
    public static Dictionary<string, object?> BuildInventory(
        DisplayInventoryBody inventory,
        int? secondDisplayId,
        int? virtualDisplayId = null)
    {
        var displays = inventory.Displays.Select(display =>
        {
            // When virtualDisplayId is null this comparison is false for every display, so nothing
            // is flagged virtual.
            var isVirtual = display.Id == virtualDisplayId;
            var row = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["id"] = display.Id,
                ["name"] = isVirtual ? "Second display" : display.Name,
                ["width"] = display.Width,
                ["height"] = display.Height
            };
            if (isVirtual) row["virtual"] = true;
            // Position is sent only when both coordinates are known; one alone is dropped.
            if (display.X is { } x && display.Y is { } y) { row["x"] = x; row["y"] = y; }
            if (display.Primary) row["main"] = true;
            return row;
        }).ToArray();

        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["activeDisplayID"] = inventory.ActiveDisplayId,
            ["displays"] = displays
        };
        // A null second display omits the field entirely instead of sending null.
        if (secondDisplayId is not null) body["secondDisplayID"] = secondDisplayId;
        return body;
    }

    /// <summary>
    /// Which slot a switch means: 1 is the main window, 2 is the second. A missing field means 1.
    /// Anything else is unknown and yields <c>null</c>, so the caller can refuse it rather than guess.
    /// </summary>
    public static int? SwitchSlot(JsonElement payload)
    {
        // An absent or null slot means the main window, so older senders keep working.
        if (!payload.TryGetProperty("slot", out var slot) || slot.ValueKind == JsonValueKind.Null) return 1;
        // TryGetDouble reads "1" and "1.0" alike, where TryGetInt32 read only the first.
        if (slot.ValueKind != JsonValueKind.Number || !slot.TryGetDouble(out var value)) return null;
        // Any other number, including 1.5 or 0, yields null.
        return value == 1 ? 1
            : value == SecondSlot ? SecondSlot
            : null;
    }

    /// <summary>
    /// The failure answer for a switch, echoing the slot so the second window can tell its own failure
    /// from the main window's: slot 1 travels as a missing field.
    /// </summary>
    public static Dictionary<string, object?> SwitchFailed(string message, int slot)
    {
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["message"] = message
        };
        // Slot 1 is left out, so a failure without a slot field reads as the main window's.
        if (slot == SecondSlot) body["slot"] = SecondSlot;
        return body;
    }
}
