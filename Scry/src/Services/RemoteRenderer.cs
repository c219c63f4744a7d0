using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brush = System.Windows.Media.Brush;
using Colors = System.Windows.Media.Colors;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Clipboard = System.Windows.Clipboard;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Scry.Utilities;

namespace Scry.Services;

/// <summary>
/// Renders a remote device's decoded video frames into the embedded session window's central
/// panel. One <see cref="Image"/> hosted on a surface <see cref="Canvas"/> positioned per the
/// <see cref="Utilities.ViewportTransform"/> output rect; the image's pixel source is changed
/// at runtime on the UI thread.
/// </summary>
public class RemoteRenderer
{
    private readonly Image _image;

    private readonly Canvas _surface;

    private bool _layoutDriven;

    // Shared source bitmap reused frame-to-frame when the stream size is stable.
    private WriteableBitmap? _bitmap;

    private int _width;

    private int _height;

    private Views.VideoScalingMode _mode;

    // Raised once per real change of the rendered frame size.
    public event Action? FrameSizeChanged;

    public int FrameWidth => _width;

    public int FrameHeight => _height;

    public Views.VideoScalingMode ScalingMode => _mode;

    public RemoteRenderer()
    {
        // Stack panels and canvases default HorizontalAlignment/VerticalAlignment to Stretch,
        // which overrides the Width/Height setters by clamping to the parent's dimensions.
        // Explicitly reset to Left/Top so the image uses the exact pixel size we set.
        _image = new Image
        {
            Stretch = Stretch.Fill,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            IsHitTestVisible = false,
        };

        // Clipping keeps Fill-mode overflow inside the panel. Hit testing is off so input reaches
        // the host underneath.
        _surface = new Canvas { ClipToBounds = true, IsHitTestVisible = false };
    }

    /// <summary>
    /// Hosts the renderer in <paramref name="host"/>. The container fully defines the
    /// output rectangle; the renderer simply fills and clips it. Clears any previous
    /// children first so re-attaching is safe.
    /// </summary>
    public void AttachTo(Panel host)
    {
        // Removing previous children keeps another host content from stacking under or over the
        // surface.
        host.Children.Clear();

        host.Background = Utilities.ThemeBrushes.Find(host, "ScryRemoteCanvasBrush",
            Utilities.ThemeBrushes.RemoteCanvas);

        // The image can belong to only one parent, so it is detached from the surface before being
        // re-added.
        _surface.Children.Clear();
        _surface.Children.Add(_image);
        host.Children.Add(_surface);

        _layoutDriven = true;
    }

