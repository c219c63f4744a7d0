using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using ScryLinuxHost.Shared;
using ScryLinuxHost.Shared.Input;
using ScryLinuxHost.Shared.Ipc;

namespace ScryLinuxHost.Agent;

/// <summary>
/// The Agent's session worker, run once the handshake is accepted; owns the socket reader/writer until
/// the Service closes the socket or the token is cancelled. Announces itself with <c>HELLO</c>, then
/// answers the Service's requests: START_SESSION / STOP_SESSION / STREAM_SETTINGS / FORCE_KEYFRAME /
/// FORCE_REINIT_CAPTURE / SET_CURSOR_MODE drive the capture, SECOND_CAPTURE_START / _STOP a second capture
/// of another monitor (slot 2), LIST_DISPLAYS / SWITCH_DISPLAY / DISPLAY_ARRANGE_REQUEST the display
/// inventory, INPUT_EVENT and CLIPBOARD_SET the user's desktop, AUDIO_START / AUDIO_STOP the sound,
/// HEARTBEAT is acked with the lock state that <see cref="AgentLogindLockWatcher"/> reports.
/// </summary>
/// <remarks>
/// Capture is an <c>ffmpeg</c> x11grab child of the user's <c>$DISPLAY</c> writing H.264 Annex-B to
/// stdout with an access-unit delimiter before every frame; each access unit goes to
/// <see cref="AgentVideoEncoder"/> as one frame. A fresh keyframe is a restart of the child (its stream
/// opens with an IDR). Input is injected with <c>xdotool</c>, the clipboard is read (polled) and written
/// with <c>xclip</c>, monitors come from <c>xrandr --listmonitors</c> and are moved with <c>xrandr</c> too
/// (<see cref="XrandrPositions"/>).
/// </remarks>
public sealed partial class AgentCaptureWorker : IAsyncDisposable
{
    /// <summary>Display id of the whole-screen entry listed when the screen has more than one monitor.</summary>
    private const string WholeScreenId = "1000";
    /// <summary>No frame for this long while capturing is a stall: reported, and the child restarted.</summary>
    private const long StallMs = 3000;
    private readonly ILogger _log;
    private readonly string _sessionId;
    private readonly string _posture;
    private readonly IpcFrameReader _reader;
    private readonly IpcFrameWriter _writer;
    private readonly CancellationTokenSource _cts;
    private readonly string _display = Environment.GetEnvironmentVariable("DISPLAY") ?? ":0";
    private readonly bool _clipboardAvailable = OnPath("xclip");
    /// <summary>Serialises start/stop/restart of the capture child.</summary>
    private readonly SemaphoreSlim _captureGate = new(1, 1);
    /// <summary>Input waits here so a slow injection never holds up the socket reader; moves coalesce.</summary>
    private readonly CoalescingInputQueue<InputEventBody> _input = new(ev => ev.EventType == "mouse-move");
    private readonly ScrollRemainder _scroll = new();
    /// <summary>xdotool release commands for keys and buttons pressed and not yet released.</summary>
    private readonly HashSet<string> _held = new();
    private AgentLogindLockWatcher? _lockWatcher;
    private AgentVideoEncoder? _encoder;
    private Process? _ffmpeg;
    private Task _framePump = Task.CompletedTask;
    /// <summary>The second capture (slot 2): its child, encoder, monitor and settings.</summary>
    private Process? _secondFfmpeg;
    private Task _secondPump = Task.CompletedTask;
    private AgentVideoEncoder? _secondEncoder;
    private DisplayInfo? _second;
    private SecondCaptureStartBody? _secondSettings;
    private IReadOnlyList<DisplayInfo> _displays = Array.Empty<DisplayInfo>();
    private DisplayInfo? _active;
    private readonly Dictionary<string, string> _monitorIds = new();
    private string? _preferredOutput;
    private int _fps = 30;
    private int _maxDimension = 1920;
    private int? _maxBitrateKbps;
    private bool _drawPointer = true;
    private volatile bool _capturing;
    private volatile bool _locked;
    private long _lastFrameTicks;
    private long _framesCaptured;
    private long _consecutiveStalls;
    private volatile string? _lastClipboard;

    public AgentCaptureWorker(ILogger log, string sessionId, string posture, IpcFrameReader reader, IpcFrameWriter writer, CancellationToken ct)
    {
        _log = log;
        _sessionId = sessionId;
        _posture = posture;
        _reader = reader;
        _writer = writer;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    }

