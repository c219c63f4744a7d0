using System.Drawing;
using Microsoft.Extensions.Logging;

namespace Scry.HostAgent.Capture;

/// <summary>
/// One slot's desktop capture: Windows.Graphics.Capture (<see cref="WgcScreenCapturer"/>) when the
/// system supports it and it starts, otherwise the GDI <see cref="ScreenCapturer"/>. Frames of
/// whichever runs come out of <see cref="FrameCaptured"/>; the counters feed CaptureStats.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")]
public sealed class DesktopDuplicationService : IAsyncDisposable
{
    private readonly ILogger _log;
    private WgcScreenCapturer? _wgc;
    private ScreenCapturer? _gdi;
    private int _targetFps = 30;
    private int _maxDimension = 1440;

    public DesktopDuplicationService(ILogger log) => _log = log;

    public event Action<CapturedFrame>? FrameCaptured;

    public int TargetFps
    {
        get => _targetFps;
        set { _targetFps = value; if (_wgc is { } w) w.TargetFps = value; if (_gdi is { } g) g.TargetFps = value; }
    }

    public int MaxDimension
    {
        get => _maxDimension;
        set { _maxDimension = value; if (_wgc is { } w) w.MaxDimension = value; if (_gdi is { } g) g.MaxDimension = value; }
    }

    public bool IsRunning => _wgc?.IsRunning ?? _gdi?.IsRunning ?? false;
    public string ActiveBackend => _wgc is not null ? "wgc" : _gdi is not null ? "gdi" : "none";
    public long TotalFramesCaptured => _wgc?.TotalFramesEmitted ?? _gdi?.TotalFramesEmitted ?? 0;
    public long TotalCaptureFailures => _wgc?.TotalFailures ?? _gdi?.TotalFailures ?? 0;
    public long ConsecutiveCaptureFailures => _wgc?.ConsecutiveFailures ?? _gdi?.ConsecutiveFailures ?? 0;
    public long CaptureStallCount => _wgc?.StallCount ?? 0;
    public long SecondsSinceLastFrame => _wgc?.SecondsSinceLastFrame ?? _gdi?.SecondsSinceLastFrame ?? 0;
    public int? ActiveDisplayId => _wgc?.ActiveDisplayId ?? _gdi?.ActiveDisplayId;
    public Rectangle? ActiveCaptureBounds => _wgc?.ActiveCaptureBounds ?? _gdi?.ActiveCaptureBounds;

    /// <summary>Starts capturing display <paramref name="displayId"/> (the preferred or primary one when null).</summary>
    public void Start(int? displayId, bool bakeCursor)
    {
        if (WgcScreenCapturer.IsSupported)
        {
            var wgc = new WgcScreenCapturer { Logger = _log, TargetFps = _targetFps, MaxDimension = _maxDimension };
            wgc.SetCursorBaking(bakeCursor);
            wgc.FrameCaptured += OnFrame;
            try
            {
                wgc.Start();
                if (displayId is int id && wgc.ActiveDisplayId != id) wgc.SwitchToDisplay(id);
                _wgc = wgc;
                return;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "WGC unavailable; capturing through GDI");
                wgc.FrameCaptured -= OnFrame;
                wgc.Dispose();
            }
        }
        using var probe = new WgcScreenCapturer();
        var displays = probe.GetAvailableDisplays();
        var display = displays.FirstOrDefault(d => d.Id == displayId)
            ?? displays.FirstOrDefault(d => d.Primary) ?? displays.FirstOrDefault()
            ?? throw new InvalidOperationException("No display available for capture.");
        var gdi = new ScreenCapturer { Logger = _log, TargetFps = _targetFps, MaxDimension = _maxDimension };
        gdi.FrameCaptured += OnFrame;
        gdi.Start(display);
        _gdi = gdi;
    }

    /// <summary>Moves the capture to display <paramref name="displayId"/>; false when it isn't there or the switch failed.</summary>
    public Task<bool> SwitchToDisplayAsync(int displayId) => Task.Run(() =>
    {
        if (_wgc is { } wgc) return wgc.SwitchToDisplay(displayId);
        using var probe = new WgcScreenCapturer();
        var display = probe.GetAvailableDisplays().FirstOrDefault(d => d.Id == displayId);
        if (_gdi is null || display is null) return false;
        _gdi.SwitchTo(display);
        return true;
    });

    public void SetCursorBaking(bool enabled) => _wgc?.SetCursorBaking(enabled);

    private void OnFrame(CapturedFrame frame) => FrameCaptured?.Invoke(frame);

    public async ValueTask DisposeAsync()
    {
        if (_wgc is { } wgc)
        {
            wgc.FrameCaptured -= OnFrame;
            await wgc.StopAsync().ConfigureAwait(false);
            wgc.Dispose();
        }
        if (_gdi is { } gdi)
        {
            gdi.FrameCaptured -= OnFrame;
            await gdi.StopAsync().ConfigureAwait(false);
        }
        _wgc = null;
        _gdi = null;
    }
}
