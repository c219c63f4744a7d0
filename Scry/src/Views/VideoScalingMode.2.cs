namespace Scry.Views;

/// <summary>
/// How the incoming video frame is scaled to the display's allocated pixel area.
/// </summary>
public enum VideoScalingMode
{
    /// <summary>Preserve the host's frame aspect under letterbox or pillarbox, centred.</summary>
    Fit,

    /// <summary>
    /// The same fitted rectangle as <see cref="Fit"/>, with sharp scaling.
    /// </summary>
    SharpFit,

    /// <summary>Fill the available area.</summary>
    Fill,

    /// <summary>Show each remote pixel at physical size; the window may crop.</summary>
    ActualSize,
}
