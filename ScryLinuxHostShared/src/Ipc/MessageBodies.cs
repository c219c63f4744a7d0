using System.Text.Json.Serialization;

namespace ScryLinuxHost.Shared.Ipc;

/// <summary>
/// Body for the Agent's Hello.
/// </summary>
public sealed record AgentHelloBody(
    [property: JsonPropertyName("agentPid")] int AgentPid,
    [property: JsonPropertyName("agentVersion")] string AgentVersion,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("posture")] string Posture);

/// <summary>
/// Body for the Control's Hello.
/// </summary>
public sealed record ControlHelloBody(
    [property: JsonPropertyName("uiVersion")] string UiVersion);

/// <summary>
/// Body for the Hub's Challenge frame.
/// </summary>
public sealed record AuthChallengeBody(
    [property: JsonPropertyName("challenge")] string ChallengeHex);

/// <summary>
/// Body for the client's auth response.
/// </summary>
public sealed record AuthProofBody(
    [property: JsonPropertyName("hmac")] string HmacHex);

/// <summary>
/// Body for the Hub's successful auth response.
/// </summary>
public sealed record AuthAcceptedBody(
    [property: JsonPropertyName("serverNonce")] string ServerNonceHex);

/// <summary>
/// Body for the Hub's rejected auth response.
/// </summary>
public sealed record AuthRejectedBody(
    [property: JsonPropertyName("error")] string ErrorCode);

/// <summary>
/// Body for the Control's StartSession request.
/// </summary>
public sealed record StartSessionBody(
    [property: JsonPropertyName("posture")] string Posture,
    [property: JsonPropertyName("targetFps")] int TargetFps,
    [property: JsonPropertyName("maxDimension")] int MaxDimension,
    [property: JsonPropertyName("preferredOutput")] string PreferredOutput,
    [property: JsonPropertyName("maxBitrateKbps")] int? MaxBitrateKbps = null,
    [property: JsonPropertyName("minBitrateKbps")] int? MinBitrateKbps = null);

/// <summary>
/// Body for the Control's StopSession request.
/// </summary>
public sealed record StopSessionBody(
    [property: JsonPropertyName("reason")] string Reason);

/// <summary>
/// Body for the Control's StreamSettings request.
/// </summary>
public sealed record StreamSettingsBody(
    [property: JsonPropertyName("fps")] int Fps,
    [property: JsonPropertyName("maxDimension")] int MaxDimension,
    [property: JsonPropertyName("maxBitrateKbps")] int? MaxBitrateKbps = null,
    [property: JsonPropertyName("minBitrateKbps")] int? MinBitrateKbps = null);
