using Scry.Views;

namespace Scry.Services;

/// <summary>
/// The viewport math for the remote picture: the content size per scaling mode, the
/// center-anchored projection (render rect = view/2 + pan - size/2), the zoom limits [1, 4]
/// and presets [1, 1.5, 2, 3, 4], the snap at <![CDATA[<= 1.15]]>, and the 32px edge push band.
/// Pure and deterministic.
/// </summary>
public static class ViewportMath
{
    public const double MinZoom = 1;
    public const double MaxZoom = 4;
    public static readonly double[] ZoomSteps = [1, 1.5, 2, 3, 4];

    /// <summary>A pinch ending at or below this snaps back to 1.0.</summary>
    public const double SnapZoom = 1.15;
    public const double EdgeBand = 32;
    public const double EdgeSpeed = 1200;

    /// <summary>The unzoomed content size per mode.</summary>
    public static (double Width, double Height) BaseSize(VideoScalingMode mode, double w, double h, int fw, int fh, double scale)
    {
        // A degenerate view or frame returns the view size unchanged, so callers get no division
        // by zero.
        if (w <= 0 || h <= 0 || fw <= 0 || fh <= 0)
        {
            return (w, h);
        }

        var vr = (double)fw / fh;
        // A nonpositive or non-finite display scale falls back to 1, which keeps ActualSize
        // finite.
        var s = scale > 0 && double.IsFinite(scale) ? scale : 1;
        switch (mode)
        {
            case VideoScalingMode.Fill:
                // Fill covers the view on both axes: a 1600x900 view with a 4:3 frame gives
                // 1600x1200.
                return w / h > vr ? (w, w / vr) : (h * vr, h); // scaledToFill
            case VideoScalingMode.ActualSize:
                // ActualSize maps one frame pixel to one device pixel, so a 2x scale halves the
                // size in view units.
                return (fw / s, fh / s);
            default:
                // Fit keeps the whole frame visible: a 1600x900 view with a 4:3 frame gives
                // 1200x900.
                return w / h > vr ? (h * vr, h) : (w, w / vr); // scaledToFit
        }
    }

    /// <summary>
    /// Pan limits for a content size against the view: each axis can pan by half its
    /// overflow, and an axis without overflow pins at 0.
    /// </summary>
    public static (double X, double Y) PanLimits(double w, double h, double rw, double rh)
        => (Math.Max(0, (rw - w) / 2), Math.Max(0, (rh - h) / 2));

    /// <summary>Whether the current content size can pan at all.</summary>
    public static bool CanPanAtAll(double mx, double my) => mx >= 1 || my >= 1;

    /// <summary>
    /// Whether a pan in this direction would actually move the view along the dominant
    /// axis (tolerance 1px).
    /// </summary>
    public static bool HasPanRoom(double dx, double dy, double panX, double panY, double mx, double my)
    {
        // Ties go to the horizontal axis, and a zero delta on both axes reports no room.
        if (Math.Abs(dx) >= Math.Abs(dy))
        {
            if (dx > 0)
            {
                // Positive pan moves the content right, so room remains while pan is below its
                // limit.
                return mx - panX >= 1;
            }

            return dx < 0 && panX + mx >= 1;
        }

        // A vertical delta of zero falls to the negative branch, so any room toward the negative
        // limit counts.
        return dy > 0 ? my - panY >= 1 : panY + my >= 1;
    }

    /// <summary>
    /// The scaled content rectangle in unclipped view space (possibly larger than the view),
    /// also returning the pans clamped to their limits.
    /// </summary>
    public static ScryRect Rect(
        VideoScalingMode mode, double w, double h, int fw, int fh, double scale,
        double zoom, double panX, double panY,
        out double clampedPanX, out double clampedPanY)
    {
        clampedPanX = 0;
        clampedPanY = 0;
        if (w <= 0 || h <= 0)
        {
            return default;
        }

        // Without a frame size the whole view is used as the rect, and the pans stay at zero.
        if (fw <= 0 || fh <= 0)
        {
            return new ScryRect(0, 0, w, h);
        }

        var z = ClampZoom(zoom);
        var (bw, bh) = BaseSize(mode, w, h, fw, fh, scale);
        var rw = bw * z;
        var rh = bh * z;
        var (limX, limY) = PanLimits(w, h, rw, rh);
        // Pans are clamped on every call, so a view resize or zoom out cannot leave the content
        // pulled off-screen.
        clampedPanX = Math.Clamp(panX, -limX, limX);
        clampedPanY = Math.Clamp(panY, -limY, limY);
        // With a view of 800, content 1600 and pan 0, x = 400 + 0 - 800 = -400, so the content is
        // centered.
        return new ScryRect(w / 2 + clampedPanX - rw / 2, h / 2 + clampedPanY - rh / 2, rw, rh);
    }

