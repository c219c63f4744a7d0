using System.Text.Json.Serialization;

namespace Scry.Shared.Ipc;

/// <summary>One incoming file of the host's receive panel, as the host service sends it on the control pipe.</summary>
public sealed record HostFileReceiveItemBody(
    [property: JsonPropertyName("fileId")] string FileId,
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("progress")] double Progress,
    [property: JsonPropertyName("detailReason")] string DetailReason);

/// <summary>The host's incoming transfers (HostControlMessageType.HostFileReceiveSnapshot), newest state of each.</summary>
public sealed record HostFileReceiveSnapshotBody([property: JsonPropertyName("items")] IReadOnlyList<HostFileReceiveItemBody> Items);

/// <summary>Receive-panel Save or Decline: a save path, or none with the decline reason.</summary>
public sealed record HostFileReceiveResolveBody(
    [property: JsonPropertyName("fileId")] string FileId,
    [property: JsonPropertyName("savePath")] string? SavePath,
    [property: JsonPropertyName("declineReason")] string? DeclineReason);

/// <summary>Receive-panel Cancel of a transfer in flight.</summary>
public sealed record HostFileReceiveCancelBody(
    [property: JsonPropertyName("fileId")] string FileId,
    [property: JsonPropertyName("reason")] string? Reason);

/// <summary>Receive-panel Dismiss of a finished row.</summary>
public sealed record HostFileReceiveDismissBody([property: JsonPropertyName("fileId")] string FileId);
