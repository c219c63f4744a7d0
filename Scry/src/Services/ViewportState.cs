using Scry.Views;

namespace Scry.Services;

/// <summary>
/// One session's mutable viewport memory, with a <see cref="Changed"/> event on every
/// change. Used on the owner's UI thread only.
/// </summary>
public sealed class ViewportState
{
    public VideoScalingMode Mode { get; private set; }
    public double Zoom { get; private set; } = 1;
    public double PanX { get; private set; }
    public double PanY { get; private set; }

    /// <summary>Fires when Zoom/Pan/Mode change.</summary>
    public event Action? Changed;

    public void SetMode(VideoScalingMode mode)
    {
        Mode = mode;
        // A mode change resets zoom and pan because the old pans were measured against another
        // base size.
        Zoom = 1;
        PanX = 0;
        PanY = 0;
        Changed?.Invoke();
    }

    public void FitToScreen()
    {
        Zoom = 1;
        PanX = 0;
        PanY = 0;
        Changed?.Invoke();
    }

    /// <summary>
    /// Whether Fit-to-Screen would change anything: zoom above 1, or a pan left over.
    /// </summary>
    public bool CanFitToScreen => Zoom > 1 + 1e-9 || Math.Abs(PanX) > 1e-9 || Math.Abs(PanY) > 1e-9;

    /// <summary>
    /// The render rect; the clamped pans are written back when the view and frame are
    /// both non-empty, so repeated reads do not move the view.
    /// </summary>
    public ScryRect Rect(double w, double h, int fw, int fh, double scale)
    {
        var r = ViewportMath.Rect(Mode, w, h, fw, fh, scale, Zoom, PanX, PanY, out var cx, out var cy);
        // Pans are only written back when the rect is real; a degenerate view would clamp them to
        // zero and lose the position.
        if (fw > 0 && fh > 0 && w > 0 && h > 0)
        {
            PanX = cx;
            PanY = cy;
        }

        return r;
    }

    /// <summary>
    /// Set a new zoom (clamped) with the anchor held still, then clamp the pans.
    /// </summary>
    public void ZoomTo(double zoom, ScryPoint anchor, double w, double h, int fw, int fh, double scale)
    {
        var z = ViewportMath.ClampZoom(zoom);
        var (px, py) = ViewportMath.ZoomAbout(anchor, w, h, Zoom, z, PanX, PanY);
        Zoom = z;
        PanX = px;
        PanY = py;
        // Clamping after the anchored move keeps a zoom out near an edge from leaving the content
        // past its limit.
        Rect(w, h, fw, fh, scale); // writes back the clamped pans
        Changed?.Invoke();
    }

    /// <summary>
    /// Nudge pan, clamped: <see cref="Changed"/> fires only when the pan genuinely moves;
    /// true means the view moved.
    /// </summary>
    public bool PanBy(double dx, double dy, double w, double h, int fw, int fh, double scale)
    {
        var oldX = PanX;
        var oldY = PanY;
        PanX += dx;
        PanY += dy;
        Rect(w, h, fw, fh, scale);
        // A pan against a limit is absorbed by the clamp, so no Changed event fires and callers
        // can stop edge pushing.
        if (Math.Abs(PanX - oldX) > 1e-9 || Math.Abs(PanY - oldY) > 1e-9)
        {
            Changed?.Invoke();
            return true;
        }

        return false;
    }
}
