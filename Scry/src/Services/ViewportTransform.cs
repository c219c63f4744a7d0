namespace Scry.Services;

/// <summary>
/// Pure zoom/pan/mapping math for the host stream viewport. Platform-neutral and side-effect
/// free, so the input rules live in one place.
///
/// Model: the canvas fills the container edge-to-edge; the aspect-fit rect (3:2 host inside a
/// 16:10 window pillarboxes horizontally) is purely a draw destination inside it and is never
/// interactive. Zoom magnifies about an anchor while the edges stay pinned; pan always drags
/// content 1:1 with the cursor and clamps to what is drawn, so nothing can strand blank and the
/// cursor always agrees with the grab.
/// </summary>
public static class ViewportTransform
{
    public const double MinZoom = 1.0;
    public const double MaxZoom = 4.0;

    /// <summary>Width in container px of the edge-push band at each canvas edge.</summary>
    public const double EdgeBand = 32.0;
    /// <summary>Pan speed (px/s) at the very edge of the canvas.</summary>
    public const double EdgeSpeed = 1200.0;

    /// <summary>
    /// Pinch gestures end far more abruptly than wheel scrolling. Snap a pinched-out gesture to
    /// fit instead of leaving a small manual magnification.
    /// </summary>
    public const double PinchSnapZoom = 1.15;

    /// <summary>The aspect-fit rect for a container, frame aspect and scaling mode.</summary>
    public static (double Width, double Height) BaseSize(
        Views.VideoScalingMode mode,
        double containerWidth,
        double containerHeight,
        int frameWidth,
        int frameHeight,
        double scale)
    {
        // A degenerate frame or container has no aspect to fit, so the drawn rect falls back to
        // the whole container; this also keeps the divisions below away from zero.
        if (frameWidth <= 0 || frameHeight <= 0 || containerWidth <= 0 || containerHeight <= 0)
            return (containerWidth, containerHeight);

        var aspect = (double)frameWidth / frameHeight;
        // Wider means the container is relatively wider than the frame, so Fit pins height and
        // pillarboxes while Fill pins width and crops. Example: a 1600x1000 container (1.6) with a
        // 1500x1000 frame (1.5) fits to 1500x1000.
        var wider = (containerWidth / containerHeight) > aspect;

        switch (mode)
        {
            case Views.VideoScalingMode.Fill:
                return wider
                    ? (containerWidth, containerWidth / aspect)
                    : (containerHeight * aspect, containerHeight);

            case Views.VideoScalingMode.ActualSize:
            {
                // The host frame's physical extent at its own scale; on a DPI-aware host one
                // frame pixel is `scale` physical pixels, so the virtual rect is pixels/scale.
                var s = scale > 0 && double.IsFinite(scale) ? scale : 1.0;
                // Example: a 2560x1600 frame at scale 2.0 gives a 1280x800 rect, independent of
                // the container size.
                return (frameWidth / s, frameHeight / s);
            }

            default: // Fit, SharpFit: whole frame inside, aspect kept
                return wider
                    ? (containerHeight * aspect, containerHeight)
                    : (containerWidth, containerWidth / aspect);
        }
    }

    /// <summary>
    /// Half-extents by which the zoomed rect may exceed each container axis. Zero on an axis
    /// where the rect still fits whole, so panning can never strand blank canvas.
    /// </summary>
    public static (double X, double Y) PanLimits(double rw, double rh, double containerWidth, double containerHeight)
    {
        return (
            Math.Max(0, (rw - containerWidth) / 2.0),
            Math.Max(0, (rh - containerHeight) / 2.0));
    }

