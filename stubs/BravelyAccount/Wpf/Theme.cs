// Stand-in for the maker's WPF widget library (surface colours and money-screen inks), written from this project's calls.
using System.Windows.Media;
using BravelyAccount.Offer;

namespace GalviRex
{
    /// <summary>The brushes a host gives the account widgets so they read as the host's UI; unset brushes fall back per widget.</summary>
    public sealed class BravelySurfaceTheme
    {
        public Brush? PageBackground { get; init; }
        public Brush? SignInPageBackground { get; init; }
        public Brush? Foreground { get; init; }
        public Brush? Muted { get; init; }
        public Brush? BulletText { get; init; }
        public Brush? OnAccentText { get; init; }
        public Brush? SuccessGreen { get; init; }
        public Brush? CardTop { get; init; }
        public Brush? CardBottom { get; init; }
        public Brush? GsoCardTop { get; init; }
        public Brush? CardBorder { get; init; }
        public Brush? CardSurface { get; init; }
        public Brush? SignInForeground { get; init; }
        public Brush? SignInMuted { get; init; }
        public Brush? SignInDanger { get; init; }
        public Brush? ProviderGoogleBackground { get; init; }
        public Brush? ProviderGoogleBorder { get; init; }
        public Brush? ProviderGoogleForeground { get; init; }
    }
}

namespace GalviRex
{
    /// <summary>Strokes and inks of money-screen controls, tuned to a light or dark ground.</summary>
    public static class BravelyMoneyInk
    {
        /// <summary>The colour of a brush (a gradient's first stop); <paramref name="fallbackHex"/> for other brushes or none.</summary>
        public static Color ColorOf(Brush? brush, string fallbackHex) => brush switch
        {
            SolidColorBrush solid => solid.Color,
            GradientBrush { GradientStops.Count: > 0 } gradient => gradient.GradientStops[0].Color,
            _ => (Color)ColorConverter.ConvertFromString(fallbackHex)!,
        };

        /// <summary>Whether a colour is light (relative luminance above one half).</summary>
        public static bool IsLight(Color color) => (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255 > 0.5;

        public static bool IsLight(Brush? background, string fallbackHex) => IsLight(ColorOf(background, fallbackHex));

        /// <summary>The outline of a control drawn in <paramref name="role"/>: the strong accent on light grounds, the accent (or cyan) on dark.</summary>
        public static Brush Stroke(OfferTheme theme, OfferInkRole role, bool lightGround)
            => Solid(role switch
            {
                OfferInkRole.Secondary => lightGround ? "#59000000" : "#66FFFFFF",
                OfferInkRole.Accent => lightGround ? theme.AccentStrong : theme.Cyan,
                _ => lightGround ? theme.AccentStrong : theme.Accent,
            });

        /// <summary>The text colour of a control drawn in <paramref name="role"/>.</summary>
        public static Brush Ink(OfferTheme theme, OfferInkRole role, bool lightGround)
            => Solid(role switch
            {
                OfferInkRole.Secondary => lightGround ? "#4A4660" : "#B9B3D6",
                OfferInkRole.Accent => lightGround ? theme.AccentStrong : theme.Cyan,
                _ => lightGround ? theme.AccentStrong : theme.Accent,
            });

        private static SolidColorBrush Solid(string hex) => new((Color)ColorConverter.ConvertFromString(hex)!);
    }
}