    /// <summary>The content rectangle clipped to the view.</summary>
    public static ScryRect Visible(ScryRect r, double w, double h)
    {
        var x0 = Math.Max(r.X, 0);
        var y0 = Math.Max(r.Y, 0);
        var x1 = Math.Min(r.X + r.Width, w);
        var y1 = Math.Min(r.Y + r.Height, h);
        // A rect that does not overlap the view yields the empty default, which IsInside treats as
        // out.
        return x1 <= x0 || y1 <= y0 ? default : new ScryRect(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>A view point as a fraction of the rect (<![CDATA[0...1]]> inside).</summary>
    public static ScryPoint ToHost(ScryPoint p, ScryRect r)
        => r.Width <= 0 || r.Height <= 0
            ? new ScryPoint(0, 0)
            : new ScryPoint((p.X - r.X) / r.Width, (p.Y - r.Y) / r.Height);

    /// <summary>A wire point's view coordinate, even outside the rect.</summary>
    public static ScryPoint ToView(ScryPoint n, ScryRect r)
        => new(r.X + n.X * r.Width, r.Y + n.Y * r.Height);

    /// <summary>
    /// Whether a view point lies on the CLIPPED visible content, so a panned region's
    /// clipped-away area reads as "out" exactly like the margins.
    /// </summary>
    public static bool IsInside(ScryPoint p, ScryRect r, double w, double h)
    {
        var v = Visible(r, w, h);
        if (v.Width <= 0 || v.Height <= 0)
        {
            return false;
        }

        return p.X >= v.X && p.X <= v.X + v.Width && p.Y >= v.Y && p.Y <= v.Y + v.Height;
    }

    /// <summary>
    /// NaN or infinite zoom resets to 1 instead of propagating into the rect.
    /// </summary>
    public static double ClampZoom(double z) => double.IsFinite(z) ? Math.Clamp(z, MinZoom, MaxZoom) : 1;

    /// <summary>
    /// Anchored zoom math: the point under the anchor (a view-local point) holds still
    /// across the zoom change.
    /// </summary>
    public static (double PanX, double PanY) ZoomAbout(ScryPoint anchor, double w, double h, double z, double z2, double panX, double panY)
    {
        if (z <= 0)
        {
            return (panX, panY);
        }

        // From 1 to 2 with the anchor 100px right of center and no pan, f is -1 and the pan
        // becomes -100, which keeps the anchored point still.
        var f = 1 - z2 / z;
        return (panX + (anchor.X - w / 2 - panX) * f, panY + (anchor.Y - h / 2 - panY) * f);
    }

    /// <summary>The zoom after a scroll delta: doubling per 240 units, clamped.</summary>
    public static double ZoomFromScroll(double z, double dy) => ClampZoom(z * Math.Pow(2, dy / 240));

    /// <summary>The next preset above the zoom.</summary>
    public static double NextZoomIn(double z)
    {
        foreach (var t in ZoomSteps)
        {
            // The epsilon keeps a zoom already on a preset, give or take rounding, from returning
            // that same preset.
            if (t > z + 1e-9)
            {
                return t;
            }
        }

        return MaxZoom;
    }

    /// <summary>The next preset below the zoom.</summary>
    public static double NextZoomOut(double z)
    {
        for (var i = ZoomSteps.Length - 1; i >= 0; i--)
        {
            if (ZoomSteps[i] < z - 1e-9)
            {
                return ZoomSteps[i];
            }
        }

        return MinZoom;
    }

    /// <summary>The zoom a pinch settles on when it ends.</summary>
    public static double SnapOnEnd(double z) => z <= SnapZoom ? MinZoom : ClampZoom(z);

    /// <summary>
    /// The edge push velocity at a pointer position: full <see cref="EdgeSpeed"/> at the
    /// exact edge thinning linearly to 0 at the band's inner boundary, signed per edge,
    /// 0 outside the view, and nothing on an axis with no pan room left in that direction.
    /// </summary>
    public static (double X, double Y) EdgePushVelocity(ScryPoint p, double w, double h, double panX, double panY, double mx, double my)
    {
        double Axis(double pos, double size, double pan, double limit)
        {
            // Pushing is only allowed while the pan has room toward its limit, so the content
            // stops at the edge instead of jittering.
            if (pos < EdgeBand && pan < limit - 1e-6)
            {
                // At pos 0 the speed is 1200; at pos 16 it is 600; at 32 it is 0.
                return EdgeSpeed * (1 - pos / EdgeBand);
            }

            // A view narrower than two bands can match both edges; the near-origin edge wins.
            if (size - pos < EdgeBand && pan > -limit + 1e-6)
            {
                return -EdgeSpeed * (1 - (size - pos) / EdgeBand);
            }

            return 0;
        }

        // A pointer outside the view, such as during a drag past it, never pushes.
        if (p.X < 0 || p.Y < 0 || p.X > w || p.Y > h)
        {
            return (0, 0);
        }

        return (Axis(p.X, w, panX, mx), Axis(p.Y, h, panY, my));
    }

    /// <summary>
    /// The wire scroll amount: 120 per wheel notch, 1 per unit otherwise.
    /// <paramref name="gtkDx"/>/<paramref name="gtkDy"/> are GDK's signs, so the result
    /// is negated for the wire.
    /// </summary>
    public static (double Dx, double Dy) WireScroll(double gtkDx, double gtkDy, bool isWheel)
    {
        double Neg(double v) => v == 0 ? 0 : -v; // -0.0 is not a sensible wire delta
        // A wheel notch arrives as a unit delta, so 120 makes one notch the standard wire notch
        // size.
        var step = isWheel ? 120.0 : 1;
        return (Neg(gtkDx * step), Neg(gtkDy * step));
    }

    /// <summary>
    /// Shift plus a notched scroll wheel's purely vertical delta becomes horizontal, but
    /// only when the host is a Mac; everything else passes through unchanged.
    /// </summary>
    public static (double Dx, double Dy) ShiftWheel(double dx, double dy, bool shift, bool notchedWheel, string hostPlatform)
        => shift && notchedWheel && dx == 0 && dy != 0 && hostPlatform == "mac"
            ? (dy, 0)
            : (dx, dy);
}