    /// <summary>
    /// Runs the request loop until the Service closes the socket (a normal return) or the token is
    /// cancelled (<see cref="OperationCanceledException"/>).
    /// </summary>
    public async Task RunAsync()
    {
        CancellationToken ct = _cts.Token;
        await SendAsync(MessageTypes.Hello, new HelloBody(Environment.ProcessId, _sessionId, _posture, Constants.BackendX11Grab));
        _displays = await ListDisplaysAsync();
        _active = ResolveActive();
        _lockWatcher = new AgentLogindLockWatcher(_log, _sessionId, OnLockChanged);
        _ = _lockWatcher.StartAsync(ct);
        _ = InputLoopAsync(ct);
        _ = ClipboardLoopAsync(ct);
        _ = WatchdogLoopAsync(ct);
        try
        {
            while (true) await HandleAsync((await _reader.ReadAsync(ct)).Envelope);
        }
        catch (IOException) when (!ct.IsCancellationRequested)
        {
            _log.LogInformation("worker: service closed the socket session={Session}", _sessionId);
        }
    }

    private async Task HandleAsync(IpcEnvelope env)
    {
        switch (env.Type)
        {
            case MessageTypes.Heartbeat:
                await SendAsync(MessageTypes.HeartbeatAck, new HeartbeatAckBody(IpcEnvelopeFactory.BodyAs<HeartbeatBody>(env).Seq,
                    Environment.ProcessId, _sessionId, _posture, _locked, _displays.Count(d => d.Id != WholeScreenId)));
                break;
            case MessageTypes.StartSession:
                var start = IpcEnvelopeFactory.BodyAs<StartSessionBody>(env);
                (_fps, _maxDimension, _maxBitrateKbps, _preferredOutput) = (Math.Clamp(start.TargetFps, 1, 60), start.MaxDimension, start.MaxBitrateKbps, start.PreferredOutput);
                // No CAPTURE_STARTED when the child could not start: the Service's start then times out.
                if (!await StartCaptureAsync()) break;
                await SendAsync(MessageTypes.CaptureStarted, new CaptureStartedBody(Constants.BackendX11Grab, _posture, _clipboardAvailable, new[] { WorkerFeatures.TextInput, WorkerFeatures.SecondDisplay }));
                await SendInventoryAsync();
                break;
            case MessageTypes.StopSession:
                _log.LogInformation("worker: STOP_SESSION reason={Reason} session={Session}", IpcEnvelopeFactory.BodyAs<StopSessionBody>(env).Reason, _sessionId);
                await StopCaptureAsync();
                await StopSecondAsync();
                break;
            case MessageTypes.StreamSettings:
                var settings = IpcEnvelopeFactory.BodyAs<StreamSettingsBody>(env);
                (_fps, _maxDimension, _maxBitrateKbps) = (Math.Clamp(settings.Fps, 1, 60), settings.MaxDimension, settings.MaxBitrateKbps);
                await RestartAsync();
                break;
            case MessageTypes.ForceKeyframe:
                // Slot 2 is the second capture: a fresh keyframe is a restart of its own child.
                int? slot = IpcEnvelopeFactory.BodyAs<ForceKeyframeBody>(env).Slot;
                if (slot is 2) await RestartSecondAsync();
                else if (slot is null or 1) await RestartAsync();
                break;
            case MessageTypes.SecondCaptureStart:
                var second = IpcEnvelopeFactory.BodyAs<SecondCaptureStartBody>(env);
                await SendAsync(MessageTypes.SecondCaptureState, await StartSecondAsync(second.Seq, second));
                break;
            case MessageTypes.SecondCaptureStop:
                var stop = IpcEnvelopeFactory.BodyAs<SecondCaptureStopBody>(env);
                _log.LogInformation("worker: SECOND_CAPTURE_STOP reason={Reason} session={Session}", stop.Reason, _sessionId);
                await StopSecondAsync();
                await SendAsync(MessageTypes.SecondCaptureState, new SecondCaptureStateBody(stop.Seq, false, true));
                break;
            case MessageTypes.DisplayArrangeRequest:
                await SendAsync(MessageTypes.DisplayArrangeState, await ArrangeAsync(IpcEnvelopeFactory.BodyAs<DisplayArrangeRequestBody>(env)));
                await SendInventoryAsync();
                break;
            case MessageTypes.ForceReinitCapture:
                await RestartAsync();
                break;
            case MessageTypes.SetCursorMode:
                bool pointer = IpcEnvelopeFactory.BodyAs<SetCursorModeBody>(env).PointerInVideo;
                if (pointer == _drawPointer) break;
                _drawPointer = pointer;
                await RestartAsync();
                break;
            case MessageTypes.ListDisplays:
                await SendInventoryAsync();
                break;
            case MessageTypes.SwitchDisplay:
                _preferredOutput = IpcEnvelopeFactory.BodyAs<SwitchDisplayBody>(env).Id;
                await RestartAsync();
                await SendInventoryAsync();
                break;
            case MessageTypes.InputEvent:
                _input.Enqueue(IpcEnvelopeFactory.BodyAs<InputEventBody>(env));
                break;
            case MessageTypes.AudioStart:
                await StartAudioAsync();
                break;
            case MessageTypes.AudioStop:
                await StopAudioAsync();
                await SendAsync(MessageTypes.AudioStopped, new AudioStoppedBody());
                break;
            case MessageTypes.ClipboardSet:
                string text = IpcEnvelopeFactory.BodyAs<ClipboardSetBody>(env).Text;
                // Remembered first so the poll does not echo the Service's own text back.
                _lastClipboard = text;
                if (_clipboardAvailable) await RunToolAsync("xclip", ["-selection", "clipboard", "-i"], text);
                break;
            default:
                _log.LogDebug("worker: <- {Type} not handled session={Session}", env.Type, _sessionId);
                break;
        }
    }