    /// <summary>Clamps zoom and pan to their legal ranges, returning a corrected copy.</summary>
    public static Inputs Clamped(Inputs i)
    {
        // A NaN or infinite zoom resets to fit before clamping, because Math.Clamp would pass NaN
        // straight through.
        var z = Math.Clamp(double.IsFinite(i.Zoom) ? i.Zoom : 1.0, MinZoom, MaxZoom);

        var (bw, bh) = BaseSize(i.Mode, i.ContainerWidth, i.ContainerHeight, i.FrameWidth, i.FrameHeight, i.Scale);
        double lx;
        double ly;
        // Without a frame there is no drawn image to overhang, so pan is forced to the centre.
        if (!i.HasFrame)
        {
            lx = 0;
            ly = 0;
        }
        else
        {
            (lx, ly) = PanLimits(bw * z, bh * z, i.ContainerWidth, i.ContainerHeight);
        }

        return i with
        {
            Zoom = z,
            PanX = Math.Clamp(double.IsFinite(i.PanX) ? i.PanX : 0, -lx, lx),
            PanY = Math.Clamp(double.IsFinite(i.PanY) ? i.PanY : 0, -ly, ly),
        };
    }

    /// <summary>The drawn rect as a virtual canvas (container coordinate space).</summary>
    public static ViewRect Rect(Inputs input)
    {
        var i = Clamped(input);
        if (!i.HasFrame || i.ContainerWidth <= 0 || i.ContainerHeight <= 0)
            return new ViewRect(0, 0, Math.Max(0, i.ContainerWidth), Math.Max(0, i.ContainerHeight));

        var (bw, bh) = BaseSize(i.Mode, i.ContainerWidth, i.ContainerHeight, i.FrameWidth, i.FrameHeight, i.Scale);
        var rw = bw * i.Zoom;
        var rh = bh * i.Zoom;
        // Pan is the offset of the rect's centre from the container's centre, so zero pan centres
        // the image.
        var x = i.ContainerWidth / 2.0 + i.PanX - (rw / 2.0);
        var y = i.ContainerHeight / 2.0 + i.PanY - (rh / 2.0);
        return new ViewRect(x, y, rw, rh);
    }

    /// <summary>
    /// The part of the drawn rect that actually has pixels on screen: the rect clipped to the
    /// container. Zoomed past fit the rect overhangs the canvas on every side; this is the live
    /// window through it. Empty while panned right off the canvas.
    /// </summary>
    public static ViewRect Visible(Inputs input)
    {
        var r = Rect(input);
        var left = Math.Max(0, r.X);
        var top = Math.Max(0, r.Y);
        // Clipping uses the raw container size, while Rect returns an empty rect for a
        // non-positive container; that empty case falls out through the right > left test.
        var right = Math.Min(input.ContainerWidth, r.Right);
        var bottom = Math.Min(input.ContainerHeight, r.Bottom);
        return right > left && bottom > top
            ? new ViewRect(left, top, right - left, bottom - top)
            : new ViewRect(0, 0, 0, 0);
    }

    /// <summary>Where a container point lands in a rect's coordinate space, 0..1 each way.</summary>
    public static (double X, double Y) ToHost(ViewRect r, double px, double py)
        => r.IsEmpty ? (0, 0) : ((px - r.X) / r.Width, (py - r.Y) / r.Height);

    /// <summary>
    /// The inverse half of <see cref="ToHost"/>: where a 0..1 host point sits on screen inside a
    /// view rect.
    /// </summary>
    public static (double X, double Y) ToView(ViewRect r, double nx, double ny)
        => (r.X + nx * r.Width, r.Y + ny * r.Height);

    /// <summary>
    /// Maps a canvas position to host-normalized coordinates for input forwarding. Strict
    /// semantics: a position outside the drawn (zoomed/panned) image is rejected rather than
    /// snapped to the edge, so a click past the bottom pillarbox band cannot misfire as a
    /// bottom-edge click on the host.
    /// </summary>
    public static bool TryMapStrict(Inputs input, double px, double py, out double nx, out double ny)
    {
        nx = 0;
        ny = 0;
        if (!input.HasFrame) return false;

        // Judge against what is on screen, not the full drawn rect: a position off the canvas
        // holds nothing to click, and when zoomed the part that overhangs it holds nothing at all.
        if (!Visible(input).Contains(px, py)) return false;

        // Mapping uses the full drawn rect rather than the visible one, so a zoomed point maps to
        // its true host position; the clamp only absorbs rounding on the rect's boundary.
        var (mx, my) = ToHost(Rect(input), px, py);
        nx = Math.Clamp(mx, 0, 1);
        ny = Math.Clamp(my, 0, 1);
        return true;
    }

