using System.Globalization;
using System.Text.Json;

namespace Scry.Client;

/// <summary>
/// The viewer's answer to "what resolution is the other computer shown at?", as pure rules so no display is
/// needed to prove them. The setting appears twice -- one control in the computer's menu (the way its monitor
/// settings are changed), and a setting that has it do that on its own -- so both rules live here, and the two
/// entry points have nothing of their own about when that is wanted.
/// </summary>
/// <remarks>
/// The wire is <c>host_display_*</c> on the input channel, in both directions. A computer that doesn't
/// recognise it says nothing, which the session already handles exactly once in each direction.
/// </remarks>
public static class HostResolution
{
    /// <summary>Headless is a <c>host_info</c> REPLY, not a feature -- its name can't be un-shipped.</summary>
    public const string DisplayPrivacyFeature = "display_privacy_v1";
    /// <summary>
    /// What the viewer SENDS: which of the three it wants. Additive -- a version 1.0 host ignores the mode
    /// and acts on <c>off</c>, which is exactly what crashed-reconnect while staying off needs.
    /// </summary>
    public const string DisplayModeFeature = "display_mode_v1";
    /// <summary>
    /// Advertised by a version 0.27 host, which has "Fit my screen" and sends its MEASURED available area
    /// along with the client's present size. Off-then-on reports a smaller available area, so a recipe
    /// computed once can't have worked -- the host re-derives on its own re-arm throttle and keeps the mode
    /// when the client is unchanged.
    /// </summary>
    public const string DisplayFillFeature = "display_fill_v1";
    /// <summary>The control the viewer sends to the computer. Host-directed: "change my screen", and the one way to turn the host off.</summary>
    public const string RequestEvent = "host_display_request";
    /// <summary>Sent once after the host info once a change needed one, then whenever it moves again. Host to viewer.</summary>
    public const string StateEvent = "host_display_state";
    /// <summary>
    /// The one word BOTH entry points share, kept in one place rather than at every callsite so the two
    /// can't drift apart.
    /// </summary>
    public const string MenuName = "Resolution";
    /// <summary>
    /// What a refused change says when the computer didn't give a reason of its own. Shared so the two
    /// entry points can't say the same refusal two different ways.
    /// </summary>
    public const string RefusedText = "Couldn't change the resolution.";
    /// <summary>
    /// Sanity bound on declared dimensions. Two 8K displays side by side are ~15360, so 16384 keeps every
    /// real layout while making a hostile width/height pair an allocation oversight rather than an exploit.
    /// </summary>
    private const int MaxSide = 16384;
    /// <summary>Bounds how much UTF-8 a host-supplied reason can add, so a long line can't be the whole frame.</summary>
    private const int MaxDetail = 300;
    /// <summary>
    /// How long the computer's reported size has to hold steady before a Match becomes another request,
    /// because the fit-to-screen follows the VIEWED client and maximising pings for a second before the
    /// final size. The host only <i>re</i>-arms its own fit at a fixed interval, so a viewer that tracked
    /// every ping would put that interval between the animation's intermediate sizes. Delaying the whole
    /// request instead sends one message for the final size.
    /// </summary>
    public static readonly TimeSpan ScreenChangeDebounce = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The title over the picker. Named for the other person the way the picker opens <c>"{Device}'s
    /// resolution"</c>; owns the same blank case the greeting's "your friend" does so a device with no
    /// label reads the same everywhere.
    /// </summary>
    public static string Title(string deviceName)
        => string.IsNullOrWhiteSpace(deviceName) ? "The other computer's resolution" : deviceName.Trim() + "'s resolution";
    /// <summary>One side and the other, the way every caption in this viewer writes a pair.</summary>
    public static string SizeLabel(int width, int height)
        => string.Create(CultureInfo.InvariantCulture, $"{width} × {height}");

    /// <summary>
    /// Caption text for a size the computer says it's ACTUALLY using. Title-cased on its own rather than
    /// appended to "currently" so the caption never ends one sentence and starts another mid-line.
    /// </summary>
    public static string NowText(int width, int height) => "Now " + SizeLabel(width, height);

