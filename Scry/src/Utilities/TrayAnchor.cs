using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Scry.Utilities;

/// <summary>
/// Where the transient shell surfaces (local menu, notification popup) should
/// appear. The placement comes from the *physical* position of the system tray
/// icon. When that icon's rect cannot be resolved, it falls back to the cursor
/// position on the taskbar edge.
/// </summary>
public static class TrayAnchor
{
    public enum TaskbarEdge
    {
        Bottom,
        Top,
        Left,
        Right
    }

    /// <summary>
    /// Screen-relative geometry in WPF device-independent units.
    /// <see cref="IconRect"/> is the tray icon's position, <see cref="WorkArea"/>
    /// is the work area of its screen and <see cref="Edge"/> is the taskbar edge.
    /// </summary>
    public readonly record struct Anchor(Rect IconRect, Rect WorkArea, TaskbarEdge Edge);

    private const double FallbackIconExtent = 24.0;

    /// <summary>Physical icon rect (as returned by <see cref="TryGetIconRect(nint, uint, out RECT)"/>) to an anchor at that point.</summary>
    public static Anchor FromIconRectPx(RECT iconPx)
    {
        // Math.Max(1, ...) keeps the rectangle at least one pixel wide and tall, so the screen
        // lookup never receives a zero or negative size.
        var screen = System.Windows.Forms.Screen.FromRectangle(new System.Drawing.Rectangle(
            iconPx.left, iconPx.top,
            Math.Max(1, iconPx.right - iconPx.left), Math.Max(1, iconPx.bottom - iconPx.top)));

        // The point is nudged one pixel inside the icon so that a rect sitting on a monitor seam
        // resolves to the icon's own monitor. On multi-monitor setups that have different scales,
        // this gives the scale of that monitor rather than the primary.
        var (dpiX, dpiY) = GetMonitorScale(iconPx.left + 1, iconPx.top + 1);

        // Physical pixels divided by the scale give DIPs. For example, at 144 DPI (scale 1.5) an
        // icon at x=1500 px lands at x=1000 DIP.
        var dipIconRect = ToDip(iconPx, dpiX, dpiY);
        var workArea = WorkAreaDip(screen, dpiX, dpiY);
        var edge = EdgeFor(screen);
        return new Anchor(dipIconRect, workArea, edge);
    }

    /// <summary>
    /// Fallback for when the tray icon's rect cannot be resolved. It builds an
    /// icon-sized rect on the taskbar edge of the work area at the cursor's
    /// current position, so the menu still opens near where the user clicked.
    /// </summary>
    public static Anchor FromCursor()
    {
        System.Drawing.Point p;
        // If reading the cursor throws, the anchor falls back to the origin, so placement still
        // returns a result.
        try { p = System.Windows.Forms.Cursor.Position; }
        catch { p = new System.Drawing.Point(0, 0); }

        var screen = System.Windows.Forms.Screen.FromPoint(p);
        var (dpiX, dpiY) = GetMonitorScale(p.X, p.Y);
        var workArea = WorkAreaDip(screen, dpiX, dpiY);
        var edge = EdgeFor(screen);

        // The cursor is converted with the cursor monitor's scale, matching the work area computed
        // just above.
        var cx = p.X / dpiX;
        var cy = p.Y / dpiY;
        const double icon = 24;
        // The 24-DIP rect is centred on the cursor along the taskbar and pressed against the
        // work-area edge that borders the taskbar. For a bottom taskbar, a cursor at (800, 1060)
        // DIP with the work area ending at 1040 gives the rect (788, 1016, 24, 24).
        var iconRect = edge switch
        {
            TaskbarEdge.Top => new Rect(cx - 12, workArea.Top, icon, icon),
            TaskbarEdge.Left => new Rect(workArea.Left, cy - 12, icon, icon),
            TaskbarEdge.Right => new Rect(workArea.Right - icon, cy - 12, icon, icon),
            _ => new Rect(cx - 12, workArea.Bottom - icon, icon, icon)
        };

        return new Anchor(iconRect, workArea, edge);
    }

    /// <summary>
    /// Resolves the tray icon identified by <paramref name="iconHwnd"/> and
    /// <paramref name="iconId"/> into popup placement. It falls back to the
    /// cursor when the handle is zero or the rect cannot be resolved.
    /// </summary>
    public static Anchor Resolve(nint iconHwnd, uint iconId)
    {
        // The zero-handle check skips the shell call when the caller has no window handle to
        // identify the icon with.
        if (iconHwnd != nint.Zero && TryGetIconRect(iconHwnd, iconId, out var rect))
        {
            return FromIconRectPx(rect);
        }
        return FromCursor();
    }

