using System.Collections.Generic;

namespace Scry.Services;

/// <summary>
/// The choices, and the exact numbers each one turns into.
/// </summary>
/// <remarks>
/// It answers "what does that word mean". It is pure, so the dialog, the signalling payload and the
/// captions all read one place.
///
/// Change a number here and everything that shows it follows.
/// </remarks>
public static class StreamQualityPresets
{
    /// <summary>The order the dialog lists them in.</summary>
    public static readonly IReadOnlyList<StreamQualityPreset> Selectable = new[]
    {
        StreamQualityPreset.Fast,
        StreamQualityPreset.Balanced,
        StreamQualityPreset.Sharp,
        StreamQualityPreset.LanBest,
        StreamQualityPreset.NativeFit,
        StreamQualityPreset.Experimental,
    };

    /// <summary>What the preference store writes.</summary>
    public static string RawValue(this StreamQualityPreset preset) => preset switch
    {
        StreamQualityPreset.Fast => "fast",
        StreamQualityPreset.Sharp => "sharp",
        StreamQualityPreset.LanBest => "lanBest",
        StreamQualityPreset.NativeFit => "nativeFit",
        StreamQualityPreset.Experimental => "experimental",
        _ => "balanced",
    };

    /// <summary>The name the dialog and the status line use.</summary>
    public static string DisplayName(this StreamQualityPreset preset) => preset switch
    {
        StreamQualityPreset.Fast => "Fast",
        StreamQualityPreset.Sharp => "Sharp",
        StreamQualityPreset.LanBest => "LAN Best",
        StreamQualityPreset.NativeFit => "Native Fit",
        StreamQualityPreset.Experimental => "Experimental",
        _ => "Balanced",
    };

    /// <summary>One line under the name, saying what it trades away.</summary>
    public static string Detail(this StreamQualityPreset preset) => preset switch
    {
        StreamQualityPreset.Fast => "Lower bandwidth, more forgiving.",
        StreamQualityPreset.Sharp => "Higher resolution, stronger bitrate.",
        StreamQualityPreset.LanBest => "Best stable LAN quality.",
        StreamQualityPreset.NativeFit => "Matches the stream cap to this viewer's pixel size.",
        StreamQualityPreset.Experimental => "Try the ceiling and see what breaks.",
        _ => "Current safe default.",
    };

    /// <summary>Reads a stored value back, tolerating case and unknown values.</summary>
    public static StreamQualityPreset FromRawValue(string raw)
    {
        // A null raw value is read as empty, which matches no preset and so falls through to
        // Balanced like any unknown string.
        var value = (raw ?? string.Empty).Trim();
        // Only the listed presets can be read back, so a preset left out of Selectable would
        // always load as Balanced.
        foreach (var candidate in Selectable)
        {
            // Matching is ordinal and case-blind, so "LANBEST" and " lanbest " both read back as
            // LanBest once trimmed.
            if (string.Equals(candidate.RawValue(), value, System.StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        // Balanced is the fallback here and the default arm of every switch above, so an unknown
        // value and the default agree.
        return StreamQualityPreset.Balanced;
    }

    // ---------------------------------------------------------------- levels

    /// <summary>The longest edge of the picture, in pixels.</summary>
    public static int MaxDimension(this StreamQualityPreset preset) => preset switch
    {
        StreamQualityPreset.Fast => 960,
        StreamQualityPreset.Sharp => 1920,
        StreamQualityPreset.LanBest => 2560,
        StreamQualityPreset.NativeFit => 3840,
        StreamQualityPreset.Experimental => 2560,
        _ => 1440,
    };

    /// <summary>The frame rate ceiling. Experimental is the only thing that goes above 30.</summary>
    public static int Fps(this StreamQualityPreset preset) =>
        preset == StreamQualityPreset.Experimental ? 60 : 30;

    /// <summary>The lowest bitrate the host will drop to when the link gets poor.</summary>
    public static int MinBitrateBps(this StreamQualityPreset preset) => preset switch
    {
        StreamQualityPreset.Fast => 100_000,
        StreamQualityPreset.Sharp => 500_000,
        StreamQualityPreset.LanBest or StreamQualityPreset.NativeFit => 1_000_000,
        StreamQualityPreset.Experimental => 2_000_000,
        _ => 250_000,
    };

    /// <summary>The highest bitrate the host will reach when the link allows it.</summary>
    public static int MaxBitrateBps(this StreamQualityPreset preset) => preset switch
    {
        StreamQualityPreset.Fast => 3_000_000,
        StreamQualityPreset.Sharp => 20_000_000,
        StreamQualityPreset.LanBest => 35_000_000,
        StreamQualityPreset.NativeFit => 45_000_000,
        StreamQualityPreset.Experimental => 50_000_000,
        _ => 8_000_000,
    };

    /// <summary>The H.264 level the encoder is told it may use, in the form settings strings want.</summary>
    public static string H264Level(this StreamQualityPreset preset) => preset switch
    {
        StreamQualityPreset.Fast => "3.1",
        StreamQualityPreset.LanBest or StreamQualityPreset.NativeFit or StreamQualityPreset.Experimental => "5.1",
        _ => "4.0",
    };

    /// <summary>The level again, as hex.</summary>
    public static string H264LevelHex(this StreamQualityPreset preset) => preset switch
    {
        StreamQualityPreset.Fast => "1f",
        StreamQualityPreset.LanBest or StreamQualityPreset.NativeFit or StreamQualityPreset.Experimental => "33",
        _ => "28",
    };

    /// <summary>What the colors are held to.</summary>
    public static string ColorMode(this StreamQualityPreset preset) =>
        preset == StreamQualityPreset.Fast ? "standard420" : "accurate";

    /// <summary>
    /// Which codec the host encodes with. Experimental leaves the choice to the host.
    /// </summary>
    public static string Codec(this StreamQualityPreset preset) =>
        preset == StreamQualityPreset.Experimental ? "auto" : "h264";

    /// <summary>How the picture is scaled to the size cap.</summary>
    public static string ScalingMode(this StreamQualityPreset preset) =>
        preset is StreamQualityPreset.Fast or StreamQualityPreset.Balanced ? "fit" : "sharpFit";

    // -------------------------------------------------------------- protocol

    /// <summary>
    /// The <c>streamQuality</c> block sent to the host.
    /// </summary>
    public static Dictionary<string, object?> SignalingPayload(this StreamQualityPreset preset) => new()
    {
        ["preset"] = preset.RawValue(),
        ["maxDimension"] = preset.MaxDimension(),
        ["fps"] = preset.Fps(),
        ["minBitrateBps"] = preset.MinBitrateBps(),
        ["maxBitrateBps"] = preset.MaxBitrateBps(),
        ["h264Level"] = preset.H264Level(),
        ["h264LevelHex"] = preset.H264LevelHex(),
        ["codec"] = preset.Codec(),
        ["colorMode"] = preset.ColorMode(),
        ["scalingMode"] = preset.ScalingMode(),
    };
}
