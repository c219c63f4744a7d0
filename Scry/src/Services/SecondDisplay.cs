using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Linq;

namespace Scry.Services;

/// <summary>Which of the Mac's displays the Windows app may put in a second window of its own, and what that window looks like before the picture arrives.</summary>
/// <remarks>
/// The host does the work; this side asks for a display, builds a window for it, and reads back whether it's usable.
/// The request and the report of how it turned out both travel the input channel as system events.
/// </remarks>
public static class SecondDisplay
{
    /// <summary>
    /// Host feature token for second-display support, checked by every request and by CanShow.
    /// </summary>
    public const string Feature = "second_display_v1";
    /// <summary>The host capability for creating a display of its own when there is no second one to show.</summary>
    public const string VirtualFeature = "virtual_display_v1";
    /// <summary>
    /// Event names for the outgoing request and the incoming report; ParseState accepts only
    /// StateEvent.
    /// </summary>
    public const string RequestEvent = "second_display_request";
    public const string StateEvent = "second_display_state";

    /// <summary>The slot a second window's picture arrives in, so it can be told apart from the frames the other window is showing.</summary>
    public const int Slot = 2;

    /// <summary>A window's size when its screen can't be worked out, and the ceiling on what's asked for from the one it's created on. The work area is what actually bounds it.</summary>
    public const double DefaultWidth = 1280;
    public const double DefaultHeight = 800;
    /// <summary>
    /// Longest mid accepted from a report.
    /// </summary>
    const int MaxMid = 32;
    /// <summary>
    /// Largest scale a created screen may ask for.
    /// </summary>
    const double MaxScale = 4;

    /// <summary>How long a request is waited for before the window says it couldn't open.</summary>
    public static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(10);

    /// <summary>How long to wait after a screen change is reported before asking for the list of displays.</summary>
    public static readonly TimeSpan ScreenSettle = TimeSpan.FromSeconds(1);

    /// <summary>How long a virtual display is left standing before it's taken down.</summary>
    public static readonly TimeSpan RetiredGrace = TimeSpan.FromSeconds(2);

    /// <summary>Whether the second window can be opened — the host sharing, and either a display for it to go in or one it can create itself.</summary>
    public static bool CanShow(IReadOnlyCollection<string> features, int displayCount)
        => HostResolution.HasToken(features, Feature) && (displayCount >= 2 || HostResolution.HasToken(features, VirtualFeature));

    /// <summary>Whether an open window's request should be sent again once the host reports in, which it should only while the host still offers a second display.</summary>
    public static bool ShouldResendAfterHostInfo(bool open, IReadOnlyCollection<string> features)
        => open && HostResolution.HasToken(features, Feature);

    /// <summary>Whether an open window should say the other side has stopped sharing. Only while one is open, so nothing is announced when no window is showing.</summary>
    public static bool HostStoppedSharing(bool open, IReadOnlyCollection<string> features)
        => open && !HostResolution.HasToken(features, Feature);

    /// <summary>A second window's screen, checked before it's used: whole points, a positive size no larger than 16384, and a scale no larger than the ceiling. Null if it isn't one.</summary>
    public static HostResolution.ClientScreen? ValidVirtual(HostResolution.ClientScreen? screen)
    {
        if (!HostResolution.IsUsable(screen)) return null;
        // Sides are rounded half away from zero before the range check, so 1279.5 becomes 1280. A
        // side that rounds to 0 is rejected.
        var width = Math.Round(screen!.Width, MidpointRounding.AwayFromZero);
        var height = Math.Round(screen.Height, MidpointRounding.AwayFromZero);
        if (width <= 0 || height <= 0 || width > 16_384 || height > 16_384) return null;
        // Only the upper bound of the scale is checked here. Anything else about it is left to
        // IsUsable.
        if (screen.Scale > MaxScale) return null;
        return new HostResolution.ClientScreen(width, height, screen.Scale);
    }