    /// <summary>
    /// Selects the frame-to-viewport mapping and the wpf image scaling quality for it.
    /// Once attached to a host, only the mode is recorded and layout is applied via
    /// <see cref="ApplyLayout"/>.
    /// </summary>
    public void SetScalingMode(Views.VideoScalingMode mode)
    {
        _mode = mode;
        // When attached, the image is positioned and sized on the canvas by ApplyLayout. Stretch
        // stays Fill and the mode is only recorded for the caller.
        if (_layoutDriven)
            return;

        // This is queued on the dispatcher because the mode may be set from a non-UI thread and
        // the image is a WPF element.
        _image.Dispatcher.BeginInvoke(() =>
        {
            switch (mode)
            {
                case Views.VideoScalingMode.Fit:
                    _image.Stretch = Stretch.Uniform;
                    RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
                    break;
                case Views.VideoScalingMode.SharpFit:
                    _image.Stretch = Stretch.Uniform;
                    RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);
                    break;
                case Views.VideoScalingMode.Fill:
                    _image.Stretch = Stretch.UniformToFill;
                    RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
                    break;
                case Views.VideoScalingMode.ActualSize:
                    _image.Stretch = Stretch.None;
                    RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
                    break;
            }
        });
    }

    /// <summary>
    /// Places the frame within <paramref name="rect"/> and selects its scaling filter.
    /// </summary>
    public void ApplyLayout(ViewportTransform.ViewRect rect, bool nearest)
    {
        // Negative widths or heights are rejected by WPF, so an empty or inverted rect collapses
        // to zero size.
        _image.Width = Math.Max(0, rect.Width);
        _image.Height = Math.Max(0, rect.Height);
        Canvas.SetLeft(_image, rect.X);
        Canvas.SetTop(_image, rect.Y);
        RenderOptions.SetBitmapScalingMode(_image,
            nearest ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
    }

    /// <summary>
    /// Blanks the panel back to its background colour. Used when the session's render surfaces
    /// are reset (fresh controller on reconnect/restart) and when the stream leaves the
    /// <c>Streaming</c> state, so the user never stares at the last remote frame once it's stale.
    /// </summary>
    public void Clear()
    {
        bool scheduleDraw;
        lock (_frameLock)
        {
            _pendingFrame = null;
            _pendingW = 0;
            _pendingH = 0;
            _clearPending = true;
            // Schedule only if no draw is outstanding. The flag stays set until Draw's finally
            // block decides whether to requeue, so a clear and a frame share one pending draw.
            scheduleDraw = !_frameQueued;
            _frameQueued = true;
        }

        if (scheduleDraw)
            QueueDraw();
    }

    public void OnVideoFrame(byte[] bgra, int width, int height)
    {
        // Empty or degenerate frames are ignored so that no zero-sized bitmap is ever created.
        if (bgra == null || width <= 0 || height <= 0)
            return;

        // Only the newest frame is ever rendered. Storing it replaces any older frame that has
        // not been drawn yet, so a temporary UI stall can never create a queue of old frames.
        // At most one image redraw is outstanding.
        bool scheduleDraw;
        lock (_frameLock)
        {
            _pendingFrame = bgra;
            _pendingW = width;
            _pendingH = height;
            // A newer frame cancels an unhandled clear, so the view is only blanked if no frame
            // follows the clear before the draw runs.
            _clearPending = false;

            scheduleDraw = !_frameQueued;
            _frameQueued = true;
        }

        if (scheduleDraw)
            QueueDraw();
    }

    private void QueueDraw()
    {
        // Render priority lets the draw run with layout and rendering instead of behind
        // lower-priority input work.
        _image.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, Draw);
    }

    private void Draw()
    {
        byte[]? frame;
        int w;
        int h;
        bool clear;
        lock (_frameLock)
        {
            frame = _pendingFrame;
            w = _pendingW;
            h = _pendingH;
            clear = _clearPending;
            // Taking the frame out under the lock lets the next OnVideoFrame replace it without
            // touching the one being written.
            _pendingFrame = null;
            _clearPending = false;
        }

        try
        {
            if (clear)
            {
                _image.Source = null;
                _bitmap = null;
                // Blanking counts as a size change to 0x0 only when a frame size was known, so
                // repeated clears raise the event at most once.
                bool changed = _width != 0 || _height != 0;
                _width = 0;
                _height = 0;
                if (changed)
                    FrameSizeChanged?.Invoke();
                return;
            }

            if (frame == null)
                return;

            // Allocate on the first frame (or whenever the stream size changes) and reuse
            // the same WriteableBitmap for all others.
            if (_bitmap == null || _width != w || _height != h)
            {
                _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                _image.Source = _bitmap;
                // The bitmap can also be null after a clear with the size already reset to zero,
                // so the event fires only when the dimensions actually differ.
                bool changed = _width != w || _height != h;
                _width = w;
                _height = h;
                if (changed)
                    FrameSizeChanged?.Invoke();
            }

            try
            {
                // The stride assumes tightly packed Bgra32 rows, 4 bytes per pixel: a 1920-pixel
                // row is 7680 bytes. An array shorter than w*4*h throws and is skipped here.
                _bitmap.WritePixels(new Int32Rect(0, 0, w, h), frame, w * 4, 0);
            }
            catch
            {
                // A frame that cannot be written is skipped.
            }
        }
        finally
        {
            bool requeue;
            lock (_frameLock)
            {
                // Requeue when a frame or clear arrived while this draw ran, since those callers
                // saw _frameQueued true and did not schedule one themselves. Otherwise the flag is
                // dropped so the next caller schedules.
                requeue = _pendingFrame != null || _clearPending;
                _frameQueued = requeue;
            }

            if (requeue)
                QueueDraw();
        }
    }

    private readonly object _frameLock = new();
    private byte[]? _pendingFrame;
    private int _pendingW;
    private int _pendingH;
    private bool _frameQueued;
    private bool _clearPending;
}
