/*
 * Defines the JSON wire shapes of IPC messages: a common envelope whose Body stays a raw
 * JsonElement, which can later be deserialised into the record that matches Type, such as the
 * agent hello or the challenge, proof, accepted and rejected steps of authentication.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Scry.Shared.Ipc;

/// <summary>
/// Typed IPC envelope: the common header of every message, with the
/// message-specific body kept as raw JSON.
/// </summary>
public sealed record IpcEnvelope(
    [property: JsonPropertyName("protocol")] string Protocol,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("messageId")] string MessageId,
    [property: JsonPropertyName("correlationId")] string? CorrelationId,
    [property: JsonPropertyName("sessionId")] int? SessionId,
    [property: JsonPropertyName("monotonicTicks")] long MonotonicTicks,
    [property: JsonPropertyName("body")] JsonElement Body);

/// <summary>
/// Encoders defaults to null, and a null list is left out of the serialised JSON entirely rather
/// than written as null.
/// </summary>
public sealed record AgentHelloBody(
    [property: JsonPropertyName("agentPid")] int AgentPid,
    [property: JsonPropertyName("agentVersion")] string AgentVersion,
    [property: JsonPropertyName("sessionId")] int SessionId,
    [property: JsonPropertyName("encoders")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? Encoders = null);

public sealed record AuthChallengeBody(
    [property: JsonPropertyName("challenge")] string ChallengeHex);

/// <summary>
/// The proof answers a challenge; both values travel as plain strings, and these records do no
/// encoding or checking of their own.
/// </summary>
public sealed record AuthProofBody(
    [property: JsonPropertyName("hmac")] string HmacHex);

public sealed record AuthAcceptedBody(
    [property: JsonPropertyName("serverNonce")] string ServerNonceHex);

public sealed record AuthRejectedBody(
    [property: JsonPropertyName("error")] string ErrorCode);
