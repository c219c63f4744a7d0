using System.Text.Json;
using ScryLinuxHost.Shared.Ipc;

namespace ScryLinuxHost.Services;

// The host-side platform contracts a SessionCoordinator drives. On Linux the agent bridges of
// ScryLinuxHost.Service.Ipc implement them over the agent socket.

/// <summary>A source of encoded screen frames.</summary>
public interface IScreenCaptureBackend : IAsyncDisposable
{
    event Action<CapturedFrame>? FrameCaptured;
    event Action<int>? CaptureStalled;
    string CaptureBackend { get; }
    VideoCodec Codec { get; }
    CaptureWatchdogStats CaptureStats { get; }
    int TargetFps { get; set; }
    int? MaxDimension { get; set; }
    int? MaxBitrateKbps { get; set; }
    int? MinBitrateKbps { get; set; }
    Task StartAsync(VideoCodec codec = VideoCodec.H264);
    Task StopAsync();
    Task ForceKeyFrameAsync();
    Task SwitchCodecAsync(VideoCodec codec);
}

/// <summary>Capture counters reported in diagnostics.</summary>
public readonly record struct CaptureWatchdogStats(string Backend, long FramesCaptured, long FramesDroppedQueueFull,
    long FramesDroppedStaleDetection, long HungInstances, long EncoderFallbacks);

/// <summary>Injects the viewer's input events (wire type + JSON payload).</summary>
public interface IInputInjector
{
    void Handle(string type, JsonElement payload);
    void ResetModifiers();
}

/// <summary>Tells the viewer when the desktop refuses remote input.</summary>
public interface IInputConsent
{
    event Action<string>? InputRefused;
}

/// <summary>Cursor shapes of the shared desktop.</summary>
public interface ICursorShapeSource
{
    event Action<CursorUpdateBody>? ShapeChanged;
    bool CanSendShapes { get; }
    void SetSending(bool on);
}

/// <summary>Encoded host audio (Opus frames).</summary>
public interface IAudioFrameSource
{
    event Action<ReadOnlyMemory<byte>>? FrameReady;
    event Action<string>? CaptureFailed;
    void Start();
    void Stop();
}

/// <summary>A display of the shared desktop, in desktop coordinates.</summary>
public sealed record DisplayInfo(int Id, string Name, int Width, int Height, int X, int Y, bool Primary)
{
    public bool IsWholeScreen { get; init; }
    public bool IsVirtual { get; init; }
}

public interface IDisplayManager
{
    event Action? InventoryChanged;
    IReadOnlyList<DisplayInfo> Enumerate();
    int? ActiveDisplayId { get; }
}

/// <summary>Outcome of checking a viewer's display-switch request.</summary>
public sealed record DisplaySwitchResult(bool Success, DisplayInfo? Display, string? Message)
{
    public static DisplaySwitchResult Ok(DisplayInfo display) => new(true, display, null);
    public static DisplaySwitchResult Fail(string message) => new(false, null, message);
}

public interface IRemoteDisplaySwitcher
{
    bool SupportsSwitching { get; }
    DisplaySwitchResult ResolveSwitch(int displayId);
    Task<bool> SwitchAsync(int displayId, CancellationToken cancellationToken = default);
}

public sealed record WindowMoveResult(bool Success, string? Message)
{
    public static readonly WindowMoveResult Moved = new(true, null);
    public static WindowMoveResult Failed(string message) => new(false, message);
}

public interface IWindowMover
{
    bool CanMoveWindows { get; }
    Task<WindowMoveResult> MoveActiveWindowToNextDisplayAsync();
}

/// <summary>How the host's own resolution should be set.</summary>
public enum HostDisplayMode { Host, Client, Fill, Restore }

public sealed record HostDisplayRequest(HostDisplayMode Mode, int Width = 0, int Height = 0, double Scale = 1.0);

/// <summary>The host resolution as the desktop reports it.</summary>
public sealed record HostDisplayState(bool Ok, HostDisplayMode Mode, int Width, int Height, string? Detail)
{
    public static HostDisplayState Refused(string detail) => new(false, HostDisplayMode.Host, 0, 0, detail);
}

public sealed record HostDisplayApplyResult(HostDisplayState State, bool Changed);

public interface IHostDisplayModes
{
    bool CanChangeMode { get; }
    event Action<HostDisplayApplyResult>? RestoredWithoutRequest;
    event Action? CapabilityChanged;
    Task<HostDisplayApplyResult> ApplyAsync(HostDisplayRequest request, CancellationToken ct = default);
    void SessionEnded();
}

/// <summary>Maps host-display requests and answers to and from their IPC bodies.</summary>
public static class HostDisplayIpc
{
    public static HostDisplayRequestBody ToBody(HostDisplayRequest request, long seq) =>
        new(seq, request.Mode.ToString().ToLowerInvariant(), request.Width, request.Height, request.Scale);

    public static HostDisplayApplyResult FromBody(HostDisplayStateBody body) =>
        new(new HostDisplayState(body.Ok, Enum.TryParse<HostDisplayMode>(body.Mode, true, out var m) ? m : HostDisplayMode.Host,
            body.Width, body.Height, body.Detail), body.Changed);
}

/// <summary>A requested layout: each display's top-left and the main display.</summary>
public sealed record DisplayArrangeRequest(IReadOnlyList<DisplayArrangeEntryBody> Displays, int MainId);

public sealed record DisplayArrangeResult(bool Ok, bool Changed, string? Detail)
{
    public static DisplayArrangeResult Refused(string detail) => new(false, false, detail);
}

public interface IDisplayArranger
{
    bool CanArrange { get; }
    event Action CapabilityChanged;
    Task<DisplayArrangeResult> ArrangeAsync(DisplayArrangeRequest request, CancellationToken ct = default);
}

public static class DisplayArrangeIpc
{
    public static DisplayArrangeRequestBody ToBody(DisplayArrangeRequest request, long seq) =>
        new(seq, request.Displays, request.MainId);

    public static DisplayArrangeResult FromBody(DisplayArrangeStateBody body) => new(body.Ok, body.Changed, body.Detail);
}

/// <summary>Runs a display tool (xrandr …) on the desktop.</summary>
public interface IDisplayToolRunner
{
    bool ToolExists(string tool);
    (int ExitCode, string Stdout) Run(string tool, IReadOnlyList<string> args, IReadOnlyDictionary<string, string>? environment);
}

public sealed record SecondCaptureSettings(int Fps, int MaxDimension, int MaxBitrateKbps, int MinBitrateKbps);
public sealed record SecondCaptureResult(bool On, bool Ok, int Width, int Height);

/// <summary>A second display's frames, for a second video track.</summary>
public interface ISecondDisplaySource
{
    event Action? CapabilityChanged;
    event Action<CapturedFrame>? FrameCaptured;
    event Action? Lost;
    event Action<int, int>? Resized;
    bool CanCapture { get; }
    Task<SecondCaptureResult?> StartAsync(int displayId, SecondCaptureSettings settings, CancellationToken ct = default);
    Task StopAsync(string reason, CancellationToken ct = default);
    Task ForceKeyFrameAsync();
}

/// <summary>A virtual display this session may add to the desktop.</summary>
public interface IVirtualDisplaySource : IDisposable
{
    bool Available { get; }
    Task<VirtualDisplayResult> EnsureAsync(int width, int height, CancellationToken ct = default);
    Task ReleaseAsync(VirtualDisplayRelease how);
    void Claim();
}
