using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BravelyAccountGtk;
using GtkWindow = Gtk.Window;

namespace Scry.Gtk;

internal static class DesktopWindowPlacement
{
    private const int EdgeMargin = 24;

    /// <summary>
    /// Follow-up is a fixed interval, recurrence is bounded.
    /// </summary>
    private const uint ConfirmIntervalMs = 16;
    private const int ConfirmBudgetMs = 1200;

    /// <summary>
    /// Grace, in ms, for a window that currently has no X11 handle or no
    /// monitor to place against before it is shown without placing.
    /// </summary>
    private const int ColdGraceMs = 200;

    /// <summary>
    /// How long the real map is given to settle before the primed window is
    /// called placed.
    /// </summary>
    private const int MapAnimationSettleMs = 280;

    /// <summary>
    /// How far, in logical pixels, the window may sit from the requested
    /// position and still count as landed.
    /// </summary>
    private const int LandedTolerance = 24;

    /// <summary>
    /// Per-window monotonic generation. Every new present retires the last:
    /// the old loop stops, and its reveal is dropped by the comparison, so a
    /// superseded loop never shows the window.
    /// </summary>
    private static readonly ConditionalWeakTable<GtkWindow, StrongBox<int>> Generations = new();

    // Priming: the window's child is currently parked out for a 1px native
    // prime, so other code must not touch `Child` until it is restored.
    private static readonly ConditionalWeakTable<GtkWindow, StrongBox<bool>> Priming = new();
    // No-activate marker. Set once and never cleared: every PresentAnchored
    // call for such a window must reach the no-activate branch.
    private static readonly ConditionalWeakTable<GtkWindow, object> NoActivate = new();

    private static readonly ConditionalWeakTable<GtkWindow, StrongBox<bool>> PendingPresent = new();

    private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(2);

