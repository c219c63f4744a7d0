using System.Runtime.InteropServices;
using Cairo;
using Gtk;
using SkiaSharp;
using BravelyAccountGtk;
using Scry.Services;

namespace Scry.Views;

/// <summary>
/// The remote-desktop canvas. Pure
/// presentation: a <see cref="DrawingArea"/> blits remote frames on Skia's CPU raster backend —
/// the <see cref="VideoScalingMode"/> viewport math is SkiaSharp's via a Cairo-surface conversion
/// in the draw func, no Linux GPU is assumed (REAL-5), and decode already lands BGRA
/// (SIPSorceryMedia <c>FORCE_BGRA</c>), so upload is a straight copy into a retained bitmap.
/// Remote Cursor (<see cref="Cursor"/> / <see cref="CursorImage"/>) and the trap-aware
/// <see cref="PointerCapture"/> are real (Variations A–C).
/// </summary>
public sealed class ScryVideoView : Box
{
    /// <summary>HiDPI: the canvas blits at the widget's device scale (crisp, undistorted on a Retina display).</summary>
    [DllImport("libcairo.so.2")]
    private static extern void cairo_surface_set_device_scale(nint surface, double xScale, double yScale);

    private readonly DrawingArea _canvas;
    private SKBitmap? _frame;
    private SKImage? _image;
    private int _width;
    private int _height;
    /// <summary>Retained blit target, rebuilt only when the physical canvas size changes.</summary>
    private SKBitmap? _backing;

    public ScryVideoView() : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;

        _canvas = DrawingArea.New();
        _canvas.Hexpand = true;
        _canvas.Vexpand = true;
        _canvas.SetDrawFunc(Draw);
        Append(_canvas);

        // Cursor/zoom/trap changes need no real decode work — just a repaint.
        Viewport.Changed += () => _canvas.QueueDraw();

