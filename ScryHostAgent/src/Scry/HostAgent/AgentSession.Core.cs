using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Scry.HostAgent.Auth;
using Scry.HostAgent.Capture;
using Scry.HostAgent.Input;
using Scry.Shared.Displays;
using Scry.Shared.Ipc;
using Scry.Shared.State;

namespace Scry.HostAgent;

/// <summary>
/// The session's state and its start: capture (slot 1, and slot 2 for a second display) feeding the
/// video encoders and the pipe, input, clipboard, cursor, audio and the user's credential offer.
/// </summary>
public sealed partial class AgentSession
{
    private readonly ILogger _log;
    private readonly AgentArgs _args;
    private readonly object _sessionLock = new();
    private readonly object _slot2Lock = new();
    private readonly object _displayModeChainLock = new();
    private readonly object _slot2ChainLock = new();
    private readonly SemaphoreSlim _slot2Gate = new(1, 1);
    private readonly HostDisplayEngine _displayEngine = new(new Win32DisplayModes());
    private readonly SecondDisplayEncodeBudget _budget = new();
    private readonly HelperAudioCapture _audio;
    private readonly ConcurrentDictionary<string, uint> _pendingSaveDialogThreads = new();
    private Task _displayModeChain = Task.CompletedTask;
    private Task _slot2Chain = Task.CompletedTask;
    private PipeClient? _pipe;
    private DesktopDuplicationService? _capture;
    private AgentVideoEncoder? _encoder;
    private InputInjectionService? _input;
    private CancellationTokenSource? _captureCts;
    private DesktopDuplicationService? _capture2;
    private AgentVideoEncoder? _encoder2;
    private CancellationTokenSource? _slot2Cts;
    private int? _slot2DisplayId;
    private volatile bool _slot2Ready;
    private int _configuredFps = 30;
    private int _configuredMaxDim = 1920;
    private int _configuredBitrate = 4_000_000;
    private long _framesEncoded, _framesDropped;
    private long _slot1EncodeTicks, _slot1EncodeCount, _slot1DropsInWindow;
    private long _slot2EncodeTicks, _slot2EncodeCount, _slot2DropsInWindow, _slot2FramesEncoded, _slot2DroppedFrames;
    private int _restoreRetryGeneration;
    private DisplayInventoryBody? _lastPublishedInventory;
    private HelperPhase _phase = HelperPhase.Idle;
    private volatile bool _localCursor;
    private System.Threading.Timer? _cursorTimer;
    private IntPtr _lastCursorHandle;
    private CancellationTokenSource? _credentialCts;

    public AgentSession(ILoggerFactory loggers, AgentArgs args)
    {
        _log = loggers.CreateLogger<AgentSession>();
        _args = args;
        _audio = new HelperAudioCapture(
            microphone => new WasapiLoopbackAudioCapturer(loggers.CreateLogger<WasapiLoopbackAudioCapturer>(), microphone),
            format => Emit("AudioStarted", new AudioStartedBody("default", format)),
            (reason, _) => Emit("AudioStopped", new AudioStoppedBody(reason)),
            reason => Emit("AudioCaptureFailed", new AudioCaptureFailedBody(reason)),
            log: _log);
        // Monitors added, removed, moved or resized: capture and input follow, and the service hears.
        SystemEvents.DisplaySettingsChanged += (_, _) =>
        {
            _ = HandleDisplayChangeAsync();
            _ = SecondDisplaysChangedAsync();
            EnqueueDisplayModeWork(DisplayChangedAsync);
        };
    }

    /// <summary>
    /// The handshake is done: remember the pipe and, on the user's desktop, start offering the
    /// signed-in user's credential to the service (it registers the device with it).
    /// </summary>
    internal void Attach(PipeClient pipe, CancellationToken ct)
    {
        _pipe = pipe;
        if (_args.SecureDesktopMode) return;
        _credentialCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _ = OfferCredentialLoopAsync(pipe, _credentialCts.Token);
    }

