using System;
using System.Windows;
using Forms = System.Windows.Forms;

namespace Scry.Utilities;

/// <summary>
/// Shared window-placement helpers for WPF Windows that float above the
/// desktop. Callers should invoke <see cref="CenterOnCursorScreen"/> after
/// <c>Show()</c> + <c>UpdateLayout()</c> when <see cref="FrameworkElement.Width"/>
/// or <see cref="FrameworkElement.Height"/> is <see cref="double.NaN"/>, so that
/// <see cref="FrameworkElement.ActualWidth"/> reflects the content size.
/// </summary>
public static class WindowPlacement
{
    private const double FallbackWidth = 980;
    private const double FallbackHeight = 660;

    /// <summary>
    /// Centers <paramref name="w"/> on the work area of the screen the mouse
    /// pointer currently occupies. It also clamps the window to that work area
    /// so the window stays visible.
    /// </summary>
    public static void CenterOnCursorScreen(Window w)
    {
        try
        {
            // The work area is read in physical pixels via WinForms and converted
            // to DIPs, because Left/Top and ActualWidth/ActualHeight are in DIPs.
            var work = PhysicalRectToDip(CursorScreenWorkArea());
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            // An explicit positive Width wins; a NaN or zero Width uses the measured ActualWidth,
            // and a window not yet laid out uses 980×660.
            var width = ResolveExtent(w.Width, w.ActualWidth, FallbackWidth);
            var height = ResolveExtent(w.Height, w.ActualHeight, FallbackHeight);
            // The extent can exceed the target screen; limit it to the work area.
            if (width > work.Width) width = work.Width;
            if (height > work.Height) height = work.Height;
            // Math.Max(0, ...) keeps an oversized window's left and top on the work-area origin
            // instead of pushing it off-screen.
            var left = work.Left + Math.Max(0, (work.Width - width) / 2);
            var top = work.Top + Math.Max(0, (work.Height - height) / 2);

            // Keep the final rect inside the work area.
            var clamped = ClampToWorkArea(left, top, width, height, work);
            left = clamped.Left;
            top = clamped.Top;

            w.Left = left;
            w.Top = top;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Win32 delivers physical pixel coordinates, while WPF Left/Top use DIPs.
    /// The conversion uses the scale of the primary screen.
    /// </summary>
    public static Rect PhysicalRectToDip(Rect physical)
    {
        try
        {
            var primaryW = Forms.Screen.PrimaryScreen?.Bounds.Width ?? 0;
            var primaryH = Forms.Screen.PrimaryScreen?.Bounds.Height ?? 0;
            var deviceW = SystemParameters.PrimaryScreenWidth;
            var deviceH = SystemParameters.PrimaryScreenHeight;
            // The ratio is physical pixels to DIPs on the primary screen. For example, 3840 px /
            // 2560 DIP gives 1.5. A zero size on either side keeps the ratio at 1.0.
            var dpiX = primaryW > 0 && deviceW > 0 ? (double)primaryW / deviceW : 1.0;
            var dpiY = primaryH > 0 && deviceH > 0 ? (double)primaryH / deviceH : 1.0;
            if (dpiX <= 0) dpiX = 1.0;
            if (dpiY <= 0) dpiY = 1.0;
            return new Rect(
                physical.X / dpiX,
                physical.Y / dpiY,
                physical.Width / dpiX,
                physical.Height / dpiY);
        }
        catch
        {
            // On failure the rect is returned unconverted, in physical pixels.
            return physical;
        }
    }

    public static (double Left, double Top) ClampToWorkArea(double left, double top, double width, double height, Rect work)
    {
        // The right and bottom edges are clamped first, then the left and top edges. When the
        // window is larger than the work area, the top-left corner wins and the overflow goes off
        // the right or bottom.
        if (left + width > work.Right) left = work.Right - width;
        if (top + height > work.Bottom) top = work.Bottom - height;
        if (left < work.Left) left = work.Left;
        if (top < work.Top) top = work.Top;
        return (left, top);
    }

    /// <summary>
    /// Work area of the screen containing the mouse, in physical (raw) pixels.
    /// It falls back to <see cref="SystemParameters.WorkArea"/> if the screen
    /// lookup fails.
    /// </summary>
    public static Rect CursorScreenWorkArea()
    {
        try
        {
            var cursor = Forms.Cursor.Position;
            var screen = Forms.Screen.FromPoint(cursor);
            var r = screen.WorkingArea;
            return new Rect(r.X, r.Y, r.Width, r.Height);
        }
        catch
        {
            // The fallback is already in DIPs, unlike the physical pixels the normal path returns,
            // so the later conversion divides it again.
            return SystemParameters.WorkArea;
        }
    }

    private static double ResolveExtent(double configured, double actual, double fallback)
    {
        if (!double.IsNaN(configured) && configured > 0) return configured;
        if (actual > 0) return actual;
        return fallback;
    }
}
