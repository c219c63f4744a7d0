using Gtk;

namespace Scry.Gtk;

/// <summary>
/// Window sizing helpers. GTK4, unlike GTK3, has no global "screen" API, so the monitor a window sits
/// on has to be asked of the window's own display and surface.
/// </summary>
internal static class WindowGeometry
{
    /// <summary>
    /// The size of the monitor <paramref name="window"/> is showing on, in pixels, or a fallback
    /// when neither that monitor nor the first one can be asked (a window that has never been shown
    /// reports no surface).
    /// </summary>
    public static (double Width, double Height) WorkArea(global::Gtk.Window window) =>
        Choose(
            () =>
            {
                Gdk.Surface? surface = window.GetSurface();
                Gdk.Rectangle? geometry = surface == null
                    ? null
                    : window.GetDisplay()?.GetMonitorAtSurface(surface)?.Geometry;
                // A null surface or monitor yields null, which makes Choose move on to the first
                // monitor.
                return geometry == null ? null : (geometry.Width, geometry.Height);
            },
            () =>
            {
                Gio.ListModel? monitors = window.GetDisplay()?.GetMonitors();
                // Index 0 is read only when the list holds at least one item.
                Gdk.Rectangle? geometry = monitors is { } m && m.GetNItems() > 0
                    ? (m.GetObject(0) as Gdk.Monitor)?.Geometry
                    : null;
                return geometry == null ? null : (geometry.Width, geometry.Height);
            });

    /// <summary>
    /// The first geometry that is available and a real size.
    /// </summary>
    internal static (double Width, double Height) Choose(
        System.Func<(int Width, int Height)?> windowMonitor,
        System.Func<(int Width, int Height)?> firstMonitor)
    {
        // The window's own monitor is tried before the first monitor; the order decides which
        // answer wins on multi-monitor setups.
        foreach (System.Func<(int Width, int Height)?> source in new[] { windowMonitor, firstMonitor })
        {
            try
            {
                // A zero or negative size counts as unavailable, the same as null; e.g. a 0×0
                // monitor falls through to the next source.
                if (source() is { Width: > 0, Height: > 0 } geometry)
                    return (geometry.Width, geometry.Height);
            }
            catch
            {
                // The display or monitor went away between the call and its answer – try the next one.
            }
        }

        // Reached only when both sources threw, returned null or returned a non-positive size.
        return Fallback;
    }

    /// <summary>The size used when the screen cannot be asked.</summary>
    internal static readonly (double Width, double Height) Fallback = (1280, 800);
}
