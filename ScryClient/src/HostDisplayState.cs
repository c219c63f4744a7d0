using System.Text.Json;

namespace Scry.Client;

/// <summary>
/// The client window's surface size and scale.
/// </summary>
/// <remarks>
/// A value type with structural equality, so the guest resize handler can compare a
/// new measurement against the last one with <c>==</c>.
/// </remarks>
/// <param name="Scale">
/// The backing store size over the layout size.
/// </param>
public readonly record struct ClientScreen(int Width, int Height, double Scale)
{
    /// <summary>
    /// A measurement built from raw window values, or null when they are not finite
    /// or not usable.
    /// </summary>
    public static ClientScreen? From(double width, double height, double scale)
    {
        // Non-finite sizes are not measurements. Clamped before the cast so a value
        // beyond int.MaxValue saturates instead of overflowing.
        if (!double.IsFinite(width) || !double.IsFinite(height) || !double.IsFinite(scale))
        {
            return null;
        }

        // Negative sizes clamp to 0 and are then left to IsUsable; rounding means 1279.6 gives
        // 1280.
        var screen = new ClientScreen(
            (int)Math.Round(Math.Clamp(width, 0, int.MaxValue)),
            (int)Math.Round(Math.Clamp(height, 0, int.MaxValue)),
            scale);
        // The scale is passed through unchanged here; IsUsable decides whether the whole
        // measurement is kept.
        return HostResolution.IsUsable(screen) ? screen : null;
    }
}

/// <summary>
/// One row of the <c>hello.hostDisplayStates</c> block, as the host publishes it.
/// </summary>
public sealed record HostDisplayState(
    bool Off = false,
    string Mode = "",
    int Width = 0,
    int Height = 0,
    int PixelWidth = 0,
    int PixelHeight = 0,
    bool Ok = false,
    string Detail = "");
