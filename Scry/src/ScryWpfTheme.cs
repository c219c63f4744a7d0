using System.Windows;
using System.Windows.Media;
using GalviRex;

namespace Scry;

/// <summary>
/// Scry's activation-overlay surface theme. Maps the on-screen overlay's surfaces onto Scry's
/// tokens so it reads as Scry's UI.
/// </summary>
public static class ScryWpfTheme
{
    /// <summary>
    /// Cached after first build; brushes are resolved once, so later palette resource changes are
    /// not picked up.
    /// </summary>
    private static BravelySurfaceTheme? _coal;

    /// <summary>
    /// The activation-overlay surface theme with its main colors taken from the Scry palette
    /// resources. Built lazily so <see cref="System.Windows.Application.Current"/> exists when it
    /// first runs.
    /// </summary>
    public static BravelySurfaceTheme Coal => _coal ??= Build();

    /// <summary>
    /// A missing resource or non-Brush value, or no running Application, falls back to a new solid
    /// brush of the given colour.
    /// </summary>
    private static Brush Res(string key, Color fallback)
        => (System.Windows.Application.Current?.TryFindResource(key) as Brush) ?? new SolidColorBrush(fallback);

    private static BravelySurfaceTheme Build() => new()
    {
        PageBackground = Brushes.Transparent,
        SignInPageBackground = Brushes.Transparent,
        // Main colors: looked up from Scry's palette resources; the fallbacks keep a host without
        // those resources rendering equivalently.
        Foreground = Res("ScryTextPrimaryBrush", Color.FromArgb(255, 255, 255, 255)),
        Muted = Res("ScryTextMutedBrush", Color.FromArgb(173, 255, 255, 255)),
        BulletText = Res("ScryTextPrimaryBrush", Color.FromArgb(255, 255, 255, 255)),
        OnAccentText = Res("ScryOnAccentBrush", Color.FromRgb(22, 22, 26)),
        SuccessGreen = Res("ScrySuccessBrush", Color.FromRgb(52, 199, 89)),
        CardTop = Res("ScryCardBrush", Color.FromRgb(31, 31, 36)),
        CardBottom = Res("ScrySurfaceBrush", Color.FromRgb(26, 26, 31)),
        GsoCardTop = Res("ScryElevatedBrush", Color.FromRgb(31, 31, 36)),
        CardBorder = Res("ScryBorderBrush", Color.FromArgb(46, 255, 255, 255)),
        CardSurface = Res("ScryCardBrush", Color.FromRgb(31, 31, 36)),
        SignInForeground = Res("ScryTextPrimaryBrush", Color.FromArgb(255, 255, 255, 255)),
        SignInMuted = Res("ScryTextMutedBrush", Color.FromArgb(173, 255, 255, 255)),
        SignInDanger = Res("ScryDangerBrush", Color.FromRgb(255, 59, 48)),
        ProviderGoogleBackground = Res("ScryInputSurfaceBrush", Color.FromRgb(31, 31, 36)),
        ProviderGoogleBorder = Res("ScryBorderBrush", Color.FromArgb(46, 255, 255, 255)),
        ProviderGoogleForeground = Res("ScryTextPrimaryBrush", Color.FromArgb(255, 255, 255, 255)),
    };
}
