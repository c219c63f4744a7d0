namespace Scry.Services;

/// <summary>
/// A named set of stream quality and latency choices.
/// </summary>
public enum StreamQualityPreset
{
    /// <summary>
    /// The named presets, from fastest to sharpest, with the LAN, native and experimental choices
    /// after them.
    /// </summary>
    Fast,

    Balanced,

    Sharp,

    LanBest,

    NativeFit,

    Experimental,
}
