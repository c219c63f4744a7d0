namespace Scry.Views;

/// <summary>
/// The remote-display fitting modes. The wire name of each mode is carried
/// to the host as a string.
/// </summary>
public enum VideoScalingMode
{
    /// <summary>Scale the frame to fit the available area.</summary>
    Fit,
    /// <summary>A sharper variant of <see cref="Fit"/>.</summary>
    SharpFit,
    /// <summary>Scale the frame to fill the available area, cropping the overflow.</summary>
    Fill,
    /// <summary>Draw the frame at 1:1 with the display.</summary>
    ActualSize,
}

/// <summary>Wire-name / label mapping for <see cref="VideoScalingMode"/>.</summary>
public static class VideoScalingModes
{
    /// <summary>The canonical display order: fit, sharp fit, fill, then actual size.</summary>
    public static readonly VideoScalingMode[] All =
    [
        VideoScalingMode.Fit, VideoScalingMode.SharpFit, VideoScalingMode.Fill, VideoScalingMode.ActualSize,
    ];

    /// <summary>The mode's wire identifier (the string carried over the control link).</summary>
    public static string WireValue(this VideoScalingMode mode) => mode switch
    {
        VideoScalingMode.SharpFit => "sharpFit",
        VideoScalingMode.Fill => "fill",
        VideoScalingMode.ActualSize => "actualSize",
        _ => "fit",
    };

    /// <summary>The mode's human-readable title.</summary>
    public static string Label(this VideoScalingMode mode) => mode switch
    {
        VideoScalingMode.SharpFit => "Sharp Fit",
        VideoScalingMode.Fill => "Fill",
        VideoScalingMode.ActualSize => "Actual Size",
        _ => "Fit",
    };

    /// <summary>Parse a wire identifier back into a mode, defaulting to <see cref="VideoScalingMode.Fit"/>.</summary>
    public static VideoScalingMode FromWire(string? raw)
    {
        // Trimmed, case-insensitive match against each mode's wire name, so " Fill " and "FILL"
        // both map to Fill.
        foreach (var c in All)
        {
            if (string.Equals(WireValue(c), raw?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return c;
            }
        }

        // Null, empty or unknown input falls back to Fit, matching the default arm of WireValue.
        return VideoScalingMode.Fit;
    }
}