    /// <summary>Starts (or restarts) capture with the current settings; false when the child could not start.</summary>
    private async Task<bool> StartCaptureAsync()
    {
        await _captureGate.WaitAsync(_cts.Token);
        try
        {
            _encoder ??= new AgentVideoEncoder(_log, _writer, _sessionId, RestartAsync, _cts.Token);
            return _capturing = await StartChildLockedAsync();
        }
        finally { _captureGate.Release(); }
    }

    /// <summary>Restarts the capture child when capturing, so new settings apply and the stream opens with a keyframe.</summary>
    private async Task RestartAsync()
    {
        await _captureGate.WaitAsync(_cts.Token);
        try { if (_capturing) await StartChildLockedAsync(); }
        finally { _captureGate.Release(); }
    }

    private async Task StopCaptureAsync()
    {
        await _captureGate.WaitAsync();
        try
        {
            _capturing = false;
            await StopChildLockedAsync();
            if (_encoder is not null) await _encoder.DisposeAsync();
            _encoder = null;
        }
        finally { _captureGate.Release(); }
    }

    private async Task<bool> StartChildLockedAsync()
    {
        await StopChildLockedAsync();
        // Counted from here, so a child that fails to start is seen as a stall too.
        Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
        _displays = await ListDisplaysAsync();
        _active = ResolveActive();
        if (_active is not { } d)
        {
            _log.LogWarning("worker: no display found on DISPLAY={Display} session={Session}", _display, _sessionId);
            return false;
        }
        if (StartFfmpeg(d, _fps, _maxDimension, _maxBitrateKbps, _encoder!, main: true) is not var (child, pump)) return false;
        (_ffmpeg, _framePump) = (child, pump);
        return true;
    }

