using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ScryLinuxHost.Shared.Ipc;

// Second-capture control bodies (every variant carries its frame `seq`). second_capture_start
// adds optional max/min bitrate kbps; the state body reports the applied width×height back.
// Unknown top-level fields are tolerated. Kept in Shared so host and daemon use the same shapes.
public sealed record SecondCaptureStartBody(
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("displayId")] string DisplayId,
    [property: JsonPropertyName("fps")] int Fps,
    [property: JsonPropertyName("maxDimension")] int MaxDimension,
    [property: JsonPropertyName("maxBitrateKbps")] int? MaxBitrateKbps = null,
    [property: JsonPropertyName("minBitrateKbps")] int? MinBitrateKbps = null);

/// <summary>
/// Reason is a required string with no default, so a stop request always states one.
/// </summary>
public sealed record SecondCaptureStopBody(
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("reason")] string Reason);

// `on`/`ok` report the capture state; display id, width/height and `Detail` are optional.
// `Detail` carries a daemon note or a start-error reason.
public sealed record SecondCaptureStateBody(
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("on")] bool On,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("displayId")] string? DisplayId = null,
    [property: JsonPropertyName("width")] int Width = 0,
    [property: JsonPropertyName("height")] int Height = 0,
    [property: JsonPropertyName("detail")] string? Detail = null);

// vdisplay_add has TWO phases, named by `stage`: “prepare” and “place”.
public sealed record VirtualDisplayAddBody(
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("stage")] string Stage,
    [property: JsonPropertyName("edidHex")] string EdidHex,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("output")] string? Output = null)
{
    /// <summary>
    /// Stage is a plain string, not an enum. Receivers compare it against these constants, and any
    /// other value matches neither phase.
    /// </summary>
    public const string StagePrepare = "prepare";
    /// <summary>
    /// Both phases send EdidHex, Width and Height. Output is optional and defaults to null.
    /// </summary>
    public const string StagePlace = "place";
}

// Teardown body. `stage` is “off” by default or “settle” (sent together with settle=true);
// the screen extent fields are optional.
public sealed record VirtualDisplayRemoveBody(
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("output")] string Output,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("screenWidth")] int ScreenWidth = 0,
    [property: JsonPropertyName("screenHeight")] int ScreenHeight = 0,
    [property: JsonPropertyName("screenWidthMm")] int ScreenWidthMm = 0,
    [property: JsonPropertyName("screenHeightMm")] int ScreenHeightMm = 0,
    [property: JsonPropertyName("stage")] string Stage = VirtualDisplayRemoveBody.StageOff,
    [property: JsonPropertyName("settle")]
    bool Settle = false)
{
    /// <summary>
    /// Remove defaults to this stage. Callers that leave stage unset get the "off" teardown.
    /// </summary>
    public const string StageOff = "off";
    /// <summary>
    /// Per the comment above, this stage is sent together with Settle set to true. The record
    /// itself does not enforce that pairing, so senders must set both.
    /// </summary>
    public const string StageSettle = "settle";
}
