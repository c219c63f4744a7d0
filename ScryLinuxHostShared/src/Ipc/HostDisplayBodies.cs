using System.Text.Json.Serialization;

namespace ScryLinuxHost.Shared.Ipc;

/// <summary>Service → worker: change (or restore) the host's own resolution. Mode is "host", "client", "fill" or "restore".</summary>
public sealed record HostDisplayRequestBody(
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("width")] int Width = 0,
    [property: JsonPropertyName("height")] int Height = 0,
    [property: JsonPropertyName("scale")] double Scale = 1.0);

/// <summary>Service → worker: put the host's resolution back now.</summary>
public sealed record HostDisplayRestoreBody(
    [property: JsonPropertyName("reason")] string Reason);

/// <summary>Worker → service: the host resolution after a request (Seq of it) or an unasked change (Seq 0).</summary>
public sealed record HostDisplayStateBody(
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("changed")] bool Changed = false,
    [property: JsonPropertyName("detail")] string? Detail = null);

/// <summary>Worker → service: the answer to a VIRTUAL_DISPLAY_ADD / _REMOVE stage.</summary>
public sealed record VirtualDisplayStateBody(
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("output")] string? Output = null,
    [property: JsonPropertyName("displayId")] string? DisplayId = null,
    [property: JsonPropertyName("width")] int Width = 0,
    [property: JsonPropertyName("height")] int Height = 0,
    [property: JsonPropertyName("x")] int X = 0,
    [property: JsonPropertyName("y")] int Y = 0,
    [property: JsonPropertyName("screenWidth")] int ScreenWidth = 0,
    [property: JsonPropertyName("screenHeight")] int ScreenHeight = 0,
    [property: JsonPropertyName("screenWidthMm")] int ScreenWidthMm = 0,
    [property: JsonPropertyName("screenHeightMm")] int ScreenHeightMm = 0,
    [property: JsonPropertyName("detail")] string? Detail = null);