    /// <summary>
    /// What asking for a second display sends: the display that should be behind it, and the screen to create when there is none to use, carried only while the host has said it can create one.
    /// <para>
    /// <paramref name="targetIsVirtual"/> marks a target the app created itself, for which the screen to create is sent as well.
    /// </para></summary>
    public static SecondDisplay.Request? BuildOpenRequest(IReadOnlyCollection<string> features, int? displayId, HostResolution.ClientScreen? screen, bool targetIsVirtual = false)
    {
        if (!HostResolution.HasToken(features, Feature)) return null;
        var create = displayId is null || targetIsVirtual;
        var valid = ValidVirtual(screen);
        // The screen to create is sent only when all three hold: the request creates a display (no
        // id, or a virtual target), the screen passes ValidVirtual, and the host offers
        // VirtualFeature. Otherwise the key is left out and the host is only asked for an existing
        // display.
        var virtualScreen = create && valid is not null && HostResolution.HasToken(features, VirtualFeature) ? valid : null;
        return new Request(true, displayId, virtualScreen);
    }

    /// <summary>What closing the second window sends.</summary>
    public static SecondDisplay.Request BuildCloseRequest() => new(false, null, null);

    /// <summary>
    /// Moves the display shown in the second window's slot, as distinct from the main window's.
    /// </summary>
    public static string BuildSlotSwitch(int displayId) =>
        $$"""{"type":"system","event":"display_switch_request","displayID":{{displayId.ToString(CultureInfo.InvariantCulture)}},"slot":{{Slot}}}""";

    /// <summary>A keyframe request for the new window's own picture, so a still screen doesn't stay black.</summary>
    public static string BuildKeyframeRequest() =>
        $$"""{"type":"request_keyframe","reason":"second_display_open","slot":{{Slot}}}""";

