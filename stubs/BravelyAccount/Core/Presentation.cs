// Stand-in for the maker's account library (onboarding copy, card colours and spotlight geometry), written
// from this project's calls.
using BravelyAccount.Offer;

namespace BravelyAccount.Onboarding;

/// <summary>Colours (CSS/ARGB strings) of a guided step card on a light or dark host.</summary>
public sealed record GuidedCardPalette(string Fill, string BorderArgb, string ScrimArgb, string Title, string Body,
    string PrimaryFill, string OnPrimary, string AccentEdge, string AccentInk, string HotkeyFill, string DotActive,
    string DotIdle, string Success)
{
    public static GuidedCardPalette For(OfferTheme theme, bool hostIsLight) => hostIsLight
        ? new("#FFFFFF", "#1F000000", "#66000000", "#14121F", "#4A4660", theme.Accent, "#FFFFFF", theme.AccentStrong,
            theme.AccentStrong, "#F1EFF8", theme.Accent, "#D6D3E3", "#15803D")
        : new("#1A1530", "#33FFFFFF", "#99000000", "#F5F3FF", "#B9B3D6", theme.Accent, "#0B0716", theme.Accent,
            theme.Cyan, "#2A2447", theme.Accent, "#4A4466", "#34D399");
}

/// <summary>One numbered way to get the app onto another device.</summary>
public sealed record CrossDeviceWay(int Number, string Text, string? Selectable);

public static class OnboardingCopy
{
    /// <summary>How long the in-card success beat shows.</summary>
    public static TimeSpan SuccessBeatDuration { get; } = TimeSpan.FromMilliseconds(900);

    /// <summary>The trial chip's text for the time left, e.g. "2 days left in your trial".</summary>
    public static string ChipText(TimeSpan remaining) => remaining switch
    {
        { TotalDays: >= 2 } => $"{(int)remaining.TotalDays} days left in your trial",
        { TotalHours: >= 1 } => $"{(int)remaining.TotalHours} h left in your trial",
        { TotalMinutes: >= 1 } => $"{(int)remaining.TotalMinutes} min left in your trial",
        _ => "Your trial ends now",
    };

    public static string? AnnualPitch(string appName)
        => string.IsNullOrWhiteSpace(appName) ? null : $"Go annual: a year of {appName} for the price of eight months.";

    public static string CrossDeviceTitle(string appName, CrossDeviceTarget target) => target switch
    {
        CrossDeviceTarget.Mac => $"Get {appName} on your Mac",
        CrossDeviceTarget.Windows => $"Get {appName} on your Windows PC",
        CrossDeviceTarget.Desktop => $"Get {appName} on your computer",
        _ => $"{appName} needs a second device",
    };

    public static IReadOnlyList<CrossDeviceWay> CrossDeviceWays(string appName, string appSlug) =>
    [
        new(1, $"Email yourself the download link for {appName}.", null),
        new(2, "Or open this address on the other device:", $"https://get.{appSlug}.app"),
        new(3, $"Sign in there with this account, and it shows up here.", null),
    ];
}

/// <summary>The four corner patches that round a spotlight hole.</summary>
public sealed record SpotlightCorners(AnchorRect TopLeft, AnchorRect TopRight, AnchorRect BottomLeft, AnchorRect BottomRight, double Radius);

public readonly record struct CardPlacement(double X, double Y);

public static class GuidedSpotlightGeometry
{
    /// <summary>
    /// Corner patches of the hole (<paramref name="x1"/>,<paramref name="y1"/>)-(<paramref name="x2"/>,<paramref name="y2"/>):
    /// the anchor's own radius grown by the <paramref name="touch"/> padding, at most half the hole's
    /// shorter side; none when the anchor is square.
    /// </summary>
    public static SpotlightCorners Corners(double x1, double y1, double x2, double y2, int arcRadius, double touch)
    {
        var r = arcRadius > 0 ? Math.Min(arcRadius + touch, Math.Min(x2 - x1, y2 - y1) / 2) : 0;
        if (r <= 0)
        {
            var none = new AnchorRect(0, 0, 0, 0);
            return new SpotlightCorners(none, none, none, none, 0);
        }
        return new SpotlightCorners(
            new AnchorRect(x1, y1, r, r), new AnchorRect(x2 - r, y1, r, r),
            new AnchorRect(x1, y2 - r, r, r), new AnchorRect(x2 - r, y2 - r, r, r), r);
    }

    /// <summary>
    /// Where the card goes: below the hole, else above, else right, else left of it (first spot that
    /// fits the area and clears <paramref name="keepClear"/>), else centred; without a hole, centred.
    /// </summary>
    public static CardPlacement PlaceCard(double areaWidth, double areaHeight, double cardWidth, double cardHeight, AnchorRect? hole,
        IReadOnlyList<AnchorRect> keepClear, double horizontalMargin, double verticalMargin)
    {
        double ClampX(double x) => Math.Clamp(x, horizontalMargin, Math.Max(horizontalMargin, areaWidth - cardWidth - horizontalMargin));
        double ClampY(double y) => Math.Clamp(y, verticalMargin, Math.Max(verticalMargin, areaHeight - cardHeight - verticalMargin));
        var centred = new CardPlacement(ClampX((areaWidth - cardWidth) / 2), ClampY((areaHeight - cardHeight) / 2));
        if (hole is not { IsEmpty: false } h) return centred;

        var gap = verticalMargin;
        CardPlacement[] candidates =
        [
            new(ClampX(h.X + (h.Width - cardWidth) / 2), h.Bottom + gap),
            new(ClampX(h.X + (h.Width - cardWidth) / 2), h.Y - gap - cardHeight),
            new(h.Right + gap, ClampY(h.Y + (h.Height - cardHeight) / 2)),
            new(h.X - gap - cardWidth, ClampY(h.Y + (h.Height - cardHeight) / 2)),
        ];
        foreach (var c in candidates)
        {
            var rect = new AnchorRect(c.X, c.Y, cardWidth, cardHeight);
            var fits = c.X >= horizontalMargin && c.Y >= verticalMargin
                       && rect.Right <= areaWidth - horizontalMargin && rect.Bottom <= areaHeight - verticalMargin;
            if (fits && !rect.Intersects(h) && !keepClear.Any(rect.Intersects))
                return c;
        }
        return centred;
    }
}

/// <summary>Fires a surface's shown-impression once per surface instance.</summary>
public sealed class BravelySurfaceImpression
{
    private int _fired;

    /// <summary>On the first call only: runs <paramref name="onShown"/> and emits through <paramref name="journey"/>.</summary>
    public void Fire(BravelyJourney? journey, Action? onShown, Action<BravelyJourney> emit)
    {
        if (Interlocked.Exchange(ref _fired, 1) != 0) return;
        onShown?.Invoke();
        if (journey is not null) emit(journey);
    }
}