    private async Task OfferCredentialLoopAsync(PipeClient pipe, CancellationToken ct)
    {
        UserBasReader.BasSnapshot? sent = null;
        using var timer = new PeriodicTimer(CredentialReofferInterval);
        try
        {
            do
            {
                var now = UserBasReader.Read(_log);
                if (!now.Known || now == sent || now.BaId is null || now.IdToken is null || now.RefreshToken is null) continue;
                await pipe.WriteEnvelopeAsync(IpcEnvelopeFactory.Build("AgentCredentialOffer",
                    new AgentCredentialOfferBody(now.BaId, now.IdToken, now.RefreshToken, now.Email ?? string.Empty),
                    _args.SessionId), ct).ConfigureAwait(false);
                sent = now;
            }
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log.LogDebug(ex, "Credential offer loop ended"); }
    }

    private void Apply(HelperEvent ev)
    {
        var next = HelperStateMachine.Transition(_phase, ev);
        if (next.NewPhase != _phase)
            _log.LogInformation("Helper state {From} -> {To} on {Event}", _phase, next.NewPhase, ev);
        _phase = next.NewPhase;
    }

    /// <summary>Sends an unrequested message to the service; a failed write is only logged.</summary>
    private void Emit<T>(string type, T body)
    {
        if (_pipe is not { } pipe) return;
        _ = Send();
        async Task Send()
        {
            try { await pipe.WriteEnvelopeAsync(IpcEnvelopeFactory.Build(type, body, _args.SessionId)).ConfigureAwait(false); }
            catch (Exception ex) { _log.LogDebug(ex, "{Type} emit failed", type); }
        }
    }

    // ---- Slot 1 capture -------------------------------------------------------------------

    private async Task StartCaptureAsync(StartCaptureBody body, PipeClient pipe, CancellationToken ct)
    {
        await StopCaptureAsync().ConfigureAwait(false);
        RecordConfiguredQuality(body.Fps, body.MaxDimension, body.MaxBitrateBps);
        var capture = new DesktopDuplicationService(_log) { TargetFps = _configuredFps, MaxDimension = _configuredMaxDim };
        var encoder = new AgentVideoEncoder(body.Codec, Slot1Bitrate, _configuredFps, _configuredMaxDim, _log);
        capture.FrameCaptured += frame => OnFrameCaptured(frame, encoder, pipe);
        try
        {
            capture.Start(body.DisplayId, bakeCursor: !_localCursor);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture failed to start");
            await capture.DisposeAsync().ConfigureAwait(false);
            encoder.Dispose();
            await SendAgentErrorAsync(pipe, "capture_failed", ex.Message, fatal: false, ct).ConfigureAwait(false);
            return;
        }
        var input = new InputInjectionService(_log);
        input.SetActiveCaptureBounds(capture.ActiveCaptureBounds);
        var cts = new CancellationTokenSource();
        lock (_sessionLock)
        {
            _capture = capture;
            _encoder = encoder;
            _input = input;
            _captureCts = cts;
        }
        ReapplySecondInputBounds(input);
        Apply(HelperEvent.StartSession);
        _ = CaptureStatsLoopAsync(capture, cts.Token);
        _log.LogInformation("Capture running: backend={Backend}, display={DisplayId}, bounds={Bounds}",
            capture.ActiveBackend, capture.ActiveDisplayId, capture.ActiveCaptureBounds);
        var inventory = BuildDisplayInventory();
        await pipe.WriteEnvelopeAsync(IpcEnvelopeFactory.Build("DisplayInventory", inventory, _args.SessionId), ct).ConfigureAwait(false);
        _lastPublishedInventory = inventory;
    }