    private readonly record struct X11Handles(
        IntPtr GdkDisplay,
        IntPtr XDisplay,
        IntPtr Surface,
        ulong Xid,
        int ScaleFactor
    )
    {
        public bool Usable =>
            GdkDisplay != IntPtr.Zero &&
            XDisplay != IntPtr.Zero &&
            Surface != IntPtr.Zero &&
            Xid != 0;

        public static X11Handles For(GtkWindow window)
        {
            try
            {
                var widget = window.Handle.DangerousGetHandle();
                var display = window.GetDisplay();
                var gdkDisplay = display is null ? IntPtr.Zero : display.Handle.DangerousGetHandle();
                // default(X11Handles) has every field zero, so Usable is false; callers treat that
                // as Cold.
                if (widget == IntPtr.Zero || gdkDisplay == IntPtr.Zero) return default;
                if (!IsX11Instance(gdkDisplay)) return default;
                var nativeSurface = gtk_native_get_surface(widget);
                // The surface is checked as well as the display, so a non-X11 surface never
                // reaches the gdk_x11 calls.
                if (nativeSurface == IntPtr.Zero || !IsX11Instance(nativeSurface)) return default;
                var xDisplay = gdk_x11_display_get_xdisplay(gdkDisplay);
                var xid = gdk_x11_surface_get_xid(nativeSurface);
                var scale = gdk_surface_get_scale_factor(nativeSurface);
                // A scale below 1 is raised to 1, so the scaling and the divisions elsewhere never
                // see 0 or a negative value.
                return new X11Handles(gdkDisplay, xDisplay, nativeSurface, xid, scale < 1 ? 1 : scale);
            }
            catch
            {
                return default;
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GdkRectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
    }

    // X constants
    private const ulong XaCardinal = 6;
    private const ulong XaWindow = 33;
    private const int PropModeReplace = 0;
    private const string LibGtk4 = "libgtk-4.so.1";
    private const string LibX11 = "libX11.so.6";
    private const string LibGObject = "libgobject-2.0.so.0";
    private const nint USPosition = 1 << 0;  // User-specified position
    private const nint PPosition = 1 << 2;   // Program-specified position
    private const int IsViewableState = 2;   // map state IsViewable (X.h)

    // P/Invokes
    [DllImport(LibGtk4, EntryPoint = "gtk_widget_realize")]
    private static extern void gtk_widget_realize(IntPtr widget);

    [DllImport(LibX11, EntryPoint = "XInternAtom")]
    private static extern ulong XInternAtom(IntPtr display, string name, bool onlyIfExists);

    [DllImport(LibX11, EntryPoint = "XChangeProperty")]
    private static extern int XChangeProperty(
        IntPtr display, ulong window, ulong property, ulong type,
        int format, int mode, long[] data, int elements);

    [DllImport(LibX11, EntryPoint = "XGetWindowProperty")]
    private static extern int XGetWindowProperty(
        IntPtr display, ulong window, ulong property,
        long offset, long length, bool delete, ulong reqType,
        out ulong actualType, out int actualFormat,
        out ulong items, out ulong bytesAfter, out IntPtr data);

    [DllImport(LibX11, EntryPoint = "XFree")]
    private static extern int XFree(IntPtr data);

    // GObject functions for type checking
    [DllImport(LibGObject, EntryPoint = "g_type_name_from_instance")]
    private static extern IntPtr g_type_name_from_instance(IntPtr instance);

    // GTK4 window functions (X11 only)
    [DllImport(LibGtk4, EntryPoint = "gtk_native_get_surface")]
    private static extern IntPtr gtk_native_get_surface(IntPtr native);

    [DllImport(LibGtk4, EntryPoint = "gdk_x11_surface_get_xid")]
    private static extern ulong gdk_x11_surface_get_xid(IntPtr surface);

    [DllImport(LibGtk4, EntryPoint = "gdk_x11_display_get_xdisplay")]
    private static extern IntPtr gdk_x11_display_get_xdisplay(IntPtr display);

    [DllImport(LibGtk4, EntryPoint = "gdk_surface_get_scale_factor")]
    private static extern int gdk_surface_get_scale_factor(IntPtr surface);

    [DllImport(LibGtk4, EntryPoint = "gdk_display_get_monitor_at_surface")]
    private static extern IntPtr gdk_display_get_monitor_at_surface(IntPtr display, IntPtr surface);

    [DllImport(LibGtk4, EntryPoint = "gdk_monitor_get_geometry")]
    private static extern void gdk_monitor_get_geometry(IntPtr monitor, out GdkRectangle geometry);

    [DllImport(LibGtk4, EntryPoint = "gdk_x11_display_error_trap_push")]
    private static extern void gdk_x11_display_error_trap_push(IntPtr display);

    [DllImport(LibGtk4, EntryPoint = "gdk_x11_display_error_trap_pop_ignored")]
    private static extern void gdk_x11_display_error_trap_pop_ignored(IntPtr display);

    [DllImport(LibX11, EntryPoint = "XMoveWindow")]
    private static extern int XMoveWindow(IntPtr display, ulong window, int x, int y);

    [DllImport(LibX11, EntryPoint = "XGetWindowAttributes")]
    private static extern int XGetWindowAttributes(IntPtr display, ulong window, ref XWindowAttributes attributes);

    [DllImport(LibX11, EntryPoint = "XGetWMNormalHints")]
    private static extern int XGetWMNormalHints(IntPtr display, ulong window, ref XSizeHints hints, out IntPtr supplied);

    [DllImport(LibX11, EntryPoint = "XSetWMNormalHints")]
    private static extern void XSetWMNormalHints(IntPtr display, ulong window, ref XSizeHints hints);
    [DllImport(LibX11, EntryPoint = "XFlush")]
    private static extern int XFlush(IntPtr display);

    // Additional X11 functions for geometry
    [DllImport(LibX11, EntryPoint = "XDefaultRootWindow")]
    private static extern ulong XDefaultRootWindow(IntPtr display);

    [DllImport(LibX11, EntryPoint = "XTranslateCoordinates")]
    private static extern int XTranslateCoordinates(
        IntPtr display, ulong srcWindow, ulong destWindow,
        int srcX, int srcY, out int destX, out int destY, out ulong child);

    [DllImport(LibX11, EntryPoint = "XGetGeometry")]
    private static extern int XGetGeometry(IntPtr display, ulong drawable,
        out ulong root, out int x, out int y, out uint width, out uint height,
        out uint borderWidth, out uint depth);

    [StructLayout(LayoutKind.Sequential)]
    private struct XSizeHints
    {
        /// <summary>
        /// A C long field: nint keeps it 8 bytes on 64-bit Linux, so the int fields that follow
        /// stay at the right offsets.
        /// </summary>
        public nint flags;      // long → 64-bit on Linux
        public int x, y;
        public int width, height;
        public int min_width, min_height;
        public int max_width, max_height;
        public int width_inc, height_inc;
        public int min_aspect_x, min_aspect_y;
        public int max_aspect_x, max_aspect_y;
        public int base_width, base_height;
        public int win_gravity;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XWindowAttributes
    {
        public int x, y;
        public int width, height;
        public int border_width;
        public int depth;
        public nint visual;
        public ulong root;
        public int c_class;
        public int bit_gravity;
        public int win_gravity;
        public int backing_store;
        public nuint backing_planes;
        public nuint backing_pixel;
        public int save_under;
        public ulong colormap;
        public int map_installed;
        public int map_state;
        /// <summary>
        /// The event masks are C longs, hence nint; all_event_masks follows map_state and must keep
        /// that order.
        /// </summary>
        public nint all_event_masks;
        public nint your_event_mask;
        public nint do_not_propagate_mask;
        public int override_redirect;
        public nint screen;
    }

    private static void Log(string level, string message)
    {
        try { ScryLinuxHost.Services.DiagnosticLogBuffer.Shared.Add(level, "session", message); } catch { }
    }

    internal enum Anchor
    {
        TopCenter,
        TopRight,
    }

    private enum Outcome
    {
        Landed,
        Retry,
        Cold,
    }

    /// <summary>
    /// Shows a window near its anchor. The compositor owns placement on
    /// Wayland and never receives a position request; on X11 the window is
    /// moved here with a USPosition WM_NORMAL_HINTS and XMoveWindow. The
    /// present is two-phase: primed one pixel for the map, then placed and
    /// confirmed before the real child is attached and the window is
    /// revealed.
    /// </summary>
    public static void PresentAnchored(GtkWindow window, DesktopWindowPlacement.Anchor anchor, bool keepAbove, int fallbackWidth = 320)
    {
        if (!UiDispatcher.IsOnUiThread)
        {
            UiDispatcher.Post(() => PresentAnchored(window, anchor, keepAbove, fallbackWidth));
            return;
        }

        if (IsWaylandSession())
        {
            Show(window);
            Log("info", "Window placement skipped: the compositor owns placement on Wayland.");
            return;
        }

        // GetValue creates the box on first use, so a window that has never been primed reads
        // false here.
        if (Priming.GetValue(window, _ => new StrongBox<bool>(false)).Value)
        {
            // A one-pixel prime is still in flight and the window's child is
            // parked out of it. Record the request and let the prime loop
            // replay it once the child is restored.
            PendingPresent.GetValue(window, _ => new StrongBox<bool>(false)).Value = true;
            return;
        }

        // Bumped before either branch, so any prime or confirm loop left from an earlier present
        // stops at its next tick.
        var generation = NextGeneration(window);
        try
        {
            if (IsMapped(window))
            {
                // An already-mapped window is re-placed directly: priming a
                // mapped window would flicker.
                var placed = PlaceNow(window, anchor, fallbackWidth, out _) == Outcome.Cold;
                if (placed)
                {
                    Log("warn", "Window position not applied before showing an already-open window: no X11 handle or no monitor to place against.");
                }

                Show(window);
                StartConfirmLoop(window, generation, anchor, keepAbove, fallbackWidth);
            }
            else
            {
                // Keep the window invisible until it is placed; Reveal and
                // the prime loop's finish restore opacity.
                window.Opacity = 0;
                global::Gtk.Widget? child = null;
                var parked = false;
                Priming.GetValue(window, _ => new StrongBox<bool>(false)).Value = true;
                try
                {
                    child = window.Child;
                    // Moving the child out of the window makes the mapped window empty, so nothing
                    // of the real content can paint while it is one pixel and not yet placed.
                    window.Child = null;
                    parked = true;
                    // Shrink before mapping, so the map content is prime-sized and
                    // paints nothing and the real content shows at the final frame.
                    window.SetDefaultSize(1, 1);
                    Show(window);
                    // From here on the prime loop's Finish restores the child and clears priming;
                    // this method no longer touches either.
                    StartPrimeLoop(window, generation, anchor, keepAbove, fallbackWidth, child);
                }
                catch
                {
                    // Sync setup failed before the loop took ownership: restore
                    // the parked child and clear priming now, since no loop
                    // will ever run to do it.
                    Priming.GetValue(window, _ => new StrongBox<bool>(false)).Value = false;
                    if (parked)
                    {
                        try
                        {
                            window.Child = child;
                            // Undoes the one-pixel default size: width fallbackWidth, height -1 so
                            // GTK works out the height.
                            window.SetDefaultSize(fallbackWidth, -1);
                        }
                        catch
                        {
                        }
                    }

                    // Rethrown to the outer handler, which shows the window and restores its
                    // opacity.
                    throw;
                }
            }
        }
        catch (Exception ex)
        {
            // Native placement never gates display: a failure here must not
            // leave a mapped, still-transparent window.
            try { Priming.GetValue(window, _ => new StrongBox<bool>(false)).Value = false; } catch { }
            Log("warn", "Window placement gave up before it started (" + ex.GetType().Name + "); showing the window where it is.");
            try { Show(window); } catch { }
            try { window.Opacity = 1; } catch { }
        }
    }

    /// <summary>
    /// Keeps the primed window invisible while its child is parked and moves
    /// it on a GLib timer until it has landed and its map has settled, the
    /// budget is spent, or no handle turns up. Then the child is restored and
    /// the normal confirm loop takes over.
    /// </summary>
    private static void StartPrimeLoop(GtkWindow window, int generation, DesktopWindowPlacement.Anchor anchor, bool keepAbove, int fallbackWidth, global::Gtk.Widget? child)
    {
        var finished = false;
        var elapsed = 0;
        var mappedAt = -1;
        // Guarded by finished, so the restore, confirm-loop start and pending replay happen at
        // most once per prime loop.
        void Finish(string why, bool placed)
        {
            if (finished) return;
            finished = true;
            try { Priming.GetValue(window, _ => new StrongBox<bool>(false)).Value = false; } catch { }
            try
            {
                window.Child = child;
                window.SetDefaultSize(fallbackWidth, -1);
            }
            catch (Exception ex)
            {
                Log("warn", "Window content restore failed (" + ex.GetType().Name + ").");
            }
            // The child is restored and priming cleared before this check, so even a superseded
            // prime always gives the window its content back; only the logging, confirm loop and
            // reveal are left to the current generation.
            if (!IsCurrentGeneration(window, generation)) return;
            if (placed) Log("info", $"Placement primed in {elapsed}ms ({why}).");
            else Log("warn", $"Placement priming did not take within {elapsed}ms ({why}); the window may open where the window manager puts it.");
            // A throw past this point must still reveal the window, or it
            // stays mapped and transparent for good.
            try
            {
                // Passing elapsed carries the prime's time into the confirm loop, so the shared
                // 1200ms budget and 200ms cold grace cover both phases together rather than
                // restarting.
                StartConfirmLoop(window, generation, anchor, keepAbove, fallbackWidth, elapsed);
            }
            catch (Exception ex)
            {
                Log("warn", "Window confirm loop could not start (" + ex.GetType().Name + "); showing the window where it is.");
                Reveal(window, generation, keepAbove);
            }
            // The pending replay runs after priming is cleared; otherwise PresentAnchored would
            // find the window still priming and only set the flag again.
            var pending = PendingPresent.GetValue(window, _ => new StrongBox<bool>(false));
            if (pending.Value)
            {
                pending.Value = false;
                PresentAnchored(window, anchor, keepAbove, fallbackWidth);
            }
        }

        // A GLib timeout on the default main context, so the callback runs on the UI thread every
        // 16ms until it returns false.
        GLib.Functions.TimeoutAdd(0, ConfirmIntervalMs, () =>
        {
            if (finished) return false;
            if (!IsCurrentGeneration(window, generation))
            {
                // The newer generation owns visibility, so passing true here only chooses the log
                // line; the logging, confirm loop and reveal are skipped by the generation check.
                Finish("superseded", true);
                return false;
            }
            // Counts scheduled ticks, not wall-clock time, so a slow main loop stretches the real
            // duration past 1200ms.
            elapsed += (int)ConfirmIntervalMs;
            var outcome = PlaceNow(window, anchor, fallbackWidth, out _);
            if (mappedAt < 0 && IsMapped(window)) mappedAt = elapsed;
            // mappedAt stays -1 until an X11 Viewable state is seen, so a window that never
            // reports mapped counts as settled at once; once mapped, the tick at mappedAt + 280ms
            // or later is the first settled one.
            var mapSettled = mappedAt < 0 || elapsed - mappedAt >= MapAnimationSettleMs;
            if (outcome == Outcome.Landed && mapSettled)
            {
                Finish("priming map placed and settled", true);
                return false;
            }
            // Cold is tolerated for the first 200ms and while the map settles, because a freshly
            // shown window may not yet have an X11 surface or monitor.
            if (outcome == Outcome.Cold && elapsed >= ColdGraceMs && mapSettled)
            {
                Finish("no X11 handle or no monitor to place against", false);
                return false;
            }
            // Checked last, so a tick that both lands and spends the budget is logged as placed.
            if (elapsed >= ConfirmBudgetMs)
            {
                Finish("budget spent", false);
                return false;
            }
            // Not landed yet: keep the window invisible and look again next tick.
            return true;
        });
    }

    /// <summary>
    /// Bumps the window's generation, superseding any loop still running for
    /// the previous present. Returns the new generation for the caller's loop.
    /// </summary>
    private static int NextGeneration(GtkWindow window)
    {
        var box = Generations.GetValue(window, _ => new StrongBox<int>(0));
        lock (box)
        {
            // Increments under the box's lock and returns the stored value, so two presents can
            // never get the same generation; the first present for a window yields 1, since a
            // fresh box starts at 0.
            return box.Value = box.Value + 1;
        }
    }

    private static bool IsCurrentGeneration(GtkWindow window, int generation)
    {
        var box = Generations.GetValue(window, _ => new StrongBox<int>(0));
        lock (box)
        {
            return box.Value == generation;
        }
    }

    /// <summary>
    /// Invalidates any in-flight placement loop without scheduling a new one.
    /// </summary>
    internal static void Retire(GtkWindow window) => NextGeneration(window);

    /// <summary>
    /// Moves an X11 window's native surface to `(x, y)`, scaled to device
    /// pixels, with a USPosition WM_NORMAL_HINTS. Returns false on a window
    /// with no usable X11 handle (for instance on Wayland) or when the move
    /// throws.
    /// </summary>
    internal static bool TryMoveTo(GtkWindow window, int x, int y)
    {
        try
        {
            var handles = X11Handles.For(window);
            if (!handles.Usable) return false;
            // Destructuring relies on the record's positional order: GdkDisplay, XDisplay,
            // Surface, Xid, ScaleFactor.
            var (gdkDisplay, xDisplay, _, xid, scale) = handles;
            // x and y are in logical pixels and are multiplied by the surface scale, e.g. (100,
            // 50) at scale 2 moves to (200, 100).
            var desiredX = x * scale;
            var desiredY = y * scale;
            SetUserPositionHint(handles, desiredX, desiredY);
            // X errors from the move, such as a window destroyed meanwhile, are caught by GDK's
            // trap and dropped instead of going to GDK's default X error handler.
            gdk_x11_display_error_trap_push(gdkDisplay);
            try
            {
                XMoveWindow(xDisplay, xid, desiredX, desiredY);
                XFlush(xDisplay);
            }
            finally
            {
                gdk_x11_display_error_trap_pop_ignored(gdkDisplay);
            }
            return true;
        }
        catch (Exception ex)
        {
            Log("debug", "Second display window move skipped: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Marks a window so PresentAnchored shows it without ever activating it.
    /// </summary>
    public static void NeverActivate(GtkWindow window) => NoActivate.AddOrUpdate(window, new object());

    /// <summary>
    /// Sets the window's `_NET_WM_USER_TIME` (and that of its user-time
    /// window, if any) to 0, so the window manager does not focus it when
    /// it is shown.
    /// </summary>
    private static void SetUserTimeZero(GtkWindow window)
    {
        var nativeHandle = gtk_native_get_surface(window.Handle.DangerousGetHandle());
        var display = window.GetDisplay();
        var gdkDisplay = display is null ? IntPtr.Zero : display.Handle.DangerousGetHandle();
        if (nativeHandle == IntPtr.Zero || !IsX11Instance(nativeHandle)) return;
        if (gdkDisplay == IntPtr.Zero || !IsX11Instance(gdkDisplay)) return;
        var xDisplay = gdk_x11_display_get_xdisplay(gdkDisplay);
        var xid = gdk_x11_surface_get_xid(nativeHandle);
        if (xDisplay == IntPtr.Zero || xid == 0) return;
        gdk_x11_display_error_trap_push(gdkDisplay);
        try
        {
            var userTimeAtom = XInternAtom(xDisplay, "_NET_WM_USER_TIME", false);
            var userTimeWindowAtom = XInternAtom(xDisplay, "_NET_WM_USER_TIME_WINDOW", false);
            var zero = new[] { 0L };
            XChangeProperty(xDisplay, xid, userTimeAtom, XaCardinal, 32, PropModeReplace, zero, 1);
            // The user-time window is read as at most one 32-bit WINDOW item; any other shape or a
            // failed read leaves only the main window's user time set.
            if (XGetWindowProperty(xDisplay, xid, userTimeWindowAtom, 0, 1, false, XaWindow,
                    out _, out var format, out var items, out _, out var data) == 0 && data != IntPtr.Zero)
            {
                try
                {
                    if (format == 32 && items == 1)
                    {
                        // Format-32 data comes back from Xlib as C longs, which are 64-bit on
                        // Linux, so the item is read as Int64.
                        var counterWindow = (ulong)Marshal.ReadInt64(data);
                        if (counterWindow != 0)
                            XChangeProperty(xDisplay, counterWindow, userTimeAtom, XaCardinal, 32, PropModeReplace, zero, 1);
                    }
                }
                finally { XFree(data); }
            }
            XFlush(xDisplay);
        }
        finally
        {
            gdk_x11_display_error_trap_pop_ignored(gdkDisplay);
        }
    }

    /// <summary>
    /// Shows the window. A window marked with NeverActivate is realized, has
    /// its user time set to 0 and is made visible with `SetVisible`, which
    /// does not request focus; any other window is presented.
    /// </summary>
    private static void Show(GtkWindow window)
    {
        if (!NoActivate.TryGetValue(window, out _))
        {
            window.Present();
            return;
        }

        try
        {
            // An unrealized window has no surface for the user-time step
            // below to reach.
            if (!window.GetRealized()) gtk_widget_realize(window.Handle.DangerousGetHandle());
            SetUserTimeZero(window);
        }
        catch (Exception ex)
        {
            // The show still proceeds.
            Log("warn", "No-activate show could not set the user time (" + ex.GetType().Name + ").");
        }

        // Runs even if the user-time step failed, so a no-activate window is always shown.
        window.SetVisible(true);
    }

    /// <summary>
    /// True once the window has an X11 surface whose map state is Viewable.
    /// </summary>
    private static bool IsMapped(GtkWindow window)
    {
        try
        {
            var handles = X11Handles.For(window);
            return handles.Usable && IsViewable(handles);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Moves the window's X11 surface to the anchor and reports whether it
    /// landed there: Cold without a handle or monitor, Retry while unmapped
    /// or off target.
    /// </summary>
    private static Outcome PlaceNow(GtkWindow window, DesktopWindowPlacement.Anchor anchor, int fallbackWidth, out bool moved)
    {
        moved = false;
        try
        {
            var handles = X11Handles.For(window);
            if (!handles.Usable) return Outcome.Cold;

            var (monitorLeft, top) = ResolveTarget(window, anchor, fallbackWidth, handles);
            // ResolveTarget returns (-1, -1) when no monitor has a positive width or the lookup
            // throws; any negative left is treated the same way.
            if (monitorLeft < 0) return Outcome.Cold;

            var scale = handles.ScaleFactor;
            // ResolveTarget works in logical pixels; XMoveWindow wants device pixels. With scale
            // 2, a target of (800, 24) becomes (1600, 48).
            var x = monitorLeft * scale;
            var y = top * scale;
            SetUserPositionHint(handles, x, y);
            gdk_x11_display_error_trap_push(handles.GdkDisplay);
            try
            {
                XMoveWindow(handles.XDisplay, handles.Xid, x, y);
                XFlush(handles.XDisplay);
                moved = true;
            }
            finally
            {
                gdk_x11_display_error_trap_pop_ignored(handles.GdkDisplay);
            }

            // The move and hint are already sent before this check, so an unmapped window still
            // gets its position request and the window manager can honour it at map time.
            if (!IsViewable(handles))
            {
                // Not yet mapped: its absolute position cannot be read yet.
                return Outcome.Retry;
            }

            var (absX, absY) = AbsolutePosition(handles);
            // Both sides are in device pixels: with scale 2 the 24px tolerance becomes 48, so a
            // window asked for x=200 that sits at 240 still counts as landed. A negative absX
            // means the position read failed and never counts as landed.
            var landed = absX >= 0 && Math.Abs(absX - x) <= LandedTolerance * scale && Math.Abs(absY - y) <= LandedTolerance * scale;
            return landed ? Outcome.Landed : Outcome.Retry;
        }
        catch (Exception ex)
        {
            Log("debug", "Window placement best-effort skipped: " + ex.GetType().Name);
            return Outcome.Retry;
        }
    }

    /// <summary>
    /// Re-moves the window on a GLib timer until the placement lands, no
    /// handle turns up within the grace period, or the budget elapses, and
    /// then reveals it. Best-effort throughout: the window still shows even
    /// if the move never takes effect.
    /// </summary>
    private static void StartConfirmLoop(GtkWindow window, int generation, DesktopWindowPlacement.Anchor anchor, bool keepAbove, int fallbackWidth, int elapsedAlready = 0)
    {
        var elapsed = elapsedAlready;
        GLib.Functions.TimeoutAdd(0, ConfirmIntervalMs, () =>
        {
            // Superseded by a newer present: stop immediately, do not reveal
            // (the newer generation owns the window's placement and visibility).
            if (!IsCurrentGeneration(window, generation)) return false;

            elapsed += (int)ConfirmIntervalMs;
            var outcome = PlaceNow(window, anchor, fallbackWidth, out _);
            if (outcome == Outcome.Landed)
            {
                Log("info", $"Window placed at its anchor after {elapsed}ms.");
                Reveal(window, generation, keepAbove);
                return false;
            }

            // Cold within the first 200ms keeps trying; after that the window is revealed at once
            // instead of waiting out the whole budget.
            if (outcome == Outcome.Cold && elapsed >= ColdGraceMs)
            {
                Log("warn", "Window placement skipped: no X11 handle or no monitor to place against.");
                Reveal(window, generation, keepAbove);
                return false;
            }

            if (elapsed >= ConfirmBudgetMs)
            {
                Log("warn", $"Window placement did not take effect within {ConfirmBudgetMs}ms; showing the window where the window manager put it.");
                Reveal(window, generation, keepAbove);
                return false;
            }

            return true; // not placed yet: check again on the next tick
        });
    }

    private static void Reveal(GtkWindow window, int generation, bool keepAbove)
    {
        // Opacity and keep-above are changed only for the current generation.
        if (!IsCurrentGeneration(window, generation)) return; // superseded: the newer generation owns visibility
        if (keepAbove)
        {
            try
            {
                var handles = X11Handles.For(window);
                // KeepAbove runs the tools on a worker thread, so this call returns before the
                // window gets its keep-above state; the opacity change below does not wait for it.
                if (handles.Usable) KeepAbove(handles.Xid);
            }
            catch { }
        }
        try { window.Opacity = 1; } catch { }
    }

    /// <summary>
    /// Sets USPosition/PPosition and origin, then writes the full normal-hint block.
    /// </summary>
    private static void SetUserPositionHint(in X11Handles handles, int x, int y)
    {
        if (!handles.Usable) return;
        gdk_x11_display_error_trap_push(handles.GdkDisplay);
        try
        {
            // Read the existing hints first so the toolkit's own hints are kept.
            var size = default(XSizeHints);
            // If no hints can be read, start from an all-zero block, so only the position flags
            // and origin get set.
            if (XGetWMNormalHints(handles.XDisplay, handles.Xid, ref size, out _) == 0) size = default;
            // The flags are OR-ed in, so size flags already present in the read hints are kept.
            size.flags |= USPosition | PPosition;
            size.x = x; size.y = y;
            XSetWMNormalHints(handles.XDisplay, handles.Xid, ref size);
        }
        catch
        {
        }
        finally
        {
            gdk_x11_display_error_trap_pop_ignored(handles.GdkDisplay);
        }
    }

    /// <summary>
    /// Target near the top of the window's monitor, EdgeMargin below its top
    /// edge: centred horizontally, or right-aligned with EdgeMargin for
    /// TopRight. The window width comes from its allocation, then the X11
    /// geometry when mapped, then the caller's fallbackWidth, then 320.
    /// </summary>
    private static (int X, int Y) ResolveTarget(GtkWindow window, DesktopWindowPlacement.Anchor anchor, int fallbackWidth, in X11Handles handles)
    {
        try
        {
            var (monitorLeft, monitorTop, monitorWidth, _) = MonitorGeometry(window, handles);
            if (monitorWidth <= 0) return (-1, -1);

            // GTK's width is only trusted once X reports the window Viewable; before that it may
            // still be the one-pixel prime size, so it falls through to the fallback.
            var width = IsViewable(handles) ? window.GetWidth() : 0;
            if (width <= 0 && IsViewable(handles))
            {
                // XGetGeometry gives device pixels; dividing by the scale returns logical pixels
                // to match the monitor geometry, e.g. 640 at scale 2 gives 320.
                width = FrameWidth(handles) / Math.Max(1, handles.ScaleFactor);
            }

            // A width of 1 is treated as unknown, so the one-pixel prime size never positions the
            // window as if it were that narrow.
            if (width <= 1) width = fallbackWidth;
            if (width <= 1) width = 320;

            // Math.Max clamps to the monitor's left edge when the window is wider than the
            // monitor, e.g. a 2000px window on a 1920px monitor sits at monitorLeft instead of a
            // negative offset.
            var x = anchor == DesktopWindowPlacement.Anchor.TopRight
                ? monitorLeft + Math.Max(0, monitorWidth - width - EdgeMargin)
                : monitorLeft + Math.Max(0, (monitorWidth - width) / 2);
            // Y is always EdgeMargin below the monitor's top, whichever anchor is used.
            return (x, monitorTop + EdgeMargin);
        }
        catch
        {
            return (-1, -1);
        }
    }

    /// <summary>
    /// Geometry of the monitor the window's surface is on, falling back to
    /// the display's first monitor; all zero when none can be found.
    /// </summary>
    private static (int X, int Y, int Width, int Height) MonitorGeometry(GtkWindow window, in X11Handles handles)
    {
        try
        {
            if (handles.Usable && handles.Surface != IntPtr.Zero)
            {
                // Tries the monitor the surface is on first; a monitor of zero width falls through
                // to the display's first monitor.
                var monitor = gdk_display_get_monitor_at_surface(handles.GdkDisplay, handles.Surface);
                if (monitor != IntPtr.Zero)
                {
                    gdk_monitor_get_geometry(monitor, out var geom);
                    if (geom.Width > 0) return (geom.X, geom.Y, geom.Width, geom.Height);
                }
            }

            var display = window.GetDisplay();
            if (display is null) return (0, 0, 0, 0);
            var monitors = display.GetMonitors();
            if (monitors is null || monitors.GetNItems() == 0) return (0, 0, 0, 0);
            // If the first item is not a Gdk.Monitor, the result is all zeros, which ResolveTarget
            // treats as no monitor.
            if (monitors.GetObject(0) is not Gdk.Monitor monitor0) return (0, 0, 0, 0);
            var geometry = monitor0.Geometry;
            return (geometry.X, geometry.Y, geometry.Width, geometry.Height);
        }
        catch
        {
            return (0, 0, 0, 0);
        }
    }

    /// <summary>
    /// XTranslateCoordinates of the window's own origin to the root window;
    /// (-1, -1) when it cannot be read.
    /// </summary>
    private static (int X, int Y) AbsolutePosition(in X11Handles handles)
    {
        if (!handles.Usable) return (-1, -1);
        gdk_x11_display_error_trap_push(handles.GdkDisplay);
        try
        {
            var root = XDefaultRootWindow(handles.XDisplay);
            int destX = 0, destY = 0;
            // A zero return means the two windows are on different screens, so the result is read
            // as unknown.
            if (XTranslateCoordinates(handles.XDisplay, handles.Xid, root, 0, 0, out destX, out destY, out _) == 0)
                return (-1, -1);
            return (destX, destY);
        }
        catch
        {
            return (-1, -1);
        }
        finally
        {
            gdk_x11_display_error_trap_pop_ignored(handles.GdkDisplay);
        }
    }

    /// <summary>
    /// X map state, not GTK state: true when the window is Viewable.
    /// </summary>
    private static bool IsViewable(in X11Handles handles)
    {
        if (!handles.Usable) return false;
        gdk_x11_display_error_trap_push(handles.GdkDisplay);
        try
        {
            var attrs = default(XWindowAttributes);
            if (XGetWindowAttributes(handles.XDisplay, handles.Xid, ref attrs) == 0) return false;
            // Only Viewable counts: IsUnviewable, where an ancestor is unmapped, reads as not
            // mapped.
            return attrs.map_state == IsViewableState;
        }
        catch
        {
            return false;
        }
        finally
        {
            gdk_x11_display_error_trap_pop_ignored(handles.GdkDisplay);
        }
    }

    /// <summary>
    /// The window's X11 width in device pixels, or 0 when it cannot be read.
    /// </summary>
    private static int FrameWidth(in X11Handles handles)
    {
        if (!handles.Usable) return 0;
        gdk_x11_display_error_trap_push(handles.GdkDisplay);
        try
        {
            if (XGetGeometry(handles.XDisplay, handles.Xid, out _, out _, out _, out var width, out _, out _, out _) == 0)
                return 0;
            return (int)width;
        }
        catch
        {
            return 0;
        }
        finally
        {
            gdk_x11_display_error_trap_pop_ignored(handles.GdkDisplay);
        }
    }

    /// <summary>
    /// Fire-and-forget on a worker thread, each tool bounded by ToolTimeout,
    /// so it never stalls the UI thread.
    /// </summary>
    private static void KeepAbove(ulong xid)
    {
        // wmctrl -i takes the id as a hex string; xdotool is given the same id in decimal.
        var windowId = $"0x{xid:x}";
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            Run("wmctrl", "-i", "-r", windowId, "-b", "add,above");
            Run("xdotool", "windowraise", xid.ToString());
        });
    }

    private static bool Run(string tool, params string[] args)
    {
        Process? process = null;
        try
        {
            var startInfo = new ProcessStartInfo(tool)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            process = Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            // Each tool gets up to 2 seconds; if it overruns, its whole process tree is killed and
            // the result is false.
            if (!process.WaitForExit((int)ToolTimeout.TotalMilliseconds))
            {
                try { process.Kill(true); } catch { }
                return false;
            }

            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            process?.Dispose();
        }
    }

    private static bool IsX11Instance(IntPtr instance)
    {
        try
        {
            var typeName = Marshal.PtrToStringUTF8(g_type_name_from_instance(instance));
            // Type names are matched by prefix, so any GdkX11 subtype, display or surface, counts
            // as X11.
            return typeName != null && typeName.StartsWith("GdkX11", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsWaylandSession()
    {
        // WAYLAND_DISPLAY set, not just whitespace, counts as Wayland even when XDG_SESSION_TYPE
        // reads otherwise.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")))
        {
            return true;
        }

        // A missing XDG_SESSION_TYPE compares as not equal, so a session with neither variable is
        // treated as X11.
        return string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase);
    }
}
