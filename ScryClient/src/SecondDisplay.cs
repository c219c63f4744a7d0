using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Scry.Client;

/// <summary>Where the second-display window stands.</summary>
public enum SecondDisplayPhase
{
    Closed,
    Opening,
    Showing,
    Failed,
}

/// <summary>Which viewer a video transceiver's frames go to.</summary>
public enum VideoRoute
{
    Main,
    Second,
    Drop,
}

/// <summary>
/// The host's <c>second_display_state</c> reading. <paramref name="Ok"/> is true unless the host
/// refused; <paramref name="Detail"/> is the host's sentence for a refusal.
/// </summary>
public sealed record SecondDisplayState(
    bool On,
    bool Ok,
    int? DisplayId,
    bool Virtual,
    string? Mid,
    int Width,
    int Height,
    int PixelWidth,
    int PixelHeight,
    string? Detail)
{
    /// <summary>Showing only once a track is named; on and ok alone can't yet be matched to a picture.</summary>
    public bool Showing => On && Ok && Mid is not null;
}

/// <summary>What a display inventory adds for the second window: the display it shows, and which listed displays are virtual.</summary>
public sealed record SecondDisplayInventory(int? SecondDisplayId, IReadOnlyList<int> VirtualIds)
{
    public static readonly SecondDisplayInventory None = new(null, Array.Empty<int>());
}

/// <summary>
/// The second-display rules and wire shapes the session and its window share: when the window can
/// open, what it sends, and how the host's readings are read.
/// </summary>
public static class SecondDisplay
{
    public const string Feature = "second_display_v1";
    public const string VirtualFeature = "virtual_display_v1";
    public const string RequestEvent = "second_display_request";

    /// <summary>The slot the second window's picture and input ride; slot 1 is the main window.</summary>
    public const int Slot = 2;

    /// <summary>Longest mid kept from a reading.</summary>
    private const int MaxMid = 32;

    /// <summary>Largest scale a created screen may ask for.</summary>
    private const double MaxScale = 4;

    /// <summary>How long an open or a switch is waited for before the window says it couldn't.</summary>
    public static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(10);

    /// <summary>How long a second-display pill stays, as long as the display picker's.</summary>
    public static readonly TimeSpan PillDuration = ViewerDisplayPicker.PillDuration;

    public const string CouldNotConnect = "The second window couldn't connect.";
    public const string VirtualName = "Second display";

    /// <summary>The host shares a second display, and has either a display for it or can create one.</summary>
    public static bool CanShow(IReadOnlyCollection<string>? features, int displayCount)
        => HostResolution.HasToken(features, Feature) && (displayCount >= 2 || HostResolution.HasToken(features, VirtualFeature));

    public static bool ShouldResendAfterHostInfo(bool open, IReadOnlyCollection<string>? features)
        => open && HostResolution.HasToken(features, Feature);

    public static bool HostStoppedSharing(bool open, IReadOnlyCollection<string>? features)
        => open && !HostResolution.HasToken(features, Feature);