    /// <summary>Slot 1's frame handler (capture thread): encode, then send without waiting on the pipe.</summary>
    private void OnFrameCaptured(CapturedFrame frame, AgentVideoEncoder encoder, PipeClient pipe)
    {
        long start = Stopwatch.GetTimestamp();
        byte[]? encoded;
        bool isKeyFrame;
        uint duration;
        try
        {
            encoded = encoder.Encode(frame, false, out isKeyFrame, out duration);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Encoder threw on frame {W}x{H}", frame.Width, frame.Height);
            encoded = null;
            isKeyFrame = false;
            duration = 0;
        }
        bool dropped = encoded is not { Length: > 0 };
        RecordSlot1Encode(Stopwatch.GetTimestamp() - start, dropped);
        if (dropped)
        {
            Interlocked.Increment(ref _framesDropped);
            if (encoder.IsFaulted && encoder.TryClaimFaultReport())
                _ = SendAgentErrorAsync(pipe, "encoder_failed", "The video encoder stopped producing frames", fatal: false, CancellationToken.None);
            return;
        }
        Interlocked.Increment(ref _framesEncoded);
        var envelope = IpcEnvelopeFactory.Build("VideoFrame",
            new VideoFrameBody(encoder.CodecName, encoder.CurrentFrameId, duration, frame.Width, frame.Height, isKeyFrame,
                Stopwatch.GetTimestamp(), 1),
            _args.SessionId);
        _ = SendFrameAsync(pipe, envelope, encoded!);
    }

    private async Task SendFrameAsync(PipeClient pipe, IpcEnvelope envelope, byte[] encoded)
    {
        try { await pipe.WriteEnvelopeAsync(envelope, encoded).ConfigureAwait(false); }
        catch (Exception ex) { _log.LogDebug(ex, "VideoFrame write failed"); }
    }

    private async Task StopCaptureAsync()
    {
        DesktopDuplicationService? capture;
        AgentVideoEncoder? encoder;
        CancellationTokenSource? cts;
        lock (_sessionLock)
        {
            (capture, encoder, cts) = (_capture, _encoder, _captureCts);
            (_capture, _encoder, _captureCts, _input) = (null, null, null, null);
        }
        cts?.Cancel();
        if (capture is not null) await capture.DisposeAsync().ConfigureAwait(false);
        encoder?.Dispose();
        if (capture is not null) _log.LogInformation("Capture stopped");
    }

