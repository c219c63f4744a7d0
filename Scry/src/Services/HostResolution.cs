/*
 * Decides how the viewer asks a remote host to size its display, and reads back how the host
 * answered. Feature tokens taken from the host's info object gate what may be sent. BuildRequest
 * turns a choice, an off flag and this computer's screen into a Request, whose ToJson gives a
 * system message. ParseState reads the host's state message into a State with bounded numbers,
 * which CheckedChoice, NowLabel and MenuRows turn into what the menu shows. LoadChoice and
 * SaveChoice keep one choice per device id in an IHostResolutionStore as small JSON strings.
 */
using System.IO;
using System.Text.Json;

namespace Scry.Services;

/// <summary>
/// Resolution choice: its name, the numbers it sends, and copy for viewer.
/// </summary>
public static class HostResolution
{
    /// <summary>
    /// HasToken compares these tokens by exact string match against the list that
    /// FeaturesFromHostInfo returns.
    /// </summary>
    public const string DisplayPrivacyFeature = "display_privacy_v1";
    public const string DisplayModeFeature = "display_mode_v1";

    /// <summary>Host advertises that fill is available.</summary>
    public const string DisplayFillFeature = "display_fill_v1";

    /// <summary>
    /// Request.ToJson writes RequestEvent in the "event" field, and ParseState rejects any message
    /// whose event is not StateEvent.
    /// </summary>
    public const string RequestEvent = "host_display_request";
    public const string StateEvent = "host_display_state";

    /// <summary>
    /// Side clamps every reported width and height into 0..MaxSide, and ParseState cuts the trimmed
    /// detail text to MaxDetail characters.
    /// </summary>
    public const int MaxSide = 16384;
    public const int MaxDetail = 300;

    public enum Choice
    {
        Host,
        Match,
        Qhd,
        FullHd,
    }

    public static class Strings
    {
        public const string Menu = "Resolution";
        public const string Refused = "Couldn't change the resolution.";

        public static string Title(string? deviceName)
        {
            // Blank or whitespace names get the generic wording, and other names are trimmed, so "
            // Lab PC " gives "Lab PC's resolution".
            var name = string.IsNullOrWhiteSpace(deviceName) ? "The other computer" : deviceName.Trim();
            return name + "'s resolution";
        }

        public static string Now(int width, int height) => "Now " + SizeLabel(width, height);
    }

    public sealed record ChoiceInfo(Choice Id, string Label, int Width = 0, int Height = 0)
    {
        /// <summary>
        /// Only the fixed-size entries set both sides; Host and Match keep the default 0 × 0 and so
        /// are not fixed.
        /// </summary>
        public bool IsFixedSize => Width > 0 && Height > 0;
    }

    /// <summary>
    /// Order matters here: InfoFor falls back to the first entry, MenuRows lists rows in this
    /// order, and LoadChoice returns the first fixed entry whose size matches.
    /// </summary>
    public static readonly IReadOnlyList<ChoiceInfo> Choices =
    [
        new(Choice.Host, "Its own resolution"),
        new(Choice.Match, "Match my screen"),
        new(Choice.Qhd, SizeLabel(2560, 1440), 2560, 1440),
        new(Choice.FullHd, SizeLabel(1920, 1080), 1920, 1080),
    ];

    /// <summary>
    /// Invariant formatting keeps culture group separators out of the digits, so Qhd reads 2560 ×
    /// 1440 with the multiplication sign between.
    /// </summary>
    public static string SizeLabel(int width, int height) =>
        FormattableString.Invariant($"{width} \u00D7 {height}");

    public static ChoiceInfo InfoFor(Choice id)
    {
        foreach (var choice in Choices)
        {
            if (choice.Id == id) return choice;
        }

        // This is reached only for an Id that is not in the table, such as a cast integer, and it
        // yields the Host entry.
        return Choices[0];
    }

    /// <summary>
    /// A null feature list counts as having no tokens at all.
    /// </summary>
    public static bool HasToken(IReadOnlyCollection<string>? features, string token) =>
        features is { } fs && fs.Contains(token);

    /// <summary>Host can use the named-size request.</summary>
    public static bool CanChooseResolution(IReadOnlyCollection<string>? features) =>
        HasToken(features, DisplayModeFeature);

    public static bool CanTurnOff(IReadOnlyCollection<string>? features) =>
        HasToken(features, DisplayPrivacyFeature);

    /// <summary>Host can be told anything; an old one only knows its own resolution.</summary>
    public static bool ShouldSendAfterHostInfo(IReadOnlyCollection<string>? features) =>
        CanTurnOff(features) || CanChooseResolution(features);

