using System.Collections.Generic;
using System.Text.Json;

namespace Scry.Core.Diagnostics;

/// <summary>
/// The small JSON form-field the uploader sends alongside the blob. Mirrors the Schwifty
/// <c>POST /diagnostics</c> metadata contract — anything heavier goes in the bundle rather than
/// here, because the <c>metadata</c> field is capped to 16 KB by the server (we additionally cap
/// it locally in <see cref="DiagnosticMetadataSerializer"/>).
/// </summary>
public sealed record DiagnosticMetadata(
    string Kind,
    string? SessionId,
    string ClientKind,
    string ClientVersion,
    string ClientRole,
    string OsVersion,
    string? TerminateReason,
    string? Codec,
    IReadOnlyDictionary<string, object?> Extra);

/// <summary>Parsed response from a successful <c>POST /diagnostics</c>.</summary>
public sealed record DiagnosticUploadResult(
    bool Success,
    int StatusCode,
    string? ShortCode,
    string? ServerError);

/// <summary>
/// JSON serializer for the metadata payload, kept in Core so the 16 KB cap applies regardless of
/// which client UI built the metadata.
/// </summary>
public static class DiagnosticMetadataSerializer
{
    /// <summary>
    /// 16 × 1024 = 16,384 bytes, compared against the UTF-8 byte count rather than the character
    /// count.
    /// </summary>
    public const int MetadataMaxBytes = 16 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// Shapes a <see cref="DiagnosticMetadata"/> record into the JSON payload Schwifty expects.
    /// <c>terminate_reason</c> is null for every kind other than <c>auto</c>.
    /// </summary>
    public static Dictionary<string, object?> ToPayload(DiagnosticMetadata metadata) => new()
    {
        ["kind"] = metadata.Kind,
        ["session_id"] = metadata.SessionId,
        ["client_kind"] = metadata.ClientKind,
        ["client_version"] = metadata.ClientVersion,
        ["client_role"] = metadata.ClientRole,
        ["os_version"] = metadata.OsVersion,
        ["terminate_reason"] = metadata.Kind == "auto" ? metadata.TerminateReason : null,
        ["codec"] = metadata.Codec,
        ["extra"] = metadata.Extra,
    };

    /// <summary>
    /// Serializes to JSON and caps to <see cref="MetadataMaxBytes"/>; if the encoded form is too
    /// large, replaces the least-critical field (<c>extra</c>) with an empty object and
    /// re-serializes so the POST still goes through.
    /// </summary>
    public static string Serialize(DiagnosticMetadata metadata)
    {
        var payload = ToPayload(metadata);
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        // Multi-byte characters make the UTF-8 size larger than the string length, so the check
        // uses byte count.
        var bytes = System.Text.Encoding.UTF8.GetByteCount(json);
        if (bytes <= MetadataMaxBytes)
            return json;

        // Downgrade: drop the extra payload in one shot. Re-serializing once is cheap.
        payload["extra"] = new Dictionary<string, object?>();
        // Only extra is dropped, and the result is not checked again; the other fields are already
        // length-capped by the uploader.
        return JsonSerializer.Serialize(payload, JsonOptions);
    }
}
