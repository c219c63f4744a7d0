using System;
using System.Windows;
using System.Windows.Media;

namespace Scry.Utilities;

/// <summary>
/// Lookup helpers for the Scry brand tokens. Brushes are resolved from the
/// element or application resources first; the constants below are the
/// fallbacks, and are also used by code that needs a <c>Color</c> outside a
/// XAML resource scope.
/// </summary>
internal static class ThemeBrushes
{
    // Canvas colours; panels stay opaque while carrying the same
    // Canvas / Surface / Elevated hierarchy.
    internal static readonly Color Window    = Color.FromRgb(0x18, 0x18, 0x1B);
    internal static readonly Color Surface   = Color.FromRgb(0x1A, 0x1A, 0x1F);
    internal static readonly Color Elevated  = Color.FromRgb(0x1F, 0x1F, 0x24);
    /// <summary>
    /// Translucent white, so the border picks up whatever surface lies beneath it.
    /// </summary>
    internal static readonly Color SoftBorder = Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF);
    internal static readonly Color TextPrimary   = Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
    internal static readonly Color TextSecondary = Color.FromArgb(0xAD, 0xFF, 0xFF, 0xFF);
    internal static readonly Color Accent        = Color.FromRgb(0xA7, 0x8B, 0xFA);
    internal static readonly Color AccentDrop    = Color.FromArgb(0x1F, 0xA7, 0x8B, 0xFA);
    internal static readonly Color SubtleRow     = Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF);
    internal static readonly Color RemoteCanvas  = Color.FromRgb(0x00, 0x00, 0x00);

    // Semantic — named status palette (Apple system colors).
    internal static readonly Color Success    = Color.FromRgb(0x34, 0xC7, 0x59);
    internal static readonly Color Warning    = Color.FromRgb(0xFF, 0x95, 0x00);
    internal static readonly Color Error      = Color.FromRgb(0xFF, 0x3B, 0x30);
    internal static readonly Color Offline    = Color.FromRgb(0x8E, 0x8E, 0x93);
    internal static readonly Color Connecting = Color.FromRgb(0xFF, 0xCC, 0x00);

    /// <summary>
    /// Normalized host-status header for the tray popup. Only the canonical
    /// labels render with a tinted dot; every other value falls through to
    /// the Offline tone.
    /// </summary>
    internal enum HeaderStatus
    {
        /// <summary>
        /// Member names double as the status labels and the brush key suffixes used by Status,
        /// except Online, which uses the Success brushes.
        /// </summary>
        Online,
        Connecting,
        Error,
        Offline,
    }

    /// <summary>
    /// Map the trio of Scry daemon-state labels
    /// (<c>Online</c>, <c>Connecting</c>, <c>Error</c>) + legacy
    /// <c>Session active</c> into the renderer's <see cref="HeaderStatus"/>.
    /// Anything else (<c>Offline</c>, empty, unknown) collapses to
    /// <see cref="HeaderStatus.Offline"/>.
    /// </summary>
    internal static HeaderStatus NormalizeHeader(string? raw) => raw switch
    {
        "Online" or "Session active" => HeaderStatus.Online,
        "Connecting" => HeaderStatus.Connecting,
        "Error" => HeaderStatus.Error,
        _ => HeaderStatus.Offline,
    };

    /// <summary>Inverse of <see cref="NormalizeHeader"/> — the canonical
    /// label rendered alongside the indicator dot.</summary>
    internal static string HeaderLabel(HeaderStatus s) => s switch
    {
        HeaderStatus.Online => "Online",
        HeaderStatus.Connecting => "Connecting",
        HeaderStatus.Error => "Error",
        _ => "Offline",
    };

    /// <summary>
    /// True when the raw host-status string corresponds to a "degraded"
    /// state — service unavailable, not configured, or waiting for the
    /// cloud-auth handoff.
    /// </summary>
    internal static bool IsServiceDegraded(string? raw) =>
        raw == "Host service unavailable"
        || raw == "Host service not configured"
        || raw == "Waiting for sign-in handoff"
        || raw == "Finish setup";

    /// <summary>
    /// Looks in the element's resources, then the application's, and falls back to a frozen brush
    /// of the given colour.
    /// </summary>
    internal static Brush Find(FrameworkElement? scope, string key, Color fallback)
        => Find(scope, key, () => Solid(fallback));

    internal static Brush Find(string key, Color fallback) =>
        Find(scope: null, key, fallback);

    internal static Color ResolveColor(FrameworkElement? scope, string key, Color fallback)
    {
        var resource = FindResource(scope, key);
        // The resource may be defined either as a SolidColorBrush or as a raw Color; any other
        // type uses the fallback.
        return resource switch
        {
            SolidColorBrush brush => brush.Color,
            Color color => color,
            _ => fallback,
        };
    }

    /// <summary>
    /// Converts for Windows Forms code; there is no element scope, so only application resources
    /// are searched.
    /// </summary>
    internal static System.Drawing.Color ToDrawingColor(string key, Color fallback)
    {
        var color = ResolveColor(scope: null, key, fallback);
        return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    internal static Brush Cosmic(FrameworkElement? scope) =>
        Find(scope, "ScryCosmicBrush", CreateCosmic);

    internal readonly record struct StatusBrushes(Brush Dot, Brush Background, Brush Border);

    /// <summary>
    /// Online and any other value map to the Success colours.
    /// </summary>
    internal static StatusBrushes Status(FrameworkElement? scope, HeaderStatus s) => s switch
    {
        HeaderStatus.Connecting => Status(scope, "Connecting", Connecting),
        HeaderStatus.Error => Status(scope, "Error", Error),
        HeaderStatus.Offline => Status(scope, "Offline", Offline),
        _ => Status(scope, "Success", Success),
    };

    internal static StatusBrushes Status(FrameworkElement? scope, string label)
        => Status(scope, NormalizeHeader(label));

    private static StatusBrushes Status(
        FrameworkElement? scope,
        string name,
        Color color) =>
        new(
            Find(scope, $"Scry{name}Brush", color),
            Find(scope, $"Scry{name}TintBrush", WithAlpha(color, 34)),
            Find(scope, $"Scry{name}BorderBrush", WithAlpha(color, 68)));

    private static Brush Find(
        FrameworkElement? scope,
        string key,
        Func<Brush> fallbackFactory)
    {
        if (FindResource(scope, key) is Brush resourceBrush)
        {
            return resourceBrush;
        }

        var fallback = fallbackFactory();
        // Freezing makes the fallback usable across threads and saves change tracking; a brush
        // that cannot freeze is returned as is.
        if (fallback.CanFreeze && !fallback.IsFrozen)
        {
            fallback.Freeze();
        }

        return fallback;
    }

    private static object? FindResource(FrameworkElement? scope, string key)
    {
        if (scope is not null)
        {
            try
            {
                // Any error from a scoped lookup falls through to the application lookup instead
                // of failing.
                return scope.TryFindResource(key);
            }
            catch
            {
            }
        }

        try
        {
            // Application.Current is null outside a WPF app, such as in tests, which yields null
            // and so the fallback.
            return Application.Current?.TryFindResource(key);
        }
        catch
        {
            return null;
        }
    }

    private static SolidColorBrush Solid(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

    private static Brush CreateCosmic()
    {
        // A radius above 1 spreads the gradient past the edges, so the corners never reach the
        // full end colour.
        var brush = new RadialGradientBrush
        {
            GradientOrigin = new System.Windows.Point(0.5, 0.5),
            Center = new System.Windows.Point(0.5, 0.5),
            RadiusX = 1.15,
            RadiusY = 1.15,
        };
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x2E, 0x0F, 0x66), 0));
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x0F, 0x0A, 0x1F), 1));
        brush.Freeze();
        return brush;
    }
}