    /// <summary>
    /// Starts an ffmpeg x11grab child of monitor <paramref name="d"/>, scaled to fit <paramref name="maxDimension"/>
    /// (0 = native), its stream cut into frames for <paramref name="encoder"/>; null when it could not start.
    /// Only the main capture's frames feed the stall watchdog.
    /// </summary>
    private (Process Child, Task Pump)? StartFfmpeg(DisplayInfo d, int fps, int maxDimension, int? maxBitrateKbps, AgentVideoEncoder encoder, bool main)
    {
        // Scaled to fit MaxDimension (0 = native), rounded down to even sizes as yuv420p needs.
        var (width, height) = Scaled(d, maxDimension);
        string[] bitrate = maxBitrateKbps is int kbps and > 0 ? ["-b:v", $"{kbps}k", "-maxrate", $"{kbps}k", "-bufsize", $"{kbps}k"] : [];
        var psi = new ProcessStartInfo("ffmpeg") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        string[] args = ["-hide_banner", "-loglevel", "error", "-nostdin",
            "-f", "x11grab", "-draw_mouse", _drawPointer ? "1" : "0", "-framerate", Inv(fps),
            "-video_size", $"{d.Width}x{d.Height}", "-i", $"{_display}+{d.X},{d.Y}",
            "-vf", $"scale={width}:{height}", "-c:v", "libx264", "-preset", "ultrafast", "-tune", "zerolatency",
            "-pix_fmt", "yuv420p", "-g", Inv(fps * 2), .. bitrate, "-bsf:v", "h264_metadata=aud=insert", "-f", "h264", "-"];
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        Process child;
        try { child = Process.Start(psi)!; }
        catch (Exception ex)
        {
            _log.LogError(ex, "worker: cannot start ffmpeg session={Session}", _sessionId);
            return null;
        }
        child.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _log.LogWarning("worker: ffmpeg: {Line}", e.Data); };
        child.BeginErrorReadLine();
        var pump = PumpFramesAsync(child.StandardOutput.BaseStream, encoder, width, height, main);
        _log.LogInformation("worker: capture{Slot} x11grab {Display}+{X},{Y} {SrcW}x{SrcH} -> {W}x{H} H264 @{Fps}fps pointer={Pointer} session={Session}",
            main ? "" : " (slot 2)", _display, d.X, d.Y, d.Width, d.Height, width, height, fps, _drawPointer, _sessionId);
        return (child, pump);
    }

    /// <summary>The capture size of <paramref name="d"/> within <paramref name="maxDimension"/> (0 = native), in even pixels.</summary>
    private static (int Width, int Height) Scaled(DisplayInfo d, int maxDimension)
    {
        double scale = maxDimension > 0 ? Math.Min(1.0, (double)maxDimension / Math.Max(d.Width, d.Height)) : 1.0;
        return ((int)(d.Width * scale) & ~1, (int)(d.Height * scale) & ~1);
    }

    /// <summary>
    /// Starts (or, with <paramref name="settings"/> null, restarts) the second capture of the monitor the Service
    /// names; the answer is its SECOND_CAPTURE_STATE.
    /// </summary>
    private async Task<SecondCaptureStateBody> StartSecondAsync(long seq, SecondCaptureStartBody? settings)
    {
        await _captureGate.WaitAsync(_cts.Token);
        try
        {
            settings ??= _secondSettings;
            await StopSecondLockedAsync();
            if (settings is null) return new SecondCaptureStateBody(seq, false, false, Detail: "not_running");
            _displays = await ListDisplaysAsync();
            if (_displays.FirstOrDefault(d => d.Id == settings.DisplayId) is not { } display)
                return new SecondCaptureStateBody(seq, false, false, settings.DisplayId, Detail: "no_such_display");
            _secondEncoder ??= new AgentVideoEncoder(_log, _writer, _sessionId, RestartSecondAsync, _cts.Token, slot: 2);
            if (StartFfmpeg(display, Math.Clamp(settings.Fps, 1, 60), settings.MaxDimension, settings.MaxBitrateKbps, _secondEncoder, main: false) is not var (child, pump))
                return new SecondCaptureStateBody(seq, false, false, display.Id, Detail: "ffmpeg");
            (_secondFfmpeg, _secondPump, _second, _secondSettings) = (child, pump, display, settings);
            var (width, height) = Scaled(display, settings.MaxDimension);
            return new SecondCaptureStateBody(seq, true, true, display.Id, width, height);
        }
        finally { _captureGate.Release(); }
    }

    /// <summary>
    /// A fresh keyframe for the second capture: its child restarted; nothing when none runs. A restart that fails
    /// is reported unasked (seq 0), so the Service closes the second window.
    /// </summary>
    private async Task RestartSecondAsync()
    {
        if (_secondFfmpeg is null) return;
        if (await StartSecondAsync(0, null) is { On: false } state) await SendAsync(MessageTypes.SecondCaptureState, state);
    }

    private async Task StopSecondAsync()
    {
        await _captureGate.WaitAsync();
        try
        {
            await StopSecondLockedAsync();
            (_second, _secondSettings) = (null, null);
            if (_secondEncoder is not null) await _secondEncoder.DisposeAsync();
            _secondEncoder = null;
        }
        finally { _captureGate.Release(); }
    }

    private async Task StopSecondLockedAsync()
    {
        if (_secondFfmpeg is not { } child) return;
        _secondFfmpeg = null;
        await StopProcessAsync(child, _secondPump);
    }

    private async Task StopChildLockedAsync()
    {
        if (_ffmpeg is not { } child) return;
        _ffmpeg = null;
        await StopProcessAsync(child, _framePump);
    }

    private static async Task StopProcessAsync(Process child, Task pump)
    {
        try { child.Kill(); } catch (InvalidOperationException) { /* already exited */ }
        await pump;
        await child.WaitForExitAsync();
        child.Dispose();
    }

    /// <summary>
    /// Cuts the child's Annex-B stream into access units at each access-unit delimiter (NAL type 9)
    /// and hands every complete one to the encoder; ends when the child's stdout closes.
    /// </summary>
    private async Task PumpFramesAsync(Stream stdout, AgentVideoEncoder encoder, int width, int height, bool main)
    {
        byte[] buf = new byte[1 << 20];
        int len = 0, scan = 0;
        try
        {
            while (true)
            {
                if (len == buf.Length) Array.Resize(ref buf, buf.Length * 2);
                int n = await stdout.ReadAsync(buf.AsMemory(len));
                if (n == 0) return;
                len += n;
                int start = 0, i = scan;
                for (; i + 3 < len; i++)
                {
                    if (buf[i] != 0 || buf[i + 1] != 0 || buf[i + 2] != 1 || (buf[i + 3] & 0x1F) != 9) continue;
                    // A four-byte start code's leading zero belongs to the next unit.
                    int cut = i > start && buf[i - 1] == 0 ? i - 1 : i;
                    if (cut > start)
                    {
                        if (main)
                        {
                            Interlocked.Increment(ref _framesCaptured);
                            Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
                            Interlocked.Exchange(ref _consecutiveStalls, 0);
                        }
                        encoder.OnFrameCaptured(new Scry.Core.Platform.CapturedFrame
                        {
                            Codec = Scry.Core.Platform.VideoCodec.H264, Width = width, Height = height, Payload = buf[start..cut],
                        });
                    }
                    start = cut;
                    i += 3;
                }
                Buffer.BlockCopy(buf, start, buf, 0, len - start);
                len -= start;
                scan = i - start;
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { /* child killed */ }
    }

    /// <summary>Reports a stall (no frame for <see cref="StallMs"/>) as CAPTURE_STALL and restarts the child.</summary>
    private async Task WatchdogLoopAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(1000, ct);
                long idleMs = Environment.TickCount64 - Interlocked.Read(ref _lastFrameTicks);
                if (!_capturing || idleMs < StallMs) continue;
                long stalls = Interlocked.Increment(ref _consecutiveStalls);
                _log.LogWarning("worker: no frame for {Secs}s — restarting ffmpeg session={Session}", idleMs / 1000, _sessionId);
                await SendAsync(MessageTypes.CaptureStall, new CaptureStallBody(Constants.BackendX11Grab, idleMs / 1000, stalls, Interlocked.Read(ref _framesCaptured)));
                await RestartAsync();
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task InputLoopAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await _input.WaitAsync(ct);
                while (_input.TryDequeue(out InputEventBody? ev) && ev is not null)
                {
                    string? error = await InjectAsync(ev);
                    if (error is not null) _log.LogDebug("worker: input {Type} failed: {Error}", ev.EventType, error);
                    await SendAsync(MessageTypes.InputResult, new InputResultBody(ev.EventType, error is null, "xdotool", error ?? ""));
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Injects one input event on the X display through <c>xdotool</c>; returns null on success, else the
    /// error. Pointer coordinates are normalized [0, 1] over the captured display (slot 2: the second capture's); key codes are the wire's
    /// Mac virtual key codes, mapped to evdev (X keycode = evdev + 8); scroll deltas are 120-unit notches.
    /// </summary>
    private async Task<string?> InjectAsync(InputEventBody ev)
    {
        var args = new List<string>();
        if (ev.X is double x && ev.Y is double y && (ev.Slot == 2 ? _second : _active) is { } d)
            args.AddRange(["mousemove", Inv(d.X + (int)(Math.Clamp(x, 0, 1) * (d.Width - 1))), Inv(d.Y + (int)(Math.Clamp(y, 0, 1) * (d.Height - 1)))]);
        switch (ev.EventType)
        {
            case "mouse-move":
                break;
            case "mouse-down" or "mouse-up":
                string button = MouseButtonWire.FromName(ev.Button) switch { MouseButtonWire.Right => "3", MouseButtonWire.Middle => "2", _ => "1" };
                args.AddRange([ev.EventType == "mouse-down" ? "mousedown" : "mouseup", button]);
                Hold(ev.EventType == "mouse-down", "mouseup " + button);
                break;
            case "mouse-scroll":
                var (stepsX, stepsY) = _scroll.Add(ev.Dx ?? 0, ev.Dy ?? 0, Environment.TickCount64);
                if (stepsY != 0) args.AddRange(["click", "--repeat", Inv(Math.Abs(stepsY)), stepsY > 0 ? "5" : "4"]);
                if (stepsX != 0) args.AddRange(["click", "--repeat", Inv(Math.Abs(stepsX)), stepsX > 0 ? "7" : "6"]);
                break;
            case "key-down" or "key-up":
                if (ev.KeyCode is not int mac || UinputProtocol.MacKeyCodeToEvdev(mac) is not ushort evdev) return "unmapped_key";
                // Two digits at least: xdotool reads a single digit as a keysym, not a keycode.
                string keycode = (evdev + 8).ToString("00", CultureInfo.InvariantCulture);
                args.AddRange([ev.EventType == "key-down" ? "keydown" : "keyup", keycode]);
                Hold(ev.EventType == "key-down", "keyup " + keycode);
                break;
            case "text-input":
                if (!string.IsNullOrEmpty(ev.Text)) args.AddRange(["type", "--", ev.Text]);
                break;
            case "reset-input-state":
                foreach (string release in _held) args.AddRange(release.Split(' '));
                _held.Clear();
                break;
            default:
                return "unsupported_event";
        }
        if (args.Count == 0) return null;
        var (exit, _, error) = await RunToolAsync("xdotool", args);
        return exit == 0 ? null : error.Trim() is { Length: > 0 } e ? e : "xdotool_exit_" + Inv(exit);
    }

    private void Hold(bool down, string release)
    {
        if (down) _held.Add(release);
        else _held.Remove(release);
    }

    /// <summary>Polls the CLIPBOARD selection once a second and reports a change as CLIPBOARD_UPDATE.</summary>
    private async Task ClipboardLoopAsync(CancellationToken ct)
    {
        if (!_clipboardAvailable) return;
        try
        {
            while (true)
            {
                await Task.Delay(1000, ct);
                var (exit, text, _) = await RunToolAsync("xclip", ["-selection", "clipboard", "-o"]);
                if (exit != 0 || text.Length == 0 || text == _lastClipboard) continue;
                _lastClipboard = text;
                await SendAsync(MessageTypes.ClipboardUpdate, new ClipboardUpdateBody(text));
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task SendInventoryAsync()
    {
        _displays = await ListDisplaysAsync();
        if (!_capturing) _active = ResolveActive();
        // Monitors can be arranged once xrandr lists more than one (the whole-screen entry is only added then).
        await SendAsync(MessageTypes.DisplayInventory, new DisplayInventoryBody(_active?.Id ?? "", _displays, SecondDisplayId: _second?.Id, Arrange: _displays.Count > 1));
    }

    /// <summary>The display asked for (by id or output name), else the primary monitor, else the first.</summary>
    private DisplayInfo? ResolveActive() =>
        _displays.FirstOrDefault(d => d.Id == _preferredOutput || d.Name == _preferredOutput)
        ?? _displays.FirstOrDefault(d => d.Primary) ?? _displays.FirstOrDefault();

    /// <summary>
    /// The screen's monitors from <c>xrandr --listmonitors</c>, ids "1".."n" in the order first seen, plus the whole
    /// screen as <see cref="WholeScreenId"/> when there are several; without xrandr, the one screen from
    /// <c>xdotool getdisplaygeometry</c>.
    /// </summary>
    private async Task<IReadOnlyList<DisplayInfo>> ListDisplaysAsync()
    {
        var list = new List<DisplayInfo>();
        var (exit, output, _) = await RunToolAsync("xrandr", ["--listmonitors"]);
        if (exit == 0)
            foreach (Match m in MonitorLine().Matches(output))
                list.Add(new DisplayInfo(MonitorId(m.Groups[3].Value), m.Groups[3].Value, Int(m, 4), Int(m, 6), m.Groups[2].Length > 0, X: Int(m, 8), Y: Int(m, 9)));
        if (list.Count > 1)
            list.Add(new DisplayInfo(WholeScreenId, "All displays", list.Max(d => d.X + d.Width), list.Max(d => d.Y + d.Height), false));
        else if (list.Count == 0 && await RunToolAsync("xdotool", ["getdisplaygeometry"]) is (0, var geometry, _)
                 && geometry.Split(' ', StringSplitOptions.TrimEntries) is [var w, var h])
            list.Add(new DisplayInfo("1", "screen", int.Parse(w, CultureInfo.InvariantCulture), int.Parse(h, CultureInfo.InvariantCulture), true));
        return list;

        static int Int(Match m, int group) => int.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A monitor's id, kept by name for the worker's life: xrandr lists the primary first, so its order changes
    /// when the monitors are arranged, and the ids the Service and viewer hold must not.
    /// </summary>
    private string MonitorId(string name)
    {
        lock (_monitorIds) return _monitorIds.TryGetValue(name, out var id) ? id : _monitorIds[name] = Inv(_monitorIds.Count + 1);
    }

    /// <summary>
    /// One <c>xrandr --listmonitors</c> row, e.g. <c> 0: +*DP-1 1920/527x1080/296+0+0  DP-1</c>: automatic (+), primary (*),
    /// name, width/mm x height/mm + x + y, then its outputs.
    /// </summary>
    [GeneratedRegex(@"^\s*\d+: (\+?)(\*?)(\S+) (\d+)/(\d+)x(\d+)/(\d+)\+(-?\d+)\+(-?\d+)[ \t]*(.*)$", RegexOptions.Multiline)]
    private static partial Regex MonitorLine();

    /// <summary>
    /// Runs a tool to its end (5 s at most). With <paramref name="stdin"/> the text is written to it and its
    /// output is left alone (xclip keeps serving the selection from a forked child that holds those
    /// pipes). Exit code -1 when it could not be started or timed out.
    /// </summary>
    private async Task<(int Exit, string Output, string Error)> RunToolAsync(string tool, IEnumerable<string> args, string? stdin = null)
    {
        var psi = new ProcessStartInfo(tool)
        {
            UseShellExecute = false, RedirectStandardInput = true, StandardInputEncoding = new UTF8Encoding(false),
            RedirectStandardOutput = stdin is null, RedirectStandardError = stdin is null,
        };
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        try
        {
            using Process p = Process.Start(psi)!;
            if (stdin is not null) await p.StandardInput.WriteAsync(stdin);
            p.StandardInput.Close();
            Task<string> output = stdin is null ? p.StandardOutput.ReadToEndAsync() : Task.FromResult("");
            Task<string> error = stdin is null ? p.StandardError.ReadToEndAsync() : Task.FromResult("");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            try { await p.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { p.Kill(); return (-1, "", tool + " timed out"); }
            return (p.ExitCode, await output, await error);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            _log.LogDebug(ex, "worker: {Tool} failed", tool);
            return (-1, "", ex.Message);
        }
    }

    private void OnLockChanged(bool locked)
    {
        if (_locked == locked) return;
        _locked = locked;
        _ = locked ? SendAsync(MessageTypes.SessionLocked, new SessionLockedBody()) : SendAsync(MessageTypes.SessionUnlocked, new SessionUnlockedBody());
    }

    /// <summary>Failures (the Service gone) are logged at debug; the reader sees the closed socket.</summary>
    private async Task SendAsync<T>(string type, T body, ReadOnlyMemory<byte> payload = default)
    {
        try { await _writer.WriteAsync(IpcEnvelopeFactory.Build(type, body, _sessionId), payload, _cts.Token); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogDebug(ex, "worker: send {Type} failed session={Session}", type, _sessionId);
        }
    }

    private static string Inv(int value) => value.ToString(CultureInfo.InvariantCulture);

    private static bool OnPath(string tool) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries)
        .Any(dir => File.Exists(Path.Combine(dir, tool)));

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        await StopCaptureAsync();
        await StopSecondAsync();
        await StopAudioAsync();
        if (_lockWatcher is not null) await _lockWatcher.DisposeAsync();
        _input.Complete();
        _cts.Dispose();
    }
}
