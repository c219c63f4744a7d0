using System.Text.Json.Serialization;

namespace ScryLinuxHost.Shared.Ipc;

/// <summary>
/// File-transfer body records on the <c>hostFile*</c> IPC message types.
/// Offer body announcing a file with its size, MIME type and save path.
/// </summary>
public sealed record HostFileOfferBody(
    [property: JsonPropertyName("fileId")] string FileId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("mime")] string Mime,
    [property: JsonPropertyName("savePath")] string SavePath);

/// <summary>
/// Update body for an in-flight file transfer. <c>State</c> is a state
/// label; <c>Terminal</c> marks the final update for the transfer.
/// </summary>
public sealed record HostFileUpdateBody(
    [property: JsonPropertyName("fileId")] string FileId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("progress")] double Progress,
    [property: JsonPropertyName("terminal")] bool Terminal,
    [property: JsonPropertyName("detail")] string Detail);

/// <summary>
/// Accept body; carries only the fileId, which matches FileId on the offer and update bodies.
/// </summary>
public sealed record HostFileAcceptBody(
    [property: JsonPropertyName("fileId")] string FileId);

/// <summary>
/// Decline body; carries only the fileId, the same key used by the offer and update bodies.
/// </summary>
public sealed record HostFileDeclineBody(
    [property: JsonPropertyName("fileId")] string FileId);