    /// <summary>
    /// Returns null when there is no features array, so a caller can tell "nothing advertised" from
    /// an empty list; items that are not strings are skipped.
    /// </summary>
    public static IReadOnlyList<string>? FeaturesFromHostInfo(JsonElement hostInfo)
    {
        if (hostInfo.ValueKind != JsonValueKind.Object) return null;

        if (!hostInfo.TryGetProperty("features", out var features)
            || features.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        List<string> list = [];
        foreach (var item in features.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) continue;

            var s = item.GetString();
            if (s != null) list.Add(s);
        }

        return list;
    }

    /// <summary>The host says it is headless and can be turned off.</summary>
    public static bool HostStartsOff(JsonElement hostInfo, IReadOnlyCollection<string>? features) =>
        hostInfo.ValueKind == JsonValueKind.Object
        && hostInfo.TryGetProperty("headless", out var v)
        && v.ValueKind == JsonValueKind.True
        && CanTurnOff(features);

    /// <summary>
    /// Width and Height are logical pixels and Scale is device pixels per logical pixel; fixed-size
    /// choices use scale 1.0.
    /// </summary>
    public sealed record ClientScreen(double Width, double Height, double Scale);

    /// <summary>
    /// Rejects null, NaN, infinities, zero and negatives on every field, so a client size built
    /// through BuildRequest never carries them.
    /// </summary>
    public static bool IsUsable(ClientScreen? s) =>
        s is { } x
        && double.IsFinite(x.Width) && double.IsFinite(x.Height) && double.IsFinite(x.Scale)
        && x.Width > 0 && x.Height > 0 && x.Scale > 0;

    /// <summary>
    /// Two nulls are equal and a single null is not; otherwise all three fields are compared as
    /// exact doubles.
    /// </summary>
    public static bool SameScreen(ClientScreen? a, ClientScreen? b) =>
        a is null || b is null ? ReferenceEquals(a, b)
        : a.Width == b.Width && a.Height == b.Height && a.Scale == b.Scale;

    /// <summary>
    /// The screen in the place a monitor is shown: the monitor is that many device
    /// pixels across, and the computer's scaling says how many of those a logical
    /// pixel spans. Null when the monitor gave nothing to work from, rather than
    /// an answer drawn from made-up numbers.
    /// </summary>
    public static ClientScreen? ScreenFromMonitor(int pixelWidth, int pixelHeight, double dpi)
    {
        if (!double.IsFinite(dpi) || dpi <= 0) return null;

        // 96 dpi means scale 1. For example, a 3840 × 2160 monitor at 144 dpi gives scale 1.5 and
        // a 2560 × 1440 logical screen.
        var scale = dpi / 96.0;
        var screen = new ClientScreen(
            Math.Round(pixelWidth / scale, MidpointRounding.AwayFromZero),
            Math.Round(pixelHeight / scale, MidpointRounding.AwayFromZero),
            scale);

        // Zero or negative pixel counts round to sizes that fail IsUsable, so the result is null.
        return IsUsable(screen) ? screen : null;
    }

    /// <summary>Whether this choice follows the screen from moment to moment.</summary>
    public static bool FollowsScreen(Choice choice) => choice == Choice.Match;

    /// <summary>The client size a choice asks for, given this computer's screen.</summary>
    public static ClientScreen? ClientFor(Choice choice, ClientScreen? screen)
    {
        // Host mode carries no client size.
        if (choice == Choice.Host) return null;

        if (choice == Choice.Match)
            return IsUsable(screen) ? screen : null;

        var info = InfoFor(choice);
        if (!info.IsFixedSize) return null;

        return new ClientScreen(info.Width, info.Height, 1.0);
    }

