using System.Text.Json.Serialization;

namespace Scry.Shared.Ipc;

/// <summary>Body for request SetHostDisplayMode (host→agent): "client" (match the client's screen) or "host".</summary>
public sealed record SetHostDisplayModeBody(
    [property: JsonPropertyName("mode")] string? Mode,
    [property: JsonPropertyName("width")] int? Width,
    [property: JsonPropertyName("height")] int? Height,
    [property: JsonPropertyName("scale")] double? Scale);

/// <summary>Body for HostDisplayModeState (agent→host): where the captured monitor's mode now stands.</summary>
public sealed record HostDisplayModeStateBody(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("pixelWidth")] int PixelWidth,
    [property: JsonPropertyName("pixelHeight")] int PixelHeight,
    [property: JsonPropertyName("reason")] string? Reason);

/// <summary>Body for ReleaseHostDisplayMode (host→agent): the session ended; put the mode back now or after the grace.</summary>
public sealed record ReleaseHostDisplayModeBody([property: JsonPropertyName("restoreNow")] bool RestoreNow);

/// <summary>Body for SetVirtualDisplayMode (host→agent): resize our virtual display to the client's screen.</summary>
public sealed record SetVirtualDisplayModeBody(
    [property: JsonPropertyName("displayId")] int DisplayId,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height);

/// <summary>Body for VirtualDisplayModeState (agent→host): the virtual display's mode after a request.</summary>
public sealed record VirtualDisplayModeStateBody(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("displayId")] int DisplayId,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("detail")] string? Detail = null);

/// <summary>One display's new top-left corner in an ArrangeDisplays request.</summary>
public sealed record ArrangeDisplayEntry(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("x")] int X,
    [property: JsonPropertyName("y")] int Y);

/// <summary>Body for ArrangeDisplays (host→agent); answered with a <see cref="DisplayArrangeResultBody"/>.</summary>
public sealed record ArrangeDisplaysBody(
    [property: JsonPropertyName("displays")] IReadOnlyList<ArrangeDisplayEntry>? Displays,
    [property: JsonPropertyName("mainId")] int MainId);

/// <summary>Body for FileSaveRequest (host→agent): ask the signed-in user where to save an incoming file.</summary>
public sealed record FileSaveRequestBody(
    [property: JsonPropertyName("fileId")] string FileId,
    [property: JsonPropertyName("fileName")] string? FileName,
    [property: JsonPropertyName("size")] long Size);

/// <summary>Body for FileSaveCancel (host→agent): the offer is gone; close its save dialog.</summary>
public sealed record FileSaveCancelBody([property: JsonPropertyName("fileId")] string FileId);

/// <summary>Body for FileSaveResponse (agent→host): the chosen path, or null when the user cancelled.</summary>
public sealed record FileSaveResponseBody(
    [property: JsonPropertyName("fileId")] string FileId,
    [property: JsonPropertyName("savePath")] string? SavePath);