        // A frame-backing switch (the remote desktop being replaced) must not leave a still image
        // flashing under the next session before the first frame lands — release at unrealize
        // (the window closed).
        OnUnrealize += (_, _) =>
        {
            // All three bitmaps are released when the widget is unrealized, so a later realize
            // starts from an empty canvas and doesn't show an old frame.
            _image?.Dispose(); _image = null;
            _frame?.Dispose(); _frame = null;
            _backing?.Dispose(); _backing = null;
        };
    }

    /// <summary>The remote frame's pixel width (0 before the first frame). REAL-15: this must stay the SOURCE frame's own size — nothing in the viewport/rect code may feed a Cairo device-scaled extent back in as this value.</summary>
    public int FrameWidth => _width;

    /// <summary>The remote frame's pixel height (0 before the first frame).</summary>
    public int FrameHeight => _height;

    /// <summary>Current scaling mode — delegated to <see cref="Viewport"/> (display state, not protocol state).</summary>
    public VideoScalingMode ScalingMode => Viewport.Mode;

    /// <summary>
    /// Raised on the UI thread exactly when a copied frame's dimensions differ from the
    /// previously rendered ones — older hosts ignore the `rendered_resolution` field, so
    /// frame geometry is the only change signal Scale to Fit retunes on.
    /// </summary>
    public event Action? FrameSizeChanged;

    // ── Viewport (identity/cursor/zoom/trap) — shared with the macOS client via ScryLinuxClient ──

    /// <summary>Display viewport state: overflow mode, cursor identity, zoom_display, trap latch.</summary>
    public ViewportState Viewport { get; } = new();

    /// <summary>The wrapping drawing surface (scroll wrappers/output monitor read it).</summary>
    public DrawingArea Surface => _canvas;
    /// <summary>Visible surface width (points). The tests drive this through a window — the draw counter stays put on an unmapped widget.</summary>
    public double SurfaceWidth => _canvas.GetWidth();
    /// <summary>Visible surface height (points).</summary>
    public double SurfaceHeight => _canvas.GetHeight();
    /// <summary>The backing raster scale (GTK4 device pixels): the blit runs at <c>widget × this</c>.</summary>
    public double DeviceScale => Math.Max(1, _canvas.GetScaleFactor());

    /// <summary>
    /// The remote picture's painted rectangle in surface points — the coordinate space
    /// <see cref="CursorImage"/> and <see cref="PointerCapture"/> work in.
    /// </summary>
    public ScryRect PictureRect() =>
        Viewport.Rect(SurfaceWidth, SurfaceHeight, _width, _height, DeviceScale);

    /// <summary>Forwards to <see cref="Viewport"/> — TRAP-6's toggle applies through this.</summary>
    public void SetScalingMode(VideoScalingMode mode) => Viewport.SetMode(mode);

    /// <summary>
    /// New remote frame on the decode thread: copy into the drawable and redraw. <c>bgra</c>
    /// is BGRA8888 — the verified contract with the in-tree vendored SIPSorceryMedia
    /// (third_party/SIPSorceryMedia.Abstractions; <c>FORCE_BGRA = true</c>) — which is
    /// Cairo's <c>Format.Argb32</c> in little-endian memory.
    /// </summary>
    public void OnVideoFrame(byte[] bgra, int width, int height)
    {
        if (bgra is null || width <= 0 || height <= 0)
        {
            return;
        }

        // Complete copied frame only — decode-thread buffers are single-use, and n < w*h would
        // make the native copy read past the buffer.
        if (bgra.Length < checked(width * height * 4))
        {
            return;
        }

        // The buffer goes to the UI thread without copying, which depends on the decode thread
        // never reusing it.
        UiDispatcher.Post(() => CopyFrame(bgra, width, height));
    }

    private void CopyFrame(byte[] bgra, int width, int height)
    {
        try
        {
            var sizeChanged = false;
            if (_frame is null || _width != width || _height != height)
            {
                // Rebuilt only on a genuine resolution switch, not per frame (the thing that made
                // the remote cursor feel tearing and delayed).
                _frame?.Dispose();
                _frame = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
                // A first frame that happens to match the stored size still reports no change, and
                // only a real dimension change raises the event.
                sizeChanged = _width != width || _height != height;
                _width = width;
                _height = height;
            }

            var pixels = _frame.GetPixelSpan();
            var n = width * 4 * height;
            // If the bitmap's span is shorter than the frame, the copy is skipped and the previous
            // pixels are redrawn.
            if (pixels.Length >= n)
            {
                bgra.AsSpan(0, n).CopyTo(pixels);
            }

            _image?.Dispose();
            // A new image is made on every frame so the draw function picks up the latest pixels;
            // the old image is disposed first.
            _image = SKImage.FromBitmap(_frame);
            _canvas.QueueDraw();
            if (sizeChanged)
            {
                FrameSizeChanged?.Invoke();
            }
        }
        catch
        {
            // A draw-loop failure must not take the decode pump (the session) down with it.
        }
    }

    /// <summary>Draw counter + last draw error for tests (UI.SAW the canvas update; REAL.SAW timing lives on the macOS client).</summary>
    internal int DrawCountForTest { get; private set; }
    internal Exception? LastDrawErrorForTest { get; private set; }

    /// <summary>
    /// Nearest-neighbor is used exactly when either Scale-to-Fit or Actual Size is active
    /// and drawn@scale ≥ 1:1 source pixels — crisp at 1:1, smooth below (every shrink,
    /// overflow windows included). PURE-testable.
    /// </summary>
    public static bool UsesNearest(VideoScalingMode mode, double pictureWidthPt, double scale, int frameWidth)
    {
        if (mode is not (VideoScalingMode.SharpFit or VideoScalingMode.ActualSize))
        {
            return false;
        }

        if (frameWidth <= 0)
        {
            return false;
        }
        // The tolerance stops floating-point rounding from dropping an exact 1:1 match to linear
        // filtering, for example 960pt × 2 ≥ 1920 × 0.999999.
        return pictureWidthPt * scale >= frameWidth * 0.999999;
    }

    private void Draw(DrawingArea area, Context cr, int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // REAL-6 / HiDPI sharpness: size the blit target and the painted rect in DEVICE pixels
        // (widget × scale) and paint that target through a device-scaled surface — a plain
        // widget-sized blit gets upscaled by the compositor, which on a Retina display reads as
        // the blurry remote desktop. (The macOS client blits a backing-scaled CGImage the same way.)
        var scale = Math.Max(1, area.GetScaleFactor());
        // Work in device pixels, for example a 800×600 widget at scale 2 gives a 1600×1200 backing
        // bitmap.
        var pw = width * scale;
        var ph = height * scale;

        try
        {
            // The canvas region and the buffer-backed blit surface are separate raster stages: the
            // SKSurface is these non-transparent framebuffer bytes, and copying them is the Cairo
            // frame proof below, not additional rendering authority.
            if (_backing is null || _backing.Width != pw || _backing.Height != ph)
            {
                _backing?.Dispose();
                _backing = new SKBitmap(new SKImageInfo(pw, ph, SKColorType.Bgra8888, SKAlphaType.Premul));
            }

            using (var surface = new SKCanvas(_backing))
            {
                // Black fills whatever the picture doesn't cover and also stands in before the
                // first frame arrives.
                surface.Clear(SKColors.Black);
                var image = _image;
                if (image is not null && _width > 0 && _height > 0)
                {
                    // The rect comes back in widget points, so each edge is multiplied by scale to
                    // get device pixels.
                    var rect = Viewport.Rect(width, height, _width, _height, scale);
                    if (rect.Width > 0 && rect.Height > 0)
                    {
                        var dest = new SKRect(
                            (float)(rect.X * scale),
                            (float)(rect.Y * scale),
                            (float)((rect.X + rect.Width) * scale),
                            (float)((rect.Y + rect.Height) * scale));
                        // Nearest when at least one source pixel per device pixel: crisp at 1:1,
                        // smooth below.
                        var nearest = UsesNearest(Viewport.Mode, rect.Width, scale, _width);
                        // Clip to the backing so a Cairo-device-scaled 1:1 source rect can never
                        // re-enter the control viewport.
                        surface.Save();
                        surface.ClipRect(new SKRect(0, 0, pw, ph));
                        surface.DrawImage(
                            image,
                            dest,
                            nearest ? new SKSamplingOptions(SKFilterMode.Nearest) : new SKSamplingOptions(SKFilterMode.Linear));
                        surface.Restore();
                    }
                }
                surface.Flush();
            }

            Blit(cr, _backing, pw, ph, scale);
            DrawCountForTest++;
        }
        catch (Exception ex)
        {
            LastDrawErrorForTest = ex;
        }
    }

    /// <summary>
    /// Paint a BGRA surface's pixels into Cairo, HONESTLY: a plain <c>Paint()</c> of a smaller
    /// pixel-backed surface is DILATED to fill the target (REAL-15 — w=960 mind exactly this
    /// class of bug, fixed with <c>ViewportRect.cairoSeed</c> + a device-scaled surface), which
    /// would have made the seed pass untestable on Linux. <paramref name="scale"/> is GTK4's
    /// backing scale; the surface is painted device-scaled so output stays full-resolution.
    /// Cairo ARGB32 is BGRA8888 in little-endian memory (endianness assumed Little — true on
    /// every supported Linux arch).
    /// </summary>
    private static void Blit(Context cr, SKBitmap bitmap, int pw, int ph, int scale)
    {
        using (var surface = new ImageSurface(Format.Argb32, pw, ph))
        {
            var data = surface.GetData();
            var stride = surface.Stride;
            var pixels = bitmap.GetPixelSpan();
            var rowBytes = bitmap.RowBytes;
            // Copy the smaller of the two row strides, because Skia and Cairo can pad their rows
            // differently and a full-stride copy could overrun either buffer.
            var copy = Math.Min(rowBytes, stride);
            for (var row = 0; row < ph; row++)
            {
                pixels.Slice(row * rowBytes, copy).CopyTo(data.Slice(row * stride, copy));
            }
            surface.MarkDirty();
            // The device scale tells Cairo that the pw×ph surface covers only width×height in user
            // space, so it paints at full resolution and isn't stretched.
            if (scale != 1)
            {
                SetDeviceScale(surface, scale);
            }
            cr.SetSourceSurface(surface, 0, 0);
            cr.Paint();
            surface.Flush();
        }
    }

    private static void SetDeviceScale(ImageSurface surface, int scale)
    {
        try
        {
            // If the native call fails, for example because the library can't be loaded, the
            // surface stays unscaled and the draw goes on.
            cairo_surface_set_device_scale(surface.Handle.DangerousGetHandle(), scale, scale);
        }
        catch { /* fall back to an unscaled blit */ }
    }
}