    /// <summary>
    /// Maps a canvas position to host-normalized coordinates, clamping positions outside the
    /// drawn image to the host edge. Returns false only when there is no frame or the drawn rect
    /// is empty.
    /// </summary>
    public static bool TryMapClamped(Inputs input, double px, double py, out double nx, out double ny)
    {
        nx = 0;
        ny = 0;
        if (!input.HasFrame) return false;

        var r = Rect(input);
        // Rect can be empty when the container has no size even with a frame, and ToHost would
        // then report the origin.
        if (r.IsEmpty) return false;

        var (mx, my) = ToHost(r, px, py);
        nx = Math.Clamp(mx, 0, 1);
        ny = Math.Clamp(my, 0, 1);
        return true;
    }

    /// <summary>
    /// Zooms keeping <paramref name="anchorX"/>/<paramref name="anchorY"/> (container coords)
    /// fixed on screen, with the edges pinned: the base size is unchanged, and the pan is scaled
    /// about the anchor.
    /// </summary>
    public static Inputs ZoomAbout(Inputs input, double anchorX, double anchorY, double newZoom)
    {
        var i = Clamped(input);
        var z = Math.Clamp(newZoom, MinZoom, MaxZoom);
        // Clamped has already raised zoom to at least MinZoom, so this branch is a guard against
        // dividing by zero below.
        if (i.Zoom <= 0) return Clamped(i with { Zoom = z });

        var cx = i.ContainerWidth / 2.0;
        var cy = i.ContainerHeight / 2.0;
        // Scaling the anchor-to-centre offset by z/old keeps the anchor fixed. Example: zoom 1 to
        // 2 with the anchor 100 px right of centre and no pan gives k = -1 and PanX = -100, which
        // puts the anchor's content back under it.
        var k = 1.0 - (z / i.Zoom);
        var px = i.PanX + ((anchorX - cx - i.PanX) * k);
        var py = i.PanY + ((anchorY - cy - i.PanY) * k);
        return Clamped(i with { Zoom = z, PanX = px, PanY = py });
    }

    /// <summary>New zoom for a wheel <paramref name="dy"/>: exponential, clamped.</summary>
    public static double ZoomForScroll(double zoom, double dy)
        => Math.Clamp(zoom * Math.Pow(2.0, dy / 240.0), MinZoom, MaxZoom);

    /// <summary>
    /// Scales the zoom by a pinch <paramref name="factor"/> about the anchor. A non-finite or
    /// non-positive factor leaves the view as it is.
    /// </summary>
    public static Inputs PinchedBy(Inputs input, double factor, double anchorX, double anchorY)
    {
        var i = Clamped(input);
        // Returning the clamped copy rather than the raw input still normalizes any out-of-range
        // zoom or pan.
        if (!double.IsFinite(factor) || factor <= 0) return i;

        return ZoomAbout(i, anchorX, anchorY, i.Zoom * factor);
    }

    /// <summary>
    /// Snaps a just-ended pinch gesture to the host fit when its final zoom is only a small
    /// magnification.
    /// </summary>
    public static Inputs AfterPinchEnded(Inputs input)
    {
        var clamped = Clamped(input);
        // Snapping only resets the zoom; the trailing Clamped then zeroes the pan, because fit
        // leaves no overhang.
        if (clamped.Zoom <= PinchSnapZoom)
            return Clamped(clamped with { Zoom = 1.0 });

        return clamped;
    }

    /// <summary>
    /// Moves the image <paramref name="dx"/>/<paramref name="dy"/> container px, clamped to the
    /// overhang so the content tracks the cursor 1:1 and nothing can strand blank.
    /// </summary>
    public static Inputs PannedBy(Inputs input, double dx, double dy)
    {
        var i = Clamped(input);
        // A non-finite delta is dropped so one bad pointer event cannot poison the stored pan.
        if (!double.IsFinite(dx)) dx = 0;
        if (!double.IsFinite(dy)) dy = 0;
        return Clamped(i with { PanX = i.PanX + dx, PanY = i.PanY + dy });
    }