    /// <summary>
    /// The open request, or null when the host doesn't share a second display. The screen to create
    /// rides only when the request creates one (no id, or a virtual target), the screen is usable, and
    /// the host can create displays.
    /// </summary>
    public static IReadOnlyDictionary<string, object?>? BuildOpenRequest(
        IReadOnlyCollection<string>? features, int? displayId, bool targetIsVirtual, ClientScreen? screen)
    {
        if (!HostResolution.HasToken(features, Feature)) return null;
        var request = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["type"] = "system",
            ["event"] = RequestEvent,
            ["on"] = true,
            // Always present on an open: an explicit null asks the host to choose or create.
            ["displayID"] = displayId,
        };
        bool create = displayId is null || targetIsVirtual;
        if (create && HostResolution.HasToken(features, VirtualFeature) && ValidVirtual(screen) is { } s)
        {
            request["virtual"] = new Dictionary<string, object?> { ["width"] = s.Width, ["height"] = s.Height, ["scale"] = s.Scale };
        }
        return request;
    }

    /// <summary>What closing the second window sends: type, event and on only.</summary>
    public static IReadOnlyDictionary<string, object?> BuildCloseRequest() => new Dictionary<string, object?>(StringComparer.Ordinal)
    {
        ["type"] = "system",
        ["event"] = RequestEvent,
        ["on"] = false,
    };

    /// <summary>Moves the display shown in the second window's slot.</summary>
    public static IReadOnlyDictionary<string, object?> BuildSlotSwitch(int displayId) => new Dictionary<string, object?>(StringComparer.Ordinal)
    {
        ["type"] = "system",
        ["event"] = "display_switch_request",
        ["displayID"] = displayId,
        ["slot"] = Slot,
    };

    /// <summary>A keyframe request for the second window's own picture.</summary>
    public static string BuildKeyframeRequest(string reason) => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["type"] = "request_keyframe",
        ["reason"] = reason,
        ["slot"] = Slot,
    });

    /// <summary>An input payload tagged with the slot it belongs to.</summary>
    public static object WithSlot(object payload, int slot)
    {
        var json = JsonSerializer.SerializeToNode<object>(payload) as JsonObject ?? new JsonObject();
        json["slot"] = slot;
        return json;
    }

    /// <summary>The slot a message names; a missing or unreadable slot is the main window's, 1.</summary>
    public static int SlotOf(JsonElement payload)
        => payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("slot", out var el)
           && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var slot) ? slot : 1;

    /// <summary>A screen fit to create: usable, whole sides up to 16384, scale at most 4; else null.</summary>
    private static ClientScreen? ValidVirtual(ClientScreen? screen)
    {
        if (!HostResolution.IsUsable(screen)) return null;
        var s = screen!.Value;
        if (s.Width > 16_384 || s.Height > 16_384 || s.Scale > MaxScale) return null;
        return s;
    }

    /// <summary>Reads the host's reading, or null when the payload isn't one, so a garbled report is dropped.</summary>
    public static SecondDisplayState? ParseState(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object) return null;
        if (!m.TryGetProperty("on", out var on) || on.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
        string? detail = null;
        if (m.TryGetProperty("detail", out var el) && el.ValueKind == JsonValueKind.String)
        {
            var value = (el.GetString() ?? string.Empty).Trim();
            if (value.Length > 300) value = value[..300];
            detail = value.Length > 0 ? value : null;
        }
        // Only a plain false is a refusal; absent or garbled reads as ok.
        bool ok = !(m.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False);
        bool isVirtual = m.TryGetProperty("virtual", out var v) && v.ValueKind == JsonValueKind.True;
        return new SecondDisplayState(on.ValueKind == JsonValueKind.True, ok, IdOf(m, "displayID"), isVirtual, MidOf(m),
            Side(m, "width"), Side(m, "height"), Side(m, "pixelWidth"), Side(m, "pixelHeight"), detail);
    }

    /// <summary>The second display an inventory names and the ids of its virtual displays.</summary>
    public static SecondDisplayInventory ParseInventory(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object) return SecondDisplayInventory.None;
        var ids = new List<int>();
        if (m.TryGetProperty("displays", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var display in list.EnumerateArray())
            {
                if (display.ValueKind == JsonValueKind.Object && display.TryGetProperty("virtual", out var v) && v.ValueKind == JsonValueKind.True
                    && IdOf(display, "id") is int id)
                    ids.Add(id);
            }
        }
        return new SecondDisplayInventory(IdOf(m, "secondDisplayID"), ids);
    }

    public static string FailureText(SecondDisplayState? state) => state?.Detail ?? CouldNotConnect;

    /// <summary>Virtual displays and a missing one are "Second display"; the rest keep the picker's name.</summary>
    public static string DisplayName(RemoteDisplay? display, IReadOnlyCollection<int> virtualIds)
        => display is null || virtualIds.Contains(display.Id) ? VirtualName : ViewerDisplayPicker.NameOf(display);

    /// <summary>The line shown while the window is set up: the expected display's name, or "Adding a display…" for one still to be made.</summary>
    public static string OpeningText(IReadOnlyList<RemoteDisplay> displays, int? mainDisplayId, int? pickedId, IReadOnlyCollection<int> virtualIds)
    {
        var target = displays.FirstOrDefault(d => pickedId is int picked ? d.Id == picked : d.Id != mainDisplayId && !virtualIds.Contains(d.Id));
        return target is null || virtualIds.Contains(target.Id) ? "Adding a display…" : $"Opening {DisplayName(target, virtualIds)}…";
    }

    /// <summary>A choice is only worth offering with three displays or more.</summary>
    public static bool PickerShown(int displayCount) => displayCount >= 3;

    public static string Title(string? deviceName, string displayName) => $"{DeviceName(deviceName)} – {displayName}";

    public static string Tooltip(string? deviceName) => $"Open another of {DeviceName(deviceName)}'s displays in a new window";

    /// <summary>A blank device name reads as a generic phrase, so no title or tooltip has an empty name.</summary>
    private static string DeviceName(string? deviceName) => string.IsNullOrWhiteSpace(deviceName) ? "the other computer" : deviceName.Trim();

    /// <summary>Each video section's mid in SDP order; a section without one is <c>#N</c>, N counting video sections.</summary>
    public static IReadOnlyList<string> VideoMids(string? sdp)
    {
        var mids = new List<string>();
        if (string.IsNullOrEmpty(sdp)) return mids;
        bool inVideo = false;
        string? current = null;
        void Close()
        {
            if (inVideo) mids.Add(current ?? $"#{mids.Count}");
        }
        foreach (var raw in sdp.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                Close();
                inVideo = line.StartsWith("m=video", StringComparison.Ordinal);
                current = null;
            }
            else if (inVideo && current is null && line.StartsWith("a=mid:", StringComparison.Ordinal))
            {
                var value = line[6..].Trim();
                if (value.Length > 0) current = value;
            }
        }
        Close();
        return mids;
    }

    private static int Side(JsonElement m, string name)
    {
        if (!m.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Number || !el.TryGetDouble(out var value) || !double.IsFinite(value)) return 0;
        return (int)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 0, 16_384);
    }

    private static int? IdOf(JsonElement m, string name)
        => m.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var id) ? id : null;

    /// <summary>A numeric mid is read as invariant text so 3 and "3" match the SDP's mids.</summary>
    private static string? MidOf(JsonElement m)
    {
        if (!m.TryGetProperty("mid", out var el)) return null;
        if (el.ValueKind == JsonValueKind.Number) return el.TryGetInt64(out var value) ? value.ToString(CultureInfo.InvariantCulture) : null;
        if (el.ValueKind != JsonValueKind.String) return null;
        var text = (el.GetString() ?? string.Empty).Trim();
        return text.Length is > 0 and <= MaxMid ? text : null;
    }
}
