using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Scry.HostAgent.Capture;

/// <summary>
/// GDI monitor capture (BitBlt of the screen via <see cref="Graphics.CopyFromScreen(int,int,int,int,Size)"/>),
/// the fallback when Windows.Graphics.Capture can't start. Frames are BGRA, scaled down so the long
/// side is at most <see cref="MaxDimension"/>, paced at <see cref="TargetFps"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ScreenCapturer : IDisposable
{
    /// <summary>One monitor as the capturers list it.</summary>
    public sealed class CaptureDisplay
    {
        public int Id { get; init; }
        public string DeviceName { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public Rectangle Bounds { get; init; }
        public bool Primary { get; init; }
    }

    private readonly object _stateLock = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private long _totalFramesEmitted;
    private long _totalFailures;
    private long _consecutiveFailures;
    private long _lastFrameTickMs = Environment.TickCount64;

    public ILogger? Logger { get; set; }
    public int TargetFps { get; set; } = 30;
    public int MaxDimension { get; set; } = 1440;
    public event Action<CapturedFrame>? FrameCaptured;
    public long TotalFramesEmitted => Interlocked.Read(ref _totalFramesEmitted);
    public long TotalFailures => Interlocked.Read(ref _totalFailures);
    public long ConsecutiveFailures => Interlocked.Read(ref _consecutiveFailures);
    public long SecondsSinceLastFrame => (Environment.TickCount64 - Interlocked.Read(ref _lastFrameTickMs)) / 1000;
    public Rectangle? ActiveCaptureBounds { get; private set; }
    public int? ActiveDisplayId { get; private set; }
    public bool IsRunning => _loop is not null;

    /// <summary>Starts on <paramref name="display"/> (the preferred or primary display when null).</summary>
    public void Start(CaptureDisplay display)
    {
        lock (_stateLock)
        {
            if (_loop is not null) return;
            ActiveCaptureBounds = display.Bounds;
            ActiveDisplayId = display.Id;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _loop = Task.Run(() => RunAsync(ct));
            Logger?.LogInformation("GDI capture started on display {DeviceName} id={Id} ({Width}x{Height})",
                display.DeviceName, display.Id, display.Bounds.Width, display.Bounds.Height);
        }
    }

    public void SwitchTo(CaptureDisplay display)
    {
        lock (_stateLock)
        {
            ActiveCaptureBounds = display.Bounds;
            ActiveDisplayId = display.Id;
        }
    }

    public async Task StopAsync()
    {
        Task? loop;
        lock (_stateLock)
        {
            _cts?.Cancel();
            loop = _loop;
            _loop = null;
        }
        if (loop is not null)
        {
            try { await loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        _cts?.Dispose();
        _cts = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            long start = Environment.TickCount64;
            try
            {
                if (ActiveCaptureBounds is { Width: > 0, Height: > 0 } bounds)
                {
                    FrameCaptured?.Invoke(Grab(bounds));
                    Interlocked.Increment(ref _totalFramesEmitted);
                    Interlocked.Exchange(ref _consecutiveFailures, 0);
                    Interlocked.Exchange(ref _lastFrameTickMs, Environment.TickCount64);
                }
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _totalFailures);
                if (Interlocked.Increment(ref _consecutiveFailures) <= 3)
                    Logger?.LogWarning(ex, "GDI capture failed");
            }
            int wait = 1000 / Math.Max(1, TargetFps) - (int)(Environment.TickCount64 - start);
            await Task.Delay(Math.Max(1, wait), ct).ConfigureAwait(false);
        }
    }

    private CapturedFrame Grab(Rectangle bounds)
    {
        double scale = Math.Min(1.0, (double)MaxDimension / Math.Max(bounds.Width, bounds.Height));
        int w = Math.Max(2, (int)(bounds.Width * scale) & ~1), h = Math.Max(2, (int)(bounds.Height * scale) & ~1);
        using var screen = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(screen))
            g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size, CopyPixelOperation.SourceCopy);
        using var frame = w == bounds.Width && h == bounds.Height ? (Bitmap)screen.Clone() : new Bitmap(screen, w, h);
        var data = frame.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var bgra = new byte[w * h * 4];
            for (int row = 0; row < h; row++)
                Marshal.Copy(data.Scan0 + row * data.Stride, bgra, row * w * 4, w * 4);
            return new CapturedFrame { Width = w, Height = h, Stride = w * 4, Bgra = bgra };
        }
        finally
        {
            frame.UnlockBits(data);
        }
    }

    public void Dispose() => StopAsync().GetAwaiter().GetResult();
}