    /// <summary>
    /// The owned-resolution label. Natural phrasing rather than a stored word: the word is what's SHOWN,
    /// which is different English for the same choice ("Mirror" was the wrong word and can't be unsaid).
    /// </summary>
    public static string Label(this ResolutionChoice choice) => choice switch
    {
        ResolutionChoice.Match => "Match my screen",
        ResolutionChoice.Qhd => SizeLabel(2560, 1440),
        ResolutionChoice.FullHd => SizeLabel(1920, 1080),
        _ => "Its own resolution",
    };
    /// <summary>
    /// The fixed pixel size for a choice that has one, or null for the two that don't: <c>Match</c> takes
    /// the size from the screen the client is running on, and <c>Host</c> takes none.
    /// </summary>
    public static (int Width, int Height)? FixedSize(this ResolutionChoice choice) => choice switch
    {
        ResolutionChoice.Qhd => (2560, 1440),
        ResolutionChoice.FullHd => (1920, 1080),
        _ => null,
    };

    /// <summary>
    /// A feature list that simply doesn't have the token -- an older host -- answers False rather than
    /// throwing, so capability reads are safe on every list, including null.
    /// </summary>
    public static bool HasToken(IReadOnlyCollection<string>? features, string token)
        => features?.Contains(token) == true;
    /// <summary><c>off</c> and any mode: a version 1.0 host has only "off" to act on.</summary>
    public static bool CanTurnOff(IReadOnlyCollection<string>? features)
        => HasToken(features, DisplayPrivacyFeature);
    /// <summary>
    /// <c>mode</c> and the client's size, which is why an ADDED mode needed a capability a version 0.23
    /// host never advertised. Gates SENDING either -- the host gates its own handling on exactly the same
    /// tokens -- so an old host still gets the one message it understands and counts it.
    /// </summary>
    public static bool CanChooseResolution(IReadOnlyCollection<string>? features)
        => HasToken(features, DisplayModeFeature);
    /// <summary>
    /// A host old enough to have neither feature has nothing to act on here, so a viewer with nothing to
    /// say sends nothing after the host info.
    /// </summary>
    public static bool ShouldSendAfterHostInfo(IReadOnlyCollection<string>? features)
        => HasToken(features, DisplayPrivacyFeature) || HasToken(features, DisplayModeFeature);
    /// <summary>
    /// What automatic means at startup: follow the chosen device's headless flag for a fresh host that can be
    /// turned off by control. A remembered off choice remains owned by later mode changes, so Automatic does
    /// not remove the viewer's manual control.
    /// </summary>
    public static bool HostStartsOff(bool headless, IReadOnlyCollection<string>? features)
        => headless && CanTurnOff(features);
    /// <summary>
    /// <c>headless</c> defaults to false when the computer's ability list doesn't say, which is this
    /// specific choice, not a general default: normal mode is the behaviour every pairing already has.
    /// </summary>
    public static bool ReadHeadless(JsonElement hostInfo)
        => hostInfo.ValueKind == JsonValueKind.Object
           && hostInfo.TryGetProperty("headless", out var headlessElement)
           && headlessElement.ValueKind == JsonValueKind.True;

    /// <summary>Whether a sampled screen can produce a request at all: match waits for one rather than defaulting to a size.</summary>
    public static bool IsUsable(ClientScreen? screen)
        => screen is { Width: > 0, Height: > 0 } presented && double.IsFinite(presented.Scale) && presented.Scale > 0;

    /// <summary>
    /// The size a choice sends in its own <c>client</c> field, or null for the choice that sends none. A
    /// missing Match answer is "not sent yet", never a default size.
    /// </summary>
    public static ClientScreen? ClientFor(ResolutionChoice choice, ClientScreen? screen) => choice switch
    {
        ResolutionChoice.Host => null,
        ResolutionChoice.Match => IsUsable(screen) ? screen : null,
        _ when choice.FixedSize() is (var width, var height) => new ClientScreen(width, height, 1),
        _ => null,
    };

