using System.Text.Json.Serialization;

namespace Scry.Core.Protocol;

// ── File transfer C→S control messages ───────────────────────────────────

/// <summary>
/// TO-phone ONLY. Offer a file to a specific slot. The Android
/// FileReceiveManager replies with FILE_ACCEPT or FILE_DECLINE keyed by
/// fileId === sha256 hex (see routing note on TS command.ts
/// FileOfferMessage).
/// </summary>
public sealed record FileOfferEvent(
    [property: JsonPropertyName("fileId")]   string FileId,
    [property: JsonPropertyName("name")]     string Name,
    [property: JsonPropertyName("size")]     long   Size,
    [property: JsonPropertyName("mime")]     string Mime,
    [property: JsonPropertyName("slot")]     int    Slot,
    [property: JsonPropertyName("pathType")] string PathType);

/// <summary>
/// Accept and decline carry only the fileId, so it must match the fileId from the offer exactly.
/// </summary>
public sealed record FileAcceptEvent([property: JsonPropertyName("fileId")] string FileId);
public sealed record FileDeclineEvent(
    [property: JsonPropertyName("fileId")] string FileId,
    [property: JsonPropertyName("reason")] string Reason);

/// <summary>
/// AckedThrough is a long like Size, so offsets past 2 GiB still fit.
/// </summary>
public sealed record FileFlowEvent(
    [property: JsonPropertyName("fileId")]       string FileId,
    [property: JsonPropertyName("ackedThrough")] long   AckedThrough);

/// <summary>
/// Sha256 travels as its own field alongside FileId so the receiver can check the content it
/// assembled.
/// </summary>
public sealed record FileCompleteEvent(
    [property: JsonPropertyName("fileId")] string FileId,
    [property: JsonPropertyName("sha256")] string Sha256);

/// <summary>
/// Error defaults to null and is optional on the wire; with Ok true it is normally left unset.
/// </summary>
public sealed record FileCompleteAckEvent(
    [property: JsonPropertyName("fileId")] string  FileId,
    [property: JsonPropertyName("ok")]     bool    Ok,
    [property: JsonPropertyName("error")]  string? Error = null);

/// <summary>
/// Cancel names the file by fileId and a free-text reason, the same shape as decline.
/// </summary>
public sealed record FileCancelEvent(
    [property: JsonPropertyName("fileId")] string FileId,
    [property: JsonPropertyName("reason")] string Reason);
