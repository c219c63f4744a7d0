using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Scry.Views;

/// <summary>
/// Renders the streamed remote screen. The server streams decoded BGRA frames;
/// this control blits them into a writable bitmap shown by an image element.
///
/// One bitmap is kept alive across frames and re-created only when the dimensions change.
/// Bitmap mutations are marshalled onto the Avalonia UI thread.
/// </summary>
public sealed class RemoteVideoControl : Border
{
    private readonly Image _image = new()
    {
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
    };

    private WriteableBitmap? _bitmap;
    private int _width;
    private int _height;
    private VideoScalingMode _mode;

    public RemoteVideoControl()
    {
        Background = Brushes.Black;
        Child = _image;
        ApplyScalingMode(_mode);
    }

    /// <summary>The native frame width of the most recently rendered frame, in pixels.</summary>
    public int FrameWidth => _width;

    /// <summary>The native frame height of the most recently rendered frame, in pixels.</summary>
    public int FrameHeight => _height;

    /// <summary>The current scaling policy.</summary>
    public VideoScalingMode ScalingMode => _mode;

    /// <summary>The underlying image element — exposed for tests that walk the visual tree.</summary>
    public Image VideoImage => _image;

    /// <summary>Switches the scaling policy at runtime. Safe to call from any thread.</summary>
    public void SetScalingMode(VideoScalingMode mode)
    {
        // The field is stored before the dispatch so ScalingMode reports the new value at once,
        // even while the visual change is still queued.
        _mode = mode;
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyScalingMode(mode);
        }
        else
        {
            Dispatcher.UIThread.Post(() => ApplyScalingMode(mode));
        }
    }

    /// <summary>
    /// Pushes a decoded BGRA frame of dimensions <paramref name="width"/> x <paramref name="height"/>.
    /// Marshals to the UI thread and copies the packed bytes into the writable bitmap.
    /// </summary>
    /// <remarks>
    /// Frames that are empty or shorter than <c>width * height * 4</c> bytes are ignored.
    /// If the bitmap's stride is wider than the packed row length, the upload copies row by
    /// row so each line lands at the start of its bitmap row.
    /// </remarks>
    public void OnVideoFrame(byte[] bgra, int width, int height)
    {
        if (bgra is null || width <= 0 || height <= 0)
        {
            return;
        }
        // checked makes an overflowing width * height * 4 throw OverflowException to the caller
        // instead of wrapping to a small or negative size that would pass this length test.
        // Example: 1920 x 1080 needs 8,294,400 bytes; extra trailing bytes are allowed and never
        // copied.
        if (bgra.Length < checked(width * height * 4))
        {
            return;
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            BlitFrame(bgra, width, height);
        }
        else
        {
            // The lambda captures the caller's array itself, so the caller must not reuse or
            // overwrite it until the posted blit has run.
            Dispatcher.UIThread.Post(() => BlitFrame(bgra, width, height));
        }
    }

    private void BlitFrame(byte[] bgra, int width, int height)
    {
        try
        {
            // The bitmap is rebuilt only on a size change; same-sized frames overwrite the
            // existing buffer in place.
            if (_bitmap is null || _width != width || _height != height)
            {
                _bitmap = new WriteableBitmap(
                    new PixelSize(width, height),
                    new Vector(96, 96),
                    PixelFormat.Bgra8888,
                    AlphaFormat.Premul);
                // The image must point at the new bitmap, or it keeps showing the old one at the
                // old size.
                _image.Source = _bitmap;
                _width = width;
                _height = height;
            }

            using (var fb = _bitmap.Lock())
            {
                var packedStride = checked(width * 4);
                // A single bulk copy is valid only when rows are packed exactly; a padded stride
                // would shear every row after the first.
                if (fb.RowBytes == packedStride)
                {
                    Marshal.Copy(bgra, 0, fb.Address, packedStride * height);
                }
                else
                {
                    // The framebuffer's stride differs from the packed row; copy row by row.
                    for (var y = 0; y < height; y++)
                    {
                        // Each destination row starts at its own RowBytes offset, so the padding
                        // past packedStride is left untouched.
                        var dst = fb.Address + y * fb.RowBytes;
                        Marshal.Copy(bgra, y * packedStride, dst, packedStride);
                    }
                }
            }

            // Writing through the locked buffer does not by itself mark the image dirty, so a
            // redraw is requested explicitly.
            _image.InvalidateVisual();
        }
        catch
        {
            // A transient lock failure is non-fatal — the next frame will retry.
            // Surfacing the exception here would crash the UI.
        }
    }

    private void ApplyScalingMode(VideoScalingMode mode)
    {
        switch (mode)
        {
            case VideoScalingMode.Fill:
                _image.Stretch = Stretch.UniformToFill;
                RenderOptions.SetBitmapInterpolationMode(_image, BitmapInterpolationMode.HighQuality);
                break;
            case VideoScalingMode.ActualSize:
                // With no stretching, each remote pixel maps to one screen pixel, so interpolation
                // is switched off to keep it sharp.
                _image.Stretch = Stretch.None;
                RenderOptions.SetBitmapInterpolationMode(_image, BitmapInterpolationMode.None);
                break;
            case VideoScalingMode.Fit:
            default:
                _image.Stretch = Stretch.Uniform;
                RenderOptions.SetBitmapInterpolationMode(_image, BitmapInterpolationMode.HighQuality);
                break;
        }
    }
}