    /// <summary>
    /// The request this sends. <c>off</c> stays whenever the computer knows it, alongside whatever mode
    /// was asked for: ownership doesn't fade because the picker opened, and a crashed reconnect has to see
    /// it even though the viewer said nothing about it this time.
    /// </summary>
    /// <returns>
    /// Null when the computer understands nothing here at all, or when a client-sized mode has no usable
    /// size, so a caller can tell that apart from a send that failed.
    /// </returns>
    public static IReadOnlyDictionary<string, object>? BuildRequest(
        ResolutionChoice choice, bool off, ClientScreen? screen, IReadOnlyCollection<string>? features)
    {
        // A host with only the privacy feature still gets a request, but only as mode "host" with
        // its off flag, since it can't act on a mode.
        var canOff = CanTurnOff(features);
        var canMode = CanChooseResolution(features);
        // With neither feature there is nothing the host would act on, so this returns null
        // instead of sending an empty request.
        if (!canOff && !canMode)
        {
            return null;
        }
        // Without the mode feature every choice collapses to "host", so an older host still
        // receives the one message it understands.
        var mode = choice is not ResolutionChoice.Host && canMode ? "client" : "host";
        // Ordinal comparer so the keys match the wire spelling exactly, with no culture-dependent
        // comparison.
        var request = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["type"] = "system",
            ["event"] = RequestEvent,
            ["off"] = canOff && off,
            ["mode"] = mode,
        };
        // A "host" request carries no client size, so it's complete here and can't fail for a
        // missing screen.
        if (mode != "client")
        {
            return request;
        }
        // Match with no sampled screen, or a screen with zero size or a bad scale, yields null:
        // the request waits for a real size rather than sending a guess.
        if (ClientFor(choice, screen) is not { } sized || !IsUsable(sized))
        {
            return null;
        }
        // The size is copied into a fresh ClientScreen so the request holds its own values, not
        // the caller's screen object.
        var clientSize = new ClientScreen(sized.Width, sized.Height, sized.Scale);
        request["client"] = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["width"] = clientSize.Width,
            ["height"] = clientSize.Height,
            ["scale"] = clientSize.Scale,
        };
        return request;
    }

    /// <summary>
    /// The <c>client</c> size inside a request built by <see cref="BuildRequest"/>, null when there is none.
    /// Typed accessors rather than a cast to <c>dynamic</c>: the project doesn't reference Microsoft.CSharp,
    /// so a dynamic member access would be a runtime-binder dependency nothing else has.
    /// </summary>
    public static ClientScreen? ClientOf(IReadOnlyDictionary<string, object> request)
    {
        // Every field must have exactly the type BuildRequest stores (int, int, double); any other
        // shape, or a request with no client, reads as null.
        if (request.TryGetValue("client", out var value)
            && value is IReadOnlyDictionary<string, object> size
            && size["width"] is int width && size["height"] is int height && size["scale"] is double scale)
        {
            return new ClientScreen(width, height, scale);
        }
        return null;
    }

    /// <summary>
    /// Reads one dimension from a state message; anything missing, not a number, or not finite
    /// reads as 0, which callers treat as "unknown".
    /// </summary>
    private static int Side(JsonElement m, string name)
    {
        if (!m.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.Number)
        {
            return 0;
        }
        if (!e.TryGetDouble(out var v) || !double.IsFinite(v))
        {
            return 0;
        }
        // Rounds half away from zero and clamps to 0..MaxSide, so 1919.5 becomes 1920, -5 becomes
        // 0, and 1e9 becomes 16384, and the int cast never overflows.
        return (int)Math.Clamp(Math.Round(v, MidpointRounding.AwayFromZero), 0, MaxSide);
    }

    /// <summary>
    /// Reads <c>host_display_state</c>. <c>off</c> and <c>mode</c> are REQUIRED and must be of exactly the
    /// right JSON kinds, so neither coerces silently when missing. Dimensions, the pixel size and <c>ok</c>
    /// default, and no error is returned for bad ones.
    /// </summary>
    public static HostDisplayState? ParseState(JsonElement m)
    {
        // A non-object can't be a state message; null tells the caller to ignore it.
        if (m.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // The type and event checks let this be called on every input-channel frame and pick out
        // only host_display_state.
        if (!m.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String
            || typeElement.GetString() != "system")
        {
            return null;
        }
        if (!m.TryGetProperty("event", out var eventElement) || eventElement.ValueKind != JsonValueKind.String
            || eventElement.GetString() != StateEvent)
        {
            return null;
        }
        // off must be a JSON boolean; a string "true" or a number is rejected rather than coerced.
        if (!m.TryGetProperty("off", out var offElement)
            || offElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return null;
        }
        if (!m.TryGetProperty("mode", out var modeElement) || modeElement.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var mode = modeElement.GetString();
        // Only the three known modes are accepted; an unknown mode rejects the whole message, not
        // just this field.
        if (mode is not ("host" or "client" or "fill"))
        {
            return null;
        }
        // GetString can't return null for a String-kind element, so the null-forgiving operator
        // holds here.
        var detail = m.TryGetProperty("detail", out var detailElement) && detailElement.ValueKind == JsonValueKind.String
            ? detailElement.GetString()!.Trim()
            : string.Empty;
        // The cut is by UTF-16 length, so 400 characters keep the first 300.
        if (detail.Length > MaxDetail)
        {
            detail = detail[..MaxDetail];
        }
        // ok is true unless it is literally false, so a missing or malformed ok counts as success.
        var ok = !m.TryGetProperty("ok", out var okElement) || okElement.ValueKind != JsonValueKind.False;
        // An empty detail becomes null so RefusalText falls back to the shared refusal wording.
        return new HostDisplayState(
            offElement.ValueKind == JsonValueKind.True, mode!,
            Side(m, "width"), Side(m, "height"), Side(m, "pixelWidth"), Side(m, "pixelHeight"),
            ok, detail.Length == 0 ? null : detail);
    }

    /// <summary>
    /// The line the caption says a refused change in: the computer's short reason when it gave one,
    /// otherwise the shared refusal wording.
    /// </summary>
    public static string RefusalText(HostDisplayState state) => state.Detail ?? RefusedText;

    /// <summary>
    /// The size this computer says it's ACTUALLY using, for the wording that says so rather than the CHOICE
    /// that was asked for -- the two differ whenever the size couldn't be read. Null before anything has
    /// applied, so the caller can keep saying what was chosen instead.
    /// </summary>
    public static string? NowLabel(HostDisplayState? state)
    {
        // A refusal never produces a "Now" label, even when it carries dimensions.
        if (state is not { Ok: true })
        {
            return null;
        }
        // Pixel size comes first; when only width and height are present, the logical size is used
        // instead.
        if (state.PixelWidth > 0 && state.PixelHeight > 0)
        {
            return NowText(state.PixelWidth, state.PixelHeight);
        }
        // Without a pixel size the logical dimensions are still a size we KNOW -- same sentence, smaller number.
        if (state.Width > 0 && state.Height > 0)
        {
            return NowText(state.Width, state.Height);
        }
        return null;
    }
    /// <summary>
    /// Which option the picker puts a tick against: the mode the screen is actually showing, falling back
    /// to what was asked for when nothing has been confirmed this connection, because an unconfirmed choice
    /// is still what the user asked for and un-ticking everything until a reply came would read as a
    /// refusal. Any other mode is neither, so it ticks nothing.
    /// </summary>
    public static ResolutionChoice? CheckedChoice(HostDisplayState? applied, ResolutionChoice desired,
        ResolutionChoice? lastClientSent)
        => applied is null
            ? desired
            : applied.Mode switch
            {
                "host" => ResolutionChoice.Host,
                "client" => lastClientSent ?? (desired is not ResolutionChoice.Host ? desired : default(ResolutionChoice?)),
                _ => null,
            };

    /// <summary>
    /// Whether a screen change is worth telling the computer about. Only a client-sized mode is affected
    /// -- every other choice names its own size. A screen appearing where there wasn't one is news,
    /// because the request would otherwise have had no size at all and been refused.
    /// </summary>
    public static bool ScreenChangeMatters(ResolutionChoice choice, ClientScreen? sent, ClientScreen? now)
        => choice == ResolutionChoice.Match && IsUsable(now) && sent != now;

    /// <summary>
    /// The value a CHOICE is remembered under, per device. <c>match</c> drops the size rather than keeping
    /// it, because the size is unknown until the screen is sampled and can never look like a real answer.
    /// </summary>
    public static string StorageKey(string deviceId) => "scry.viewer.hostDisplayMode." + deviceId;

    /// <summary>
    /// The choice to use before any screen size has arrived: saved per device. A choice that hadn't been
    /// saved takes the caller's automatic fallback, or normal mode -- silently switching someone's monitor
    /// on arrival would be the wrong default the moment Match means "my screen" rather than "recommended".
    /// </summary>
    /// <remarks>
    /// Unknown or malformed stored values fall back the same way. Every stored form is either `{"mode":"host"}`, or
    /// `{"mode":"client", ...}` whose size pair is Match or one of the curated choices.
    /// </remarks>
    public static ResolutionChoice LoadChoice(string? deviceId, IHostDisplayChoiceStore store, ResolutionChoice? automatic = null)
    {
        // Without a device id or store there's nothing per-device to read, so this returns Host
        // and ignores automatic.
        if (string.IsNullOrEmpty(deviceId) || store is null)
        {
            return ResolutionChoice.Host;
        }
        // Automatic applies only when nothing readable is stored; any saved choice, including
        // Host, wins over it.
        var fallback = automatic ?? ResolutionChoice.Host;
        try
        {
            var stored = store.Get(StorageKey(deviceId));
            if (string.IsNullOrEmpty(stored))
            {
                return fallback;
            }
            using var document = JsonDocument.Parse(stored);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("mode", out var modeElement)
                || modeElement.ValueKind != JsonValueKind.String)
            {
                return fallback;
            }
            switch (modeElement.GetString())
            {
                case "host":
                    return ResolutionChoice.Host;
                case "client":
                    // The match flag is checked before the size, so a stored match with a width
                    // and height still loads as Match.
                    if (root.TryGetProperty("match", out var matchElement) && matchElement.ValueKind == JsonValueKind.True)
                    {
                        return ResolutionChoice.Match;
                    }
                    // TryGetInt32 rejects fractions and out-of-range numbers, so 1920.5 or 1e12
                    // fails to match any choice.
                    int? Int(string name)
                        => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) ? v : null;
                    var (width, height) = (Int("width"), Int("height"));
                    // Only the curated fixed sizes can come back; a stored 1280 × 720 falls to the
                    // fallback rather than a new size.
                    foreach (var candidate in Choices)
                    {
                        if (candidate.FixedSize() is (var w, var h) && w == width && h == height)
                        {
                            return candidate;
                        }
                    }
                    return fallback;
                default:
                    return fallback;
            }
        }
        catch
        {
            // A store this app cannot read is not a reason to stop connecting.
            return fallback;
        }
    }

    /// <summary>
    /// Stores the choice itself. Automatic's effect is already resolved into the choice before it is saved,
    /// so this has no way to write the automatic value instead -- an explicit pick is permanent, never
    /// "automatic remembered as manual".
    /// </summary>
    public static void SaveChoice(ResolutionChoice choice, string? deviceId, IHostDisplayChoiceStore store)
    {
        // Mirrors LoadChoice: with no device id or store, nothing is saved.
        if (string.IsNullOrEmpty(deviceId) || store is null)
        {
            return;
        }
        var key = StorageKey(deviceId);
        try
        {
            switch (choice)
            {
                case ResolutionChoice.Host:
                    store.Set(key, "{\"mode\":\"host\"}");
                    break;
                case ResolutionChoice.Match:
                    // Match stores a flag, not a size, so a later screen sample can't be mistaken
                    // for a saved fixed size.
                    store.Set(key, "{\"mode\":\"client\",\"match\":true}");
                    break;
                default:
                    // A choice with no fixed size and no case of its own writes nothing, so no
                    // malformed entry can be stored.
                    if (choice.FixedSize() is not (var width, var height))
                    {
                        break;
                    }
                    // Invariant culture and doubled braces produce, for example,
                    // {"mode":"client","width":1920,"height":1080}, which LoadChoice reads back as
                    // FullHd.
                    store.Set(key, string.Create(CultureInfo.InvariantCulture, $"{{\"mode\":\"client\",\"width\":{width},\"height\":{height}}}"));
                    break;
            }
        }
        catch
        {
            // Forgetting the choice costs one prompt next time, not the connection this is sent on.
        }
    }

    /// <summary>
    /// The choices, top to bottom, in the picker's own order. Lives beside the other display rules so the
    /// order read off the screen is the order this guarantees.
    /// </summary>
    public static readonly IReadOnlyList<ResolutionChoice> Choices =
    [
        ResolutionChoice.Host,
        ResolutionChoice.Match,
        ResolutionChoice.Qhd,
        ResolutionChoice.FullHd,
    ];
}