    /// <summary>Every <see cref="CaptureStatsInterval"/>, slot 1's counters go to the service.</summary>
    private async Task CaptureStatsLoopAsync(DesktopDuplicationService capture, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(CaptureStatsInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                if (_pipe is not { } pipe) continue;
                var b = capture.ActiveCaptureBounds ?? Rectangle.Empty;
                var stats = new CaptureStatsBody(capture.ActiveBackend, capture.TargetFps, capture.TotalFramesCaptured,
                    Interlocked.Read(ref _framesEncoded), Interlocked.Read(ref _framesDropped), capture.TotalCaptureFailures,
                    capture.ConsecutiveCaptureFailures, capture.CaptureStallCount, capture.SecondsSinceLastFrame,
                    capture.ActiveDisplayId ?? 0, b.Width, b.Height);
                await pipe.WriteEnvelopeAsync(IpcEnvelopeFactory.Build("CaptureStats", stats, _args.SessionId), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log.LogDebug(ex, "CaptureStats loop ended"); }
    }

    private async Task HandleSwitchDisplayAsync(SwitchDisplayBody body, PipeClient pipe, string requestId, CancellationToken ct)
    {
        DesktopDuplicationService? capture;
        lock (_sessionLock) capture = _capture;
        bool ok = capture is not null && await capture.SwitchToDisplayAsync(body.DisplayId).ConfigureAwait(false);
        if (ok)
        {
            var device = PreferredDisplay.DeviceNameFromDisplayId(body.DisplayId);
            HostSettingsBridge.PreferredDisplayDeviceName = device;
            InputInjectionService? input;
            lock (_sessionLock)
            {
                input = _input;
                _encoder?.ForceKeyFrame();
            }
            input?.SetActiveCaptureBounds(capture!.ActiveCaptureBounds);
            if (device is not null && _displayEngine.DisplaySwitched(device) is { } outcome)
                EnqueueDisplayModeWork(() => AfterDisplayModeOutcomeAsync(outcome));
        }
        else
        {
            await SendAgentErrorAsync(pipe, "switch_display_failed", $"Could not capture display {body.DisplayId}", fatal: false, ct).ConfigureAwait(false);
        }
        var inventory = BuildDisplayInventory();
        await pipe.WriteEnvelopeAsync(IpcEnvelopeFactory.Build("DisplayInventory", inventory, _args.SessionId, requestId), ct).ConfigureAwait(false);
        _lastPublishedInventory = inventory;
    }

    private void HandleSetQuality(SetQualityBody body)
    {
        RecordConfiguredQuality(body.Fps, body.MaxDimension, body.MaxBitrateBps);
        ApplySlot1Quality();
        lock (_sessionLock)
        {
            if (_capture is { } capture)
            {
                capture.TargetFps = _configuredFps;
                capture.MaxDimension = _configuredMaxDim;
            }
        }
        ApplySlot2Quality();
    }

    /// <summary>Moves the foreground window onto the streamed display, keeping its size where it fits.</summary>
    private void HandleMoveActiveWindow()
    {
        Rectangle? bounds;
        lock (_sessionLock) bounds = _capture?.ActiveCaptureBounds;
        IntPtr hwnd = GetForegroundWindow();
        bool ok = bounds is { } b && hwnd != IntPtr.Zero && GetWindowRect(hwnd, out var r)
            && SetWindowPos(hwnd, IntPtr.Zero, b.X + (b.Width - Math.Min(r.Right - r.Left, b.Width)) / 2,
                b.Y + (b.Height - Math.Min(r.Bottom - r.Top, b.Height)) / 2,
                Math.Min(r.Right - r.Left, b.Width), Math.Min(r.Bottom - r.Top, b.Height), 0x0004 /* SWP_NOZORDER */);
        Emit("MoveActiveWindowResult", new MoveActiveWindowResultBody(ok));
    }

    private async Task HandleInputEventAsync(InputEventBody body, PipeClient pipe, CancellationToken ct)
    {
        InputInjectionService? input;
        lock (_sessionLock) input = _input;
        if (input is null) return;
        var result = input.Inject(body);
        if (!result.Failed) return;
        _log.LogWarning("SendInput failed for {Type}: {Error}", body.EventType, result.GleName);
        await pipe.WriteEnvelopeAsync(IpcEnvelopeFactory.Build("InputResult",
            new InputResultBody(body.EventType, result.Sent, result.Gle, result.GleName), _args.SessionId), ct).ConfigureAwait(false);
    }

    // ---- Slot 2 capture (second display) ---------------------------------------------------

    private async Task StartSecondCaptureAsync(StartCaptureBody body, PipeClient pipe, string requestId)
    {
        await _slot2Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopSecondCaptureCoreAsync("restart").ConfigureAwait(false);
            if (body.DisplayId is not int id || ScreenBoundsOf(id) is not { } bounds)
            {
                await SendSlotStateAsync(pipe, false, body.DisplayId, Size.Empty, "display_gone", requestId).ConfigureAwait(false);
                return;
            }
            int fps = _budget.SecondSlotFps(_configuredFps);
            var capture = new DesktopDuplicationService(_log) { TargetFps = fps, MaxDimension = _configuredMaxDim };
            var encoder = new AgentVideoEncoder(body.Codec, SecondDisplayEncodeBudget.BitrateFor(_configuredBitrate, true), fps, _configuredMaxDim, _log);
            capture.FrameCaptured += frame => OnSecondFrameCaptured(frame, pipe);
            try
            {
                capture.Start(id, bakeCursor: !_localCursor);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Second capture failed to start on display {DisplayId}", id);
                await capture.DisposeAsync().ConfigureAwait(false);
                encoder.Dispose();
                await SendSlotStateAsync(pipe, false, id, Size.Empty, "capture_failed", requestId).ConfigureAwait(false);
                return;
            }
            var cts = new CancellationTokenSource();
            lock (_slot2Lock)
            {
                (_capture2, _encoder2, _slot2DisplayId, _slot2Cts) = (capture, encoder, id, cts);
            }
            _slot2Ready = true;
            SetSecondInputBounds(bounds);
            ApplySlot1Quality();
            _ = SecondSlotLoopAsync(capture, cts.Token);
            await SendSlotStateAsync(pipe, true, id, bounds.Size, "started", requestId).ConfigureAwait(false);
        }
        finally
        {
            _slot2Gate.Release();
        }
    }

