namespace Scry.Shared.Ipc;

using System.Text.Json.Serialization;

/// <summary>
/// Body of a <c>host-status</c> IPC frame. Carries the combined advertiser + session
/// state of the agent in one snapshot.
/// </summary>
public sealed record HostStatusBody(
    [property: JsonPropertyName("advertising")] bool Advertising,
    [property: JsonPropertyName("registered")] bool Registered,
    [property: JsonPropertyName("pairingCode")] string? PairingCode,
    [property: JsonPropertyName("activeSessionCount")] int ActiveSessionCount,
    [property: JsonPropertyName("connectedClientEmail")] string? ConnectedClientEmail,
    [property: JsonPropertyName("statusLabel")] string? StatusLabel,
    [property: JsonPropertyName("agentSessionId")] int? AgentSessionId,
    [property: JsonPropertyName("agentLocked")] bool AgentLocked,
    [property: JsonPropertyName("supportGuestConnected")] bool SupportGuestConnected = false,
    [property: JsonPropertyName("viewerConnected")] bool ViewerConnected = false,
    [property: JsonPropertyName("sessionKind")] string? SessionKind = null);