    /// <summary>
    /// True when there is at least one pixel of pan room in the dominant direction of
    /// <paramref name="dx"/>/<paramref name="dy"/> (container px), measured against
    /// <see cref="PanLimits"/>.
    /// </summary>
    public static bool HasPanRoom(Inputs input, double dx, double dy)
    {
        var i = Clamped(input);
        if (!i.HasFrame) return false;

        var r = Rect(i);
        var (lx, ly) = PanLimits(r.Width, r.Height, i.ContainerWidth, i.ContainerHeight);

        // Only the dominant axis is judged, and ties go to the horizontal one. With dx and dy both
        // zero the vertical test runs and reports room whenever any vertical pan is left.
        if (Math.Abs(dx) >= Math.Abs(dy))
        {
            if (dx > 0) return lx - i.PanX >= 1.0;
            if (dx < 0) return i.PanX + lx >= 1.0;
            return false;
        }

        // At least one pixel of room is required so sub-pixel leftovers near a limit do not count
        // as scrollable.
        return dy > 0 ? ly - i.PanY >= 1.0 : i.PanY + ly >= 1.0;
    }

    /// <summary>
    /// True when the zoomed image overhangs the canvas by at least a pixel on either axis, so
    /// panning would move it at all.
    /// </summary>
    public static bool CanPanAtAll(Inputs input)
    {
        var i = Clamped(input);
        if (!i.HasFrame) return false;

        var r = Rect(i);
        var (lx, ly) = PanLimits(r.Width, r.Height, i.ContainerWidth, i.ContainerHeight);
        return lx >= 1.0 || ly >= 1.0;
    }

    /// <summary>The standard zoom ladder the viewport steps along.</summary>
    public static readonly IReadOnlyList<double> ZoomSteps = new[] { 1.0, 1.5, 2.0, 3.0, 4.0 };

    /// <summary>The ladder rung above <paramref name="zoom"/>, or the top rung when none is.</summary>
    public static double NextZoomStep(double zoom)
    {
        foreach (var step in ZoomSteps)
        {
            // The 1e-6 slack keeps a zoom that already sits on a rung from returning that same
            // rung.
            if (step > zoom + 1e-6) return step;
        }

        return MaxZoom;
    }

    /// <summary>The ladder rung below <paramref name="zoom"/>, or fit when none is.</summary>
    public static double PreviousZoomStep(double zoom)
    {
        for (var i = ZoomSteps.Count - 1; i >= 0; i--)
        {
            if (ZoomSteps[i] < zoom - 1e-6) return ZoomSteps[i];
        }

        return MinZoom;
    }

    /// <summary>True when the host fits whole — fit zoom and no pan.</summary>
    public static bool IsAtFit(Inputs input)
        => Math.Abs(input.Zoom - MinZoom) < 1e-6 &&
           Math.Abs(input.PanX) < 1e-6 &&
           Math.Abs(input.PanY) < 1e-6;

    /// <summary>
    /// The pan velocity (container px/s) the edge-push band drives while the cursor rests at a
    /// position on the canvas. Holding the cursor in the band over an exposed zoomed edge brings
    /// the unseen host content in. The pushed axis is suppressed (0) where there is no room left
    /// behind that edge, and everywhere when the position is off the canvas.
    /// </summary>
    public static (double X, double Y) EdgePushVelocity(Inputs input, double px, double py)
    {
        var i = Clamped(input);
        var cw = i.ContainerWidth;
        var ch = i.ContainerHeight;
        // Outside the canvas there is no cursor to hold, so nothing pushes.
        if (!i.HasFrame || cw <= 0 || ch <= 0 || px < 0 || py < 0 || px > cw || py > ch)
            return (0, 0);

        // The limits come from the clamped rect's size, matching the range PannedBy enforces.
        var (lx, ly) = PanLimits(Rect(i).Width, Rect(i).Height, cw, ch);
        double vx = 0;
        double vy = 0;

        // px climbs left to right: at the left edge the hidden content sits at -x (positive PanX),
        // at the right edge it sits at +x. A band against an edge with no room behind it pushes
        // nothing - that is the clamp held at its limit, not a bug.
        if (px < EdgeBand && i.PanX < lx - 1e-6)
            vx = EdgeSpeed * (1.0 - (px / EdgeBand));
        else if ((cw - px) < EdgeBand && i.PanX > -lx + 1e-6)
            vx = -EdgeSpeed * (1.0 - ((cw - px) / EdgeBand));

        // py climbs top to bottom: at the top edge the hidden content sits above, so the image
        // moves down to reveal it (positive PanY); at the bottom edge it moves up.
        if (py < EdgeBand && i.PanY < ly - 1e-6)
            vy = EdgeSpeed * (1.0 - (py / EdgeBand));
        else if ((ch - py) < EdgeBand && i.PanY > -ly + 1e-6)
            vy = -EdgeSpeed * (1.0 - ((ch - py) / EdgeBand));

        return (vx, vy);
    }