    private Task StopSecondCaptureAsync(string? reason, string? requestId) =>
        _pipe is { } pipe ? StopSecondCaptureAsync(pipe, reason ?? "stopped", requestId) : StopSecondCaptureCoreAsync(reason);

    private async Task StopSecondCaptureCoreAsync(string? reason)
    {
        DesktopDuplicationService? capture;
        AgentVideoEncoder? encoder;
        CancellationTokenSource? cts;
        lock (_slot2Lock)
        {
            (capture, encoder, cts) = (_capture2, _encoder2, _slot2Cts);
            (_capture2, _encoder2, _slot2Cts, _slot2DisplayId) = (null, null, null, null);
            _slot2Ready = false;
        }
        if (capture is null) return;
        cts?.Cancel();
        SetSecondInputBounds(null);
        await capture.DisposeAsync().ConfigureAwait(false);
        encoder?.Dispose();
        _log.LogInformation("Second capture stopped ({Reason})", reason ?? "stopped");
    }

    // ---- Display modes and arrangement -----------------------------------------------------

    private async Task RestoreNowAsync(string why)
    {
        var outcome = _displayEngine.RestoreNow(CapturedDevice());
        _log.LogInformation("host-display: restoring now ({Why})", why);
        if (outcome is not null) await AfterDisplayModeOutcomeAsync(outcome).ConfigureAwait(false);
        ScheduleRestoreRetriesIfNeeded();
    }

    private async Task HandleArrangeDisplaysAsync(ArrangeDisplaysBody body, PipeClient pipe, string requestId)
    {
        var moves = (body.Displays ?? [])
            .Select(d => (Device: PreferredDisplay.DeviceNameFromDisplayId(d.Id), d))
            .ToList();
        bool ok = false;
        string detail = DisplayArrangeDetail.Stale;
        if (!_args.SecureDesktopMode && moves.Count > 0 && moves.All(m => m.Device is not null))
        {
            var outcome = DisplayArrangeApply.Run(new Win32DisplayModes(),
                moves.Select(m => new DisplayMove(m.Device!, m.d.X, m.d.Y, m.d.Id == body.MainId)).ToList());
            _log.LogInformation("Arrange displays: ok={Ok}, rolledBack={RolledBack}: {Calls}",
                outcome.Ok, outcome.RolledBack, string.Join("; ", outcome.Calls));
            ok = outcome.Ok;
            detail = ok ? string.Empty : DisplayArrangeDetail.Failed;
            if (ok) await FollowMovedDisplaysAsync("arrange").ConfigureAwait(false);
        }
        var inventory = BuildDisplayInventory();
        await pipe.WriteEnvelopeAsync(IpcEnvelopeFactory.Build("DisplayArrangeResult",
            new DisplayArrangeResultBody(ok, detail, inventory), _args.SessionId, requestId)).ConfigureAwait(false);
        _lastPublishedInventory = inventory;
    }

    // ---- Clipboard, cursor, file save ------------------------------------------------------

    private void TrySetClipboardText(string text) => RunSta(() =>
    {
        if (text.Length == 0) Clipboard.Clear();
        else Clipboard.SetText(text);
        return true;
    });

    private string? TryGetClipboardText() => RunSta(() => Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty);

