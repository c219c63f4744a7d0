using System.Text.Json;

namespace Scry.Shared.Session;

/// <summary>
/// The viewer's one-way desired-stream control update and the host's receiver-grounded acknowledgement.</summary>
/// <remarks>
/// On "applied" the ack means the host MUST say so: every implementation that puts the cursor in the
/// video must reset the cursor message layer, or it renders twice.
/// </remarks>
public static class StreamSettingsWire
{
    /// <summary>Host→viewer frame event echoing whether the requested settings were accepted.</summary>
    public const string AckEvent = "stream_settings_ack";

    /// <summary>The host default for whether the OS cursor is composed into the video: yes, and
    /// only the viewer's EXPLICIT local-cursor advertisement turns it off — silence and absent
    /// capabilities both mean "embedded".</summary>
    public const bool WindowsHostDefaultPointerInVideo = true;

    /// <summary>
    /// Joined-message / ack payload arrives pre-bridged or direct; read the settings object with
    /// one level of "settings" wrapping.
    /// </summary>
    public static JsonElement SettingsOf(JsonElement payload)
    {
        // Only one level is unwrapped; a non-object "settings" member leaves the whole payload as
        // the settings.
        return payload.ValueKind == JsonValueKind.Object
               && payload.TryGetProperty("settings", out var inner)
               && inner.ValueKind == JsonValueKind.Object
            ? inner
            : payload;
    }

    /// <summary>Reads the viewer's requested showCursor from a desired settings JSON object.</summary>
    public static bool ReadShowCursor(JsonElement settings)
    {
        // Only a JSON true counts; "true" as a string, 1 or a missing member all read as false.
        return settings.ValueKind == JsonValueKind.Object
               && settings.TryGetProperty("showCursor", out var value)
               && value.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Resolve whether the OS pointer is composed into the outbound video. Viewer asks for the
    /// cursor → true; viewer says local → false; otherwise the host default. Pure so receivers and
    /// tests share one rule.
    /// </summary>
    public static bool PointerInVideo(bool showCursorRequested, bool clientAdvertisedLocalCursor, bool hostDefault)
    {
        // The viewer's request takes precedence over its local-cursor advertisement when both are
        // set.
        if (showCursorRequested)
        {
            return true;
        }

        if (clientAdvertisedLocalCursor)
        {
            return false; // explicit local advertisement only — never inferred from fallback silence
        }

        return hostDefault;
    }

    /// <summary>True when a client that advertised local drawing should receive cursor JSON (host did not embed).</summary>
    public static bool SendCursorUpdates(bool clientAdvertisedLocalCursor, bool pointerInVideo)
    {
        // No cursor JSON goes to a viewer that never advertised local drawing, even when the
        // pointer is not in the video.
        return clientAdvertisedLocalCursor && !pointerInVideo;
    }

    /// <summary>
    /// The ack payload. The host sends the actual effective values — never the viewer's desired
    /// values optimistically. <paramref name="fps"/>, <paramref name="maxDimension"/> and
    /// <paramref name="maxBitrateBps"/> are the values in force at the instant of the ack;
    /// <paramref name="pointerInVideo"/> is reported as <c>showCursor</c>.
    /// </summary>
    public static Dictionary<string, object?> BuildAck(
        bool accepted,
        IReadOnlyList<string> notes,
        int fps,
        int maxDimension,
        int maxBitrateBps,
        bool pointerInVideo)
    {
        // showCursor echoes the effective pointerInVideo, not the viewer's request, so the viewer
        // learns whether to drop its own cursor layer.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["accepted"] = accepted,
            ["notes"] = notes,
            ["fps"] = fps,
            ["maxDimension"] = maxDimension,
            ["maxBitrateBps"] = maxBitrateBps,
            ["showCursor"] = pointerInVideo,
        };
    }
}