    /// <summary>
    /// Same lookup, keyed by the GUID registered with the tray.
    /// </summary>
    public static Anchor Resolve(Guid iconGuid)
    {
        if (TryGetIconRect(iconGuid, out var rect))
        {
            return FromIconRectPx(rect);
        }
        return FromCursor();
    }

    /// <summary>
    /// Wraps <c>Shell_NotifyIconGetRect</c>. It returns <c>false</c> when Shell
    /// declines the request or reports an empty rect.
    /// </summary>
    public static bool TryGetIconRect(nint hwnd, uint uId, out RECT rect)
    {
        var identifier = new NOTIFYICONIDENTIFIER
        {
            cbSize = (uint)Marshal.SizeOf<NOTIFYICONIDENTIFIER>(),
            hWnd = hwnd,
            uID = uId,
            guidItem = Guid.Empty
        };

        // A zero HRESULT alone is not trusted; a rect with zero or negative size is also treated
        // as unresolved, so the caller falls back to the cursor.
        return Shell_NotifyIconGetRect(ref identifier, out rect) == 0
               && rect.right > rect.left
               && rect.bottom > rect.top;
    }

    public static bool TryGetIconRect(Guid guidItem, out RECT rect)
    {
        // For a GUID lookup, the window handle and id stay zero and only guidItem identifies the
        // icon.
        var identifier = new NOTIFYICONIDENTIFIER
        {
            cbSize = (uint)Marshal.SizeOf<NOTIFYICONIDENTIFIER>(),
            hWnd = nint.Zero,
            uID = 0,
            guidItem = guidItem
        };

        return Shell_NotifyIconGetRect(ref identifier, out rect) == 0
               && rect.right > rect.left
               && rect.bottom > rect.top;
    }

    /// <summary>
    /// Infers the taskbar edge from the difference between the screen bounds
    /// and its working area.
    /// </summary>
    private static TaskbarEdge EdgeFor(System.Windows.Forms.Screen screen)
    {
        var bounds = screen.Bounds;
        var work = screen.WorkingArea;

        // The order matters when the work area is inset on several sides: Top wins over Bottom,
        // and Bottom wins over Left and Right.
        if (work.Top > bounds.Top) return TaskbarEdge.Top;
        if (work.Bottom < bounds.Bottom) return TaskbarEdge.Bottom;
        if (work.Left > bounds.Left) return TaskbarEdge.Left;
        if (work.Right < bounds.Right) return TaskbarEdge.Right;
        return TaskbarEdge.Bottom; // full-screen work area: keep the common default
    }

    /// <summary>Working area of <paramref name="screen"/> in WPF DIPs.</summary>
    private static Rect WorkAreaDip(System.Windows.Forms.Screen screen, double dpiX, double dpiY)
    {
        var w = screen.WorkingArea;
        return new Rect(w.X / dpiX, w.Y / dpiY, w.Width / dpiX, w.Height / dpiY);
    }

    private static Rect ToDip(RECT px, double dpiX, double dpiY) =>
        new(px.left / dpiX, px.top / dpiY,
            Math.Max(0, px.right - px.left) / dpiX,
            Math.Max(0, px.bottom - px.top) / dpiY);

    /// <summary>
    /// The result is a scale factor relative to 96 DPI, not a raw DPI; for example, 120 DPI gives
    /// 1.25.
    /// </summary>
    private static (double dpiX, double dpiY) GetMonitorScale(int px, int py)
    {
        try
        {
            var monitor = MonitorFromPoint(new POINT { x = px, y = py }, MONITOR_DEFAULTTONEAREST);
            // GetDpiForMonitor lives in shcore.dll. A missing export or any failure, including a
            // zero DPI, yields a scale of 1.0, so the result is never zero and never a division
            // hazard.
            if (monitor != nint.Zero
                && GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dx, out var dy) == 0
                && dx > 0 && dy > 0)
            {
                return (dx / 96.0, dy / 96.0);
            }
        }
        catch { }
        return (1.0, 1.0);
    }

    /// <summary>
    /// The layout must match the native NOTIFYICONIDENTIFIER, and cbSize is derived from this
    /// struct, so its fields must not be reordered or added to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NOTIFYICONIDENTIFIER
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public Guid guidItem;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int x;
        public int y;
    }

    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const int MDT_EFFECTIVE_DPI = 0;

    [DllImport("shell32.dll")]
    private static extern int Shell_NotifyIconGetRect([In] ref NOTIFYICONIDENTIFIER identifier, out RECT iconLocation);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint hmonitor, int dpiType, out uint dpiX, out uint dpiY);
}