    /// <summary>
    /// Reads a width or height from a state report as a whole number of points or pixels.
    /// </summary>
    static int Side(JsonElement m, string name)
    {
        if (!m.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Number) return 0;
        if (!el.TryGetDouble(out var value) || !double.IsFinite(value)) return 0;
        // A missing, non-numeric or non-finite side reads as 0, and the rest is rounded and
        // clamped to 0–16384. So 1919.5 gives 1920 and -5 gives 0, and a bad size never fails the
        // whole report.
        return (int)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 0, 16_384);
    }

    /// <summary>
    /// Reads an optional display id, null when it's absent or not a whole int.
    /// </summary>
    static int? IdOf(JsonElement m, string name)
    {
        if (!m.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Number) return null;
        // Fractional or out-of-range ids read as null, the same as a missing one, rather than
        // being truncated to another display's id.
        return el.TryGetInt32(out var id) ? id : (int?)null;
    }

    /// <summary>
    /// Reads the track identity a state report names, used to find the second window's picture.
    /// </summary>
    static string? MidOf(JsonElement m)
    {
        if (!m.TryGetProperty("mid", out var el)) return null;
        // A numeric mid is turned into invariant text so that 3 and "3" compare equal with the
        // mids from VideoMidsFromSdp.
        if (el.ValueKind == JsonValueKind.Number) return el.TryGetInt64(out var value) ? value.ToString(CultureInfo.InvariantCulture) : null;
        if (el.ValueKind != JsonValueKind.String) return null;
        var text = (el.GetString() ?? string.Empty).Trim();
        // A blank mid, or one longer than MaxMid after trimming, is dropped. The report then has
        // no Mid, and IsShowing is false.
        return text.Length is > 0 and <= MaxMid ? text : null;
    }

    /// <summary>Reads the host's report of how a request turned out. Null when the payload isn't one of them, so a stray or garbled report is dropped rather than believed.</summary>
    public static SecondDisplay.State? ParseState(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object) return null;
        if (!m.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String || type.GetString() != "system") return null;
        if (!m.TryGetProperty("event", out var evt) || evt.ValueKind != JsonValueKind.String || evt.GetString() != StateEvent) return null;
        if (!m.TryGetProperty("on", out var on) || on.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
        string? detail = null;
        if (m.TryGetProperty("detail", out var el) && el.ValueKind == JsonValueKind.String)
        {
            var value = (el.GetString() ?? string.Empty).Trim();
            // Detail is trimmed first and then cut to 300 characters, and whitespace-only detail
            // becomes null so FailureText falls back to CouldNotConnect.
            if (value.Length > 300) value = value[..300];
            detail = value.Length > 0 ? value : null;
        }
        // Absent and anything other than a plain boolean both mean true: only a deliberate refusal is false, so a garbled value doesn't read as an answer it isn't.
        var ok = !m.TryGetProperty("ok", out var okEl) || okEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False) || okEl.ValueKind == JsonValueKind.True;
        return new State(on.ValueKind == JsonValueKind.True, ok, IdOf(m, "displayID"), m.TryGetProperty("virtual", out var v) && v.ValueKind == JsonValueKind.True, MidOf(m), Side(m, "width"), Side(m, "height"), Side(m, "pixelWidth"), Side(m, "pixelHeight"), detail);
    }

    public static SecondDisplay.State? ParseState(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return ParseState(doc.RootElement);
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like any other unreadable report and dropped.
            return null;
        }
    }

    /// <summary>The state to show when asking for something failed, whether the host refused it or stopped being there to answer.</summary>
    public static string FailureText(SecondDisplay.State? state) => state?.Detail ?? SecondDisplay.Strings.CouldNotConnect;

    /// <summary>What host_info adds for a second-display host: the display a second window is showing, and the ids of the listed displays that are virtual.</summary>
    public static SecondDisplay.Inventory InventoryFrom(JsonElement m)
    {
        var ids = new List<int>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("displays", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var display in list.EnumerateArray())
            {
                // An entry counts as virtual only if "virtual" is literally true and its id fits
                // in an int. Duplicates are kept as listed.
                if (display.ValueKind == JsonValueKind.Object && display.TryGetProperty("virtual", out var v) && v.ValueKind == JsonValueKind.True &&
                    display.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt32(out var value))
                    ids.Add(value);
            }
        }
        // A non-object payload yields no second display id. The virtual id list is then empty,
        // never null.
        return new Inventory(m.ValueKind == JsonValueKind.Object ? IdOf(m, "secondDisplayID") : null, ids);
    }

    /// <summary>A display's name, given the ids of the virtual displays: those, and a missing display, are called the second display; the rest keep the name the picker gives them.</summary>
    public static string DisplayName(RemoteDisplay display, IReadOnlyCollection<int> virtualIds)
        => display is null || virtualIds.Contains(display.Id) ? SecondDisplay.Strings.VirtualName : DisplayPicker.NameFor(display);

    /// <summary>The display a window being set up is expected to show: the picked one, else the first that is neither the main window's nor a virtual one.</summary>
    public static RemoteDisplay? ExpectedTarget(IReadOnlyList<RemoteDisplay> displays, int? mainDisplayId, int? pickedId, IReadOnlyCollection<int> virtualIds)
    {
        foreach (var candidate in displays)
        {
            // A picked id is matched on its own, with no fallback. If the picked display is no
            // longer listed, the result is null rather than some other display.
            var match = pickedId is int picked ? candidate.Id == picked : candidate.Id != mainDisplayId && !virtualIds.Contains(candidate.Id);
            if (match) return candidate;
        }
        return null;
    }

    /// <summary>The line to show while a window is being set up.</summary>
    public static string OpeningText(IReadOnlyList<RemoteDisplay> displays, int? mainDisplayId, int? pickedId, IReadOnlyCollection<int> virtualIds)
    {
        var target = ExpectedTarget(displays, mainDisplayId, pickedId, virtualIds);
        // A display that still has to be created, or a virtual one, has no name of its own to show yet.
        return target is null || virtualIds.Contains(target.Id) ? SecondDisplay.Strings.Adding : SecondDisplay.Strings.Opening(DisplayName(target, virtualIds));
    }

    /// <summary>Whether the list is worth offering a choice at all.</summary>
    public static bool PickerShown(int displayCount) => displayCount >= 3;

    /// <summary>The displays that can sit in the window being set up, each labelled, with the one the other window shows marked.</summary>
    public static IReadOnlyList<Choice> Choices(IReadOnlyList<RemoteDisplay> displays, int? otherWindowId, IReadOnlyCollection<int> virtualIds)
        => [.. displays.Select(d => new Choice(d.Id, DisplayName(d, virtualIds), d.Id == otherWindowId))];

    /// <summary>The displays the main window can offer, leaving out the one the second window holds.</summary>
    public static IReadOnlyList<RemoteDisplay> MainChoices(IReadOnlyList<RemoteDisplay> displays, int? secondWindowId)
    {
        // Without a second window the same list instance is handed back, not a copy.
        if (secondWindowId is not int id) return displays;
        return [.. displays.Where(d => d.Id != id)];
    }

    /// <summary>A monitor's size to ask the host to match, from the points its pixels measure and the scale it's drawn at.</summary>
    public static HostResolution.ClientScreen? ScreenOf(Monitor monitor)
        => HostResolution.ScreenFromMonitor(monitor.Bounds.Width, monitor.Bounds.Height, monitor.Dpi);

    /// <summary>A monitor other than the main window's, so the second window can be offered one of its own. Null with fewer than two monitors.</summary>
    public static Monitor? OtherMonitor(IReadOnlyList<Monitor> monitors)
    {
        // A single monitor can't give the second window a screen of its own.
        if (monitors.Count < 2) return null;
        // None with an open window on it, so nothing stacks on top of another of ours.
        foreach (var monitor in monitors)
        {
            // The first qualifying monitor in list order wins. A monitor with an empty work area
            // is skipped, since the window couldn't be sized on it.
            if (!monitor.HasMainWindow && monitor.WorkArea.Width > 0 && monitor.WorkArea.Height > 0) return monitor;
        }
        return null;
    }

    /// <summary>Where on its monitor the window goes: a little in from the main window, so the two are told apart, and no bigger than the work area.</summary>
    public static PixelRect Cascade(PixelRect main, PixelRect workArea, double dpi)
    {
        // Sizes are in 96-dpi units and scaled to device pixels. At 144 dpi the scale is 1.5,
        // giving 1920×1200 and a 48-pixel step, each capped by the work area. A missing or
        // non-positive dpi counts as 96.
        var scale = double.IsFinite(dpi) && dpi > 0 ? dpi / 96 : 1;
        var width = (int)Math.Min(Math.Round(DefaultWidth * scale), workArea.Width);
        var height = (int)Math.Min(Math.Round(DefaultHeight * scale), workArea.Height);
        var step = (int)Math.Round(32 * scale);
        // Math.Clamp throws when its minimum exceeds its maximum, so the upper bound is never
        // allowed below the work area's edge. The window is pushed back inside when the step would
        // carry it past the right or bottom.
        var left = Math.Clamp(main.Left + step, workArea.Left, Math.Max(workArea.Left, workArea.Right - width));
        var top = Math.Clamp(main.Top + step, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - height));
        return new(left, top, width, height);
    }

    /// <summary>Each video media description's track identity, in the order video appears in <paramref name="sdp"/>: the <c>a=mid:</c> value when there is one, else the media position (<c>#N</c>).</summary>
    public static IReadOnlyList<string> VideoMidsFromSdp(string? sdp)
    {
        var mids = new List<string>();
        if (string.IsNullOrEmpty(sdp)) return mids;
        var inVideo = false;
        string? current = null;
        void Close()
        {
            // When a video section has no a=mid, N is the number of video sections already listed,
            // not counting audio or data. So a third video section without a mid reads "#2".
            if (inVideo) mids.Add(current ?? $"#{mids.Count}");
        }
        foreach (var raw in sdp.Split('\n'))
        {
            // Lines are split on LF alone, so the trailing CR of CRLF descriptions is dropped here
            // to keep StartsWith and the mid value exact.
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

    public static class Strings
    {
        public const string Button = "Second display";
        public const string Adding = "Adding a display…";
        public const string CouldNotConnect = "The second window couldn't connect.";
        public const string TryAgain = "Try again";
        public const string FullScreen = "Full screen";
        public const string ExitFullScreen = "Exit full screen";
        public const string Opened = "Second display opened";
        public const string Closed = "Second display closed";
        /// <summary>What the second window says when the host stops sharing it mid-session.</summary>
        public const string Stopped = "The other computer stopped sharing a second display.";
        /// <summary>Shown while the second window is trying to reconnect.</summary>
        public const string Reconnecting = "Reconnecting…";
        public const string VirtualName = "Second display";
        public const string OtherWindow = "In the other window";
        public const string Displays = "Displays";
        public const string On = "On";
        public const string Off = "Off";
        public static string Tooltip(string deviceName) => $"Open another of {DeviceName(deviceName)}'s displays in a new window";
        public static string Opening(string displayName) => $"Opening {displayName}…";
        public static string Title(string deviceName, string displayName) => $"{DeviceName(deviceName)} – {displayName}";

        /// <summary>
        /// A blank device name falls back to a generic phrase so titles and tooltips never read
        /// with an empty name.
        /// </summary>
        static string DeviceName(string? deviceName) => string.IsNullOrWhiteSpace(deviceName) ? "the other computer" : deviceName.Trim();
    }

    /// <param name="On">Whether a second display is to be on at all.</param>
    /// <param name="DisplayId">The display it should be behind; sent as null when there is none.</param>
    /// <param name="Virtual">The screen to create; the key is left out when it's absent.</param>
    public sealed record Request(bool On, int? DisplayId, HostResolution.ClientScreen? Virtual)
    {
        public string ToJson()
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteString("type", "system");
                writer.WriteString("event", RequestEvent);
                writer.WriteBoolean("on", On);
                // An off request carries only type, event and on. DisplayId and Virtual are
                // ignored even when set.
                if (On)
                {
                    // displayID is always present on an on request: an explicit null asks the host
                    // to choose or create, and it is never left out.
                    if (DisplayId is int id) writer.WriteNumber("displayID", id);
                    else writer.WriteNull("displayID");
                    if (Virtual is not null)
                    {
                        writer.WriteStartObject("virtual");
                        // The casts drop nothing, since ValidVirtual has already rounded both
                        // sides to whole points.
                        writer.WriteNumber("width", (long)Virtual.Width);
                        writer.WriteNumber("height", (long)Virtual.Height);
                        writer.WriteNumber("scale", Virtual.Scale);
                        writer.WriteEndObject();
                    }
                }
                writer.WriteEndObject();
            }
            // The writer is disposed before the stream is read, which flushes it. Reading inside
            // the using block could return a truncated or empty object.
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }

    /// <param name="Ok">Absent means true: only a deliberate refusal is false, so a garbled report isn't read as an answer the host didn't give.</param>
    public sealed record State(bool On, bool Ok, int? DisplayId, bool Virtual, string? Mid, int Width, int Height, int PixelWidth, int PixelHeight, string? Detail)
    {
        /// <summary>
        /// A report is only showing once a track is named. On and Ok alone mean the host agreed but
        /// the picture can't yet be matched to a track.
        /// </summary>
        public bool IsShowing => On && Ok && Mid is not null;
    }

    /// <param name="SecondDisplayId">The display a second window is showing on the host, null when the host doesn't name one.</param>
    /// <param name="VirtualIds">The ids of the listed displays the host reports as virtual.</param>
    public sealed record Inventory(int? SecondDisplayId, IReadOnlyList<int> VirtualIds);

    /// <param name="InOtherWindow">Whether the other window already shows this display.</param>
    public sealed record Choice(int Id, string Label, bool InOtherWindow);

    /// <param name="HasMainWindow">Whether one of the app's own windows is on this monitor, which a second window left there would cover.</param>
    public sealed record Monitor(PixelRect Bounds, PixelRect WorkArea, double Dpi, bool HasMainWindow);

    /// <summary>
    /// Right and Bottom are exclusive edges: Left plus Width, Top plus Height.
    /// </summary>
    public readonly record struct PixelRect(int Left, int Top, int Width, int Height)
    {
        public int Right => Left + Width;
        public int Bottom => Top + Height;
    }
}