    public sealed record Request(bool Off, string Mode, ClientScreen? Client)
    {
        public string ToJson()
        {
            // The writer must be disposed, which flushes it, before stream.ToArray is read; that
            // is why its using block closes first.
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteString("type", "system");
                writer.WriteString("event", RequestEvent);
                writer.WriteBoolean("off", Off);
                writer.WriteString("mode", Mode);
                if (Client is not null)
                {
                    writer.WriteStartObject("client");
                    // Sizes go out as whole numbers rounded half away from zero, so 1706.5 becomes
                    // 1707, while scale stays fractional.
                    writer.WriteNumber("width", (long)Math.Round(Client.Width, MidpointRounding.AwayFromZero));
                    writer.WriteNumber("height", (long)Math.Round(Client.Height, MidpointRounding.AwayFromZero));
                    writer.WriteNumber("scale", Client.Scale);
                    writer.WriteEndObject();
                }

                writer.WriteEndObject();
            }

            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }
    }

    /// <summary>What to send for a choice; null when there is nothing the host would understand.</summary>
    public static Request? BuildRequest(Choice choice, bool off, ClientScreen? screen, IReadOnlyCollection<string>? features)
    {
        var canTurnOff = CanTurnOff(features);
        var canChoose = CanChooseResolution(features);
        // A host with neither feature is treated as an old one, and nothing is sent to it.
        if (!canTurnOff && !canChoose) return null;

        // A host that cannot choose sizes gets host mode for any choice. For example, Qhd with
        // only the privacy feature yields Request(off, "host", null).
        var mode = choice != Choice.Host && canChoose ? "client" : "host";
        // The off flag is dropped when the host cannot turn its display off.
        var sendOff = canTurnOff && off;
        if (mode == "host") return new Request(sendOff, "host", null);

        var client = ClientFor(choice, screen);
        // Match with no usable screen builds no request rather than falling back to host mode.
        if (!IsUsable(client)) return null;

        return new Request(sendOff, "client", client);
    }

    public sealed record State(
        bool Off,
        string Mode,
        int Width,
        int Height,
        int PixelWidth,
        int PixelHeight,
        bool Ok,
        string? Detail);

    /// <summary>
    /// Reads what the host reported back, every number folded to what a computer could
    /// plausibly use. Null when the message is not a resolution report at all.
    /// </summary>
    public static State? ParseState(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object) return null;

        // The type, event, off and mode checks each reject the whole message, so any other system
        // event yields null.
        if (!m.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String || type.GetString() != "system")
            return null;

        if (!m.TryGetProperty("event", out var ev) || ev.ValueKind != JsonValueKind.String || ev.GetString() != StateEvent)
            return null;

        // The off field must be a JSON boolean; a missing field or the string "true" rejects the
        // message.
        if (!m.TryGetProperty("off", out var off) || (off.ValueKind != JsonValueKind.True && off.ValueKind != JsonValueKind.False))
            return null;

        if (!m.TryGetProperty("mode", out var mode) || mode.ValueKind != JsonValueKind.String)
            return null;

        var modeValue = mode.GetString();
        // "fill" is accepted here though no Choice maps to it, and CheckedChoice returns null for
        // it.
        if (modeValue != "host" && modeValue != "client" && modeValue != "fill") return null;

        string? detail = null;
        if (m.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String)
        {
            // The text is trimmed before being cut to MaxDetail, and a detail that is empty after
            // trimming stays null.
            var text = (d.GetString() ?? string.Empty).Trim();
            if (text.Length > MaxDetail) text = text[..MaxDetail];
            if (text.Length > 0) detail = text;
        }

        // ok is true when it is missing or not a boolean; only an explicit false makes it false.
        var ok = !m.TryGetProperty("ok", out var okProp)
                 || (okProp.ValueKind != JsonValueKind.True && okProp.ValueKind != JsonValueKind.False)
                 || okProp.ValueKind == JsonValueKind.True;

        return new State(
            Off: off.ValueKind == JsonValueKind.True,
            Mode: modeValue!,
            Width: Side(m, "width"),
            Height: Side(m, "height"),
            PixelWidth: Side(m, "pixelWidth"),
            PixelHeight: Side(m, "pixelHeight"),
            Ok: ok,
            Detail: detail);
    }

    private static int Side(JsonElement m, string name)
    {
        // A missing or non-numeric side reads as 0, which NowLabel treats as unknown.
        if (!m.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number) return 0;
        if (!v.TryGetDouble(out var d) || !double.IsFinite(d)) return 0;
        // Clamping comes before the int cast, so the cast never sees more than MaxSide. For
        // example, 1920.5 becomes 1921, -5 becomes 0 and 1e9 becomes 16384.
        return (int)Math.Clamp(Math.Round(d, MidpointRounding.AwayFromZero), 0, MaxSide);
    }

    public static State? ParseState(string? json)
    {
        // Null text and malformed JSON both give null; exceptions other than JsonException are not
        // caught.
        if (json is null) return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            return ParseState(doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The host's own detail wins, and the fixed message is used when there is no state or no
    /// detail.
    /// </summary>
    public static string RefusalText(State? state) => state?.Detail ?? Strings.Refused;

    public static string? NowLabel(State? state)
    {
        if (state is null || !state.Ok) return null;
        // Device pixel sizes are preferred over logical ones, and each pair is used only when both
        // sides are positive.
        if (state.PixelWidth > 0 && state.PixelHeight > 0)
            return Strings.Now(state.PixelWidth, state.PixelHeight);

        if (state.Width > 0 && state.Height > 0)
            return Strings.Now(state.Width, state.Height);

        return null;
    }

    /// <summary>What the host has confirmed; falling back to what we asked for.</summary>
    public static Choice? CheckedChoice(State? applied, Choice desired, Choice? lastClientSent)
    {
        // With no report yet, the menu shows what the user asked for.
        if (applied is null) return desired;

        if (applied.Mode == "host") return Choice.Host;

        // Any other mode, such as "fill", leaves nothing checked.
        if (applied.Mode != "client") return null;

        // In client mode the last client choice sent wins. Without one, the desired choice is
        // shown, unless it is Host, which would contradict the report, so nothing is checked.
        return lastClientSent ?? (desired == Choice.Host ? (Choice?)null : desired);
    }

    /// <summary>Only worth sending when it still matters; a refusal is not retried here.</summary>
    public static bool ScreenChangeMatters(Choice choice, ClientScreen? sent, ClientScreen? now)
    {
        // Only Match follows the screen, so fixed sizes and Host never resend on a screen change.
        if (FollowsScreen(choice))
        {
            var target = ClientFor(choice, now);
            // For example, sending 1920 × 1080 at scale 1 and now seeing 1920 × 1080 at scale 1.25
            // counts as a change, so this returns true.
            if (target is not null && IsUsable(target))
                return !SameScreen(sent, target);
        }

        return false;
    }

    /// <summary>How long the changed screen has to hold still before a request goes out.</summary>
    public static readonly TimeSpan ScreenChangeDebounce = TimeSpan.FromSeconds(1);

    public static string StorageKey(string? deviceId) => "scry.viewer.hostDisplayMode." + deviceId;

    public static Choice LoadChoice(string? deviceId, IHostResolutionStore? store, Choice? automatic = null)
    {
        var fallback = automatic ?? Choice.Host;
        // Without a device id or a store the result is Host, not the automatic fallback.
        if (string.IsNullOrEmpty(deviceId) || store is null) return Choice.Host;

        try
        {
            var raw = store.Get(StorageKey(deviceId));
            // The automatic choice, or Host if none was given, applies when nothing is stored or
            // the stored text cannot be read.
            if (string.IsNullOrEmpty(raw)) return fallback;

            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return fallback;

            if (!root.TryGetProperty("mode", out var mode) || mode.ValueKind != JsonValueKind.String)
                return fallback;

            switch (mode.GetString())
            {
                case "host":
                    return Choice.Host;
                case "client":
                    if (root.TryGetProperty("match", out var m) && m.ValueKind == JsonValueKind.True)
                        return Choice.Match;

                    if (root.TryGetProperty("width", out var w) && w.ValueKind == JsonValueKind.Number
                        && w.TryGetDouble(out var width)
                        && root.TryGetProperty("height", out var h) && h.ValueKind == JsonValueKind.Number
                        && h.TryGetDouble(out var height))
                    {
                        foreach (var choice in Choices)
                        {
                            // Sizes are compared as exact doubles, so a stored size that is not in
                            // the table falls back.
                            if (choice.IsFixedSize && choice.Width == width && choice.Height == height)
                                return choice.Id;
                        }
                    }

                    return fallback;
                default:
                    return fallback;
            }
        }
        catch
        {
            // Any exception, whether from parsing or from the store, yields the fallback.
            return fallback;
        }
    }

    public static void SaveChoice(Choice choice, string? deviceId, IHostResolutionStore? store)
    {
        if (string.IsNullOrEmpty(deviceId) || store is null) return;

        var key = StorageKey(deviceId);
        try
        {
            switch (choice)
            {
                case Choice.Host:
                    store.Set(key, "{\"mode\":\"host\"}");
                    break;
                case Choice.Match:
                    store.Set(key, "{\"mode\":\"client\",\"match\":true}");
                    break;
                default:
                    var info = InfoFor(choice);
                    // An id with no fixed size writes nothing and leaves any earlier entry in
                    // place.
                    if (!info.IsFixedSize) return;

                    // Doubled braces are literal braces in the interpolated string, and the width
                    // and height written here are the fields LoadChoice matches on.
                    store.Set(key, FormattableString.Invariant(
                        $"{{\"mode\":\"client\",\"width\":{info.Width},\"height\":{info.Height}}}"));
                    break;
            }
        }
        catch
        {
            // A setting that could not be written is just not remembered.
        }
    }

    public sealed record MenuRow(Choice Id, string Label, string? Detail, bool IsChecked);

    /// <summary>One row per choice, with whatever is said about it.</summary>
    public static IReadOnlyList<MenuRow> MenuRows(Choice? checkedChoice, string? screenLabel)
    {
        List<MenuRow> rows = new(Choices.Count);
        foreach (var choice in Choices)
        {
            rows.Add(new MenuRow(
                Id: choice.Id,
                Label: choice.Label,
                Detail: choice.Id == Choice.Match ? screenLabel : null,
                IsChecked: checkedChoice == choice.Id));
        }

        return rows;
    }
}