    /// <summary>The clipboard needs an STA thread; a failure is logged and yields null.</summary>
    private T? RunSta<T>(Func<T> work)
    {
        T? result = default;
        var thread = new Thread(() =>
        {
            try { result = work(); }
            catch (Exception ex) { _log.LogDebug(ex, "Clipboard access failed"); }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join(TimeSpan.FromSeconds(2));
        return result;
    }

    private void HandleSetCursorMode(SetCursorModeBody body)
    {
        _localCursor = body.LocalCursor;
        lock (_sessionLock) _capture?.SetCursorBaking(!body.LocalCursor);
        lock (_slot2Lock) _capture2?.SetCursorBaking(!body.LocalCursor);
        if (!body.LocalCursor)
        {
            StopCursorTimer();
            return;
        }
        _lastCursorHandle = IntPtr.Zero;
        _cursorTimer ??= new System.Threading.Timer(_ => PollCursor(), null, TimeSpan.Zero, CursorPollInterval);
    }

    private void StopCursorTimer()
    {
        Interlocked.Exchange(ref _cursorTimer, null)?.Dispose();
    }

    /// <summary>
    /// With the viewer drawing the cursor itself, sends its position (as a fraction of the streamed
    /// display) and, when the cursor changes, its shape as PNG.
    /// </summary>
    private void PollCursor()
    {
        Rectangle? bounds;
        lock (_sessionLock) bounds = _capture?.ActiveCaptureBounds;
        var info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
        if (bounds is not { Width: > 0, Height: > 0 } b || !GetCursorInfo(ref info)) return;
        string shape = string.Empty;
        int hotX = 0, hotY = 0, w = 0, h = 0;
        if (info.hCursor != _lastCursorHandle && info.hCursor != IntPtr.Zero)
        {
            _lastCursorHandle = info.hCursor;
            try
            {
                if (GetIconInfo(info.hCursor, out var icon))
                {
                    (hotX, hotY) = (icon.xHotspot, icon.yHotspot);
                    if (icon.hbmMask != IntPtr.Zero) DeleteObject(icon.hbmMask);
                    if (icon.hbmColor != IntPtr.Zero) DeleteObject(icon.hbmColor);
                }
                using var bitmap = Icon.FromHandle(info.hCursor).ToBitmap();
                using var png = new MemoryStream();
                bitmap.Save(png, ImageFormat.Png);
                (shape, w, h) = (Convert.ToBase64String(png.ToArray()), bitmap.Width, bitmap.Height);
            }
            catch (Exception ex) { _log.LogDebug(ex, "Cursor shape read failed"); }
        }
        Emit("CursorUpdate", new CursorUpdateBody((long)info.hCursor,
            (info.ptScreenPos.X - b.X) / (double)b.Width, (info.ptScreenPos.Y - b.Y) / (double)b.Height,
            (info.flags & 1) != 0, hotX, hotY, w, h, shape));
    }

    private void HandleFileSaveRequest(FileSaveRequestBody body, PipeClient pipe, string requestId)
    {
        _ = Task.Run(async () =>
        {
            string? path = null;
            try { path = await ShowSaveDialogStaAsync(body.FileId, body.FileName).ConfigureAwait(false); }
            catch (Exception ex) { _log.LogWarning(ex, "Save dialog failed for fileId={FileId}", body.FileId); }
            try
            {
                await pipe.WriteEnvelopeAsync(IpcEnvelopeFactory.Build("FileSaveResponse",
                    new FileSaveResponseBody(body.FileId, path), _args.SessionId, requestId)).ConfigureAwait(false);
            }
            catch (Exception ex) { _log.LogDebug(ex, "FileSaveResponse emit failed"); }
        });
    }

    // ---- Win32 ----------------------------------------------------------------------------

    private delegate bool EnumThreadWndProc(nint hWnd, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO { public int cbSize, flags; public IntPtr hCursor; public Point ptScreenPos; }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO { public bool fIcon; public int xHotspot, yHotspot; public IntPtr hbmMask, hbmColor; }

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint dwThreadId, EnumThreadWndProc lpfn, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CURSORINFO pci);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);
}