/// <summary>
/// The opt-in behind the Resolution menu's automatic path -- one consent for THIS computer, stored the same
/// way every other viewer setting is, where the Windows viewer reads its own copy of the same rule.
/// </summary>
public static class HostResolutionAutomatic
{
    /// <summary>The settings key. Named once so the menu and its tests can't drift apart spelling it.</summary>
    public const string SettingKey = "automaticResolution";
    /// <summary>The toggle's label -- the same words the Windows viewer's menu item uses.</summary>
    public const string Label = "Automatic resolution";
    /// <summary>The toggle caption: what turning it on means, in one line -- the same wording Windows uses.</summary>
    public static string Caption => "Computers switch to " + HostResolution.Label(ResolutionChoice.Match)
        + " when you connect, unless you've picked a resolution for one. They go back to their own when you disconnect.";

    /// <summary>
    /// The per-device choice automatic means, or null when it's off -- the single place the opt-in is
    /// turned into a choice, so the toggle handler and the picker read it the same way.
    /// </summary>
    public static ResolutionChoice? Choice(bool enabled) => enabled ? ResolutionChoice.Match : null;

    /// <summary>The event name a toggle change is reported under.</summary>
    public const string ToggledEvent = "automatic_resolution_toggled";
}

/// <summary>
/// A <see cref="IHostDisplayChoiceStore"/> backed by one small JSON file.
/// </summary>
/// <remarks>
/// Bounded by design: one file, every write replaces it whole, nothing remembered but the per-device
/// choice, and every read failure is swallowed rather than surfaced. A device that never connects again
/// leaves its choice behind; that costs bytes, not correctness.
/// </remarks>
public sealed class HostDisplayChoiceFileStore : IHostDisplayChoiceStore
{
    public const string FileName = "viewer-host-display.json";

