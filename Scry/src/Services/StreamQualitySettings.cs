using System.Text.Json;
using System.Text.Json.Serialization;
using Scry.Views;

namespace Scry.Services;

/// <summary>
/// One full set of stream choices: a preset's numbers (<see cref="StreamQualityPresets"/>) with any field changed by
/// hand, plus the viewer's scaling. Immutable; each <c>With…</c> gives the changed copy, and <see cref="Normalized"/>
/// keeps every field inside what the choices offer.
/// </summary>
public sealed record StreamQualitySettings(
    StreamQualityPreset Preset,
    int MaxDimension,
    int Fps,
    int MinBitrateBps,
    int MaxBitrateBps,
    string H264Level,
    string Codec,
    string ColorMode,
    VideoScalingMode ScalingMode)
{
    public static readonly IReadOnlyList<int> FrameRateChoices = [15, 24, 30, 60];
    public static readonly IReadOnlyList<string> H264LevelChoices = ["3.1", "4.0", "4.1", "4.2", "5.0", "5.1"];
    public static readonly IReadOnlyList<string> CodecChoices = ["h264", "vp8", "auto"];
    public static readonly IReadOnlyList<string> ColorModeChoices = ["standard420", "accurate"];
    private static readonly int[] Dimensions = [720, 960, 1280, 1440, 1920, 2560, 3840];
    private static readonly int[] Bitrates =
        [100_000, 250_000, 500_000, 1_000_000, 2_000_000, 3_000_000, 5_000_000, 8_000_000, 12_000_000, 20_000_000, 35_000_000, 45_000_000, 50_000_000];

    /// <summary>The numbers of <paramref name="preset"/> as they stand.</summary>
    public static StreamQualitySettings For(StreamQualityPreset preset) => new(
        preset, preset.MaxDimension(), preset.Fps(), preset.MinBitrateBps(), preset.MaxBitrateBps(), preset.H264Level(),
        preset.Codec(), preset.ColorMode(), VideoScalingModes.FromWire(preset.ScalingMode()));

    /// <summary>The default choice: Balanced.</summary>
    public static StreamQualitySettings CurrentDefault => For(StreamQualityPreset.Balanced);

    /// <summary>The stored settings (JSON from <see cref="ToJson"/>), else the stored preset's numbers; always normalized.</summary>
    public static StreamQualitySettings FromStored(string? json, string? rawPreset)
    {
        var preset = StreamQualityPresets.FromRawValue(rawPreset ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                if (JsonSerializer.Deserialize<StreamQualitySettings>(json, Json) is { } stored)
                    return stored.Normalized();
            }
            catch (JsonException)
            {
                // An unreadable blob falls back to the preset.
            }
        }
        return For(preset);
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public IReadOnlyList<int> ResolutionOptions => Dimensions;
    public IReadOnlyList<int> MinBitrateOptions => Bitrates.Where(b => b <= MaxBitrateBps).ToArray();
    public IReadOnlyList<int> MaxBitrateOptions => Bitrates.Where(b => b >= MinBitrateBps).ToArray();

    /// <summary>"1440p · 30 fps · up to 8 Mbps".</summary>
    public string Summary => Describe(MaxDimension, Fps, MaxBitrateBps);

    public string Describe(int maxDimension, int fps, int maxBitrateBps) => $"{maxDimension}p · {fps} fps · up to {BitrateLabel(maxBitrateBps)}";

    public StreamQualitySettings WithPreset(StreamQualityPreset preset) => For(preset) with { ScalingMode = ScalingMode };
    public StreamQualitySettings WithMaxDimension(int value) => (this with { MaxDimension = value }).Normalized();
    public StreamQualitySettings WithFps(int value) => (this with { Fps = value }).Normalized();
    public StreamQualitySettings WithMinBitrate(int value) => (this with { MinBitrateBps = value }).Normalized();
    public StreamQualitySettings WithMaxBitrate(int value) => (this with { MaxBitrateBps = value }).Normalized();
    public StreamQualitySettings WithH264Level(string value) => (this with { H264Level = value }).Normalized();
    public StreamQualitySettings WithCodec(string value) => (this with { Codec = value }).Normalized();
    public StreamQualitySettings WithColorMode(string value) => (this with { ColorMode = value }).Normalized();
    public StreamQualitySettings WithScaling(VideoScalingMode mode) => this with { ScalingMode = mode };

    /// <summary>Every field inside its choices: unknown strings to the preset's, sizes and rates clamped, minimum ≤ maximum.</summary>
    public StreamQualitySettings Normalized()
    {
        var basis = For(Preset);
        int max = Math.Clamp(MaxBitrateBps, Bitrates[0], Bitrates[^1]);
        return this with
        {
            MaxDimension = Math.Clamp(MaxDimension, Dimensions[0], Dimensions[^1]),
            Fps = FrameRateChoices.Contains(Fps) ? Fps : basis.Fps,
            MaxBitrateBps = max,
            MinBitrateBps = Math.Clamp(MinBitrateBps, Bitrates[0], max),
            H264Level = H264LevelChoices.Contains(H264Level) ? H264Level : basis.H264Level,
            Codec = CodecChoices.Contains(Codec) ? Codec : basis.Codec,
            ColorMode = ColorModeChoices.Contains(ColorMode) ? ColorMode : basis.ColorMode,
        };
    }

    /// <summary>Native Fit at runtime: the preset's numbers with the stream size set to this viewer's long edge.</summary>
    public StreamQualitySettings NativeFitRuntime(int viewerLongEdge) => this with { MaxDimension = NormalizedViewerLongEdge(viewerLongEdge) };

    /// <summary>A viewer's long edge in pixels, rounded up to a multiple of 16 and kept within the stream sizes.</summary>
    public static int NormalizedViewerLongEdge(int pixels) => Math.Clamp((pixels + 15) / 16 * 16, Dimensions[0], Dimensions[^1]);

    /// <summary>The <c>streamQuality</c> block sent to the host.</summary>
    public Dictionary<string, object?> SignalingPayload() => new()
    {
        ["preset"] = Preset.RawValue(),
        ["maxDimension"] = MaxDimension,
        ["fps"] = Fps,
        ["minBitrateBps"] = MinBitrateBps,
        ["maxBitrateBps"] = MaxBitrateBps,
        ["h264Level"] = H264Level,
        ["h264LevelHex"] = LevelHex(H264Level),
        ["codec"] = Codec,
        ["colorMode"] = ColorMode,
        ["scalingMode"] = ScalingMode.WireValue(),
    };

    public static string BitrateLabel(int bps) => bps >= 1_000_000 ? $"{bps / 1_000_000.0:0.#} Mbps" : $"{bps / 1000} kbps";

    public static string CodecLabel(string codec) => codec switch
    {
        "vp8" => "VP8",
        "auto" => "Host decides",
        _ => "H.264",
    };

    public static string ColorModeLabel(string mode) => mode == "standard420" ? "Standard (4:2:0)" : "Accurate";

    // "4.0" → "28": the level times ten, in hex.
    private static string LevelHex(string level) =>
        decimal.TryParse(level, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? ((int)(value * 10)).ToString("x2") : "28";

    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
}

/// <summary>
/// Holds Native Fit's target still before it is sent: a new long edge is offered each time the viewer changes, and is
/// taken only once it has stayed the same for <see cref="Settle"/>, so a window being dragged sends one change.
/// </summary>
public sealed class NativeFitThrottle
{
    public static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(600);

    private int? _sent;
    private DateTime _heldSince;

    /// <summary>The target waiting to settle, if any.</summary>
    public int? Pending { get; private set; }

    /// <summary>When the pending target becomes due.</summary>
    public DateTime? HeldDueAt => Pending is null ? null : _heldSince + Settle;

    public void Reset()
    {
        _sent = null;
        Pending = null;
    }

    /// <summary>Offers a target; returns it when it is due now, else null (a changed target starts its wait again).</summary>
    public int? Offer(int target, DateTime now)
    {
        if (target == _sent) { Pending = null; return null; }
        if (target != Pending)
        {
            Pending = target;
            _heldSince = now;
        }
        return Due(now);
    }

    /// <summary>The pending target once it has held still long enough (it then counts as sent).</summary>
    public int? Due(DateTime now)
    {
        if (Pending is not { } target || now < _heldSince + Settle) return null;
        _sent = target;
        Pending = null;
        return target;
    }

    public TimeSpan WaitFor(DateTime now) => HeldDueAt is { } due && due > now ? due - now : TimeSpan.Zero;
}
