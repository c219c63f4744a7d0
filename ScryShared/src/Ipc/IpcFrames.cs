/*
 * Defines the JSON body records sent on the host–agent pipe, and a factory that wraps a body in a
 * versioned envelope. The factory also turns envelopes into UTF-8 bytes and back, and recovers a
 * typed body. A sender calls Build and then Serialize. A receiver calls Deserialize, then BodyAs
 * with the record expected for that envelope type.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace Scry.Shared.Ipc;

public sealed record SetAdvertisingBody([property: JsonPropertyName("enabled")] bool Enabled);

// The user's ID token from embedded sign-in, handed host → agent on the pipe. On Linux the app has already created
// the session at the relay and names it in sessionId; the service only hosts it.
public sealed record StartSupportSessionBody([property: JsonPropertyName("idToken")] string IdToken,
    [property: JsonPropertyName("sessionId")] string? SessionId = null);
/// <summary>
/// Every field is nullable, and with the shared options a null field is left out of the JSON.
/// </summary>
public sealed record SupportSessionStartedBody(
    [property: JsonPropertyName("sessionId")] string? SessionId,
    [property: JsonPropertyName("joinCode")] string? JoinCode,
    [property: JsonPropertyName("expiresAtMs")] double? ExpiresAtMs,
    [property: JsonPropertyName("error")] string? Error);
public sealed record SupportSessionEndedBody([property: JsonPropertyName("reason")] string? Reason);

public static class IpcEnvelopeFactory
{
    /// <summary>
    /// Shared by all four methods, so null record properties, such as an absent sessionId or error,
    /// are omitted when writing instead of being sent as null.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static Scry.Shared.Ipc.IpcEnvelope Build<T>(string type, T body, int? sessionId = null, string? correlationId = null)
    {
        // The body is held as a JsonElement, so BodyAs can later read it back as any record type.
        var bodyElement = System.Text.Json.JsonSerializer.SerializeToElement(body, Json);
        // Each envelope gets a fresh GUID formatted as 32 hex digits without hyphens. Its
        // timestamp is Environment.TickCount64, in milliseconds since system start.
        return new Scry.Shared.Ipc.IpcEnvelope(
            "scry.ipc.v1",
            type,
            System.Guid.NewGuid().ToString("N"),
            correlationId,
            sessionId,
            Environment.TickCount64,
            bodyElement);
    }
    public static byte[] Serialize(Scry.Shared.Ipc.IpcEnvelope envelope) =>
        System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(envelope, Json);

    /// <summary>
    /// A payload that is the JSON literal null gives null here, which becomes a
    /// ProtocolViolationException.
    /// </summary>
    public static Scry.Shared.Ipc.IpcEnvelope Deserialize(System.ReadOnlySpan<byte> jsonBytes) =>
        System.Text.Json.JsonSerializer.Deserialize<Scry.Shared.Ipc.IpcEnvelope>(jsonBytes, Json)
            ?? throw new ProtocolViolationException("Empty JSON envelope");

    public static T BodyAs<T>(Scry.Shared.Ipc.IpcEnvelope envelope)
    {
        var body = System.Text.Json.JsonSerializer.Deserialize<T>(envelope.Body, Json);
        // A null body is reported with the envelope type and the requested record name.
        if (body is null) throw new ProtocolViolationException($"Body for {envelope.Type} did not deserialize to {typeof(T).Name}");
        return body;
    }
}
public sealed record AgentCredentialOfferBody(
    [property: JsonPropertyName("baId")] string BaId,
    [property: JsonPropertyName("idToken")] string IdToken,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("email")] string Email);
public sealed record SecureDesktopStateBody(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("desktopName")] string DesktopName);

public sealed record SendSecureAttentionSequenceBody([property: JsonPropertyName("reason")] string Reason);

/// <summary>
/// Both parameters have defaults, so an empty body gives a null source with no fallback.
/// </summary>
public sealed record AudioStartBody(
    [property: JsonPropertyName("source")] string? Source = null,
    [property: JsonPropertyName("fallBackToSystemAudio")] bool FallBackToSystemAudio = false);