    private readonly string _path;
    private readonly object _sync = new();
    /// <summary>
    /// Loaded on first use, then cached for the life of this instance; later changes to the file by
    /// other processes aren't seen.
    /// </summary>
    private Dictionary<string, string>? _values;

    public HostDisplayChoiceFileStore(string? path = null) => _path = path ?? DefaultPath;

    /// <summary>$XDG_CONFIG_HOME or the home one; alongside the viewer's own state, not the host's -- nothing
    /// in this file is the HOST's resolution, which is the host's to own.</summary>
    public static string DefaultPath
    {
        get
        {
            var root = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrWhiteSpace(root))
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // With no home folder the path still resolves, under /.config, instead of
                // throwing.
                root = Path.Combine(string.IsNullOrWhiteSpace(home) ? "/" : home, ".config");
            }
            return Path.Combine(root, "scry-linux-host", FileName);
        }
    }

    /// <summary>
    /// Call only while holding _sync; Get, Set and Remove all do.
    /// </summary>
    private Dictionary<string, string> Values()
    {
        if (_values is not null)
        {
            return _values;
        }
        var loaded = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(_path))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(_path));
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in document.RootElement.EnumerateObject())
                    {
                        // Non-string values are dropped, so a partly malformed file keeps its good
                        // entries.
                        if (property.Value.ValueKind == JsonValueKind.String)
                        {
                            loaded[property.Name] = property.Value.GetString()!;
                        }
                    }
                }
            }
        }
        catch
        {
            // An unreadable file is an empty store: reconnecting shows the picker once, it never breaks.
        }
        // A failed read is cached as empty too, so the file isn't re-parsed on every lookup.
        return _values = loaded;
    }

    public string? Get(string key)
    {
        lock (_sync)
        {
            return Values().TryGetValue(key, out var value) ? value : null;
        }
    }

    public void Set(string key, string value)
    {
        lock (_sync)
        {
            var values = Values();
            // Writing the same value again is skipped, so repeated saves of an unchanged choice
            // don't touch the disk.
            if (values.TryGetValue(key, out var existing) && existing == value)
            {
                return;
            }
            // The cache is updated before Write, so if the write throws, the in-memory value still
            // changes while the file keeps the old one.
            values[key] = value;
            Write(values);
        }
    }

    public void Remove(string key)
    {
        lock (_sync)
        {
            var values = Values();
            // Removing a key that isn't there writes nothing.
            if (!values.Remove(key))
            {
                return;
            }
            Write(values);
        }
    }

    private void Write(Dictionary<string, string> values)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // The data goes to a sibling temp file first, so the move below replaces the target file
        // in one step.
        var temp = _path + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None };
        if (!OperatingSystem.IsWindows())
        {
            // Owner-only read and write on Unix, applied when the temp file is created.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        // Replace rather than edit in place: a reader that started before this write keeps the old file
        // whole instead of catching it halfway.
        using (var stream = new FileStream(temp, options))
        using (var writer = new StreamWriter(stream))
        {
            writer.Write(JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
        }
        File.Move(temp, _path, overwrite: true);
    }
}
