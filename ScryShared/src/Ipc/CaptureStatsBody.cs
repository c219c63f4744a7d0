using System.Text.Json.Serialization;

namespace Scry.Shared.Ipc;

/// <summary>
/// Live capture-pipeline diagnostics emitted by agent-win every ~1 Hz. The
/// Platform Overlay's Capture tab turns these fields into the user-visible "what is the
/// agent doing right now?" answer.
///
/// <see cref="Backend"/> is the discriminator the panel uses to decide
/// whether the full PoC-style stats are available — only the FfmpegPipe
/// backend increments every counter; WgcMjpeg leaves snapshot-path counters
/// at 0 because those numbers are produced inside ffmpeg.
///
/// Renderer broadcasts a <see cref="SlotCaptureStatsEnvelope"/> wrapper around
/// this body so the slot index is preserved for the Capture tab.
/// </summary>
public sealed record CaptureStatsBody
{
    /// <summary>
    /// Records with an explicit constructor and init-only properties; System.Text.Json binds the
    /// constructor parameters to the JSON fields by name, ignoring case, so parameter names must
    /// stay matched to the property names.
    /// </summary>
    public CaptureStatsBody(
        string Backend, double FpsActual,
        long FramesCaptured, long FramesEncoded, long DroppedFrames,
        long Failures, long ConsecutiveFailures, long StallCount,
        long SecondsSinceLastFrame,
        int DisplayId, int Width, int Height, int Slot = 1
    )
    {
        this.Backend = Backend;
        this.FpsActual = FpsActual;
        this.FramesCaptured = FramesCaptured;
        this.FramesEncoded = FramesEncoded;
        this.DroppedFrames = DroppedFrames;
        this.Failures = Failures;
        this.ConsecutiveFailures = ConsecutiveFailures;
        this.StallCount = StallCount;
        this.SecondsSinceLastFrame = SecondsSinceLastFrame;
        this.DisplayId = DisplayId;
        this.Width = Width;
        this.Height = Height;
        this.Slot = Slot;
    }

    /// <summary>
    /// The out parameters follow constructor order, so positional deconstruction yields values in
    /// the same order the constructor takes them.
    /// </summary>
    public void Deconstruct(
        out string Backend, out double FpsActual,
        out long FramesCaptured, out long FramesEncoded, out long DroppedFrames,
        out long Failures, out long ConsecutiveFailures, out long StallCount,
        out long SecondsSinceLastFrame,
        out int DisplayId, out int Width, out int Height, out int Slot
    )
    {
        Backend = this.Backend;
        FpsActual = this.FpsActual;
        FramesCaptured = this.FramesCaptured;
        FramesEncoded = this.FramesEncoded;
        DroppedFrames = this.DroppedFrames;
        Failures = this.Failures;
        ConsecutiveFailures = this.ConsecutiveFailures;
        StallCount = this.StallCount;
        SecondsSinceLastFrame = this.SecondsSinceLastFrame;
        DisplayId = this.DisplayId;
        Width = this.Width;
        Height = this.Height;
        Slot = this.Slot;
    }

    [JsonPropertyName("backend")]
    public string Backend { get; init; }

    /// <summary>
    /// Measured rate as a double, so fractional values such as 29.7 survive serialization.
    /// </summary>
    [JsonPropertyName("fpsActual")]
    public double FpsActual { get; init; }

    [JsonPropertyName("framesCaptured")]
    public long FramesCaptured { get; init; }

    [JsonPropertyName("framesEncoded")]
    public long FramesEncoded { get; init; }

    [JsonPropertyName("droppedFrames")]
    public long DroppedFrames { get; init; }

    [JsonPropertyName("failures")]
    public long Failures { get; init; }

    [JsonPropertyName("consecutiveFailures")]
    public long ConsecutiveFailures { get; init; }

    [JsonPropertyName("stallCount")]
    public long StallCount { get; init; }

    /// <summary>
    /// Whole seconds; together with StallCount and ConsecutiveFailures, it lets the panel tell a
    /// stalled pump apart from one that is just slow.
    /// </summary>
    [JsonPropertyName("secondsSinceLastFrame")]
    public long SecondsSinceLastFrame { get; init; }

    [JsonPropertyName("displayId")]
    public int DisplayId { get; init; }

    [JsonPropertyName("width")]
    public int Width { get; init; }

    [JsonPropertyName("height")]
    public int Height { get; init; }

    /// <summary>Slot index in the agent-win frame store. Old agents omit it.</summary>
    [JsonPropertyName("slot")]
    public int Slot { get; init; }
}

/// <summary>
/// Authoritative frame-pump slot state from agent-win/FrameStore. Present-in-store still
/// matters, but this is the lifecycle signal the Platform Overlay uses to choose between
/// live, waiting, stopped, blocked, and error states.
/// </summary>
public sealed record CaptureSlotStateBody
{
    /// <summary>
    /// DisplayId is nullable here, unlike in CaptureStatsBody, so a slot with no display assigned
    /// serializes as "displayId": null.
    /// </summary>
    public CaptureSlotStateBody(int Slot, bool Running, int? DisplayId, int Width, int Height, string Reason)
    {
        this.Slot = Slot;
        this.Running = Running;
        this.DisplayId = DisplayId;
        this.Width = Width;
        this.Height = Height;
        this.Reason = Reason;
    }

    public void Deconstruct(out int Slot, out bool Running, out int? DisplayId, out int Width, out int Height, out string Reason)
    {
        Slot = this.Slot;
        Running = this.Running;
        DisplayId = this.DisplayId;
        Width = this.Width;
        Height = this.Height;
        Reason = this.Reason;
    }

    [JsonPropertyName("slot")]
    public int Slot { get; init; }

    [JsonPropertyName("running")]
    public bool Running { get; init; }

    [JsonPropertyName("displayId")]
    public int? DisplayId { get; init; }

    [JsonPropertyName("width")]
    public int Width { get; init; }

    [JsonPropertyName("height")]
    public int Height { get; init; }

    /// <summary>
    /// Free-form explanation that sits beside Running; the UI depends on it to pick among waiting,
    /// stopped, blocked and error when the slot is not running.
    /// </summary>
    [JsonPropertyName("reason")]
    public string Reason { get; init; }
}
