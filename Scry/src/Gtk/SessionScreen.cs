using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Gdk;
using Gio;
using Gtk;
using Scry.Client;

namespace Scry.Gtk;

/// <summary>
/// Reads the size, position and scale of the monitor a window is mapped on, through GDK. The
/// fractional-scale accessor is optional; when it is absent the integer scale factor stands in.
/// </summary>
internal static class SessionScreen
{
    private const string LibGtk4 = "libgtk-4.so.1";

    [DllImport(LibGtk4, EntryPoint = "gtk_widget_get_native")]
    private static extern nint gtk_widget_get_native(nint widget);

    [DllImport(LibGtk4, EntryPoint = "gtk_native_get_surface")]
    private static extern nint gtk_native_get_surface(nint native);

    [DllImport(LibGtk4, EntryPoint = "gdk_surface_get_display")]
    private static extern nint gdk_surface_get_display(nint surface);

    // The monitor and display handles are owned by GDK and valid while their source objects are
    // retained; these scalar reads perform no ownership transfer and return no strings.
    [DllImport(LibGtk4, EntryPoint = "gdk_display_get_monitor_at_surface")]
    private static extern nint gdk_display_get_monitor_at_surface(nint display, nint surface);

    [DllImport(LibGtk4, EntryPoint = "gdk_monitor_get_geometry")]
    private static extern void gdk_monitor_get_geometry(nint monitor, out GdkRectangle geometry);

    [DllImport(LibGtk4, EntryPoint = "gdk_monitor_get_scale")]
    private static extern double gdk_monitor_get_scale(nint monitor);

    [DllImport(LibGtk4, EntryPoint = "gdk_monitor_get_scale_factor")]
    private static extern int gdk_monitor_get_scale_factor(nint monitor);

    /// <summary>
    /// Set once the fractional entry point is found missing, so later calls skip the failing lookup
    /// and use the integer factor directly.
    /// </summary>
    private static bool _noFractionalScale;

    /// <summary>Reads the current monitor's rectangle and effective scale, or null when unavailable.</summary>
    public static ClientScreen? Read(Widget widget)
    {
        // Any failure, including a missing native library, makes the reading "unavailable" (null)
        // rather than throwing into the UI.
        try
        {
            nint native = gtk_widget_get_native(widget.Handle.DangerousGetHandle());
            // A widget that is not yet rooted or mapped has no native or surface, so each step
            // returns null instead of passing 0 on to GDK.
            if (native == 0)
            {
                return null;
            }

            nint surface = gtk_native_get_surface(native);
            if (surface == 0)
            {
                return null;
            }

            nint display = gdk_surface_get_display(surface);
            if (display == 0)
            {
                return null;
            }

            // This is the monitor GDK associates with the surface. It is not looked up from a
            // point.
            nint monitor = gdk_display_get_monitor_at_surface(display, surface);
            if (monitor == 0)
            {
                return null;
            }

            gdk_monitor_get_geometry(monitor, out var geometry);

            return ClientScreen.From(geometry.Width, geometry.Height, Scale(monitor));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The mapped surface's monitor rectangle and scale, or null when unavailable.</summary>
    public static MonitorRect? MonitorOf(Widget widget)
    {
        try
        {
            nint native = gtk_widget_get_native(widget.Handle.DangerousGetHandle());
            if (native == 0)
            {
                return null;
            }

            nint surface = gtk_native_get_surface(native);
            if (surface == 0)
            {
                return null;
            }

            nint display = gdk_surface_get_display(surface);
            if (display == 0)
            {
                return null;
            }

            nint monitor = gdk_display_get_monitor_at_surface(display, surface);
            if (monitor == 0)
            {
                return null;
            }

            gdk_monitor_get_geometry(monitor, out GdkRectangle geometry);
            return new MonitorRect(
                geometry.X,
                geometry.Y,
                geometry.Width,
                geometry.Height,
                Scale(monitor));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Every monitor of the default display, with its rectangle and scale.</summary>
    public static IReadOnlyList<MonitorRect> Monitors()
    {
        List<MonitorRect> monitors = new();
        // Exceptions are swallowed, so a failure partway through returns the monitors gathered so
        // far, possibly none.
        try
        {
            Gdk.Display? display = Gdk.Display.GetDefault();
            Gio.ListModel? monitorModel = display?.GetMonitors();
            if (monitorModel is null)
            {
                return monitors;
            }

            for (uint index = 0; index < monitorModel.GetNItems(); index++)
            {
                // Items that are not Gdk.Monitor are skipped, so the list can be shorter than the
                // model.
                if (monitorModel.GetObject(index) is not Gdk.Monitor monitor)
                {
                    continue;
                }

                Gdk.Rectangle geometry = monitor.Geometry;
                monitors.Add(new MonitorRect(
                    geometry.X,
                    geometry.Y,
                    geometry.Width,
                    geometry.Height,
                    Scale(monitor.Handle.DangerousGetHandle())));
            }
        }
        catch
        {
        }

        return monitors;
    }

    /// <summary>The monitor's fractional scale, falling back to its integer scale factor.</summary>
    private static double Scale(nint monitor)
    {
        if (!_noFractionalScale)
        {
            try
            {
                double scale = gdk_monitor_get_scale(monitor);
                // A non-finite or non-positive fractional scale falls through to the integer
                // factor, so the result is always at least the value GDK's integer factor gives.
                if (double.IsFinite(scale) && scale > 0)
                {
                    return scale;
                }
            }
            catch (EntryPointNotFoundException)
            {
                // Older GTK lacks the fractional accessor.
                _noFractionalScale = true;
            }
        }

        return gdk_monitor_get_scale_factor(monitor);
    }

    /// <summary>
    /// This layout must match GdkRectangle's four ints in order, because the geometry call fills it
    /// through an out pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct GdkRectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
    }
}