    /// <summary>
    /// Integrates one push step: the pan that <paramref name="seconds"/> of the current
    /// <see cref="EdgePushVelocity"/> buys, clamped to the overhang like any pan.
    /// </summary>
    public static Inputs EdgePushStep(Inputs input, double px, double py, double seconds)
    {
        var (vx, vy) = EdgePushVelocity(input, px, py);
        // With no push the result is still the clamped copy, so every call returns a normalized
        // value.
        if (vx == 0 && vy == 0) return Clamped(input);

        return Clamped(input with
        {
            PanX = input.PanX + (vx * seconds),
            PanY = input.PanY + (vy * seconds),
        });
    }

    /// <summary>
    /// True when rendering should use nearest-neighbour sampling: the Sharp presentation modes
    /// at effectively 1:1 host pixels, where bilinear would only smear a pixel-grain desktop.
    /// </summary>
    public static bool UsesNearestSampling(Inputs input)
    {
        if (!input.HasFrame) return false;
        if (input.Mode != Views.VideoScalingMode.SharpFit &&
            input.Mode != Views.VideoScalingMode.ActualSize)
            return false;

        // Nearest only once the drawn rect spans at least the frame's width in physical pixels,
        // with half a pixel of slack.
        var r = Rect(input);
        var scale = input.Scale > 0 ? input.Scale : 1.0;
        // Example: an ActualSize rect 1280 wide at scale 2.0 spans 2560 physical px, which
        // satisfies a 2560-wide frame.
        return r.Width * scale >= input.FrameWidth - 0.5;
    }

    /// <summary>
    /// The long edge, in physical pixels, of the part of the drawn rect that is on screen at fit
    /// (zoom 1, no pan), so pan and zoom never change what this returns.
    /// </summary>
    public static int NativeFitLongEdge(Inputs input)
    {
        // Pinning zoom 1 and zero pan makes the result depend only on container, frame, scale and
        // mode.
        var fit = input with { Zoom = 1.0, PanX = 0, PanY = 0 };
        var v = Visible(fit);
        var scale = input.Scale > 0 ? input.Scale : 1.0;
        // Rounding up means a fractional physical extent still counts as a whole pixel.
        return (int)Math.Ceiling(Math.Max(v.Width, v.Height) * scale);
    }

    /// <summary>A rect in the container coordinate space.</summary>
    public readonly record struct ViewRect(double X, double Y, double Width, double Height)
    {
        public double Right => X + Width;
        public double Bottom => Y + Height;
        public bool IsEmpty => Width <= 0 || Height <= 0;

        public bool Contains(double px, double py)
            => !IsEmpty && px >= X && px <= Right && py >= Y && py <= Bottom;
    }

    /// <summary>
    /// Everything the transform depends on, so it stays a pure function of values rather than of
    /// reading the live control.
    /// </summary>
    public readonly record struct Inputs(
        double ContainerWidth,
        double ContainerHeight,
        int FrameWidth,
        int FrameHeight,
        double Scale,
        Views.VideoScalingMode Mode,
        double Zoom = 1.0,
        double PanX = 0,
        double PanY = 0)
    {
        public bool HasFrame => FrameWidth > 0 && FrameHeight > 0;
    }
}
